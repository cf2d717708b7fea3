namespace HttpCommander
{
    /// <summary>Accounts kept in memory, for the control embedded in another site (no Accounts.xml).</summary>
    public class SimpleAccountManager : XmlAccountManager
    {
        /// <summary>
        /// Only the null base argument distinguishes this class from XmlAccountManager; every
        /// behavior is inherited.
        /// </summary>
        public SimpleAccountManager() : base(null)
        {
        }
    }

    /// <summary>Folders kept in memory, for the control embedded in another site (its Folders property).</summary>
    public class SimpleFolderManager : XmlFolderManager
    {
        public SimpleFolderManager() : base(null)
        {
        }
    }
}
