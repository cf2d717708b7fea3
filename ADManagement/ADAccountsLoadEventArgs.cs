/*
 * Event data for the start, progress and end of a load of user and group accounts from a source
 * path. Each type defaults its account kind to UsersAndGroups, and the constructors that take
 * counts clamp negative counts to zero. The start and end data reject a blank source path. When no
 * user is given, they fall back to the current Windows identity name, or to an empty string if
 * that lookup throws, so User is never null. The end data either reports counts or carries a
 * non-null Error.
 */
#region Using directives
using System;
#endregion Using directives


namespace ADManagement
{
  #region class ADAccountsStartLoadEventArgs

public sealed class ADAccountsStartLoadEventArgs : EventArgs
{
  #region Fields
  private string             sourcePath;
  private string             user;
  private ADAccountsLoadingInfo accountsInfo = ADAccountsLoadingInfo.UsersAndGroups;
  #endregion Fields

  #region Constructors
  public ADAccountsStartLoadEventArgs(ADAccountsLoadingInfo accountsInfo, string sourcePath, string user)
  {
    // A path of only whitespace is rejected too, still as ArgumentNullException.
    if (string.IsNullOrEmpty(sourcePath) || sourcePath.Trim().Length == 0)
      throw new ArgumentNullException("sourcePath");

    // Passing None keeps the default, so AccountsInfo then reads UsersAndGroups.
    if (accountsInfo != ADAccountsLoadingInfo.None)
      this.accountsInfo = accountsInfo;

    this.sourcePath = sourcePath;

    // The try/catch keeps a failing identity lookup from aborting the event; User becomes ""
    // instead.
    if (string.IsNullOrEmpty(user) || user.Trim().Length == 0) {
      try {
        this.user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
      }
      catch {
        this.user = ""; }
    }
    else
      this.user = user;
  }

  public ADAccountsStartLoadEventArgs(ADAccountsLoadingInfo accountInfo,
                                      string sourcePath) : this(accountInfo, sourcePath, null)
  {}

  public ADAccountsStartLoadEventArgs(string sourcePath,
                                      string user) : this(ADAccountsLoadingInfo.UsersAndGroups, sourcePath, user)
  {}

  public ADAccountsStartLoadEventArgs(string sourcePath) : this(ADAccountsLoadingInfo.UsersAndGroups, sourcePath, null)
  {}

  #endregion Constructors

  #region Properties & Indexers
  public ADAccountsLoadingInfo AccountsInfo
  {
    get { return this.accountsInfo; }
  }

  public string SourcePath
  {
    get { return this.sourcePath; }
  }

  public string User
  {
    get { return this.user; }
  }
  #endregion Properties
}
  #endregion class ADAccountsStartLoadEventArgs

  #region class ADAccountsProcessLoadEventArgs

public sealed class ADAccountsProcessLoadEventArgs : EventArgs
{
  #region Fields

  private ADAccountsLoadingInfo accountsInfo = ADAccountsLoadingInfo.UsersAndGroups;

  #endregion Fields

  #region Constructors

  /// <summary>
  /// Both kinds are reported, and the kind stays UsersAndGroups. Example: (-3, 5) gives UsersLoaded
  /// 0, GroupsLoaded 5, AccountsLoaded 5.
  /// </summary>
  public ADAccountsProcessLoadEventArgs(int loadedUsers, int loadedGroups)
  {
    this.UsersLoaded = loadedUsers >= 0 ? loadedUsers : 0;
    this.GroupsLoaded = loadedGroups >= 0 ? loadedGroups : 0;
  }

  /// <summary>
  /// Reports a single kind, so only UsersOnly or GroupsOnly is accepted, and the count lands in the
  /// matching counter while the other stays 0.
  /// </summary>
  public ADAccountsProcessLoadEventArgs(ADAccountsLoadingInfo accountsInfo, int loadedAccounts)
  {
    if (accountsInfo == ADAccountsLoadingInfo.None || accountsInfo == ADAccountsLoadingInfo.UsersAndGroups)
      throw new ArgumentException("Parameter 'accountsInfo' must be ADAccountsLoadingInfo.UsersOnly or ADAccountsLoadingInfo.GroupsOnly", "accountsInfo");

    this.accountsInfo = accountsInfo;

    // Any value reaching the else branch is GroupsOnly, because None and UsersAndGroups were
    // rejected above.
    if (accountsInfo == ADAccountsLoadingInfo.UsersOnly)
      this.UsersLoaded = loadedAccounts >= 0 ? loadedAccounts : 0;
    else
      this.GroupsLoaded = loadedAccounts >= 0 ? loadedAccounts : 0;
  }

  public ADAccountsProcessLoadEventArgs(ADAccountsLoadingInfo accountsInfo) : this(accountsInfo, 0)
  {}

  /// <summary>
  /// Leaves both counters at 0 with kind UsersAndGroups, for callers that fill the counters later
  /// through the setters.
  /// </summary>
  public ADAccountsProcessLoadEventArgs() : base()
  {}

  #endregion Constructors

  #region Properties & Indexers

  public ADAccountsLoadingInfo AccountsInfo
  {
    get { return this.accountsInfo; }
  }

  /// <summary>
  /// Sum of both counters. Example: UsersLoaded 7 and GroupsLoaded 2 give 9.
  /// </summary>
  public int AccountsLoaded
  {
    get { return this.UsersLoaded + this.GroupsLoaded; }
  }

  /// <summary>
  /// The public setters bypass the zero clamp applied by the constructors.
  /// </summary>
  public int UsersLoaded { get; set; }

  public int GroupsLoaded { get; set; }

  #endregion Properties
}
  #endregion class ADAccountsProcessLoadEventArgs


  #region class ADAccountsEndLoadEventArgs

public sealed class ADAccountsEndLoadEventArgs : EventArgs
{
  #region Fields
  private Exception          error = null;
  private int                usersCount = 0;
  private int                groupsCount = 0;
  private string             sourcePath;
  private string             user;
  private ADAccountsLoadingInfo accountsInfo = ADAccountsLoadingInfo.UsersAndGroups;
  #endregion Fields

  #region Constructors

  /// <summary>
  /// Success result for both kinds; Error stays null.
  /// </summary>
  public ADAccountsEndLoadEventArgs
    (int countUsers, int countGroups, string sourcePath, string user)
  {
    if (string.IsNullOrEmpty(sourcePath) || sourcePath.Trim().Length == 0)
      throw new ArgumentNullException("sourcePath");

    this.usersCount = countUsers >= 0 ? countUsers : 0;
    this.groupsCount = countGroups >= 0 ? countGroups : 0;
    this.sourcePath = sourcePath;

    if (string.IsNullOrEmpty(user) || user.Trim().Length == 0) {
      try {
        this.user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
      }
      catch {
        this.user = ""; }
    }
    else
      this.user = user;
  }

  public ADAccountsEndLoadEventArgs(int countUsers, int countGroups, string sourcePath) : this(countUsers, countGroups, sourcePath, null)
  {}

  /// <summary>
  /// Success result for one kind; the counter of the other kind stays 0.
  /// </summary>
  public ADAccountsEndLoadEventArgs
    (ADAccountsLoadingInfo accountsInfo, int countAccounts, string sourcePath, string user)
  {
    if (accountsInfo == ADAccountsLoadingInfo.None || accountsInfo == ADAccountsLoadingInfo.UsersAndGroups)
      throw new ArgumentException("Parameter 'accountsInfo' must be ADAccountsLoadingInfo.UsersOnly or ADAccountsLoadingInfo.GroupsOnly",
                                  "accountsInfo");

    if (string.IsNullOrEmpty(sourcePath) || sourcePath.Trim().Length == 0)
      throw new ArgumentNullException("sourcePath");

    this.sourcePath = sourcePath;
    this.accountsInfo = accountsInfo;

    // Only UsersOnly or GroupsOnly can reach here, so the else branch means GroupsOnly.
    if (accountsInfo == ADAccountsLoadingInfo.UsersOnly)
      this.usersCount = countAccounts >= 0 ? countAccounts : 0;
    else
      this.groupsCount = countAccounts >= 0 ? countAccounts : 0;

    if (string.IsNullOrEmpty(user) || user.Trim().Length == 0) {
      try {
        this.user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
      }
      catch {
        this.user = ""; }
    }
    else
      this.user = user;
  }

  public ADAccountsEndLoadEventArgs(ADAccountsLoadingInfo accountsInfo, int countAccounts, string sourcePath)
   : this(accountsInfo, countAccounts, sourcePath, null)
  {}

  /// <summary>
  /// Failure result. Only None is rejected here, so UsersAndGroups is allowed, and both counts stay
  /// 0.
  /// </summary>
  public ADAccountsEndLoadEventArgs
    (ADAccountsLoadingInfo accountsInfo, Exception error, string sourcePath, string user)
  {
    if (accountsInfo == ADAccountsLoadingInfo.None)
      throw new ArgumentNullException("accountsInfo");

    if (error == null)
      throw new ArgumentNullException("error");

    if (string.IsNullOrEmpty(sourcePath) || sourcePath.Trim().Length == 0)
      throw new ArgumentNullException("sourcePath");

    this.accountsInfo = accountsInfo;
    this.error = error;
    this.sourcePath = sourcePath;

    if (string.IsNullOrEmpty(user) || user.Trim().Length == 0) {
      try {
        this.user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
      }
      catch {
        this.user = ""; }
    }
    else
      this.user = user;
  }

  public ADAccountsEndLoadEventArgs(ADAccountsLoadingInfo accountsInfo, Exception error, string sourcePath)
   : this(accountsInfo, error, sourcePath, null)
  {}

  /// <summary>
  /// Failure of a load of both kinds.
  /// </summary>
  public ADAccountsEndLoadEventArgs(Exception error, string sourcePath, string user)
   : this(ADAccountsLoadingInfo.UsersAndGroups, error, sourcePath, user)
  {}

  public ADAccountsEndLoadEventArgs(Exception error, string sourcePath) : this(ADAccountsLoadingInfo.UsersAndGroups, error, sourcePath)
  {}

  #endregion Constructors

  #region Properties & Indexers
  public ADAccountsLoadingInfo AccountsInfo
  {
    get { return this.accountsInfo; }
  }

  /// <summary>
  /// Non-null only when built by a constructor that takes an exception, which tells a failed load
  /// from a successful one.
  /// </summary>
  public Exception Error
  {
    get { return this.error; }
  }

  /// <summary>
  /// Zero for a failure result, since those constructors never set the counts.
  /// </summary>
  public int AccountsCount
  {
    get { return this.usersCount + this.groupsCount; }
  }

  public int UsersCount
  {
    get { return this.usersCount; }
  }

  public int GroupsCount
  {
    get { return this.groupsCount; }
  }

  public string SourcePath
  {
    get { return this.sourcePath; }
  }

  public string User
  {
    get { return this.user; }
  }
  #endregion Properties
}
  #endregion class ADAccountsEndLoadEventArgs
}
