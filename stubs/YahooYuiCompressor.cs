/*
 * Stand-in for the YUI Compressor for .NET (namespace Yahoo.Yui.Compressor), which no package
 * registry serves. It holds only the members that System.Web.ScriptBuilder calls, and hands the
 * compressing to NUglify, setting NUglify's settings of the same meaning.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using NUglify;
using NUglify.JavaScript;

namespace Yahoo.Yui.Compressor
{
    public enum CssCompressionType { StockYuiCompressor, MichaelAshRegexEnhancements, Hybrid }

    /// <summary>Collects the messages of a compression.</summary>
    public class CustomErrorReporter
    {
        public CustomErrorReporter()
        {
            ErrorMessages = new List<string>();
        }

        public IList<string> ErrorMessages { get; private set; }
    }

    public class JavaScriptCompressor
    {
        private readonly string m_code;
        private readonly bool m_verbose;
        private readonly CultureInfo m_culture;
        private readonly bool m_evalIgnored;

        /// <param name="encoding">The source is a string already; NUglify has no use for an encoding.</param>
        public JavaScriptCompressor(string javascript, bool isVerboseLogging, Encoding encoding, CultureInfo threadCulture,
            bool isEvalIgnored, CustomErrorReporter errorReporter)
        {
            m_code = javascript;
            m_verbose = isVerboseLogging;
            m_culture = threadCulture;
            m_evalIgnored = isEvalIgnored;
            ErrorReporter = errorReporter ?? new CustomErrorReporter();
        }

        public CustomErrorReporter ErrorReporter { get; private set; }

        public string Compress(bool isObfuscateJavascript, bool preserveAllSemicolons, bool disableOptimizations, int lineBreakPosition)
        {
            var settings = new CodeSettings
            {
                LocalRenaming = isObfuscateJavascript ? LocalRenaming.CrunchAll : LocalRenaming.KeepAll,
                TermSemicolons = preserveAllSemicolons,
                CollapseToLiteral = !disableOptimizations,
                EvalTreatment = m_evalIgnored ? EvalTreatment.Ignore : EvalTreatment.MakeAllSafe
            };
            if (lineBreakPosition >= 0) settings.LineBreakThreshold = lineBreakPosition;

            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = m_culture ?? culture;
            try
            {
                var result = Uglify.Js(m_code, settings);
                foreach (var error in result.Errors)
                    if (error.IsError || m_verbose) ErrorReporter.ErrorMessages.Add(error.ToString());
                return result.Code;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }

    public static class CssCompressor
    {
        /// <param name="compressionType">NUglify has one way of compressing; the choice is not used.</param>
        public static string Compress(string css, int columnWidth, CssCompressionType compressionType)
        {
            var settings = new NUglify.Css.CssSettings();
            if (columnWidth > 0) settings.LineBreakThreshold = columnWidth;
            return Uglify.Css(css, settings).Code;
        }
    }
}
