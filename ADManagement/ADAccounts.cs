using System;
using System.Management;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ADManagement
{
  #region Собственно, данные

/// <summary>
/// Serializable container of loaded users and groups. Both lists are public and start empty, so
/// they are never null after construction.
/// </summary>
[Serializable()] public sealed class ADAccounts
{
  #region Fields & Constants

  public List<ADUser> ADUsers;
  public List<ADGroup> ADGroups;

  #endregion Fields & Constants

  #region Constructor

  public ADAccounts()
  {
    this.ADUsers = new List<ADUser>();
    this.ADGroups = new List<ADGroup>();
  }

  #endregion Constructor

  #region Methods

  /// <summary>
  /// Returns the first group whose SID string matches, ignoring case. Returns null for a null or
  /// empty sid or when nothing matches; groups with a null Sid never match.
  /// </summary>
  public ADGroup FindGroupBySid(string sid)
  {
    if (string.IsNullOrEmpty(sid))
      return null;
    else
      return this.ADGroups.Find(
                delegate(ADGroup g)
                { return g.Sid != null && g.Sid.Equals(sid, StringComparison.OrdinalIgnoreCase); });
  }

  /// <summary>
  /// Same rules as FindGroupBySid, matched on the distinguished name instead.
  /// </summary>
  public ADGroup FindGroupByDN(string dn)
  {
    if (string.IsNullOrEmpty(dn))
      return null;
    else
      return this.ADGroups.Find(
                delegate(ADGroup g)
                { return g.DistinguishedName != null && g.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase); });
  }

  public ADUser FindUser(string name)
  {
    // Culture-sensitive, case-insensitive match on Name that returns the first hit. A null name
    // matches an account whose Name is null.
    return this.ADUsers.Find(delegate(ADUser u) { return 0 == string.Compare(u.Name, name, true); });
  }

  /// <summary>
  /// First user whose SID string matches, ignoring case. Returns null for empty input or no match.
  /// </summary>
  public ADUser FindUserBySid(string sid)
  {
    if (string.IsNullOrEmpty(sid))
      return null;
    else
      return this.ADUsers.Find(
                delegate(ADUser u)
                { return u.Sid != null && u.Sid.Equals(sid, StringComparison.OrdinalIgnoreCase); });
  }

  public ADUser FindUserByDN(string dn)
  {
    if (string.IsNullOrEmpty(dn))
      return null;
    else
      return this.ADUsers.Find(
                delegate(ADUser u)
                { return u.DistinguishedName != null && u.DistinguishedName.Equals(dn, StringComparison.OrdinalIgnoreCase); });
  }

  #endregion Methods
}

  #endregion Собственно, данные


  #region Класс ADAccount

/// <summary>
/// Base for users and groups. Sid and ObjectSid move together: either both are null, or Sid is the
/// string the SecurityIdentifier was built from.
/// </summary>
[Serializable()] public abstract class ADAccount : IEquatable<ADAccount>, IComparable<ADAccount>
{
  #region Fields
  private string sid = null;
  private SecurityIdentifier objectSid = null;
  #endregion Fields

  #region Properties
  public string Sid
  {
    get { return this.sid; }
    // A value that SecurityIdentifier rejects is swallowed and clears both fields. An invalid
    // assignment therefore leaves Sid null instead of keeping the previous value.
    set
    {
      if (!string.IsNullOrEmpty(value)) {
        try {
          // Parsed first, so sid is stored only once the string is known to be a valid SID.
          this.objectSid = new SecurityIdentifier(value);
          this.sid = value;
          return;
        }
        catch {
        }
      }

      this.sid = null;
      this.objectSid = null;
    }
  }

  public string Name { get; set; }

  public string Email { get; set; }

  public string CustomField { get; set; }

  public SecurityIdentifier ObjectSid
  {
    get { return this.objectSid; }
  }

  public string DistinguishedName { get; set; }
  #endregion Properties

  #region Constructors
  /// <summary>
  /// Leaves Sid, ObjectSid and Name null; Equals then compares such an account by name.
  /// </summary>
  protected ADAccount() { }

  protected ADAccount(string sid, string name, string mail, string customField)
  {
    if (string.IsNullOrEmpty(sid))
      throw new ArgumentNullException("sid");

    // The setter swallows parse errors, so the check below is what turns a malformed SID string
    // into an ArgumentException.
    this.Sid = sid;

    if (this.objectSid == null)
      throw new ArgumentException("sid");

    if (string.IsNullOrEmpty(name))
      throw new ArgumentNullException("name");

    this.Name = name;
    this.Email = mail;
    this.CustomField = customField;
  }

  protected ADAccount(string sid, string name) : this(sid, name, null, null) {}

  protected ADAccount(byte[] sid, string name, string mail, string customField)
  {
    if (sid == null || sid.Length == 0)
      throw new ArgumentNullException("sid");

    // Reads a binary SID starting at offset 0. The string form is taken from it, so both fields
    // agree.
    this.objectSid = new SecurityIdentifier(sid, 0);

    if (this.objectSid == null)
      throw new ArgumentException("sid");

    this.sid = this.objectSid.Value;

    if (string.IsNullOrEmpty(name))
      throw new ArgumentNullException("name");

    this.Name = name;
    this.Email = mail;
    this.CustomField = customField;
  }

  protected ADAccount(byte[] sid, string name) : this(sid, name, null, null) {}

  protected ADAccount(SecurityIdentifier sid, string name, string mail, string customField)
  {
    if (sid == null)
      throw new ArgumentNullException("sid");

    this.objectSid = sid;
    this.sid = this.objectSid.Value;

    if (string.IsNullOrEmpty(name))
      throw new ArgumentNullException("name");

    this.Name = name;
    this.Email = mail;
    this.CustomField = customField;
  }

  protected ADAccount(SecurityIdentifier sid, string name) : this(sid, name, null, null) {}
  #endregion Constructors

  #region Methods
  /// <summary>
  /// Returns null when Email is empty or MailAddress rejects it; Name becomes the display name.
  /// </summary>
  public System.Net.Mail.MailAddress GetEmailAddress()
  {
    if (string.IsNullOrEmpty(this.Email))
      return null;

    try {
      return new System.Net.Mail.MailAddress(this.Email, this.Name);
    }
    catch {
      return null; }
  }

  #region IEquatable<ADAccount> Members

  /// <summary>
  /// Implements the IEquatable<ADAccount> interface.
  /// If both ADAccount objects contain a SecurityIdentifier object,
  /// returns true if both SecurityIdentifier objects are the same,
  /// otherwise compares the names, ignoring case.
  /// </summary>
  public bool Equals(ADAccount other)
  {
    // SIDs decide only when both sides have one. An account built with the parameterless
    // constructor equals any account with the same name, whatever that account's SID.
    if(this.ObjectSid == null || other.ObjectSid == null)
      return string.Compare(this.Name, other.Name, true) == 0;
    else
      return string.Compare(this.Sid, other.Sid, true) == 0;
  }

  #endregion IEquatable<ADAccount> Members

  #region IComparable<ADAccount> Members

  /// <summary>
  /// Implements the IComparable<ADAccount> interface.
  /// Returns information regarding the comparison between object and other memeber:
  ///   0   - objects is equal;
  ///   1   - object is greater than other;
  ///   -1  - object is less than other.
  /// Object type: ADAccount.
  /// </summary>
  public int CompareTo(ADAccount other)
  {
    // Orders by name only, ignoring case. Two accounts with different SIDs and the same name
    // compare as 0.
    return string.Compare(this.Name, other.Name, true);
  }

  #endregion IComparable<ADAccount> Members

  #endregion Methods
}
  #endregion  Класс ADAccount

  #region Класс ADUser

[Serializable()] public sealed class ADUser : ADAccount, IEquatable<ADUser>, IComparable<ADUser>
{
  #region Fields & Constants
  /// <summary>
  /// Starts empty for every constructor.
  /// </summary>
  public List<string> Groups = new List<string>();
  #endregion Fields & Constants

  #region Properties
  public string HomeFolder { get; set; }
  #endregion Properties

  #region Constructors
  public ADUser() : base() { }

  public ADUser(string sid, string name, string mail, string customField, string homeFolder) : base(sid, name, mail, customField)
  {
    this.HomeFolder = homeFolder;
  }

  /// <summary>
  /// HomeFolder, Email and CustomField stay null.
  /// </summary>
  public ADUser(string sid, string name) : base(sid, name) { }

  public ADUser(byte[] sid, string name, string mail, string customField, string homeFolder) : base(sid, name, mail, customField)
  {
    this.HomeFolder = homeFolder;
  }

  public ADUser(byte[] sid, string name) : base(sid, name) { }

  public ADUser(SecurityIdentifier sid, string name, string mail, string customField, string homeFolder) : base(sid, name, mail, customField)
  {
    this.HomeFolder = homeFolder;
  }

  public ADUser(SecurityIdentifier sid, string name) : base(sid, name) { }
  #endregion Constructors

  #region Methods
  #region IEquatable<ADUser> Members

  /// <summary>
  /// Implements the IEquatable<ADUser> interface.
  /// If both ADUser objects contain a SecurityIdentifier object,
  /// returns true if both SecurityIdentifier objects are the same,
  /// otherwise compares the names, ignoring case.
  /// </summary>
  public bool Equals(ADUser other)
  {
    return base.Equals(other);
  }

  #endregion IEquatable<ADUser> Members

  #region IComparable<ADUser> Members

  /// <summary>
  /// Implements the IComparable<ADUser> interface.
  /// Returns information regarding the comparison between object and other memeber:
  ///   0   - obj is equal;
  ///   1   - object is greater than other;
  ///   -1  - object is less than other.
  /// Object type: ADUser.
  /// </summary>
  public int CompareTo(ADUser other)
  {
    return base.CompareTo(other);
  }

  #endregion IComparable<ADUser> Members

  #endregion Methods
}
  #endregion  Класс ADUser

  #region Класс ADGroup

[Serializable()] public sealed class ADGroup : ADAccount, IEquatable<ADGroup>, IComparable<ADGroup>
{
  #region Fields & Constants
  public List<string> Users = new List<string>();
  #endregion Fields & Constants

  #region Constructors
  public ADGroup() : base() { }

  public ADGroup(string sid, string name, string mail, string customField) : base(sid, name, mail, customField) { }

  public ADGroup(string sid, string name) : base(sid, name) { }

  public ADGroup(byte[] sid, string name, string mail, string customField) : base(sid, name, mail, customField) { }

  public ADGroup(byte[] sid, string name) : base(sid, name) { }

  public ADGroup(SecurityIdentifier sid, string name, string mail, string customField) : base(sid, name, mail, customField) { }

  public ADGroup(SecurityIdentifier sid, string name) : base(sid, name) { }
  #endregion Constructors

  #region Methods
  #region IEquatable<ADGroup> Members

  /// <summary>
  /// Implements the IEquatable<ADGroup> interface.
  /// If both ADGroup objects contain a SecurityIdentifier object,
  /// returns true if both SecurityIdentifier objects are the same,
  /// otherwise compares the names, ignoring case.
  /// </summary>
  public bool Equals(ADGroup other)
  {
    return base.Equals(other);
  }

  #endregion IEquatable<ADGroup> Members

  #region IComparable<ADGroup> Members

  /// <summary>
  /// Implements the IComparable<ADGroup> interface.
  /// Returns information regarding the comparison between object and other memeber:
  ///   0   - objects is equal;
  ///   1   - object is greater than other;
  ///   -1  - object is less than other.
  /// Object type: ADGroup.
  /// </summary>
  public int CompareTo(ADGroup other)
  {
    return base.CompareTo(other);
  }

  #endregion IComparable<ADGroup> Members

  #endregion Methods
}

  #endregion  Класс ADGroup
}
