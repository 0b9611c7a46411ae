/*
 * Defines a common Compress call that minifies JavaScript or CSS using a dictionary of string
 * settings. The static constructor builds two ready-made implementations once: one over Microsoft
 * Ajax Minifier and one over YUI Compressor for .NET. Each implementation reads the "kind" setting
 * to choose JavaScript or CSS, turns named settings into library options through the private
 * helpers, runs the library and passes any collected error messages to the optional logger. Every
 * helper falls back to a fixed default when a key is missing or its text cannot be parsed, so a
 * partial settings dictionary still compresses. None is simply null.
 */
using System;
using System.Text;
using System.Web.Mvc.Sencha;
using System.Collections.Generic;
using System.Globalization;

namespace System.Web.Mvc.Sencha.Building {
  /// <summary>
  /// Base script-compressor.
  /// </summary>
  public abstract class ScriptCompressor {

    /// <summary>
    /// Compresses the specified script code.
    /// The kind of code ("js" or "css") is taken from the "kind" setting, "js" by default.
    /// </summary>
    /// <param name="code">The code to be compressed</param>
    /// <param name="settings">General settings</param>
    /// <param name="logger">Error logger (can be null)</param>
    /// <returns>The compressed code</returns>
    public abstract string Compress(string code, Dictionary<string, string> settings, Action<string> logger);

    /// <summary>
    /// Represents a script minifier based on Microsoft AjaxMin 4.x library.
    /// </summary>
    public static ScriptCompressor AjaxMinifier {
      // Set once in the static constructor and never replaced, so all callers share one instance;
      // each Compress call creates its own library objects, so no per-call state is kept on it.
      get;
      private set;
    }

    /// <summary>
    /// Represents a script compressor based on Yahoo! Yui compressor.
    /// </summary>
    public static ScriptCompressor YuiCompressor {
      // Like AjaxMinifier, this is created once, and the YUI implementation builds a new
      // compressor object on every call.
      get;
      private set;
    }

    /// <summary>
    /// Only compilation.
    /// </summary>
    public static ScriptCompressor None {
      // This returns null rather than an object, so calling Compress through it would throw
      // NullReferenceException; a caller that accepts this value has to check for null first.
      get { return null; }
    }

    /// <summary>
    /// Initializes the <see cref="ScriptCompressor"/> class.
    /// </summary>
    static ScriptCompressor() {

      // Both instances exist before any static member can be read, because the runtime runs this
      // constructor first.
      ScriptCompressor.AjaxMinifier = new InternalAjaxMinifier();
      ScriptCompressor.YuiCompressor = new InternalYuiCompressor();
    }

    /// <summary>
    /// Gets a bool value from the specified dictionary or <paramref name="defaultValue"/> if no value indeed found.
    /// </summary>
    /// <param name="settings">The settings dictionary to obtain value from.</param>
    /// <param name="key">The value key to find value for.</param>
    /// <param name="defaultValue">The value to return in case key cannot be located.</param>
    /// <returns>The requested value or <paramref name="defaultValue"/> if value is not indeed found.</returns>
    private static bool TryParseBool(Dictionary<string, string> settings, string key, bool defaultValue) {

      string rawValue;

      // Keys are matched with the dictionary's own comparer. With a default Dictionary,
      // "minifyCode" does not find "MinifyCode", so the default is used. A null settings
      // dictionary throws here.
      if (!settings.TryGetValue(key, out rawValue))  {
        return defaultValue;
      }

      bool value;

      // bool.TryParse accepts "true" or "false" in any letter case and with surrounding
      // whitespace; "1" or "yes" fall back to the default.
      if (!bool.TryParse(rawValue, out value)) {
        return defaultValue;
      }

      return value;
    }

    /// <summary>
    /// Gets an int value from the specified dictionary or <paramref name="defaultValue"/> if no value indeed found.
    /// </summary>
    /// <param name="settings">The settings dictionary to obtain value from.</param>
    /// <param name="key">The value key to find value for.</param>
    /// <param name="defaultValue">The value to return in case key cannot be located.</param>
    /// <returns>The requested value or <paramref name="defaultValue"/> if value is not indeed found.</returns>
    private static int TryParseInt(Dictionary<string, string> settings, string key, int defaultValue) {

      string rawValue;

      if (!settings.TryGetValue(key, out rawValue)) {
        return defaultValue;
      }

      int value;

      // int.TryParse uses the current culture's number format. Text such as "abc", or a value
      // beyond the Int32 range such as "3000000000", yields the default instead of an overflow.
      if (!int.TryParse(rawValue, out value)) {
        return defaultValue;
      }

      return value;
    }

    /// <summary>
    /// Gets a string value from the specified dictionary or <paramref name="defaultValue"/> if no value indeed found.
    /// </summary>
    /// <param name="settings">The settings dictionary to obtain value from.</param>
    /// <param name="key">The value key to find value for.</param>
    /// <param name="defaultValue">The value to return in case key cannot be located.</param>
    /// <returns>The requested value or <paramref name="defaultValue"/> if value is not indeed found.</returns>
    private static string TryGetString(Dictionary<string, string> settings, string key, string defaultValue) {

      string value;

      // Unlike the other helpers, this one returns any stored text unchanged, without parsing or
      // checking it.
      if (!settings.TryGetValue(key, out value)) {
        return defaultValue;
      }

      return value;
    }

    /// <summary>
    /// Gets a <see cref="CultureInfo"/> object from the specified dictionary or <paramref name="defaultValue"/> if no value indeed found.
    /// </summary>
    /// <param name="settings">The settings dictionary to obtain value from.</param>
    /// <param name="key">The value key to find value for.</param>
    /// <param name="defaultValue">The value to return in case key cannot be located.</param>
    /// <returns>The requested value or <paramref name="defaultValue"/> if value is not indeed found.</returns>
    private static CultureInfo TryParseCulture(Dictionary<string, string> settings, string key, CultureInfo defaultValue) {

      string rawValue;

      if (!settings.TryGetValue(key, out rawValue)) {
        return defaultValue;
      }

      try {

        // An unknown culture name raises CultureNotFoundException and a null value raises
        // ArgumentNullException; both derive from ArgumentException and are caught below.
        CultureInfo value = CultureInfo.GetCultureInfo(rawValue);

        if (value == null) {
          return defaultValue;
        }

        return value;
      }
      catch (ArgumentException) {

        return defaultValue;
      }
    }

    /// <summary>
    /// Gets an <see cref="Encoding"/> object from the specified dictionary or <paramref name="defaultValue"/> if no value indeed found.
    /// </summary>
    /// <param name="settings">The settings dictionary to obtain value from.</param>
    /// <param name="key">The value key to find value for.</param>
    /// <param name="defaultValue">The value to return in case key cannot be located.</param>
    /// <returns>The requested value or <paramref name="defaultValue"/> if value is not indeed found.</returns>
    private static Encoding TryParseEncoding(Dictionary<string, string> settings, string key, Encoding defaultValue) {

      string rawValue;

      if (!settings.TryGetValue(key, out rawValue)) {
        return defaultValue;
      }

      try {

        // Encoding.GetEncoding throws ArgumentException for a name it does not know, such as
        // "utf-9", and the default is then used.
        Encoding value = Encoding.GetEncoding(rawValue);
        
        if (value == null) {
          return defaultValue;
        }

        return value;
      }
      catch (ArgumentException) {

        return defaultValue;
      }
    }

    /// <summary>
    /// Gets an enum value from the specified dictionary or <paramref name="defaultValue"/> if no value indeed found.
    /// </summary>
    /// <typeparam name="EnumT">The <see cref="Enum"/> type to look for.</typeparam>
    /// <param name="settings">The settings dictionary to obtain value from.</param>
    /// <param name="key">The value key to find value for.</param>
    /// <param name="defaultValue">The value to return in case key cannot be located.</param>
    /// <returns>The requested value or <paramref name="defaultValue"/> if value is not indeed found.</returns>
    private static EnumT TryParseEnum<EnumT>(Dictionary<string, string> settings, string key, EnumT defaultValue) {

      string rawValue;

      if (!settings.TryGetValue(key, out rawValue)) {
        return defaultValue;
      }

      try {
        // Parsing ignores case and also accepts numeric text or comma-separated names, so
        // "singleline" parses to OutputMode.SingleLine. Text that matches no name falls back to
        // the default.
        EnumT value = (EnumT)Enum.Parse(typeof(EnumT), rawValue, true);
        return value;
      }
      catch (ArgumentException) {

        return defaultValue;
      }
    }

    /// <summary>
    /// Represents the javascript and CSS extented minifier.
    /// </summary>
    private class InternalAjaxMinifier : ScriptCompressor {

      /// <summary>
      /// Performs actual script compression.
      /// </summary>
      /// <param name="code">The original javascript code.</param>
      /// <param name="settings">Compressor settings.</param>
      /// <param name="logger">Error logger.</param>
      /// <returns>The compressed javascript code.</returns>
      public override string Compress(string code, Dictionary<string, string> settings, Action<string> logger) {
        // The kind defaults to "js", but a "kind" key that is present always wins, whatever its
        // value.
        string kind = "js";
        if (settings.ContainsKey("kind"))
        {
            kind = settings["kind"];
        }
        // A new Minifier for each call keeps its Errors list limited to this one call.
        Microsoft.Ajax.Utilities.Minifier minifier = new Microsoft.Ajax.Utilities.Minifier();
        // The kind is compared ignoring case, so "JS" or "Css" also choose a branch; any other
        // text ends in the exception below.
        if (string.Equals(kind,"js",StringComparison.InvariantCultureIgnoreCase))
        {

            // Each option is read with its property name as the key and falls back to the listed
            // default. For example, {"IndentSize": "2"} gives 2, while "two" keeps 4.
            Microsoft.Ajax.Utilities.CodeSettings codeSettings = new Microsoft.Ajax.Utilities.CodeSettings() {
                CollapseToLiteral = TryParseBool(settings, "CollapseToLiteral", true),
                CombineDuplicateLiterals = TryParseBool(settings, "CombineDuplicateLiterals", false),
                EvalTreatment = TryParseEnum<Microsoft.Ajax.Utilities.EvalTreatment>(settings, "EvalTreatment", Microsoft.Ajax.Utilities.EvalTreatment.Ignore),
                IndentSize = TryParseInt(settings, "IndentSize", 4),
                InlineSafeStrings = TryParseBool(settings, "InlineSafeStrings", true),
                LocalRenaming = TryParseEnum<Microsoft.Ajax.Utilities.LocalRenaming>(settings, "LocalRenaming", Microsoft.Ajax.Utilities.LocalRenaming.CrunchAll),
                MacSafariQuirks = TryParseBool(settings, "MacSafariQuirks", true),
                MinifyCode = TryParseBool(settings, "MinifyCode", true),
                OutputMode = TryParseEnum<Microsoft.Ajax.Utilities.OutputMode>(settings, "OutputMode", Microsoft.Ajax.Utilities.OutputMode.SingleLine),
                PreserveFunctionNames = TryParseBool(settings, "PreserveFunctionNames", false),
                RemoveFunctionExpressionNames = TryParseBool(settings, "RemoveFunctionExpressionNames", true),
                RemoveUnneededCode = TryParseBool(settings, "RemoveUnneededCode", true),
                StripDebugStatements = TryParseBool(settings, "StripDebugStatements", true),
            };

            // Errors are passed on only after minification and only when a logger is given, and
            // the minified text is returned even when errors were reported.
            code = minifier.MinifyJavaScript(code, codeSettings);

            if (logger != null) {

                foreach (string error in minifier.Errors) {
                    logger(error);
                }
            }
            return code;
        }
        else {
            if (string.Equals(kind, "css", StringComparison.InvariantCultureIgnoreCase)) {
                // CSS options follow the same name-as-key rule; Severity defaults to 1 and
                // IndentSpaces to 4.
                Microsoft.Ajax.Utilities.CssSettings codeSettings = new Microsoft.Ajax.Utilities.CssSettings() {
                    ColorNames = TryParseEnum<Microsoft.Ajax.Utilities.CssColor>(settings, "ColorNames", Microsoft.Ajax.Utilities.CssColor.Strict),
                    CommentMode = TryParseEnum<Microsoft.Ajax.Utilities.CssComment>(settings, "CommentMode", Microsoft.Ajax.Utilities.CssComment.Important),
                    ExpandOutput = TryParseBool(settings, "ExpandOutput", false),
                    IndentSpaces = TryParseInt(settings, "IndentSpaces", 4),
                    Severity = TryParseInt(settings, "Severity", 1),
                    TermSemicolons = TryParseBool(settings, "TermSemicolons", false),
                };
                code = minifier.MinifyStyleSheet(code, codeSettings);
                if (logger != null) {

                    foreach (string error in minifier.Errors) {
                        logger(error);
                    }
                }
                return code;
            }
            else {
                // The message includes the unrecognized kind, so a setting such as "html" shows in
                // the error text.
                throw new InvalidOperationException(Loc.GetString("Exception_ScriptCompressorUnknownScriptKind", kind));
            }
        }
      }
    }

      /// <summary>
    /// Represents the wrapper around the YUI compressor.
    /// </summary>
    private class InternalYuiCompressor : ScriptCompressor {

      /// <summary>
      /// Performs actual script compression.
      /// </summary>
      /// <param name="code">The original javascript code.</param>
      /// <param name="settings">Compressor settings.</param>
      /// <param name="logger">Error logger.</param>
      /// <returns>The compressed javascript code.</returns>
      public override string Compress(string code, Dictionary<string, string> settings, Action<string> logger) {
        // Kind selection works as in the Ajax implementation, so both compressors read the same
        // key with the same accepted values.
        string kind = "js";
        if (settings.ContainsKey("kind"))
        {
            kind = settings["kind"];
        }
        if (string.Equals(kind, "js", StringComparison.InvariantCultureIgnoreCase))
        {
            // YUI settings use their own key names, such as "isVerboseLogging" and
            // "threadCulture", and share no key with the Ajax implementation except "kind". A
            // missing or unknown culture becomes en-GB, and a missing or unknown encoding becomes
            // the system's default ANSI encoding.
            Yahoo.Yui.Compressor.JavaScriptCompressor compressor = new Yahoo.Yui.Compressor.JavaScriptCompressor(
                  code,
                  TryParseBool(settings, "isVerboseLogging", true),
                  TryParseEncoding(settings, "encoding", Encoding.Default),
                  TryParseCulture(settings, "threadCulture", CultureInfo.CreateSpecificCulture("en-GB")),
                  TryParseBool(settings, "isEvalIgnored", false),
                  null
                  );

            // lineBreakPosition defaults to -1; any other parsed value goes to the library
            // unchanged.
            code = compressor.Compress(
              TryParseBool(settings, "isObfuscateJavascript", true),
              TryParseBool(settings, "preserveAllSemicolons", false),
              TryParseBool(settings, "disableOptimizations", false),
              TryParseInt(settings, "lineBreakPosition", -1)
              );

            // Messages are passed on only when the compressor's reporter is a CustomErrorReporter
            // and a logger is given; otherwise nothing is logged.
            Yahoo.Yui.Compressor.CustomErrorReporter reporter = compressor.ErrorReporter as Yahoo.Yui.Compressor.CustomErrorReporter;

            if (logger != null && reporter != null) {

                foreach (var error in reporter.ErrorMessages) {

                    logger(error);
                }
            }

            return code;
        }else {
            if (string.Equals(kind, "css", StringComparison.InvariantCultureIgnoreCase)) {
                // The CSS path returns the library's result directly and sends nothing to the
                // logger, even when one is given.
                return Yahoo.Yui.Compressor.CssCompressor.Compress(
                    code,
                    TryParseInt(settings, "columnWidth", 0),
                    TryParseEnum<Yahoo.Yui.Compressor.CssCompressionType>(settings, "cssCompressionType", Yahoo.Yui.Compressor.CssCompressionType.StockYuiCompressor)
                    );

            }else {
                throw new InvalidOperationException(Loc.GetString("Exception_ScriptCompressorUnknownScriptKind", kind));
            }
        }
      }
    }
  }
}
