namespace HttpCommander
{
    /// <summary>What a licence key allows: the number of users (-1: any number).</summary>
    public class LicenseInfo
    {
        public int UserCount { get; set; }
    }
}
