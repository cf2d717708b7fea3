/*
 * Event data carrying two settable account counters; neither value is checked, so any int,
 * including a negative one, is passed through unchanged.
 */
#region Using directives
using System;
#endregion Using directives


namespace ADManagement
{
  #region class ADAccountsCoordinateEventArgs

public sealed class ADAccountsCoordinateEventArgs : EventArgs
{
  #region Constructors

  public ADAccountsCoordinateEventArgs() : base()
  {}

  #endregion Constructors

  #region Properties & Indexers

  public int ViewedAccounts { get; set; }

  public int CoordinatedAccounts { get; set; }

  #endregion Properties
}
  #endregion class ADAccountsCoordinateEventArgs
}
