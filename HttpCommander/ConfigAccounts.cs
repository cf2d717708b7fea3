/*
 * Defines user and group accounts, which Json.NET reads and writes through opt-in field names, and
 * the name, old and new password of a change request. A User keeps its secret either as plain
 * Password or as an MD5 string in PasswordHash. Utils.UserSettings.HashUserPasswords picks the
 * form, and NormalizePassword, SetPassword and both test methods read that same setting, so
 * flipping it between calls changes which field is used. A digest hash of Name and password is
 * kept beside either form, and users and groups compare by name without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Security.Cryptography;

namespace HttpCommander
{
    using Newtonsoft.Json;

    [JsonObject(MemberSerialization.OptIn)]
    public class User : IEquatable<User>, IComparable<User>
    {
        [JsonProperty("name")]
        public String Name;

        [JsonProperty("password")]
        public String Password;

        /// <summary>
        /// Has no JsonProperty, so opt-in JSON serialization skips it; XmlSerializer ignores
        /// Json.NET attributes and would still write it as a public field.
        /// </summary>
        public String PasswordHash;

        [JsonProperty("email")]
        public String Email;

        [JsonProperty("customField")]
        public String CustomField;

        [JsonProperty("digestHash")]
        public String DigestHash;

        public User()
        { }

        /// <summary>
        /// Name is set before any digest is built. With a password and hashing on, the passwordHash
        /// argument is replaced by the MD5 of the password and Password becomes null. With hashing
        /// off, PasswordHash becomes null. With a null password, the passwordHash argument is kept
        /// as given in either mode.
        /// </summary>
        public User(String name, String password, String email, String passwordHash)
        {
            Name = name;
            Password = password;
            if (password != null)
                DigestHash = Utils.CalculateDigestHash(Name, password);
            Email = email;
            PasswordHash = passwordHash;
            NormalizePassword();
        }

        public User(String name, String password, String email)
            : this(name, password, email, null)
        { }

        public User(String name, String password)
            : this(name, password, null, null)
        { }

        public User(String name)
            : this(name, null, null, null)
        { }

        public User(IUserIdentity identity)
            : this(identity.Name)
        { }

        /// <summary>
        /// Resolved again from Name on every read, so a renamed user yields a different identity;
        /// XmlIgnore keeps XmlSerializer from writing it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IUserIdentity Identity
        {
            get { return AccountUtils.GetUserIdentity(Name); }
        }

        /// <summary>
        /// Sorting uses ordinal case-insensitive order, while Equals goes through EqualUserNames,
        /// whose String.Compare overload ignores case under the current culture.
        /// </summary>
        public int CompareTo(User other)
        {
            return String.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Brings the fields into the shape the current setting expects, for example after Password
        /// was loaded from JSON; when Password is null nothing changes, so a stored hash survives.
        /// </summary>
        public void NormalizePassword()
        {
            if (Password != null)
                DigestHash = Utils.CalculateDigestHash(Name, Password);

            if (Utils.UserSettings.HashUserPasswords)
            {
                if (Password != null)
                {
                    PasswordHash = Utils.CalculateMD5Hash(Password);
                    Password = null;
                }
            }
            else
            {
                if (Password != null)
                {
                    PasswordHash = null;
                }
            }
            
        }

        /// <summary>
        /// In hash mode the MD5 strings are compared ignoring case; in plain mode the strings must
        /// match exactly. A null password never matches.
        /// </summary>
        public bool TestPassword(String password)
        {
            if (password == null)
                return false;
            else if (Utils.UserSettings.HashUserPasswords)
                return String.Compare(PasswordHash, Utils.CalculateMD5Hash(password), true) == 0;
            else
                return Password == password;
        }

        /// <summary>
        /// Hash mode needs an exact, case-sensitive match with the stored hash, while plain mode
        /// hashes the stored Password and compares ignoring case.
        /// </summary>
        public bool TestPasswordHash(String passwordHash)
        {
            if (passwordHash == null)
                return false;
            else if (Utils.UserSettings.HashUserPasswords)
                return PasswordHash == passwordHash;
            else
                return String.Compare(Utils.CalculateMD5Hash(this.Password), passwordHash, true) == 0;
        }

        /// <summary>
        /// A null password leaves all three fields unchanged; otherwise the digest is rebuilt from
        /// the current Name, so Name must be set first.
        /// </summary>
        public void SetPassword(String password)
        {
            if (password == null)
                return;

            if (Utils.UserSettings.HashUserPasswords)
            {
                this.Password = null;
                PasswordHash = Utils.CalculateMD5Hash(password);
            }
            else
            {
                this.Password = password;
                PasswordHash = null;
            }
            DigestHash = Utils.CalculateDigestHash(Name, password);
        }

        public static bool EqualUserNames(string userName1, string userName2)
        {
            return String.Compare(userName1, userName2, true) == 0;
        }

        public bool Equals(User other)
        {
            return EqualUserNames(this.Name, other.Name);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ChangePasswordData
    {
        [JsonProperty("name")]
        public String Name;

        [JsonProperty("old-password")]
        public String OldPassword;

        [JsonProperty("new-password")]
        public String NewPassword;

        public ChangePasswordData()
        { }

        public ChangePasswordData(String name, String old_password, String new_password)
        {
            Name = name;
            OldPassword = old_password;
            NewPassword = new_password;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Group : IEquatable<Group>, IComparable<Group>
    {
        [JsonProperty("name")]
        public String Name;

        [JsonProperty("customField")]
        public String CustomField;

        /// <summary>
        /// Starts as an empty list, so Group(name), the parameterless constructor and Group(name,
        /// null) all leave a usable list.
        /// </summary>
        [JsonProperty("users")]
        public List<string> Users = new List<String>();

        public Group()
        { }

        public Group(String name, List<String> users)
        {
            Name = name;
            if (users != null)
                Users = users;
        }

        public Group(String name)
        {
            Name = name;
        }

        public Group(IGroupIdentity identity)
            : this(identity.Name)
        { }

        public Group(IGroupIdentity identity, IEnumerable<IUserIdentity> users)
            : this(identity.Name, users.Select(user => user.Name).ToList())
        { }

        [System.Xml.Serialization.XmlIgnore]
        public IGroupIdentity Identity
        {
            get { return AccountUtils.GetGroupIdentity(Name); }
        }

        public void AddMember(IUserIdentity user)
        {
            AddMember(user.Name);
        }

        public int CompareTo(Group other)
        {
            return String.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Membership is unique under ordinal case-insensitive comparison: after AddMember("Bob"),
        /// AddMember("bob") adds nothing.
        /// </summary>
        public void AddMember(String userName)
        {
            if (Users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                return;

            Users.Add(userName);
        }

        public static bool EqualGroupNames(string groupName1, string groupName2)
        {
            return String.Compare(groupName1, groupName2, true) == 0;
        }

        public bool Equals(Group other)
        {
            return EqualGroupNames(this.Name, other.Name);
        }
    }
}
