/*
 * Declares an internal callback type that takes one string and returns nothing.
 */
namespace HttpCommander
{
    internal delegate void UserCallBack(string data);
}
