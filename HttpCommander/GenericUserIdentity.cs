/*
 * Represents a user either by a name or as the anonymous user, whose display name is read from
 * settings on every access. Equality is case-insensitive on the stored name plus the anonymous
 * flag and requires the same runtime type, and hashing upper-cases the name so equal identities
 * hash alike. Ordering instead compares display names, so an anonymous identity sorts by the
 * configured anonymous name.
 */
using System;
namespace HttpCommander
{
    public class GenericUserIdentity : IUserIdentity, IEquatable<IUserIdentity>, IComparable<IUserIdentity>
    {
        private string user;
        private bool anonymous;

        #region Contructors

        /// <summary>
        /// The argument is not read; the identity only gets the anonymous flag and keeps a null
        /// user name.
        /// </summary>
        public GenericUserIdentity(AnonymousUserIdentity identity)
        {
            anonymous = true;
        }

        public GenericUserIdentity(string name)
        {
            user = name;
        }

        #endregion

        /// <summary>
        /// Anonymous User Name, defined in setting value of <paramref name="Main_AnonymousUserName"/>
        /// </summary>
        public string Name
        {
            get
            {
                if (anonymous)
                    return Utils.UserSettings.Main.AnonymousUserName.Value;

                return user;
            }
        }

        public bool Anonymous { get { return this.anonymous; } }

        public string User { get { return this.user; } }

        public static bool operator ==(GenericUserIdentity i1, GenericUserIdentity i2)
        {
            // Casting to object avoids recursing into this operator; two nulls are equal, and a
            // null left side with a non-null right side is not.
            if (((object)i1) == null) return ((object)i2) == null;
            return i1.Equals(i2);
        }

        public static bool operator !=(GenericUserIdentity i1, GenericUserIdentity i2)
        {
            return !(i1 == i2);
        }

        public override int GetHashCode()
        {
            return (user == null ? 0 : user.ToUpperInvariant().GetHashCode()) ^ (anonymous ? 1 : 0);
        }

        public override bool Equals(object obj)
        {
            var other = obj as GenericUserIdentity;
            if (other == null) return false;
            // Requiring the exact type means a derived identity never equals a base one, even with
            // the same name and flag.
            if (this.GetType() != other.GetType()) return false;

            return
                string.Equals(this.user, other.user, StringComparison.OrdinalIgnoreCase) &&
                this.anonymous == other.anonymous;
        }

        public bool EqualsWeak(IUserIdentity other)
        {
            return this.Equals((object)other);
        }

        public virtual bool Equals(IUserIdentity other)
        {
            return this.Equals((object)other);
        }

        public virtual int CompareTo(IUserIdentity other)
        {
            return string.Compare(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public virtual bool Blank { 
            get{
                // An identity built from a null or empty name is blank; an anonymous one never is.
                return string.IsNullOrEmpty(user) && !anonymous;
            }
        }

        public override string ToString()
        {
            if (anonymous)
                return string.Format("{0}, anonymous: true", Utils.UserSettings.Main.AnonymousUserName.Value);
            else
                return string.Format("{0}, anonymous: false", user);
        }
    }
    
}
