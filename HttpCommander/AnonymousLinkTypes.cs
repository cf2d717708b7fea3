/*
 * Three anonymous link kinds: Download 0, Upload 1, PublicFolder 2.
 */
namespace HttpCommander
{
    public enum AnonymousLinkTypes
    {
        Download = 0,
        Upload = 1,
        PublicFolder = 2
    }
}
