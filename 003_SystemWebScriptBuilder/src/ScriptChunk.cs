/*
 * Holds one script's source text and the paths it references through "/// <reference path=...>"
 * comment lines. Relative references are resolved against the folder of the script's own path when
 * the chunk is built, so a chunk with such references needs a source path.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Web.ScriptBuilder
{
	internal class ScriptChunk
	{
		public int Order;
		public string SourcePath;
		public string Code;
		public string[] Dependencies;
		public string[] UnresolvedDependencies;
		public short DependencyDepth;

		private static readonly string ReferenceElement = "<reference path=\"";
		private static readonly string[] EmptyDependencies = new string[0];
		public ScriptChunk(string code, string source)
		{
			SourcePath = source ?? String.Empty;
			Code = code ?? String.Empty;

			Dependencies = EmptyDependencies;
			UnresolvedDependencies = EmptyDependencies;

			ExtractDependencies(Code);

			// Depth 0 marks a chunk with no references, and -1 is set for chunks that have some.
			if (this.Dependencies.Length == 0)
			{
				this.DependencyDepth = 0;
			}
			else
			{
				this.DependencyDepth = -1;
			}
		}

		public ScriptChunk(string code)
			: this(code, null)
		{
		}

		public void WriteTo(StringBuilder output)
		{
			if(Code != null)
				output.AppendLine(Code);
		}

		public int GetSize()
		{
			int extraLength = 2; // 2 for \r\n after Code

			if(Code == null)
				return extraLength;

			return Code.Length  + extraLength;
		}

		private void ExtractDependencies(string code)
		{
			int index = 0;
			ArrayList dependencies = null;
			while (index != -1)
			{
				// Each pass finds the next "///" and moves the index to the end of that line. When
				// no newline follows, the index becomes -1, so the comment runs to the end of the
				// code and the loop stops after it.
				index = code.IndexOf("///", index);
				if (index != -1)
				{
					var commentStartIndex = index;
					var commentEndIndex = index = code.IndexOf('\n', commentStartIndex);

					var length = commentEndIndex - commentStartIndex;
					if (length < 0) length = code.Length - commentStartIndex;

					// The reference tag is only searched for inside the current comment line.
					var refIndex = code.IndexOf(ReferenceElement, commentStartIndex, length);
					if (refIndex != -1)
					{
						int pathIndex = refIndex + ReferenceElement.Length;
						int endOfPathIndex = code.IndexOf('\"', pathIndex);
						var path = code.Substring(pathIndex, endOfPathIndex - pathIndex);
						if (dependencies == null)
							dependencies = new ArrayList(10);
						if (!Path.IsPathRooted(path))
						{
							if (String.IsNullOrEmpty(this.SourcePath))
								throw new Exception(Loc.GetString("Exception_ScriptComposerCantResolveDependencyFileDoesNotHaveSource"));

							// For the source "C:\app\js\main.js" and the reference "../lib/a.js",
							// this gives "C:\app\lib\a.js".
							var dirName = Path.GetDirectoryName(this.SourcePath);
							path = Path.GetFullPath(Path.Combine(dirName, path));
							dependencies.Add(path);
						}
						else
						{
							dependencies.Add(path);
						}
					}
				}
			}
			if (dependencies != null)
			{
				this.Dependencies = (string[])dependencies.ToArray(typeof(string));
			}
		}
	}
}
