namespace ADManagement
{    
    /// <summary>
    /// Occurs every time the coordinate of a user and his groups has to be loaded 
    /// from directory services.
    /// </summary>
    /// <param name="sender">Caller of this event.</param>
    /// <param name="e">Arguments of this event.</param>
    public delegate void ADAccountsCoordinateEventHandler(object sender, ADAccountsCoordinateEventArgs e);
}
