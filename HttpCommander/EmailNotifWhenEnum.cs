/*
 * Two timing choices: OnSessionEnd, which is 0 and the default, and Immediate.
 */
namespace HttpCommander {
    public enum EmailNotifWhenEnum { OnSessionEnd, Immediate };
}
