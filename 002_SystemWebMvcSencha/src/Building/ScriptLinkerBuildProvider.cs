/*
 * Turns an XML linker description into a compiled class. GenerateCode reads the document behind
 * VirtualPath, builds a CodeDom type deriving from ScriptLinkerBase, and hands it to the
 * AssemblyBuilder. The settings, caching and compression children of the root become property
 * assignments in the generated public constructor. Each child of sources becomes one AddCode,
 * AddFile, AddDirectory, AddLinker or AddFiles call inside an overriding CollectScripts method, in
 * document order. Attribute values are baked in as literals; only content encodings and the
 * caching location are checked at build time. GetGeneratedType later finds the class by the name
 * GenerateCode stored, so GenerateCode must run first.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Web.Compilation;
using System.Xml.Linq;
using System.Xml;
using System.Web.UI;


namespace System.Web.Mvc.Sencha.Building {

    enum PathKind {
        FilePath,
        DirectoryPath,
        DirectoryWithMask,
        Unknown
    }

    /// <summary>
    /// Build provider for linker files; the type name it produces is kept in m_typeName between the
    /// two overrides.
    /// </summary>
    public class ScriptLinkerBuildProvider : BuildProvider {

        /// <summary>
        /// One this-reference, shared by every generated this.Property assignment and this.AddX
        /// call.
        /// </summary>
        private static readonly CodeThisReferenceExpression thisRef = new CodeThisReferenceExpression();

        /// <summary>
        /// Generated class name, written by GenerateCode from VirtualPath and read by
        /// GetGeneratedType, which combines it with the same fixed namespace string used for the
        /// compile unit.
        /// </summary>
        string m_typeName;

        /// <summary>
        /// Statements collect in two containers built up front: typeCtr takes assignments from the
        /// Set helpers and collectMethod takes one call per source entry. Both are attached to the
        /// type only after parsing has finished without throwing.
        /// </summary>
        public override void GenerateCode(AssemblyBuilder assemblyBuilder) {
            Stream src = OpenStream();
            // Rewinds so the reader starts at the first byte of the file.
            src.Position = 0;
            // For example, "~/Scripts/app.linker" becomes "__Scripts_app_linker".
            m_typeName = CreateValidIdentifier(VirtualPath);
            CodeTypeDeclaration typeDecl = new CodeTypeDeclaration(m_typeName);
            typeDecl.BaseTypes.Add(new CodeTypeReference(typeof(ScriptLinkerBase)));
            typeDecl.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            CodeConstructor typeCtr = new CodeConstructor();
            typeCtr.Attributes = MemberAttributes.Public;

            //create collect method
            CodeMemberMethod collectMethod = new CodeMemberMethod() {
                Name = "CollectScripts",
                ReturnType = new CodeTypeReference(typeof(void)),
                Attributes = MemberAttributes.Public | MemberAttributes.Override
            };

            //parse document
            var readerSettings = new XmlReaderSettings() {
                CloseInput = true,
                ConformanceLevel = ConformanceLevel.Document,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = false
            };
            // CloseInput makes closing the reader also close src; the finally block disposes src
            // as well.
            var reader = XmlReader.Create(src, readerSettings);
            try {
                // Moves to the first node, then steps over the XML declaration so that ReadFrom
                // starts at the root element.
                reader.Read();
                while (reader.NodeType == XmlNodeType.XmlDeclaration) {
                    reader.Read();
                }
                // The root must be named linker, compared case-insensitively, while the child
                // names below are compared exactly.
                XElement composer = (XElement)XElement.ReadFrom(reader);
                if (composer == null || !string.Equals(composer.Name.LocalName, "linker", StringComparison.OrdinalIgnoreCase)) {
                    throw new XmlException(Loc.GetString("Exception_ScriptBuilderUnknownElementInDeclaration", composer.Name, "composer"));
                }

                // Each section is optional and looked up by exact local name with no namespace;
                // only the first element of each name is used. A missing one yields null, which
                // each helper treats as nothing to emit.
                XElement settings = composer.Element("settings");
                XElement caching = composer.Element("caching");
                XElement sources = composer.Element("sources");
                XElement compression = composer.Element("compression");
                //Set type settings
                SetSettings(settings, typeCtr);
                // Constructor statements are appended in the order settings, caching, compression,
                // and run in that order in the generated constructor.
                SetCaching(caching, typeCtr);
                SetCompression(compression, typeCtr);

                //generate collect method
                if (sources != null) {
                    foreach (XElement s in sources.Elements()) {
                        if (string.Equals(s.Name.LocalName, "code")) {
                            CodeMethodInvokeExpression linkerParam = ReadCodeDeclaration(s);
                            collectMethod.Statements.Add(linkerParam);
                        } else if (string.Equals(s.Name.LocalName, "file")) {
                            CodeMethodInvokeExpression linkerParam = ReadFileDeclaration(s);
                            collectMethod.Statements.Add(linkerParam);
                        } else if (string.Equals(s.Name.LocalName, "directory")) {
                            CodeMethodInvokeExpression linkerParam = ReadDirectoryDeclaration(s);
                            collectMethod.Statements.Add(linkerParam);
                        } else if (string.Equals(s.Name.LocalName, "linker")) {
                            CodeMethodInvokeExpression linkerParam = ReadLinkerDeclaration(s);
                            collectMethod.Statements.Add(linkerParam);
                        } else if (string.Equals(s.Name.LocalName, "files")) {
                            CodeMethodInvokeExpression linkerParam = ReadFilesDeclaration(s);
                            collectMethod.Statements.Add(linkerParam);
                        } else {
                            throw new XmlException(Loc.GetString("Exception_ScriptBuilderUnknownElementInDeclaration", composer.Name, "code|file|directory|handler|files"));
                        }
                    }
                }
            } finally {//Close the reader and the underlaying stream
                // Runs both on success and when an exception is thrown above, so the file is
                // released either way.
                reader.Close();
                src.Dispose();
            }

            // Wraps the type in the fixed namespace that GetGeneratedType prefixes when it looks
            // up the compiled type.
            CodeCompileUnit unit = new CodeCompileUnit();

            CodeNamespace ns = new CodeNamespace("System.Web.Mvc.Sencha.Building");

            typeDecl.Members.Add(collectMethod);
            typeDecl.Members.Add(typeCtr);

            ns.Types.Add(typeDecl);
            unit.Namespaces.Add(ns);

            // The build system compiles the unit and then passes the results to GetGeneratedType.
            assemblyBuilder.AddCodeCompileUnit(this, unit);
        }
        /// <summary>
        /// Nothing is emitted without a compression element or a non-empty type attribute.
        /// Otherwise the constructor gets a local settings dictionary, one Add per other attribute,
        /// then this.Compressor = ScriptCompressor.&lt;type&gt; and this.CompressorSettings =
        /// settings. For example, &lt;compression type="X" level="9"/&gt; adds
        /// settings.Add("level", "9").
        /// </summary>
        private void SetCompression(XElement compression, CodeConstructor typeCtr) {
            if (compression == null) {
                return;
            }
            string type = (string)compression.Attribute("type");
            if (string.IsNullOrEmpty(type)) {
                return;
            }
            // The type attribute is used verbatim as a static property name on ScriptCompressor,
            // so a name that is not such a member fails when the generated code is compiled, not
            // here.
            CodePropertyReferenceExpression typeRef = new CodePropertyReferenceExpression(
                new CodeTypeReferenceExpression(typeof(ScriptCompressor)),
                type
            );
            // The local is named settings; no other helper declares a constructor local, so the
            // name cannot clash.
            typeCtr.Statements.Add(
                new CodeVariableDeclarationStatement(
                    typeof(Dictionary<string, string>), "settings",
                    new CodeObjectCreateExpression(typeof(Dictionary<string, string>))
                )
            );
            CodeVariableReferenceExpression settings = new CodeVariableReferenceExpression("settings");
            foreach (var attr in compression.Attributes()) {
                if (attr.Name.LocalName != "type") {
                    typeCtr.Statements.Add(
                        new CodeMethodInvokeExpression(settings, "Add",
                            new CodePrimitiveExpression(attr.Name.LocalName),
                            new CodePrimitiveExpression((string)attr)
                        )
                    );
                }
            }
            typeCtr.Statements.Add(
                new CodeAssignStatement(
                    new CodePropertyReferenceExpression(thisRef, "Compressor"),
                    typeRef
                )
            );
            typeCtr.Statements.Add(
                new CodeAssignStatement(
                    new CodePropertyReferenceExpression(thisRef, "CompressorSettings"),
                    settings
                )
            );
        }
        /// <summary>
        /// Each attribute that is present produces one assignment, and absent ones emit nothing.
        /// Booleans and integers use TryParse and still emit when parsing fails, so enabled="yes"
        /// assigns false and duration="abc" assigns 0.
        /// </summary>
        private void SetCaching(XElement caching, CodeConstructor typeCtr) {
            if (caching == null) {
                return;
            }
            if (caching.Attribute("enabled") != null) {
                bool enabled;
                bool.TryParse((string)caching.Attribute("enabled"), out enabled);
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CachingEnabled"),
                        new CodePrimitiveExpression(enabled)
                    )
                );
            }
            if (caching.Attribute("duration") != null) {
                int duration;
                int.TryParse((string)caching.Attribute("duration"), out duration);
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CacheDuration"),
                        new CodePrimitiveExpression(duration)
                    )
                );
            }
            if (caching.Attribute("location") != null) {
                // Unlike the other attributes, location is parsed with Enum.Parse, ignoring case,
                // so an unknown value throws during the build. The result is emitted as a field
                // reference, so "server" becomes OutputCacheLocation.Server in the generated code.
                OutputCacheLocation location = (OutputCacheLocation)Enum.Parse(typeof(OutputCacheLocation), (string)caching.Attribute("location"), true);
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CacheLocation"),
                        new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(OutputCacheLocation)), location.ToString())
                    )
                );
            }
            if (caching.Attribute("noStore") != null) {
                bool noStore;
                bool.TryParse((string)caching.Attribute("noStore"), out noStore);
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CacheNoStore"),
                        new CodePrimitiveExpression(noStore)
                    )
                );
            }
            // The three vary-by strings are copied as literals without any checking.
            if (caching.Attribute("varyByContentEncoding") != null) {
                string encoding = (string)caching.Attribute("varyByContentEncoding");
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CacheVaryByContentEncoding"),
                        new CodePrimitiveExpression(encoding)
                    )
                );
            }
            if (caching.Attribute("varyByHeader") != null) {
                string header = (string)caching.Attribute("varyByHeader");
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CacheVaryByHeader"),
                        new CodePrimitiveExpression(header)
                    )
                );
            }
            if (caching.Attribute("varyByParam") != null) {
                string param = (string)caching.Attribute("varyByParam");
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "CacheVaryByParam"),
                        new CodePrimitiveExpression(param)
                    )
                );
            }
        }

        /// <summary>
        /// Follows the same pattern as SetCaching: stringBufferSize falls back to 0 when it does
        /// not parse, and contentType is copied as written.
        /// </summary>
        private void SetSettings(XElement settings, CodeConstructor typeCtr) {
            if(settings == null){ return; }
            if (settings.Attribute("stringBufferSize") != null) {
                int stringBufferSize;
                int.TryParse((string)settings.Attribute("stringBufferSize"), out stringBufferSize);
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "StringBufferSize"),
                        new CodePrimitiveExpression(stringBufferSize)
                    )
                );
            }
            if (settings.Attribute("contentType") != null) {
                string contentType = (string)settings.Attribute("contentType");
                typeCtr.Statements.Add(
                    new CodeAssignStatement(
                        new CodePropertyReferenceExpression(thisRef, "ContentType"),
                        new CodePrimitiveExpression(contentType)
                    )
                );
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with an underscore, then also
        /// replaces a leading digit. For example, "1app.js" becomes "1app_js" and then "_app_js".
        /// </summary>
        private string CreateValidIdentifier(string p) {
            StringBuilder sb = new StringBuilder(p);
            for (int i = 0; i < sb.Length; i++) {
                if (!char.IsLetterOrDigit(sb[i])) {
                    sb[i] = '_';
                }
            }
            if (char.IsDigit(sb[0])) {
                sb[0] = '_';
            }
            return sb.ToString();
        }

        /// <summary>
        /// Value joins all text inside the element, including text of nested elements, into one
        /// string literal. For example, &lt;code&gt;var a = 1;&lt;/code&gt; emits this.AddCode("var
        /// a = 1;").
        /// </summary>
        private CodeMethodInvokeExpression ReadCodeDeclaration(XElement declaration) {
            var linkerParam = new CodeMethodInvokeExpression(
                thisRef,
                "AddCode",
                new CodePrimitiveExpression(declaration.Value)
            );
            return linkerParam;
        }

        /// <summary>
        /// The path is required, since GetPrimitive throws when it is absent. The encoding is
        /// optional and is passed as null when not given.
        /// </summary>
        private CodeMethodInvokeExpression ReadFileDeclaration(XElement declaration) {
            CodeExpression path = GetPrimitive(declaration, "path");
            CodeExpression encoding = GetEncoding(declaration);
            var linkerParam = new CodeMethodInvokeExpression(
                thisRef,
                "AddFile",
                path,
                encoding
            );
            return linkerParam;
        }

        /// <summary>
        /// Same shape as ReadFileDeclaration but calls AddDirectory; the path is not checked
        /// against the file system here.
        /// </summary>
        private CodeMethodInvokeExpression ReadDirectoryDeclaration(XElement declaration) {
            CodeExpression path = GetPrimitive(declaration, "path");
            CodeExpression encoding = GetEncoding(declaration);

            var linkerParam = new CodeMethodInvokeExpression(
                thisRef,
                "AddDirectory",
                path,
                encoding
            );

            return linkerParam;
        }

        /// <summary>
        /// Only a path is passed, so a nested linker file is referenced by the generated call
        /// rather than read during this build.
        /// </summary>
        private CodeMethodInvokeExpression ReadLinkerDeclaration(XElement declaration) {
            CodeExpression path = GetPrimitive(declaration, "path");
            var linkerParam = new CodeMethodInvokeExpression(
                thisRef,
                "AddLinker",
                path
            );
            return linkerParam;
        }

        /// <summary>
        /// For example, &lt;files comparerType="T"&gt;&lt;include path="a.js"/&gt;&lt;include
        /// path="b.js"/&gt;&lt;exclude path="c.js"/&gt;&lt;/files&gt; emits this.AddFiles(new
        /// string[] {"a.js", "b.js"}, new string[] {"c.js"},
        /// Activator.CreateInstance(Type.GetType("T")), null).
        /// </summary>
        private CodeMethodInvokeExpression ReadFilesDeclaration(XElement declaration) {
            CodeExpression includeList = GetListOf(declaration, "include");
            CodeExpression excludeList = GetListOf(declaration, "exclude");
            CodeExpression encoding = GetEncoding(declaration);
            CodeExpression sorter = GetSorter(declaration);
            var linkerParam = new CodeMethodInvokeExpression(
                thisRef,
                "AddFiles",
                includeList,
                excludeList,
                sorter,
                encoding
            );
            return linkerParam;
        }

        /// <summary>
        /// Builds a string array from every child with the given name, each of which must carry a
        /// path. With no such children the size is 0 and the array is empty.
        /// </summary>
        private CodeExpression GetListOf(XElement declaration, string elementName) {
            CodeArrayCreateExpression includeList = new CodeArrayCreateExpression(typeof(string),
                                new CodePrimitiveExpression(declaration.Elements(elementName).Count())
            );
            CodeExpression path;
            foreach (var inc in declaration.Elements(elementName)) {
                path = GetPrimitive(inc, "path");
                includeList.Initializers.Add(path);
            }
            return includeList;
        }

        /// <summary>
        /// The comparer type name is not resolved during the build. The generated code looks it up
        /// with Type.GetType and creates an instance each time CollectScripts runs. Without the
        /// attribute, null is passed.
        /// </summary>
        private CodeExpression GetSorter(XElement declaration) {
            if (declaration.Attribute("comparerType") != null) {
                string type = (string)declaration.Attribute("comparerType");
                return new CodeMethodInvokeExpression(
                            new CodeTypeReferenceExpression(typeof(Activator)),
                            "CreateInstance",
                                new CodeMethodInvokeExpression(
                                    new CodeTypeReferenceExpression(typeof(Type)),
                                    "GetType",
                                    new CodePrimitiveExpression(type)
                                )
                            );
            } else {
                return new CodePrimitiveExpression(null);
            }
        }

        /// <summary>
        /// Only a missing attribute is rejected, and the value itself is passed through unchecked.
        /// The exception message includes the whole element.
        /// </summary>
        private CodeExpression GetPrimitive(XElement declaration, string attr) {
            if (declaration.Attribute(attr) == null) {
                throw new XmlException(Loc.GetString("Exception_ScriptBuilderMissingRequiredAttribute", declaration, attr));
            }
            string path = (string)declaration.Attribute(attr);
            return new CodePrimitiveExpression(path);
        }

        /// <summary>
        /// The encoding name is tried once here, so an unknown name fails the build with an
        /// XmlException instead of failing at run time. The generated code then calls
        /// Encoding.GetEncoding with the same name. Without the attribute, null is passed.
        /// </summary>
        private CodeExpression GetEncoding(XElement declaration) {
            if (declaration.Attribute("encoding") != null) {
                string encoding = (string)declaration.Attribute("encoding");
                try {
                    Encoding.GetEncoding(encoding);
                } catch (ArgumentException) {
                    throw new XmlException(Loc.GetString("Exception_ScriptBuilderWrongContentEncoding", declaration, encoding));
                }
                return new CodeMethodInvokeExpression(
                            new CodeTypeReferenceExpression(typeof(Encoding)),
                            "GetEncoding",
                            new CodePrimitiveExpression(encoding)
                       );
            } else {
                return new CodePrimitiveExpression(null);
            }
        }

        /// <summary>
        /// Relies on m_typeName having been set by GenerateCode and on the namespace string written
        /// into the compile unit; the two must stay identical.
        /// </summary>
        public override Type GetGeneratedType(System.CodeDom.Compiler.CompilerResults results) {
            return results.CompiledAssembly.GetType("System.Web.Mvc.Sencha.Building." + m_typeName);
        }
    }
}
