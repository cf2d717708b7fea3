using System;
using System.Diagnostics.CodeAnalysis;

namespace HttpCommander {
    /// <summary>
    /// An LDAP Distinguished Name. The name is parsed once into its components, and
    /// names are compared component by component, ignoring case. A precomputed hash
    /// makes dictionary lookups fast.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    internal struct DistinguishedName : IEquatable<DistinguishedName> {

        // implementation notes:
        //
        // A name is represented by a two dimensional array, where parts[i,0] is the type 
        // (e.g. "CN") and parts[i,1] is the value.
        //
        // For each name a hash is stored, which is a pre-computed exclusive-OR of all the
        // parts of the name. This helps for fast dictionary lookups.

        private string[,] parts;
        private int hash;

        /// <summary>
        /// Construct a new distinguished name by parsing the supplied string into
        /// components with the LdapPath.ParseDN method.
        /// </summary>
        public DistinguishedName(string dn) {
            parts = LdapPath.ParseDN(dn);
            // A struct constructor must assign every field before calling an instance method such
            // as CalculateHash.
            hash = 0;
            hash = CalculateHash();
        }

        public bool Equals(DistinguishedName other) {
            // two instances that were not initialised with the constructor both have
            // a null 'parts' and are treated as equal.

            if (parts == null && other.parts == null) return true;
            if (parts == null || other.parts == null)  return false;

            // rule out most mismatches quickly then check each element

            if (parts.Length != other.parts.Length)         return false;
            if (parts.GetLength(0) != other.parts.GetLength(0))  return false;

            for (int i = 0; i < parts.GetLength(0); i++) {
                if (!(StringComparer.OrdinalIgnoreCase.Equals(parts[i, 0], other.parts[i, 0])))
                    return false;
                if (!(StringComparer.OrdinalIgnoreCase.Equals(parts[i, 1], other.parts[i, 1])))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A default instance keeps hash 0, the same value CalculateHash gives for null parts, so
        /// instances that compare equal always hash equal.
        /// </summary>
        public override int GetHashCode() {
            return hash;
        }

        private int CalculateHash() {
            int result = 0;
            if (parts == null) return result;

            string element;
            int elementHash;
            // foreach walks every type and value of the 2-D array. XOR ignores order, so reordered
            // components collide, which dictionaries tolerate.
            foreach (var item in parts) {
                element = item;
                // Uses the same case-insensitive comparer as Equals. A null element would throw
                // here.
                elementHash = StringComparer.OrdinalIgnoreCase.GetHashCode(element);
                result ^= elementHash;
            }

            return result;
        }
    }
}
