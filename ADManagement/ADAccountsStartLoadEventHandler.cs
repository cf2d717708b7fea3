namespace ADManagement
{
    /// <summary>
    /// Occurs at the start of a loading process of users and groups from directory services.
    /// </summary>
    /// <param name="sender">Caller of this event.</param>
    /// <param name="e">Arguments of this event.</param>
    public delegate void ADAccountsStartLoadEventHandler(object sender, ADAccountsStartLoadEventArgs e);
}
