/*
 * Holds one script's code together with the files it references through triple-slash reference
 * comments, and writes it back out under a header naming its source. The constructor scans the
 * code once and resolves relative reference paths against the source file's directory. GetSize
 * estimates the length that WriteTo appends, so the two must stay in step whenever the output
 * format changes.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

// ReSharper disable once CheckNamespace
namespace System.Web.Mvc.Sencha.Building
{
    /// <summary>
    /// Фрагмент JavaScript-кода вместе с путями к файлам, на которые он ссылается как на зависимости.
    /// </summary>
    internal class ScriptChunk
    {
        public int Order;

        public string SourcePath;
        public string Code;

        public string[] Dependencies;
        public string[] UnresolvedDependencies;
        
        /// <summary>
        /// Zero when the code references nothing; otherwise it starts at -1, so the two cases
        /// differ.
        /// </summary>
        public short DependencyDepth;

        public ScriptChunk(string code, string source)
        {
            // Null code and source become empty strings, so later members can use their lengths
            // without null checks.
            SourcePath = source ?? string.Empty;
            Code = code ?? string.Empty;
            Dependencies = EmptyDependencies;
            UnresolvedDependencies = EmptyDependencies;

            // Must run after SourcePath is set, because relative references are resolved against
            // it.
            ExtractDependencies(Code);

            if (Dependencies.Length == 0) 
                DependencyDepth = 0;
            else DependencyDepth = -1;
        }
        public ScriptChunk(string code)
            : this(code, null)
        {
        }

        public void WriteTo(StringBuilder output)
        {
            output.AppendLine("//");
            output.Append("// ");
            output.AppendLine(SourcePath);
            output.AppendLine("//");

            // write unresolved dependencies
            foreach (var d in UnresolvedDependencies)
            {
                // Null entries are skipped here and in GetSize alike.
                if (d == null) continue;
                output.Append("/// ");
                output.Append(UnresolvedElement);
                output.Append(d);
                output.AppendLine(UnresolvedEndElement);
            }

            if (Code != null) output.AppendLine(Code);
        }

        /// <summary>
        /// Получить примерный размер строки JS-кода, который будет сгенерирован в результате склеивания всех ссылок на зависимости.
        /// </summary>
        public int GetSize()
        {
            // Fixed allowance for the three header lines around the source path.
            int length = 6 + SourcePath.Length + 9;

            foreach(var d in UnresolvedDependencies)
            {
                if (d == null) continue;
                // The 6 covers the "/// " prefix plus the line break of each unresolved entry.
                length += 6 + UnresolvedElement.Length + d.Length + UnresolvedEndElement.Length;
            }

            return (Code == null) ? length : Code.Length + length;
        }

        private static readonly string ReferenceElement = "<reference path=\"";
        private static readonly string UnresolvedElement = "<unresolved path=\"";
        private static readonly string UnresolvedEndElement = "\"/>";
        private static readonly string[] EmptyDependencies = new string[0];

        private void ExtractDependencies(string code)
        {
            int offset = 0;
            ArrayList set = null;

            while (offset != -1)
            {
                // Each pass finds the next "///" and looks for a reference tag only up to that
                // line's end. Offset moves to the line end, so a comment on the last line ends the
                // loop once it is handled.
                int commentAt = offset = code.IndexOf("///", offset);
                if (commentAt == -1) break;

                int lineend = offset = code.IndexOf('\n', commentAt);
                int restlen = lineend - commentAt;
                // With no newline after the comment, the line runs to the end of the code.
                if (restlen < 0)
                    restlen = code.Length - commentAt;

                int at = code.IndexOf(ReferenceElement, commentAt, restlen);
                if (at == -1) continue;

                int openquote = at + ReferenceElement.Length;
                int endquote = code.IndexOf('"', openquote);

                string value = code.Substring(openquote, endquote - openquote);
                if (set == null) set = new ArrayList(10);

                // restore file path relative to source file
                if (!Path.IsPathRooted(value))
                {
                    if (String.IsNullOrEmpty(SourcePath))
                        throw new Exception(Loc.GetString("Exception_ScriptComposerCantResolveDependencyFileDoesNotHaveSource"));
                    string sourceDir = Path.GetDirectoryName(SourcePath);
                    // Example: a source of C:\app\a.js with the reference "lib/b.js" yields
                    // C:\app\lib\b.js.
                    value = Path.GetFullPath(Path.Combine(sourceDir, value));
                    set.Add(value);
                }
                else set.Add(value);
            }

            if (set != null) Dependencies = (string[])set.ToArray(typeof(string));
        }
    }
}
