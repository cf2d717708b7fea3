/*
 * A single-member enum whose only value, Anonymous, is 0.
 */
namespace HttpCommander
{
    public enum AnonymousUserIdentity
    {
        Anonymous
    }
}
