using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;

namespace Lannera.Serialization.Contracts
{
    public static class CollectionExtentions
    {
        /// <summary>
        /// Examines the collection to see if it contains the given member.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="memberName">The name of the desired member.</param>
        /// <returns>A boolean value indicating whether or not the probed member was found.</returns>
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName)
        {
            if (@this == null) throw new NullReferenceException();
            if (memberName == null) throw new ArgumentNullException("memberName");
            return @this.Contains(memberName, true);
        }

        /// <summary>
        /// Examines the collection to see if it contains the given member.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="memberName">The name of the desired member.</param>
        /// <param name="caseSensitive">Whether or not to use case sensitive string comparison when looking for the member.</param>
        /// <returns>A boolean value indicating whether or not the probed member was found.</returns>
        public static bool Contains(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive = true)
        {
            if (@this == null) throw new NullReferenceException();
            if (memberName == null) throw new ArgumentNullException("memberName");

            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var member in @this)
            {
                if (string.Equals(member.Name, memberName, comparison))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Returns first member of given name if one exists, null otherwise.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="memberName">The name of the desired member.</param>
        /// <returns>A MemberInfo object or null.</returns>
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName)
        {
            if (@this == null) throw new NullReferenceException();
            if (memberName == null) throw new ArgumentNullException("memberName");
            return @this.Find(memberName, true);
        }

        /// <summary>
        /// Returns first member of given name if one exists, null otherwise.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="memberName">The name of the desired member.</param>
        /// <param name="caseSensitive">Whether or not to use case sensitive string comparison when looking for the member.</param>
        public static MemberInfo Find(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive = true)
        {
            if (@this == null) throw new NullReferenceException();
            if (memberName == null) throw new ArgumentNullException("memberName");

            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var member in @this)
            {
                if (string.Equals(member.Name, memberName, comparison))
                {
                    return member;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns all members of given name.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="memberName">The name of the desired member.</param>
        /// <returns>All MemberInfos of the given name.</returns>
        public static IEnumerable<MemberInfo> FindAll(this ICollection<MemberInfo> @this, string memberName)
        {
            if (@this == null) throw new NullReferenceException();
            if (memberName == null) throw new ArgumentNullException("memberName");
            return @this.FindAll(memberName, true);
        }

        /// <summary>
        /// Returns all members of given name.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="memberName">The name of the desired member.</param>
        /// <param name="caseSensitive">Whether or not to use case sensitive string comparison when looking for the member.</param>
        public static IEnumerable<MemberInfo> FindAll(this ICollection<MemberInfo> @this, string memberName, bool caseSensitive = true)
        {
            if (@this == null) throw new NullReferenceException();
            if (memberName == null) throw new ArgumentNullException("memberName");

            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var member in @this)
            {
                if (string.Equals(member.Name, memberName, comparison))
                {
                    yield return member;
                }
            }
        }

        /// <summary>
        /// Examines the collection to see if it contains the given type.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="typeName">The name of the desired member.</param>
        /// <returns>A boolean value indicating whether or not the probed type was found.</returns>
        public static bool Contains(this ICollection<TypeInfo> @this, string typeName)
        {
            if (@this == null) throw new NullReferenceException();
            if (typeName == null) throw new ArgumentNullException("typeName");
            return @this.Contains(typeName, true);
        }

        /// <summary>
        /// Examines the collection to see if it contains the given type.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="typeName">The name of the desired member.</param>
        /// <param name="caseSensitive">Whether or not to use case sensitive string comparison when looking for the type.</param>
        /// <returns>A boolean value indicating whether or not the probed type was found.</returns>
        public static bool Contains(this ICollection<TypeInfo> @this, string typeName, bool caseSensitive = true)
        {
            if (@this == null) throw new NullReferenceException();
            if (typeName == null) throw new ArgumentNullException("typeName");

            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var info in @this)
            {
                if (string.Equals(info.Name, typeName, comparison) || string.Equals(info.TypeFullName, typeName, comparison))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns first type of given name if one exists, null otherwise.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="typeName">The name of the desired type.</param>
        public static TypeInfo Find(this ICollection<TypeInfo> @this, string typeName)
        {
            if (@this == null) throw new NullReferenceException();
            if (typeName == null) throw new ArgumentNullException("typeName");
            return @this.Find(typeName, true);
        }

        /// <summary>
        /// Returns first type of given name if one exists, null otherwise.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="typeName">The name of the desired type.</param>
        /// <param name="caseSensitive">Whether or not to use case sensitive string comparison when looking for the type.</param>
        public static TypeInfo Find(this ICollection<TypeInfo> @this, string typeName, bool caseSensitive = true)
        {
            if (@this == null) throw new NullReferenceException();
            if (typeName == null) throw new ArgumentNullException("typeName");

            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var info in @this)
            {
                if (string.Equals(info.Name, typeName, comparison) || string.Equals(info.TypeFullName, typeName, comparison))
                {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns all types of given name.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="typeName">The name of the desired member.</param>
        /// <returns>All TypeInfos of the given name.</returns>
        public static IEnumerable<TypeInfo> FindAll(this ICollection<TypeInfo> @this, string typeName)
        {
            if (@this == null) throw new NullReferenceException();
            if (typeName == null) throw new ArgumentNullException("typeName");
            return @this.FindAll(typeName, true);
        }

        /// <summary>
        /// Returns all types of given name.
        /// </summary>
        /// <param name="this">This collection.</param>
        /// <param name="typeName">The name of the desired member.</param>
        /// <param name="caseSensitive">Whether or not to use case sensitive string comparison when looking for the type.</param>
        public static IEnumerable<TypeInfo> FindAll(this ICollection<TypeInfo> @this, string typeName, bool caseSensitive = true)
        {
            if (@this == null) throw new NullReferenceException();
            if (typeName == null) throw new ArgumentNullException("typeName");

            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (var member in @this)
            {
                if (string.Equals(member.Name, typeName, comparison) || string.Equals(member.TypeFullName, typeName, comparison))
                {
                    yield return member;
                }
            }
        }
    }
}
