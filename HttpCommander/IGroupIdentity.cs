/*
 * Group identity contract: Name, Blank and a weak equality test, plus full equality and ordering.
 */
using System;

namespace HttpCommander
{
    public interface IGroupIdentity : IEquatable<IGroupIdentity>, IComparable<IGroupIdentity>
    {
        String Name { get; }
        Boolean Blank { get; }
        Boolean EqualsWeak(IGroupIdentity other);
    }
}
