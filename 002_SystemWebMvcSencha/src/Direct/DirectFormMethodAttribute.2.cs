/*
 * Marks an action method as taking its values from the posted form instead of direct parameters,
 * and answers whether a member carries that mark; the attribute may only be placed on methods.
 */
using System;
using System.Reflection;

// ReSharper disable once CheckNamespace
namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Обозначает, что метод экшена не может принимать параметры напрпямую, а принимает значения из Form.Post
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DirectFormMethodAttribute : Attribute
    {
        /// <summary>
        /// Возвращает ИСТИНА если в свойстве <paramref name="attrs"/> указан аттрибут <see cref="DirectFormMethodAttribute"/>.
        /// </summary>
        public static bool IsDefined(ICustomAttributeProvider attrs)
        {
            if (attrs == null) throw new ArgumentNullException("attrs");
            // Passing true asks the provider to also report the attribute from inherited
            // declarations.
            var custom = attrs.GetCustomAttributes(typeof(DirectFormMethodAttribute), true);
            return custom != null && custom.Length > 0;
        }
    }
}
