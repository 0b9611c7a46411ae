/*
 * Looks up a resource string by name, uses the name itself when no resource exists, and formats
 * the string with any arguments given.
 */
using System.Web.Mvc.Sencha.Properties;

namespace System.Web.Mvc.Sencha {

    internal class Loc {

        internal static string GetString(string name, params object[] args) {

            string format = Properties.Resources.ResourceManager.GetString(name) ?? name;

            if(args != null && args.Length > 0) {
                return String.Format(format, args);
            }

            return format;
        }
    }
}
