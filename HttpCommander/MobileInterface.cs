/*
 * Three choices, Auto, Yes and No; Auto is 0 and the default.
 */
namespace HttpCommander {
    public enum MobileInterface { Auto, Yes, No }
}
