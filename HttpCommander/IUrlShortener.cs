/*
 * Internal contract that turns a long URL into a short one.
 */
namespace HttpCommander
{
    interface IUrlShortener
    {
        string GetShortUrl(string longUrl);
    }
}
