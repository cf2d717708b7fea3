/*
 * Three version modes: None 0, CheckOut 1 and Standard 2.
 */
namespace HttpCommander
{
    public enum FileVersionsTypes
    {
        None = 0,
        CheckOut = 1,
        Standard = 2
    }
}
