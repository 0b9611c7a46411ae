/*
 * Stand-in for the Microsoft Ajax Minifier library (namespace Microsoft.Ajax.Utilities), which no
 * package registry serves. It holds only the members that System.Web.ScriptBuilder calls, and hands
 * the minifying to NUglify, setting NUglify's settings of the same meaning.
 */
using System;
using System.Collections.Generic;
using NUglify;

namespace Microsoft.Ajax.Utilities
{
    public enum EvalTreatment { Ignore, MakeImmediateSafe, MakeAllSafe }

    public enum LocalRenaming { KeepAll, KeepLocalizationVars, CrunchAll }

    public enum OutputMode { SingleLine, MultipleLines, None }

    public enum CssColor { Strict, Hex, Major, NoSwap }

    public enum CssComment { Important, None, All, Hacks }

    public class CodeSettings
    {
        public bool CollapseToLiteral { get; set; }
        /// <summary>NUglify has no such setting; the value is kept and not used.</summary>
        public bool CombineDuplicateLiterals { get; set; }
        public EvalTreatment EvalTreatment { get; set; }
        public int IndentSize { get; set; }
        public bool InlineSafeStrings { get; set; }
        public LocalRenaming LocalRenaming { get; set; }
        public bool MacSafariQuirks { get; set; }
        public bool MinifyCode { get; set; }
        public OutputMode OutputMode { get; set; }
        public bool PreserveFunctionNames { get; set; }
        public bool RemoveFunctionExpressionNames { get; set; }
        public bool RemoveUnneededCode { get; set; }
        public bool StripDebugStatements { get; set; }
    }

    public class CssSettings
    {
        public CssColor ColorNames { get; set; }
        public CssComment CommentMode { get; set; }
        public bool ExpandOutput { get; set; }
        public int IndentSpaces { get; set; }
        public int Severity { get; set; }
        public bool TermSemicolons { get; set; }
    }

    public class Minifier
    {
        /// <summary>The errors and warnings of the last call.</summary>
        public ICollection<string> Errors { get; private set; }

        public Minifier()
        {
            Errors = new List<string>();
        }

        public string MinifyJavaScript(string source, CodeSettings settings)
        {
            return Collect(Uglify.Js(source, new NUglify.JavaScript.CodeSettings
            {
                CollapseToLiteral = settings.CollapseToLiteral,
                EvalTreatment = Map<NUglify.JavaScript.EvalTreatment>(settings.EvalTreatment),
                IndentSize = settings.IndentSize,
                InlineSafeStrings = settings.InlineSafeStrings,
                LocalRenaming = Map<NUglify.JavaScript.LocalRenaming>(settings.LocalRenaming),
                MacSafariQuirks = settings.MacSafariQuirks,
                MinifyCode = settings.MinifyCode,
                OutputMode = Map<NUglify.OutputMode>(settings.OutputMode),
                PreserveFunctionNames = settings.PreserveFunctionNames,
                RemoveFunctionExpressionNames = settings.RemoveFunctionExpressionNames,
                RemoveUnneededCode = settings.RemoveUnneededCode,
                StripDebugStatements = settings.StripDebugStatements
            }));
        }

        public string MinifyStyleSheet(string source, CssSettings settings)
        {
            return Collect(Uglify.Css(source, new NUglify.Css.CssSettings
            {
                ColorNames = Map<NUglify.Css.CssColor>(settings.ColorNames),
                CommentMode = Map<NUglify.Css.CssComment>(settings.CommentMode),
                OutputMode = settings.ExpandOutput ? NUglify.OutputMode.MultipleLines : NUglify.OutputMode.SingleLine,
                IndentSize = settings.IndentSpaces,
                WarningLevel = settings.Severity,
                TermSemicolons = settings.TermSemicolons
            }));
        }

        private string Collect(UglifyResult result)
        {
            Errors = result.Errors.ConvertAll(error => error.ToString());
            return result.Code;
        }

        private static T Map<T>(Enum value)
        {
            return (T)Enum.Parse(typeof(T), value.ToString());
        }
    }
}
