using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    /// <summary>
    /// A set of extensional methods wich strengthen basic functionality of built-in collection classes
    /// </summary>
    public static class CollectionExtentions
    {
        /// <summary>
        /// Checks if member list contains descriptor with declared name.
        /// </summary>
        /// <param name="this">A target member descriptors collection</param>
        /// <param name="memberName">A case-sensitive descriptor name to search for.</param>
        /// <returns><c>true</c> if a member with declared name is found</returns>
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName)
        {
            return CollectionExtentions.Contains(@this, memberName, true);
        }

        /// <summary>
        /// Checks if member list contains descriptor with declared name.
        /// </summary>
        /// <param name="this">A target member descriptors collection</param>
        /// <param name="memberName">A case-sensitive descriptor name to search for.</param>
        /// <param name="caseSensitive">Determines whether the search should be case-sensetive</param>
        /// <returns><c>true</c> if a member with declared name is found</returns>
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive)
        {
            if (@this == null)
                return false;

            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (var mem in @this)
            {
                if (string.Equals(mem.Name, memberName, comp))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Searches for specific member descriptor by its name.
        /// </summary>
        /// <param name="this">A target member descriptors collection</param>
        /// <param name="memberName">A case-sensitive descriptor name to search for.</param>
        /// <returns>A member with the specified name if one is found, <c>null</c> otherwise</returns>
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName)
        {
            return CollectionExtentions.Find(@this, memberName, true);
        }

        /// <summary>
        /// Searches for specific member descriptor by its name.
        /// </summary>
        /// <param name="this">A target member descriptors collection</param>
        /// <param name="memberName">A case-sensitive descriptor name to search for.</param>
        /// <param name="caseSensitive">Determines whether the search should be case-sensetive</param>
        /// <returns>A member with the specified name if one is found, <c>null</c> otherwise</returns>
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive)
        {
            if (@this == null)
                return null;

            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (var mem in @this)
            {
                if (string.Equals(mem.Name, memberName, comp))
                    return mem;
            }
            return null;
        }
    }
}
