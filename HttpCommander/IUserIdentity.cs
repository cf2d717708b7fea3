/*
 * User identity contract: Name, Anonymous, Blank and weak equality, plus full equality and
 * ordering.
 */
using System;

namespace HttpCommander
{
    public interface IUserIdentity : IEquatable<IUserIdentity>, IComparable<IUserIdentity>
    {
        String Name { get; }
        Boolean Anonymous { get; }
        Boolean Blank { get; }

        Boolean EqualsWeak(IUserIdentity other);
    }
}
