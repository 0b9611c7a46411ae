/*
 * Minifies JavaScript or CSS text through one of two shared compressor instances, each wrapping a
 * different minification library. A caller picks AjaxMinifier or YuiCompressor and calls Compress
 * with a dictionary of string settings. The 'kind' entry chooses js or css. Every other option is
 * read by name and falls back to a built-in default when it is missing or unparsable. Messages
 * from the JavaScript paths go to the optional logger. A null dictionary fails on the first
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace System.Web.Mvc.Sencha.Building
{
    public abstract class ScriptCompressor
    {
        /// <summary>
        /// Returns the compressed text. Keys are looked up with the dictionary's own comparer, so
        /// whether key case matters depends on how the caller built it.
        /// </summary>
        public abstract string Compress(string code, Dictionary<string, string> settings, Action<string> logger);

        public static ScriptCompressor AjaxMinifier { get; private set; }

        public static ScriptCompressor YuiCompressor { get; private set; }

        /// <summary>
        /// Returns null rather than a compressor, so a caller holding None must test for null
        /// before calling Compress.
        /// </summary>
        public static ScriptCompressor None
        {
            get { return null; }
        }

        /// <summary>
        /// Each compressor is created once per application domain and shared by all callers;
        /// neither subclass declares fields, so every call builds its own library objects.
        /// </summary>
        static ScriptCompressor()
        {
            AjaxMinifier = new InternalAjaxMinifier();
            YuiCompressor = new InternalYuiCompressor();
        }

        /// <summary>
        /// A missing key and any text Boolean.TryParse rejects both yield the default; 'True' and
        /// 'false' parse regardless of case, while 'yes' or '1' fall back.
        /// </summary>
        private static bool TryParseBool(Dictionary<string, string> settings, string key, bool defaultValue)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
			{
				return defaultValue;
			}
			
			bool result;
			if (!Boolean.TryParse(value, out result))
			{
				return defaultValue;
			}
			
			return result;
        }

        /// <summary>
        /// Parses with the current culture's number rules; 'abc', or a value past Int32 range such
        /// as '3000000000', falls back to the default.
        /// </summary>
        private static int TryParseInt(Dictionary<string, string> settings, string key, int defaultValue)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                return defaultValue;
            }

            int result;
            if (!int.TryParse(value, out result))
            {
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Returns the stored value as is; only a missing key yields the default.
        /// </summary>
        private static string TryGetString(Dictionary<string, string> settings, string key, string defaultValue)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Looks the name up with GetCultureInfo; an unknown or null name throws an
        /// ArgumentException-derived exception, which is caught and turned into the default.
        /// </summary>
        private static CultureInfo TryParseCulture(Dictionary<string, string> settings, string key, CultureInfo defaultValue)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                return defaultValue;
            }

            try
            {
                CultureInfo result = CultureInfo.GetCultureInfo(value);
                if (result == null)
                {
                    return defaultValue;
                }

                return result;
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Resolves the name through Encoding.GetEncoding, so names such as 'utf-8' work; an
        /// unrecognised name throws ArgumentException and yields the default.
        /// </summary>
        private static Text.Encoding TryParseEncoding(Dictionary<string, string> settings, string key, Text.Encoding defaultValue)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                return defaultValue;
            }

            try
            {
                Text.Encoding result = Text.Encoding.GetEncoding(value);
                if (result == null)
                {
                    return defaultValue;
                }

                return result;
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Enum.Parse ignores case here, so 'crunchall' matches CrunchAll. It also accepts a
        /// comma-separated list of names or a numeric string. An unknown name throws
        /// ArgumentException, which yields the default.
        /// </summary>
        private static EnumT TryParseEnum<EnumT>(Dictionary<string, string> settings, string key, EnumT defaultValue)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                return defaultValue;
            }

            try
            {
                var result = (EnumT)Enum.Parse(typeof(EnumT), value, true);
                return result;
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }

        private class InternalAjaxMinifier : ScriptCompressor
        {
            public override string Compress(string code, Dictionary<string, string> settings, Action<string> logger)
            {
                // Without a 'kind' entry the input is treated as JavaScript; the comparisons below
                // ignore case, so 'JS' and 'Css' also match.
                string kind = "js";
                if (settings.ContainsKey("kind"))
                    kind = settings["kind"];

                // A new Minifier per call, so its Errors list holds only messages from this input.
                var minifier = new Microsoft.Ajax.Utilities.Minifier();

                if (String.Equals(kind, "js", StringComparison.InvariantCultureIgnoreCase)) //JS
                {
                    // Each property takes the setting of the same name and falls back to the
                    // default written beside it; for example, no 'IndentSize' entry gives 4.
                    var codeSettings = new Microsoft.Ajax.Utilities.CodeSettings()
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

                    code = minifier.MinifyJavaScript(code, codeSettings);

                    // Errors are reported after minifying and do not stop the minified text from
                    // being returned.
                    if (logger != null)
                    {
                        foreach (string msg in minifier.Errors)
                        {
                            logger(msg);
                        }
                    }

                    return code;
                }
                else if (String.Equals(kind, "css", StringComparison.InvariantCultureIgnoreCase)) //CSS
                {
                    // The CSS keys differ from the JavaScript ones, for example 'IndentSpaces'
                    // rather than 'IndentSize'.
                    var codeSettings = new Microsoft.Ajax.Utilities.CssSettings()
                    {
                        ColorNames = TryParseEnum(settings, "ColorNames", Microsoft.Ajax.Utilities.CssColor.Strict),
                        CommentMode = TryParseEnum(settings, "CommentMode", Microsoft.Ajax.Utilities.CssComment.Important),
                        ExpandOutput = TryParseBool(settings, "ExpandOutput", false),
                        IndentSpaces = TryParseInt(settings, "IndentSpaces", 4),
                        Severity = TryParseInt(settings, "Severity", 1),
                        TermSemicolons = TryParseBool(settings, "TermSemicolons", false)
                    };

                    code = minifier.MinifyStyleSheet(code, codeSettings);

                    if (logger != null)
                    {
                        foreach (string msg in minifier.Errors)
                        {
                            logger(msg);
                        }
                    }

                    return code;
                }

                // Any other kind, such as 'html', raises InvalidOperationException with a
                // localized message naming the kind.
                throw new InvalidOperationException(Loc.GetString("Exception_ScriptCompressorUnknownScriptKind", kind));
            }
        }

        private class InternalYuiCompressor : ScriptCompressor
        {
            public override string Compress(string code, Dictionary<string, string> settings, Action<string> logger)
            {
                string kind = "js";
                if (settings.ContainsKey("kind"))
                    kind = settings["kind"];

                if (String.Equals(kind, "js", StringComparison.InvariantCultureIgnoreCase)) //JS
                {
                    // Constructor arguments, in order: verbose logging (default true), input
                    // encoding (default Encoding.Default, the system ANSI code page), the
                    // 'threadCulture' culture (default en-GB), whether eval is ignored (default
                    // false), and a final argument passed as null.
                    var jsCompressor = new Yahoo.Yui.Compressor.JavaScriptCompressor(
                        code,
                        TryParseBool(settings, "isVerboseLogging", true),
                        TryParseEncoding(settings, "encoding", Text.Encoding.Default),
                        TryParseCulture(settings, "threadCulture", CultureInfo.CreateSpecificCulture("en-GB")),
                        TryParseBool(settings, "isEvalIgnored", false),
                        null
                        );

                    code = jsCompressor.Compress(
                        TryParseBool(settings, "isObfuscateJavascript", true),
                        TryParseBool(settings, "preserveAllSemicolons", false),
                        TryParseBool(settings, "disableOptimizations", false),
                        TryParseInt(settings, "lineBreakPosition", -1));

                    // The error reporter is read back from the compressor; its messages reach the
                    // logger only when it is a CustomErrorReporter and a logger was given.
                    var errorKeeper = jsCompressor.ErrorReporter as Yahoo.Yui.Compressor.CustomErrorReporter;
                    if (logger != null && errorKeeper != null)
                    {

                        foreach (string msg in errorKeeper.ErrorMessages)
                        {
                            logger(msg);
                        }
                        
                    }

                    return code;
                }
                else if (String.Equals(kind, "css", StringComparison.InvariantCultureIgnoreCase)) //CSS
                {
                    // An unrecognised or missing 'cssCompressionType' falls back to
                    // StockYuiCompressor.
                    Yahoo.Yui.Compressor.CssCompressionType cssCompressionType = TryParseEnum(settings, "cssCompressionType", Yahoo.Yui.Compressor.CssCompressionType.StockYuiCompressor);

                    // The CSS path passes 'columnWidth' (default 0) and never calls the logger.
                    return Yahoo.Yui.Compressor.CssCompressor.Compress(code, TryParseInt(settings, "columnWidth", 0), cssCompressionType);
                }

                throw new InvalidOperationException(Loc.GetString("Exception_ScriptCompressorUnknownScriptKind", kind));
            }
        }
    }
}
