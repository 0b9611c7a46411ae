/*
 * Looks up a localized resource string by name, falls back to the name itself, and formats it only
 * when arguments are given.
 */
using System.Text;

namespace System.Web.ScriptBuilder
{
	internal class Loc
	{
		internal static string GetString(string name, params object[] args)
		{
			var value = System_Web_ScriptBuilder.ResourceManager.GetString(name);
			if (value == null)
				value = name;

			if (args != null && args.Length > 0)
			{
				return string.Format(value, args);
			}
			return value;
		}
	}
}
