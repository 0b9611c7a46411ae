/*
 * Looks up contract members by name: one method tells whether a member with that name exists, and
 * the other returns it. Both compare names ordinally, case-sensitive by default, and scan in the
 * collection's enumeration order, stopping at the first match.
 */
using System.Collections.Generic;

namespace System.Web.Mvc.Sencha.Serialization.Contracts {

    /// <summary>
    /// Represents the set of extentions on self-created collections.
    /// </summary>
    public static class CollectionExtentions {

        /// <summary>
        /// Determines whether a collection contains a specified member.
        /// </summary>
        /// <param name="this">The collection to locate member in.</param>
        /// <param name="memberName">The name of member to locate.</param>
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName) {

            // This short form always compares case-sensitively.
            return @this.Contains(memberName, true);
        }

        /// <summary>
        /// Determines whether a collection contains a specified member.
        /// </summary>
        /// <param name="this">The collection to locate member in.</param>
        /// <param name="memberName">The name of member to locate.</param>
        /// <param name="caseSensitive">Determines whether the locator must be case sensetive.</param>
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive) {

            // A null collection counts as empty instead of throwing, so a missing member list
            // simply yields false.
            if(@this == null) {
                return false;
            }

            // Ordinal comparison ignores culture. With caseSensitive false, "Name" matches "name",
            // but no culture-specific case folding applies.
            StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            foreach(MemberInfo member in @this) {

                // String.Equals accepts a null memberName without throwing, and then it matches
                // only a member whose Name is also null.
                if(String.Equals(member.Name, memberName, comparison)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Locates the member.
        /// </summary>
        /// <param name="this">The collection to locate member in.</param>
        /// <param name="memberName">The name of member to locate.</param>
        /// <returns>The requested <see cref="MemberInfo"/>.</returns>
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName) {

            return @this.Find(memberName, true);
        }

        /// <summary>
        /// Locates the member.
        /// </summary>
        /// <param name="this">The collection to locate member in.</param>
        /// <param name="memberName">The name of member to locate.</param>
        /// <param name="caseSensitive">Determines whether the locator must be case sensetive.</param>
        /// <returns>The requested <see cref="MemberInfo"/>.</returns>
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive) {

            // Like Contains, this returns null both for a null collection and when no name
            // matches, so the caller cannot tell the two apart.
            if(@this == null) {
                return null;
            }

            StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            // When several members share a name under the chosen comparison, the first one
            // enumerated wins. For example, with "Id" and "ID" and caseSensitive false, whichever
            // comes first is returned.
            foreach(MemberInfo member in @this) {

                if(String.Equals(member.Name, memberName, comparison)) {
                    return member;
                }
            }

            return null;
        }
    }
}
