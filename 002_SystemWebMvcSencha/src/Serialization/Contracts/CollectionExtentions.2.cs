/*
 * Looks up reflected members in a collection by name, either to test presence or to fetch the
 * member; the shorter overloads compare case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public static class CollectionExtentions
    {
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName)
        {
            return Contains(@this, memberName, true);
        }
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive)
        {
            // A null collection counts as holding nothing instead of throwing.
            if (@this == null) return false;
            var comparer = caseSensitive 
                ? StringComparison.Ordinal 
                : StringComparison.OrdinalIgnoreCase;

            foreach (var m in @this)
            {
                // The comparison is ordinal and ignores culture: only identical characters match,
                // or characters that differ only in case when caseSensitive is false.
                if (String.Equals(m.Name, memberName, comparer)) return true;
            }
            return false;
        }

        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName)
        {
            return Find(@this, memberName, true);
        }
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive)
        {
            if (@this == null) return null;
            var comparer = caseSensitive
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            foreach (var m in @this)
            {
                // With duplicate names, such as overloads, the first in enumeration order is
                // returned.
                if (String.Equals(m.Name, memberName, comparer)) return m;
            }
            return null;
        }
    }
}
