/*
 * Marks action methods to be left out of the generated Api, and answers whether a given member or
 * type carries that mark.
 */
using System;
using System.Reflection;

// ReSharper disable CheckNamespace
namespace System.Web.Mvc.Sencha.Direct
// ReSharper restore CheckNamespace
{

    /// <summary>
    /// Указывает, что метод экшена не должен представляться в сгенерированном <see cref="Models.Api"/>.
    /// </summary>
    public class DirectMethodIgnoreAttribute : Attribute
    {
        /// <summary>
        /// Возвращает ИСТИНА если в свойстве <paramref name="attrs"/> указан аттрибут <see cref="DirectMethodIgnoreAttribute"/>.
        /// </summary>
        public static bool IsDefined(ICustomAttributeProvider attrs)
        {
            // A null provider is rejected rather than treated as unmarked.
            if (attrs == null) throw new ArgumentNullException("attrs");
            var custom = attrs.GetCustomAttributes(typeof(DirectMethodIgnoreAttribute), true);
            // Any non-empty result counts as marked, so repeating the attribute changes nothing.
            return custom != null && custom.Length > 0;
        }
    }
}
