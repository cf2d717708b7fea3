/*
 * Property display modes: None 0, Table 1 and List 2.
 */
namespace HttpCommander
{
    public enum TypesDisplayProperties
    {
        None = 0,
        Table = 1,
        List = 2
    }
}
