/*
 * Declares a single deep-copy operation that takes another IDeepCopy instance.
 */
namespace HttpCommander.cfg
{
    public interface IDeepCopy
    {
        void DeepCopy(IDeepCopy other);
    }
}
