/*
 * Minifies JavaScript or CSS through one of two shared compressor instances, each driven by a
 * string-to-string settings dictionary. The "kind" entry picks js or css; it defaults to js, is
 * compared case-insensitively, and any other value throws. Every other option is read through the
 * TryParse helpers, which return a built-in default when the key is absent or its text doesn't
 * parse. Messages from the compressor are passed to the optional logger one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.Web.ScriptBuilder
{
	public abstract class ScriptCompressor
	{
		/// <summary>
		/// The static constructor creates both instances once and they are shared, and Compress
		/// keeps no state between calls.
		/// </summary>
		public static ScriptCompressor AjaxMinifier { get; private set; }
		public static ScriptCompressor YuiCompressor { get; private set; }
		/// <summary>
		/// None is simply null rather than a pass-through instance.
		/// </summary>
		public static ScriptCompressor None { get { return null; } }

		static ScriptCompressor()
		{
			AjaxMinifier = new InternalAjaxMinifier();
			YuiCompressor = new InternalYuiCompressor();
		}

		/// <summary>
		/// For example, "true" or "False" parse through bool.TryParse, while "yes" or "1" fall back
		/// to the default.
		/// </summary>
		private static bool TryParseBool(Dictionary<string, string> settings, string key, bool defaultValue)
		{
			string value;
			if (!settings.TryGetValue(key, out value))
				return defaultValue;

			bool result;
			if (!bool.TryParse(value, out result))
				return defaultValue;

			return result;
		}

		private static int TryParseInt(Dictionary<string, string> settings, string key, int defaultValue)
		{
			string value;
			if (!settings.TryGetValue(key, out value))
				return defaultValue;

			int result;
			if (!int.TryParse(value, out result))
				return defaultValue;

			return result;
		}

		private static string TryGetString(Dictionary<string, string> settings, string key, string defaultValue)
		{
			string value;
			if (!settings.TryGetValue(key, out value))
				return defaultValue;

			return value;
		}

		private static CultureInfo TryParseCulture(Dictionary<string, string> settings, string key, CultureInfo defaultValue)
		{
			string value;
			if (!settings.TryGetValue(key, out value))
				return defaultValue;

			try
			{
				// An unknown culture name throws an ArgumentException-derived exception, which is
				// caught below so the default is used.
				CultureInfo result = CultureInfo.GetCultureInfo(value);

				return result != null ? result : defaultValue;
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}
		}
		private static Text.Encoding TryParseEncoding(Dictionary<string, string> settings, string key, Text.Encoding defaultValue)
		{
			string value;
			if (!settings.TryGetValue(key, out value))
				return defaultValue;

			try
			{
				// An unknown encoding name throws ArgumentException, so the default is returned.
				Text.Encoding result = Text.Encoding.GetEncoding(value);

				return result != null ? result : defaultValue;
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}
		}
		private static EnumT TryParseEnum<EnumT>(Dictionary<string, string> settings, string key, EnumT defaultValue)
		{
			string value;
			if (!settings.TryGetValue(key, out value))
				return defaultValue;

			try
			{
				// Parsing ignores case, so "crunchall" gives LocalRenaming.CrunchAll, and a name
				// that doesn't match throws ArgumentException and returns the default.
				EnumT result = (EnumT)Enum.Parse(typeof(EnumT), value, true);

				return result;
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// The settings must not be null because each implementation reads "kind" from them, while
		/// the logger may be null.
		/// </summary>
		public abstract string Compress(string code, Dictionary<string, string> settings, Action<string> logger);

		class InternalAjaxMinifier : ScriptCompressor
		{
			public override string Compress(string code, Dictionary<string, string> settings, Action<string> logger)
			{
				string kind = "js";
				if (settings.ContainsKey("kind")) kind = settings["kind"];

				

				var minifier = new Microsoft.Ajax.Utilities.Minifier();

				// For js, unless the settings override them, the defaults rename all locals, emit
				// a single line and strip debug statements.
				if (String.Equals(kind, "js", StringComparison.InvariantCultureIgnoreCase))
				{
					var jsSettings = new Microsoft.Ajax.Utilities.CodeSettings
					{
						CollapseToLiteral = TryParseBool(settings, "CollapseToLiteral", true),
						CombineDuplicateLiterals = TryParseBool(settings, "CombineDuplicateLiterals", false),
						EvalTreatment = TryParseEnum(settings, "EvalTreatment", Microsoft.Ajax.Utilities.EvalTreatment.Ignore),
						IndentSize = TryParseInt(settings, "IndentSize", 4),
						InlineSafeStrings = TryParseBool(settings, "InlineSafeStrings", true),
						LocalRenaming = TryParseEnum(settings, "LocalRenaming", Microsoft.Ajax.Utilities.LocalRenaming.CrunchAll),
						MacSafariQuirks = TryParseBool(settings, "MacSafariQuirks", true),
						MinifyCode = TryParseBool(settings, "MinifyCode", true),
						OutputMode = TryParseEnum(settings, "OutputMode", Microsoft.Ajax.Utilities.OutputMode.SingleLine),
						PreserveFunctionNames = TryParseBool(settings, "PreserveFunctionNames", false),
						RemoveFunctionExpressionNames = TryParseBool(settings, "RemoveFunctionExpressionNames", true),
						RemoveUnneededCode = TryParseBool(settings, "RemoveUnneededCode", true),
						StripDebugStatements = TryParseBool(settings, "StripDebugStatements", true)
					};

					code = minifier.MinifyJavaScript(code, jsSettings);

					// Errors the minifier collected are reported after minification, and the
					// output is returned even when errors exist.
					if(logger != null)
						foreach(var err in minifier.Errors)
							logger(err);
						
				}
				else if (String.Equals(kind, "css", StringComparison.InvariantCultureIgnoreCase))
				{
					var cssSettings = new Microsoft.Ajax.Utilities.CssSettings
					{
						ColorNames = TryParseEnum(settings, "ColorNames", Microsoft.Ajax.Utilities.CssColor.Strict),
						CommentMode = TryParseEnum(settings, "CommentMode", Microsoft.Ajax.Utilities.CssComment.Important),
						ExpandOutput = TryParseBool(settings, "ExpandOutput", false),
						IndentSpaces = TryParseInt(settings, "IndentSpaces", 4),
						Severity = TryParseInt(settings, "Severity", 1),
						TermSemicolons = TryParseBool(settings, "TermSemicolons", false)
					};

					code = minifier.MinifyStyleSheet(code, cssSettings);

					if (logger != null)
						foreach (var err in minifier.Errors)
							logger(err);
				}
				else
				{
					throw new InvalidOperationException(
						Loc.GetString("Exception_ScriptCompressorUnknownScriptKind", kind));
				}

				return code;
			}
		}

		class InternalYuiCompressor : ScriptCompressor
		{
			public override string Compress(string code, Dictionary<string, string> settings, Action<string> logger)
			{
				string kind = "js";
				if(settings.ContainsKey("kind")) kind = settings["kind"];

				if (String.Equals(kind, "js", StringComparison.InvariantCultureIgnoreCase))
				{
					// The arguments are positional: verbose logging, the encoding (system default
					// if unset), the thread culture (en-GB if unset), whether eval is ignored, and
					// a final null argument.
					Yahoo.Yui.Compressor.JavaScriptCompressor compressor = new Yahoo.Yui.Compressor.JavaScriptCompressor(
						code,
						TryParseBool(settings, "isVerboseLogging", true),
						TryParseEncoding(settings, "encoding", Text.Encoding.Default),
						TryParseCulture(settings, "threadCulture", CultureInfo.CreateSpecificCulture("en-GB")),
						TryParseBool(settings, "isEvalIgnored", false),
						null);

					code = compressor.Compress(
						TryParseBool(settings, "isObfuscateJavascript", true),
						TryParseBool(settings, "preserveAllSemicolons", false),
						TryParseBool(settings, "disableOptimizations", false),
						TryParseInt(settings, "lineBreakPosition", -1));

					// Messages reach the logger only when the compressor's reporter is a
					// CustomErrorReporter, and any other reporter type is skipped without logging.
					Yahoo.Yui.Compressor.CustomErrorReporter errorReporter = compressor.ErrorReporter as Yahoo.Yui.Compressor.CustomErrorReporter;
					if (logger != null && errorReporter != null)
						foreach(var err in errorReporter.ErrorMessages)
							logger(err);
				}
				else if (String.Equals(kind, "css", StringComparison.InvariantCultureIgnoreCase))
				{
					// The YUI CSS path never uses the logger, so CSS problems are not reported
					// through it.
					code = Yahoo.Yui.Compressor.CssCompressor.Compress(
						code,
						TryParseInt(settings, "columnWidth", 0),
						TryParseEnum(settings, "cssCompressionType", Yahoo.Yui.Compressor.CssCompressionType.StockYuiCompressor));
				}
				else
				{
					throw new InvalidOperationException(
						Loc.GetString("Exception_ScriptCompressorUnknownScriptKind", kind));
				}

				return code;
			}
		}
	}
}
