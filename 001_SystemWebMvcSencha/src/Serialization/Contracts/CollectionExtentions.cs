/*
 * Name lookups over MemberInfo collections. Each is a linear ordinal scan that stops at the first
 * member whose name matches, and it is case-sensitive unless asked otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public static class CollectionExtentions
    {
        /// <summary>
        /// Case-sensitive by default.
        /// </summary>
        public static Boolean Contains(this ICollection<MemberInfo> @this, String memberName)
        {
            return @this.Contains(memberName, true);
        }

        public static Boolean Contains(this ICollection<MemberInfo> @this, String memberName, Boolean caseSensitive)
        {
            // A null collection counts as empty instead of throwing.
            if (@this == null)
            {
                return false;
            }
            // Example: "name" matches a member called Name only when caseSensitive is false.
            StringComparison comparisonType = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (MemberInfo item in @this)
            {
                if (String.Equals(item.Name, memberName, comparisonType))
                    return true;
            }
            return false;
        }

		public static MemberInfo Find(this ICollection<MemberInfo> @this, String memberName)
		{
			return @this.Find(memberName, true);
		}

		/// <summary>
		/// Returns the first matching member in enumeration order, or null if none matches or the
		/// collection is null.
		/// </summary>
		public static MemberInfo Find(this ICollection<MemberInfo> @this, String memberName, Boolean caseSensitive)
        {
            if (@this == null)
            {
                return null;
            }
            StringComparison comparisonType = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (MemberInfo item in @this)
            {
                if (String.Equals(item.Name, memberName, comparisonType))
                    return item;
            }
            return null;
        }
    }
}
