namespace HttpCommander
{
    /// <summary>A privilege of an access token: its name (e.g. "SeIncreaseQuotaPrivilege") and attributes.</summary>
    internal class PrivilegeAndAttributes
    {
        internal PrivilegeAndAttributes(string privilege, uint attributes)
        {
            Privilege = privilege;
            Attributes = attributes;
        }

        public string Privilege { get; private set; }

        /// <summary>
        /// Raw attribute bits as given to the constructor; not interpreted here.
        /// </summary>
        public uint Attributes { get; private set; }
    }
}
