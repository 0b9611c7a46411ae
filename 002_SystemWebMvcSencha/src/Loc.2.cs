/*
 * Looks up a message by resource name in the assembly's compiled resources and optionally formats
 * it with arguments.
 */
using System;
using System.Linq;
using System.Resources;
using System.Web.Mvc.Sencha.Properties;

namespace System.Web.Mvc.Sencha {
    /// <summary>
    ///     Represents a localized language (Loc) resource string.
    /// </summary>
    internal class Loc {
        #region Methods

        /// <summary>
        ///     Retrieves a  string from the pre-compiled localized language resources.
        /// </summary>
        /// <param name="name">
        ///     The string reference name.
        /// </param>
        /// <param name="args">Any formatting arguments.</param>
        /// <returns>
        ///     The localized string for the current culture.
        /// </returns>
        internal static string GetString(String name, params object[] args) {
            // The lookup uses the current UI culture; when no resource exists, the name itself
            // becomes the text, so a missing entry shows its key rather than null.
            String format = Resources.ResourceManager.GetString(name) ?? name;

            // Formatting happens only with at least one argument, so text containing braces is
            // returned untouched when no arguments are given.
            return (args != null && args.Length > 0) ? String.Format(format, args) : format;
        }

        #endregion
    }
}
