using System.Security.Principal;

namespace ADManagement
{
    /// <summary>
    /// Occurs at the end of loading an active directory user or group.
    /// </summary>
    /// <param name="sender">Caller of this event.</param>
    /// <param name="e">Arguments of this event.</param>
    public delegate void ADAccountsEndLoadEventHandler(object sender, ADAccountsEndLoadEventArgs e);
}
