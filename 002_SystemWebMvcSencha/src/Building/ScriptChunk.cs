using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace System.Web.Mvc.Sencha.Building
{
	class ScriptChunk
	{
		//Constants
		private static readonly string ReferenceElement = "<reference path=\"";
		private static readonly string[] EmptyDependencies = new string[0];

		//Fields
		public int Order;						//Breadth-first traverse order number
		public string SourcePath;				//Original chunk file path (could be omitted)
		public string Code;						//Chunk contents
		public string[] Dependencies;			//List of paths to chunks the current one depends on
		public string[] UnresolvedDependencies;	//Dependencies as they were written (without resolving paths)
		public short DependencyDepth;			//Number of dependencies tree level (to sort chunks according to dependencies)

		//Methods
		public ScriptChunk(string code, string source)
		{
			SourcePath = source ?? string.Empty;
			Code = code ?? string.Empty;
			Dependencies = EmptyDependencies;
			UnresolvedDependencies = EmptyDependencies;

			ExtractDependencies(Code);

			if (Dependencies.Length == 0)
				DependencyDepth = 0;
			else
				DependencyDepth = -1;	//Unknown yet
		}

		public ScriptChunk(string code)
			: this(code, null)
		{
		}


		public void WriteTo(StringBuilder output)
		{
			if (Code != null)
				output.AppendLine(Code);
		}


		public int GetSize()
		{
			const int Newline = 2;

			if (Code == null)
				return Newline;
			return Code.Length + Newline;
		}


		//Method retrieves references from merging chunk
		private void ExtractDependencies(string code)
		{
			int pos = 0;
			ArrayList dependencies = null;

			while (pos != -1)
			{
				pos = code.IndexOf("///", pos);

				if (pos != -1)
				{
					int commentStart = pos;

					// Length of the single-line comment
					pos = code.IndexOf('\n', commentStart);

					int le = pos - commentStart;

					if (le < 0)
						le = code.Length - commentStart;

					var index = code.IndexOf(ReferenceElement, commentStart, le);

					if (index != -1)
					{
						var startPos = index + ReferenceElement.Length;
						var endPos = code.IndexOf('\"', startPos);

						//Get dependency ref
						var path = code.Substring(startPos, endPos - startPos);
						if (dependencies == null)
							dependencies = new ArrayList(10);

						if (!Path.IsPathRooted(path))
						{	//Resolve relative path according to SourcePath
							if (string.IsNullOrEmpty(SourcePath))
								throw new Exception(Loc.GetString("Exception_ScriptComposerCantResolveDependencyFileDoesNotHaveSource"));

							var merginScriptPath = Path.GetDirectoryName(SourcePath);
							path = Path.GetFullPath(Path.Combine(merginScriptPath, path));
							dependencies.Add(path);
						}
						else
						{
							dependencies.Add(path);
						}
					}
				}
			}

			//Add dependencies to local
			if (dependencies != null)
				Dependencies = (string[])dependencies.ToArray(typeof(string));
		}
	}
}
