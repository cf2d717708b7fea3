namespace ADManagement
{
    /// <summary>
    /// Occurs at the begging of every user or group is loaded from directory services.
    /// </summary>
    /// <param name="sender">Caller of this event.</param>
    /// <param name="e">Arguments of this event.</param>
    public delegate void ADAccountsProcessLoadEventHandler(object sender, ADAccountsProcessLoadEventArgs e);
}
