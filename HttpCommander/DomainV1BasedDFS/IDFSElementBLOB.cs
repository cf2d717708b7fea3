/*
 * Declares a contract for an element blob that reports its name and its DFSBLOBDataTypes kind.
 */
namespace HttpCommander.DomainV1BasedDFS
{
    public interface IDFSElementBLOB
    {
        System.String ElementBLOBName();
        DFSBLOBDataTypes ElementBLOBType();
    }
}
