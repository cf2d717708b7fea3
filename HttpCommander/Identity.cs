using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Text.RegularExpressions;
using System.Collections;
using System.DirectoryServices;

namespace HttpCommander {

    #region User Identity

        /// <summary>
        /// Represents Windows user identity.
        /// </summary>
        public class WindowsUserIdentity : IUserIdentity {

            private string user;
            private string domain;
            private SecurityIdentifier sid;
            private bool anonymous = false;

            /// <summary>
            /// Creates anonymous user instance.
            /// </summary>
            public WindowsUserIdentity(AnonymousUserIdentity identity) {

                anonymous = true;
            }

            /// <summary>
            /// Creates user instance using its name.
            /// </summary>
            /// <param name="name">The user name in the form of DOMAIN\UserName.</param>
            public WindowsUserIdentity(string name) : this(name, null, DefaultDomain.Default) { }

            /// <summary>
            /// Creates user instance using its name and Security ID.
            /// </summary>
            /// <param name="name">The user name in the form of DOMAIN\UserName.</param>
            /// <param name="sid">Security ID (SID) of the user.</param>
            public WindowsUserIdentity(string name, SecurityIdentifier sid) : this(name, sid, DefaultDomain.Default) { }

            /// <summary>
            /// Creates user instance using its name and Security ID.
            /// </summary>
            /// <param name="name">The user name in the form of DOMAIN\UserName.</param>
            /// <param name="sid">Security ID (SID) of the user.</param>
            /// <param name="defaultDomain">Default domain value to apply.</param>
            public WindowsUserIdentity(string name, SecurityIdentifier sid, DefaultDomain defaultDomain) {

                // The default domain is applied before any lookup, so the translation below sees
                // the qualified name.
                name = AccountUtils.ApplyUserDefaultDomain(name, defaultDomain);

                // validate and attempt to resolve name from SID

                if (sid != null) {
                    // When a SID is given it takes precedence. A successful translation replaces
                    // the passed name. A failed one keeps the name, and the SID is stored
                    // regardless.
                    try {
                        NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                        name = account.Value;
                    } catch { }
                }

                // validate and attempt to resolve sid from name

                else if (sid == null && !string.IsNullOrEmpty(name)) {

                    try { // try to translate name to sid

                        NTAccount account = new NTAccount(name);
                        sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

                        // Translating the SID back stores the account name in the form the system
                        // reports, not as the caller typed it.
                        account = (NTAccount)sid.Translate(typeof(NTAccount)); // translate back for consistency
                        name = account.Value;

                    } catch (IdentityNotMappedException) {

                        try { // try to translate name to sid using names cracking (via PInvoke)

                            // Returns null or empty when no candidate mapped, in which case the
                            // SID stays unresolved.
                            string realName = TryResolveNameWithCrackNames(name);

                            if (!string.IsNullOrEmpty(realName)) {

                                NTAccount account = new NTAccount(realName);
                                sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

                                account = (NTAccount)sid.Translate(typeof(NTAccount)); // translate back for consistency
                                name = account.Value;
                            }

                        } catch { }
                    }
                    catch { }
                }

                AccountUtils.ParseUserName(name, out domain, out user);

                this.sid = sid;
            }

            /// <summary>
            /// Creates user instance using its <see cref="NTAccount"/>.
            /// </summary>
            /// <param name="account"><see cref="NTAccount"/> of the user.</param>
            public WindowsUserIdentity(NTAccount account) : this(account, null) { }

            /// <summary>
            /// Creates user instance using its <see cref="SecurityIdentifier"/>.
            /// </summary>
            /// <param name="sid">Security ID (SID) of the user.</param>
            public WindowsUserIdentity(SecurityIdentifier sid) : this((string)null, sid) { }

            /// <summary>
            /// Creates user instance using its <see cref="NTAccount"/> and Security ID.
            /// </summary>
            /// <param name="account"><see cref="NTAccount"/> of the user.</param>
            /// <param name="sid">Security ID (SID) of the user.</param>
            public WindowsUserIdentity(NTAccount account, SecurityIdentifier sid) {
                // validate and resolve account from sid
                if (account == null && sid != null) {
                    // An untranslatable SID is kept, leaving domain and user null so that Name
                    // falls back to the SID string.
                    try {
                        account = (NTAccount)sid.Translate(typeof(NTAccount));
                    } catch { } // ignore untranslated SID                
                } // validate and resolve sid from account
                else if (sid == null && account != null) {
                    try {
                        sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                    } catch { } // ignore untranslated name            
                }

                // Domain and user are filled only when an account is known, and stay null
                // otherwise.
                if (account != null) {
                    AccountUtils.ParseUserName(account.Value, out domain, out user);
                }

                this.sid = sid;
            }

            /// <summary>
            /// Creates user instance using its account or SID.
            /// </summary>
            /// <param name="reference">User account or SID.</param>
            public WindowsUserIdentity(IdentityReference reference)
                : this(reference as NTAccount, reference as SecurityIdentifier) { }            

            /// <summary>
            /// Copies every field, including the anonymous flag. A null argument leaves this
            /// instance unchanged.
            /// </summary>
            public void Assign(WindowsUserIdentity identity) {

                if (identity == null) return;

                user = identity.user;
                domain = identity.domain;
                sid = identity.sid;
                anonymous = identity.anonymous;
            }

            /// <summary>
            /// Gets user name (acronymes).
            /// </summary>
            public string User { get { return user; } }

            /// <summary>
            /// Gets domain name (acronymes).
            /// </summary>
            public string Domain { get { return domain; } }

            /// <summary>
            /// Gets security ID.
            /// </summary>
            public SecurityIdentifier Sid { get { return sid; } }

            /// <summary>
            /// Gets the user name in the form of DOMAIN\UserName.
            /// </summary>
            public string Name {
                get {
                    // Anonymous takes precedence: its name comes from settings, not from the
                    // stored fields. Otherwise the name falls back from DOMAIN\User to the bare
                    // user, then the SID string, then "".
                    if (anonymous) {
                        return Utils.UserSettings.Main.AnonymousUserName.Value;
                    }
                    if (!string.IsNullOrEmpty(domain)) {
                        return domain + @"\" + user;
                    }
                    if (!string.IsNullOrEmpty(user)) {
                        return user;
                    }
                    if (sid != null) {
                        return sid.ToString();
                    }

                    return "";
                }
            }

            public bool Anonymous { get { return anonymous; } }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public static bool operator ==(WindowsUserIdentity i1, WindowsUserIdentity i2) {
                // The cast to object stops this null test from calling the overloaded operator
                // again.
                if ((object)i1 == null) return (object)i2 == null;
                return i1.Equals(i2);
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public static bool operator !=(WindowsUserIdentity i1, WindowsUserIdentity i2) {
                return !(i1 == i2);
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            public override int GetHashCode() {
                // Upper-casing keeps the hash in line with the case-insensitive Equals, so names
                // differing only in case hash alike. Each null field adds 0.
                return (domain == null ? 0 : domain.ToUpperInvariant().GetHashCode()) ^ (user == null ? 0 : user.ToUpperInvariant().GetHashCode()) ^
                        (sid == null ? 0 : sid.GetHashCode()) ^ (anonymous ? 1 : 0);
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public override bool Equals(object obj) {

                WindowsUserIdentity otherIdentity = obj as WindowsUserIdentity;

                if (otherIdentity == null) return false;
                // The exact type must match, so a subclass instance never equals a base instance.
                if (GetType() != otherIdentity.GetType()) return false;

                // The SID is compared by value, so an instance with a SID never exactly equals one
                // without, even when the names match.
                return string.Equals(domain, otherIdentity.domain, StringComparison.OrdinalIgnoreCase) && string.Equals(user, otherIdentity.user, StringComparison.OrdinalIgnoreCase) &&
                        sid == otherIdentity.sid && anonymous == otherIdentity.anonymous;
            }

            /// <summary>
            /// Weak identity objects comparison.
            /// </summary>
            public bool EqualsWeak(IUserIdentity otherIdentity) {

                WindowsUserIdentity tempIdentity = otherIdentity as WindowsUserIdentity;

                if (tempIdentity == null) return false;
                if (GetType() != tempIdentity.GetType()) return false;

                // first, compare precise SID (try well-known of domain admin/user but of different domain)

                if (sid != null && tempIdentity.sid != null && AccountUtils.IsWellKnownSid(sid)) {
                    return sid == tempIdentity.sid;
                }

                // second, compare domain and user

                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(tempIdentity.domain) || string.Equals(domain, tempIdentity.domain, StringComparison.OrdinalIgnoreCase)) {

                    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(tempIdentity.user) || string.Equals(user, tempIdentity.user, StringComparison.OrdinalIgnoreCase)) {

                        if (sid == null || tempIdentity.sid == null || sid == tempIdentity.sid) {

                            return anonymous == tempIdentity.anonymous;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public virtual bool Equals(IUserIdentity other) {
                return Equals((object)other);
            }

            /// <summary>
            /// Comparator with other identity.
            /// </summary>
            public virtual int CompareTo(IUserIdentity other) {
                // Orders by the composed Name, ignoring case, so anonymous users sort by the
                // configured anonymous name.
                return string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Gets a value indicating whether this is a blank user identity.
            /// </summary>
            public virtual bool Blank {
                // An anonymous identity is never blank, even though all of its name fields are
                // empty.
                get { return string.IsNullOrEmpty(user) && string.IsNullOrEmpty(domain) && sid == null && !anonymous; }
            }

            /// <summary>
            /// Returns a string that represents the current object.
            /// </summary>
            public override string ToString() {

                if (anonymous) {
                    return string.Format("{0}, anonymous: true", Utils.UserSettings.Main.AnonymousUserName.Value);
                }
                return string.Format("user: {0}, domain: {1}, sid: {2}, anonymous: false", user, domain, sid);
            }

            private string TryResolveNameWithCrackNames(string name) {

                string domain, user;
                AccountUtils.ParseUserName(name, out domain, out user);

                if (string.IsNullOrEmpty(user)) return null;
                if (string.IsNullOrEmpty(domain)) return null;

                var userCheckStrings = new List<string>(3);

                if (name.Contains("@")) userCheckStrings.Add(name);

                var realm = ResolveNamesUtils.GetAccountRealm(domain);

                if (realm != null && realm.Type == AccountRealmType.Domain) {

                    if (!string.IsNullOrEmpty(realm.DnsName)) {
                        string userString = user + "@" + realm.DnsName;

                        if (!userCheckStrings.Contains(userString, StringComparer.OrdinalIgnoreCase))
                            userCheckStrings.Add(userString);
                    }

                    if (!string.IsNullOrEmpty(realm.NetBiosName)) {
                        string userString = user + "@" + realm.NetBiosName;

                        if (!userCheckStrings.Contains(userString, StringComparer.OrdinalIgnoreCase))
                            userCheckStrings.Add(userString);
                    }
                }

                if (userCheckStrings.Count == 0) return null;

                var hDs = IntPtr.Zero;

                try {
                    hDs = Dunnry.DirectoryTools.DsUtils.Bind();

                    var result = Dunnry.DirectoryTools.DsUtils.CrackNames(hDs, Dunnry.DirectoryTools.DS_NAME_FLAGS.DS_NAME_NO_FLAGS,
                        Dunnry.DirectoryTools.DS_NAME_FORMAT.DS_USER_PRINCIPAL_NAME, Dunnry.DirectoryTools.DS_NAME_FORMAT.DS_NT4_ACCOUNT_NAME, userCheckStrings.ToArray());

                    if (result == null || result.Length == 0) return null;

                    // The first entry with status 0 wins. Later candidates are only used when
                    // earlier ones failed to map.
                    foreach (var item in result)
                        if (item.status == 0) return item.pName;

                } finally {
                    // Runs on every exit, including the early null return and any exception from
                    // Bind or CrackNames, so the binding handle is released.
                    Dunnry.DirectoryTools.DsUtils.UnBind(hDs);
                }

                return null;
            }

        }

    #endregion

    #region Group Identity

        /// <summary>
        /// Generic group identity.
        /// </summary>
	    public class GenericGroupIdentity : IGroupIdentity {

            public GenericGroupIdentity(string name) {				
				Name = name;
            }

            /// <summary>
            /// Generic group identity name.
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public static bool operator ==(GenericGroupIdentity i1, GenericGroupIdentity i2) {
                // The cast to object stops this null test from calling the overloaded operator
                // again.
                if ((object)i1 == null) return (object)i2 == null;
                return i1.Equals(i2);
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public static bool operator !=(GenericGroupIdentity i1, GenericGroupIdentity i2) {
                return !(i1 == i2);
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            public override int GetHashCode() {
                return (Name == null ? 0 : Name.ToUpperInvariant().GetHashCode());
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public override bool Equals(object obj) {

                GenericGroupIdentity otherIdentity = obj as GenericGroupIdentity;

                if (otherIdentity == null) return false;
                if (GetType() != otherIdentity.GetType()) return false;

                return string.Equals(Name, otherIdentity.Name, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Weak identity objects comparison.
            /// </summary>
            public bool EqualsWeak(IGroupIdentity other) {
                return Equals((object)other);
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public virtual bool Equals(IGroupIdentity other) {
                return Equals((object)other);
            }

            /// <summary>
            /// Comparator with other identity.
            /// </summary>
            public virtual int CompareTo(IGroupIdentity other) {
                return string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Gets a value indicating whether this is a blank group identity.
            /// </summary>
            public virtual bool Blank {
                get { return string.IsNullOrEmpty(Name); }
            }

            /// <summary>
            /// Returns a string that represents the current object.
            /// </summary>
            public override string ToString() {
                return Name;
            }
        }
        
        /// <summary>
        /// Represents Windows group identity.
        /// </summary>
        public class WindowsGroupIdentity : IGroupIdentity {

            private string group;
            private string domain;
            private SecurityIdentifier sid;

            /// <summary>
            /// Creates group instance using its name.
            /// </summary>
            /// <param name="name">The group name in the form of DOMAIN\Group.</param>
            public WindowsGroupIdentity(string name) : this(name, null, DefaultDomain.Default) { }

            /// <summary>
            /// Creates group instance using its name and Security ID.
            /// </summary>
            /// <param name="name">The group name in the form of DOMAIN\Group.</param>
            /// <param name="sid">Security ID (SID) of the group.</param>
            public WindowsGroupIdentity(string name, SecurityIdentifier sid) : this(name, sid, DefaultDomain.Default) { }

            /// <summary>
            /// Creates group instance using its name and Security ID.
            /// </summary>
            /// <param name="name">The group name in the form of DOMAIN\Group.</param>
            /// <param name="sid">Security ID (SID) of the group.</param>
            /// <param name="defaultDomain">Default domain value to apply.</param>
            public WindowsGroupIdentity(string name, SecurityIdentifier sid, DefaultDomain defaultDomain) {

                // Group names get their own default-domain rule, applied before lookup.
                name = AccountUtils.ApplyGroupDefaultDomain(name, defaultDomain);

                // validate and attempt to resolve name from SID

                if (sid != null) {

                    try {
                        NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                        name = account.Value;
                    } catch { }
                }

                // validate and attempt to resolve sid from name

                else if (sid == null && !string.IsNullOrEmpty(name)) {

                    try { // try to translate name to sid

                        NTAccount account = new NTAccount(name);
                        sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

                        account = (NTAccount)sid.Translate(typeof(NTAccount)); // translate back for consistency
                        name = account.Value;

                    } catch (IdentityNotMappedException) {

                        // The group fallback searches the directory by group name instead of
                        // cracking names. The name is rewritten only when a SID comes back.
                        try { // try to translate name to sid using AD lookup
						
							sid = TryResolveNameWithActiveDirectoryLookup(name);

                            if (sid != null) {
                                // If this reverse translation throws, the SID found by the lookup
                                // is kept and the name stays as given.
                                NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount)); // translate back for consistency
                                name = account.Value;
                            }

                        } catch { }
                    }
                    catch { }
                }

                AccountUtils.ParseGroupName(name, out domain, out group);

                this.sid = sid;

                NormalizeGroupName();
            }

            /// <summary>
            /// Creates group instance using its <see cref="NTAccount"/>.
            /// </summary>
            /// <param name="account"><see cref="NTAccount"/> of the group.</param>
            public WindowsGroupIdentity(NTAccount account) : this(account, null) { }

            /// <summary>
            /// Creates group instance using its <see cref="SecurityIdentifier"/>.
            /// </summary>
            /// <param name="sid">Security ID (SID) of the group.</param>
            public WindowsGroupIdentity(SecurityIdentifier sid) : this((string)null, sid) { }

            /// <summary>
            /// Creates group instance using its <see cref="NTAccount"/> and Security ID.
            /// </summary>
            /// <param name="account"><see cref="NTAccount"/> of the group.</param>
            /// <param name="sid">Security ID (SID) of the group.</param>
            public WindowsGroupIdentity(NTAccount account, SecurityIdentifier sid) {

                // validate and resolve account from sid
                if (account == null && sid != null) {
                    // An untranslatable SID is kept, leaving domain and group null so that Name
                    // falls back to the SID string.
                    try {
                        account = (NTAccount)sid.Translate(typeof(NTAccount));
                    } catch { } // ignore untranslated SID                
                } // validate and resolve sid from account
                else if (sid == null && account != null) {
                    try {
                        sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                    } catch { } // ignore untranslated name            
                }

                if (account != null) {
                    AccountUtils.ParseGroupName(account.Value, out domain, out group);
                }

                this.sid = sid;

                // Also applies to identities built from an account, so canonical names win here
                // too.
                NormalizeGroupName();
            }

            /// <summary>
            /// Creates group instance using its account or SID.
            /// </summary>
            /// <param name="reference">Group account or SID.</param>
            public WindowsGroupIdentity(IdentityReference reference)
                : this(reference as NTAccount, reference as SecurityIdentifier) { }

            /// <summary>
            /// Gets group name (acronymes).
            /// </summary>
            public string Group { get { return group; } }

            /// <summary>
            /// Gets domain name (acronymes).
            /// </summary>
            public string Domain { get { return domain; } }

            /// <summary>
            /// Gets security ID.
            /// </summary>
            public SecurityIdentifier Sid { get { return sid; } }

            /// <summary>
            /// Gets the group name in the form of DOMAIN\GroupName.
            /// </summary>
            public string Name {
                get {
                    if (!string.IsNullOrEmpty(domain)) {
                        return domain + @"\" + group;
                    }
                    if (!string.IsNullOrEmpty(group)) {
                        return group;
                    }
                    if (sid != null) {
                        return sid.ToString();
                    }

                    return "";
                }
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public static bool operator ==(WindowsGroupIdentity i1, WindowsGroupIdentity i2) {
                // The cast to object stops this null test from calling the overloaded operator
                // again.
                if ((object)i1 == null) return (object)i2 == null;
                return i1.Equals(i2);
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public static bool operator !=(WindowsGroupIdentity i1, WindowsGroupIdentity i2) {
                return !(i1 == i2);
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            public override int GetHashCode() {
                return (domain == null ? 0 : domain.ToUpperInvariant().GetHashCode()) ^ (group == null ? 0 : group.ToUpperInvariant().GetHashCode()) ^
                        (sid == null ? 0 : sid.GetHashCode());
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public override bool Equals(object obj) {

                WindowsGroupIdentity otherIdentity = obj as WindowsGroupIdentity;

                if (otherIdentity == null) return false;
                if (GetType() != otherIdentity.GetType()) return false;

                return string.Equals(domain, otherIdentity.domain, StringComparison.OrdinalIgnoreCase) && string.Equals(group, otherIdentity.group, StringComparison.OrdinalIgnoreCase) &&
                        sid == otherIdentity.sid;
            }

            /// <summary>
            /// Weak identity objects comparison.
            /// </summary>
            public bool EqualsWeak(IGroupIdentity otherIdentity) {

                WindowsGroupIdentity tempIdentity = otherIdentity as WindowsGroupIdentity;

                if (tempIdentity == null) return false;
                if (GetType() != tempIdentity.GetType()) return false;

                // first compare precise SID (try well-known of domain admin but of different domain)

                if (sid != null && tempIdentity.sid != null && AccountUtils.IsWellKnownSid(sid)) {
                    return sid == tempIdentity.sid;
                }

                // second compare domain and group

                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(tempIdentity.domain) || string.Equals(domain, tempIdentity.domain, StringComparison.OrdinalIgnoreCase)) {

                    if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(tempIdentity.group) || string.Equals(group, tempIdentity.group, StringComparison.OrdinalIgnoreCase)) {

                        if (sid == null || tempIdentity.sid == null || sid == tempIdentity.sid) {

                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Exact identity objects comparison.
            /// </summary>
            public virtual bool Equals(IGroupIdentity other) {
                return Equals((object)other);
            }

            /// <summary>
            /// Comparator with other identity.
            /// </summary>
            public virtual int CompareTo(IGroupIdentity other) {
                return string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Gets a value indicating whether this is a blank group identity.
            /// </summary>
            public virtual bool Blank {
                get { return string.IsNullOrEmpty(group) && string.IsNullOrEmpty(domain) && sid == null; }
            }

            /// <summary>
            /// Returns a string that represents the current object.
            /// </summary>
            public override string ToString() {
                return string.Format("group: {0}, domain: {1}, sid: {2}", group, domain, sid);
            }

            /// <summary>
            /// Runs only after the SID is final and the name has been parsed, because it overwrites
            /// the parsed group part. For a domain SID (prefix S-1-5-21-) the last dash-separated
            /// field is read as the RID, and a matched RID replaces the group part with a fixed
            /// English name whatever name the lookup returned. For example, S-1-5-21-a-b-c-512
            /// gives "Domain Admins". The domain part is left as parsed, and other RIDs keep the
            /// looked-up name.
            /// </summary>
            private void NormalizeGroupName() {
			
                if ( sid == null ) return;
            
                string sidString = sid.ToString();
            
                if ( sidString.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) ) {
                    try {
                        int sep = sidString.LastIndexOf('-');

                        int rid = int.Parse(sidString.Substring(sep + 1));

                        switch (rid) {
                            case 512:
                                group = "Domain Admins";
                                break;
                            case 513:
                                group = "Domain Users";
                                break;
                            case 514:
                                group = "Domain Guests";
                                break;
                            case 515:
                                group = "Domain Computers";
                                break;
                            case 516:
                                group = "Domain Controllers";
                                break;
                            case 517:
                                group = "Cert Publishers";
                                break;
                            case 518:
                                group = "Schema Admins";
                                break;
                            case 519:
                                group = "Enterprise Admins";
                                break;
                            case 520:
                                group = "Group Policy Creator Owners";
                                break;
                            case 553:
                                group = "RAS and IAS Servers";
                                break;
                        }
                    } catch ( FormatException ) {
					} catch ( OverflowException ) {
					}
                }
            }

            private SecurityIdentifier TryResolveNameWithActiveDirectoryLookup(string name) {

                string domain, group;
                AccountUtils.ParseGroupName(name, out domain, out group);

                if (string.IsNullOrEmpty(group)) return null;
                if (string.IsNullOrEmpty(domain)) return null;

                var realm = ResolveNamesUtils.GetAccountRealm(domain);

                if (realm != null && realm.Type == AccountRealmType.Domain) {

                    // Searches only when the domain resolves to a domain realm. Names without both
                    // a domain and a group part return null before any search.
                    var found = ADAccountManager.GetGroup(group, ADAccountManager.GroupNameSearchType.Name, realm,
                        HCSettings.Instance.ActiveDirectory.LDAPContainer.Value, null);

                    if (found != null) return found.Sid;
                }
                    
                return null;
            }
        }
    
    #endregion
    
    #region Bulk Mailing

        /// <summary>
        /// Represents a user data for bulk mailing.
        /// </summary>
        public sealed class UserBulkMailing : IEquatable<UserBulkMailing> {

            /// <summary>
            /// Gets the user name (in the form DOMAIN\UserName).
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Gets or sets the user display name.
            /// </summary>
            public string DisplayName { get; private set; }

            /// <summary>
            /// Gets or sets the user email address.
            /// </summary>
            public System.Net.Mail.MailAddress Email { get; private set; }

            public UserBulkMailing(string name, string displayName, string email) {

                // An empty string is rejected the same way as null. An address that MailAddress
                // cannot parse throws a FormatException.
                if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
                if (string.IsNullOrEmpty(email)) throw new ArgumentNullException("email");

                Name = name;
                // Without a display name the user name is used, and it also becomes the mail
                // address display name.
                DisplayName = displayName ?? name;

                Email = new System.Net.Mail.MailAddress(email, DisplayName);
            }

            public UserBulkMailing(string name, string email)
                : this(name, null, email) {

            }

            /// <summary>
            /// Equality looks only at the trimmed name, ignoring case, and the e-mail plays no
            /// part. List lookups in the group rely on this.
            /// </summary>
            public bool Equals(UserBulkMailing other) {
                return string.Compare(Name.Trim(), other.Name.Trim(), true) == 0;
            }
        }

        /// <summary>
        /// Represents a group data for bulk mailing.
        /// </summary>
        public sealed class GroupWithUsersBulkMailing : IEnumerable<UserBulkMailing>, IEquatable<GroupWithUsersBulkMailing> {

            /// <summary>
            /// Gets or sets the group name (in the form DOMAIN\GroupName).
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Gets or sets the user email address.
            /// </summary>
            public System.Net.Mail.MailAddress Email { get; set; }

            private List<UserBulkMailing> users = new List<UserBulkMailing>();

            public GroupWithUsersBulkMailing(string name, string email) {
                if (string.IsNullOrEmpty(name)) {
                    throw new ArgumentNullException("name");
                }

                Name = name;
                // An empty e-mail leaves Email null, which callers render as "" or omit.
                if (!string.IsNullOrEmpty(email)) {
                    this.Email = new System.Net.Mail.MailAddress(email, Name);
                }
            }

            /// <summary>
            /// Gets the group users count.
            /// </summary>
            public int Count {
                get {
                    return users.Count;
                }
            }

            /// <summary>
            /// Add a user to the group.
            /// </summary>
            public void AddUser(UserBulkMailing user) {
                if (user == null) {
                    return;
                }

                // List.Remove uses the IEquatable Equals, so any user with the same trimmed,
                // case-insensitive name is replaced. The new entry goes to the end of the list,
                // carrying the new e-mail.
                RemoveUser(user);

                users.Add(user);
            }

            /// <summary>
            /// Add a user to the group.
            /// </summary>
            public void AddUser(string name, string displayName, string email) {
                // An empty name or e-mail, or a malformed address, makes the constructor throw,
                // and the user is then skipped silently.
                try {
                    users.Add(new UserBulkMailing(name, displayName, email));
                } catch {
                    //ignore bad user data
                }
            }

            /// <summary>
            /// Add a user to the group.
            /// </summary>
            public void AddUser(string name, string email) {
                AddUser(name, null, email);
            }

            /// <summary>
            /// Removes all users from the group.
            /// </summary>
            public void ClearUsers() {
                users.Clear();
            }

            /// <summary>
            /// Remove the user from the group.
            /// </summary>
            public int RemoveUser(UserBulkMailing user) {
                if (user == null) {
                    return 0;
                }

                // Removes only the first entry matching by name. The string overload removes every
                // match and returns how many were removed.
                if (!users.Remove(user)) {
                    return 0;
                }

                return 1;
            }

            /// <summary>
            /// Remove a user from the group.
            /// </summary>
            public int RemoveUser(string name) {
                if (string.IsNullOrEmpty(name)) {
                    return 0;
                }

                // Both sides are trimmed and compared ignoring case, and every match is removed.
                return users.RemoveAll((u) => { return string.Compare(u.Name.Trim(), name.Trim(), true) == 0; });
            }

            /// <summary>
            /// Find a user with the given name.
            /// </summary>
            public UserBulkMailing Find(string user) {
                // A whitespace-only name finds nothing.
                if (string.IsNullOrEmpty(user) || user.Trim().Length == 0) {
                    return null;
                }

                return users.Find((u) => { return string.Compare(u.Name.Trim(), user.Trim(), true) == 0; });
            }

            /// <summary>
            /// Returns an enumerator that iterates through a collection of users.
            /// </summary>
            public IEnumerator<UserBulkMailing> GetEnumerator() {
                return users.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return users.GetEnumerator();
            }

            public bool Equals(GroupWithUsersBulkMailing other) {
                // Groups are equal by trimmed, case-insensitive name only. E-mail and users play
                // no part.
                return string.Compare(this.Name.Trim(), other.Name.Trim(), true) == 0;
            }
        }

        /// <summary>
        /// Represents a collection of user groups with their users for bulk mailing purposes.
        /// </summary>
        public sealed class GroupWithUsersBulkMailingCollection : IEnumerable<GroupWithUsersBulkMailing> {

            private readonly List<GroupWithUsersBulkMailing> coll;

            /// <summary>
            /// Initializes a new instance of the <see cref="GroupWithUsersBulkMailingCollection"/> instance.
            /// </summary>
            public GroupWithUsersBulkMailingCollection() {

                coll = new List<GroupWithUsersBulkMailing>();
            }

            /// <summary>
            /// Add a group with users to the collection.
            /// </summary>
            public void Add(GroupWithUsersBulkMailing group) {
                if (group == null) return;

                // IndexOf finds the group through its IEquatable Equals, which compares only
                // trimmed names and ignores case.
                int idx = coll.IndexOf(group);

                if (idx >= 0) {

                    // The stored group takes the incoming e-mail even when that is null. Users are
                    // merged, and an incoming user replaces a stored one with the same trimmed,
                    // case-insensitive name.
                    coll[idx].Email = group.Email;

                    // The incoming users are copied to a list before the loop. When the same group
                    // instance is already stored, AddUser would otherwise change the list being
                    // enumerated.
                    foreach (var usr in group.ToList()) {
                        coll[idx].AddUser(usr);
                    }

                } else {
                    coll.Add(group);
                }
            }

            /// <summary>
            /// Clears the collection.
            /// </summary>
            public void Clear() {
                coll.Clear();
            }

            /// <summary>
            /// Gets the users groups count in the collection.
            /// </summary>
            public int Count {
                get {
                    return coll.Count;
                }
            }

            /// <summary>
            /// Gets the users groups in the collection as a <see cref="Newtonsoft.Json.Linq.JObject"/> array.
            /// </summary>
            /// <param name="emailsString">Emails string of all already checked emails to bulk mail. Enmails should be delimited by [,;\n] chars.</param>
            public Newtonsoft.Json.Linq.JArray GetJSONArray(string emailsString) {

                var response = new Newtonsoft.Json.Linq.JArray();

                // With bulk mail disabled, an empty array is returned without parsing the e-mail
                // string.
                if ( Utils.UserSettings.UI.BulkMailSendSettings.Value == BulkMailListView.Disabled )
                    return response;

                List<string> checkedEmails;
                List<string> checkedNames;
                
                Utils.GetEmailsAndFillNames(emailsString, out checkedEmails, out checkedNames);

                bool showUsers = Utils.UserSettings.UI.BulkMailSendSettings.Value != BulkMailListView.DoNotShowUsers;
                bool showUserEmails = Utils.UserSettings.UI.BulkMailSendSettings.Value == BulkMailListView.ShowUsersWithEmails;

                foreach (var group in coll) {

                    // The trimmed, lower-cased group name is looked up in the checked e-mail list.
                    // A checked group checks all of its users.
                    bool groupChecked = checkedEmails.Contains(group.Name.Trim().ToLower());

                    var node = new Newtonsoft.Json.Linq.JObject(
                        new Newtonsoft.Json.Linq.JProperty("name", group.Name),
                        new Newtonsoft.Json.Linq.JProperty("icon", Utils.GetPathToIcon("group")),
                        new Newtonsoft.Json.Linq.JProperty("text", string.Format("{0}{1}", group.Name, group.Email != null ? " (" + group.Email.Address + ")" : ""))
                    );

                    bool expanded = true;

                    #region users

                    var childUsers = new Newtonsoft.Json.Linq.JArray();

                    // With users hidden, no children are added, so the node becomes a leaf and
                    // stays expanded.
                    if (showUsers) {

                        int checkedCount = 0;

                        foreach (var user in group) {

                            bool userChecked = groupChecked || checkedNames.Contains(user.Name.Trim().ToLower());

                            if (userChecked) checkedCount++;

                            childUsers.Add(new Newtonsoft.Json.Linq.JObject(
                                    new Newtonsoft.Json.Linq.JProperty("name", user.Name),
                                    new Newtonsoft.Json.Linq.JProperty("leaf", true),
                                    new Newtonsoft.Json.Linq.JProperty("checked", userChecked),
                                    new Newtonsoft.Json.Linq.JProperty("icon", Utils.GetPathToIcon("user")),
                                    new Newtonsoft.Json.Linq.JProperty("text", string.Format("{0}{1}", user.Name, showUserEmails ? " (" + user.Email.Address + ")" : "")),
                                    new Newtonsoft.Json.Linq.JProperty("email", user.Email.Address)
                                )
                            );
                        }

                        // A group counts as checked when it has at least one user and every user
                        // is checked.
                        if (!groupChecked && childUsers.Count > 0 && checkedCount == childUsers.Count)
                            groupChecked = true;

                        // The node is expanded when it has no users, or when only some users are
                        // checked. For example, 1 of 3 checked gives expanded, while 0 of 3 or 3
                        // of 3 gives collapsed.
                        expanded = childUsers.Count == 0 || (checkedCount > 0 && checkedCount < childUsers.Count);
                    }

                    #endregion

                    // A group without shown users is marked as a leaf instead of receiving an
                    // empty children array.
                    if (childUsers.Count > 0) node.Add(new Newtonsoft.Json.Linq.JProperty("children", childUsers));
                    else node.Add(new Newtonsoft.Json.Linq.JProperty("leaf", true));

                    node.Add(new Newtonsoft.Json.Linq.JProperty("checked", groupChecked));
                    node.Add(new Newtonsoft.Json.Linq.JProperty("expanded", expanded));
                    node.Add(new Newtonsoft.Json.Linq.JProperty("email", group.Email == null ? "" : group.Email.Address));

                    response.Add(node);
                }

                return response;
            }

            /// <summary>
            /// Finds a group in the collection.
            /// </summary>
            public GroupWithUsersBulkMailing Find(string groupName) {

                if (string.IsNullOrEmpty(groupName)) return null;

                // A throwaway group carries the name so that IndexOf can reuse the name-based
                // equality. Passing a null e-mail skips address parsing.
                var group = new GroupWithUsersBulkMailing(groupName, null);

                int idx = coll.IndexOf(group);

                return idx < 0 ? null : coll[idx];
            }

            /// <summary>
            /// Returns an enumerator that iterates through a collection of groups.
            /// </summary>
            public IEnumerator<GroupWithUsersBulkMailing> GetEnumerator() {
                return coll.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return coll.GetEnumerator();
            }
        }

    #endregion
}
