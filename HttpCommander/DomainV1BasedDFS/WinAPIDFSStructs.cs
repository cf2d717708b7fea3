namespace HttpCommander.DomainV1BasedDFS
{
    /// <summary>
    /// Zero is Unknown, so a default value reads as unrecognised.
    /// </summary>
    public enum DFSBLOBDataTypes
    {
        Unknown = 0,
        // Data Types from Namespace Manager
        SiteInformationBLOB = 1,
        // Data Types from DFS Admin
        DFSNamespaceRootBLOB = 2,
        DFSNamespaceLinkBLOB = 3
    }

    /// <summary>
    /// Constant definitions.
    /// </summary>
    [System.Flags]
    public enum DFSStorageStates
    {
        /// <summary>
        /// Zero means no state bit is set; test the other bits individually.
        /// </summary>
        Undefined = 0,
        DFS_STORAGE_STATE_OFFLINE = 0x00000001,     // The storage is offline.
        DFS_STORAGE_STATE_ONLINE = 0x00000002,     // The storage is online.
        DFS_STORAGE_STATE_ACTIVE = 0x00000004      // The storage has been activated for use. 
    }

    // DFS root responses to priority class parameter of DFS client referral.
    public enum DFSTargetPriorityClasses
    {
        /// <summary>
        /// Zero is the normal site-cost class, so an unset value means that class.
        /// </summary>
        DFS_TARGET_PRIORITY_CLASS_SITE_COST_NORMAL = 0,
        DFS_TARGET_PRIORITY_CLASS_GLOBAL_HIGH = 1,
        DFS_TARGET_PRIORITY_CLASS_SITE_COST_HIGH = 2,
        DFS_TARGET_PRIORITY_CLASS_SITE_COST_LOW = 3,
        DFS_TARGET_PRIORITY_CLASS_GLOBAL_LOW = 4
    };

    /// <summary>
    /// Not flags: OFFLINE (3) equals OK|RESERVED (1|2), so compare whole values, never test bits.
    /// </summary>
    public enum DFSVolumeStates
    {
        Undefined = 0,
        DFS_VOLUME_STATE_OK = 0x00000001,     // The volume is okay.
        RESERVED = 0x00000002,     // This value is reserved for system use.
        DFS_VOLUME_STATE_OFFLINE = 0x00000003,     // The volume is offline.
        DFS_VOLUME_STATE_ONLINE = 0x00000004      // The volume is online.
    }
}
