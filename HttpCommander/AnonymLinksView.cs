/*
 * Link display choices; BothLongAndShortUrls is 0, so it is the default value.
 */
namespace HttpCommander
{
    public enum AnonymLinksView
    {
        OnlyLongUrl = 1,
        OnlyShortUrl = 2,
        BothLongAndShortUrls = 0
    }
}
