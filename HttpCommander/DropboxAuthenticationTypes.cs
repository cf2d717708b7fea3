/*
 * Two authentication choices: OAuth1 is 0, the default, and OAuth2 is 1.
 */
namespace HttpCommander
{
    public enum DropboxAuthenticationTypes
    {
        OAuth1 = 0,
        OAuth2 = 1
    }
}
