/*
 * Turns an XML linker declaration into a compiled type derived from ScriptLinkerBase. GenerateCode
 * reads the root linker element. The settings, caching and compression sections add property
 * assignments to a public constructor, and each child of sources becomes one call inside an
 * overriding CollectScripts method. The Read* and Get* helpers build those calls as CodeDOM
 * expressions, checking required attributes and encodings while the page is built.
 * GetGeneratedType finds the compiled class by the name GenerateCode stored, so it works only
 * after GenerateCode has run.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Compilation;
using System.Web.UI;
using System.Xml;

namespace System.Web.ScriptBuilder {
   
   public class ScriptLinkerBuildProvider : BuildProvider {
      /// <summary>
      /// One shared this-reference is reused for every property assignment and method call the
      /// generated code makes on itself.
      /// </summary>
      static readonly CodeThisReferenceExpression thisRef = new CodeThisReferenceExpression();
      /// <summary>
      /// Class name of the generated type; GenerateCode sets it and GetGeneratedType reads it back.
      /// </summary>
      string m_typeName;
      public override void GenerateCode(AssemblyBuilder assemblyBuilder) {
         var configStream = OpenStream();
         // Rewinds the stream so the XML reader starts at the beginning of the declaration.
         configStream.Position = 0;
         // The virtual path becomes the class name, so each declaration file compiles to its own
         // type.
         m_typeName = CreateValidIdentifier(VirtualPath);

         var linkerType = new CodeTypeDeclaration(m_typeName);
         linkerType.BaseTypes.Add(new CodeTypeReference(typeof(ScriptLinkerBase)));
         linkerType.Attributes = MemberAttributes.Final | MemberAttributes.Public;

         var typeCtr = new CodeConstructor();
         typeCtr.Attributes = MemberAttributes.Public;

         var method = new CodeMemberMethod();
         method.Name = "CollectScripts";
         method.ReturnType = new CodeTypeReference(typeof(void));
         method.Attributes = MemberAttributes.Public | MemberAttributes.Override;

         // CloseInput lets reader.Close in the finally block release the stream as well; comments
         // and whitespace are skipped.
         var reader = XmlReader.Create(configStream, new XmlReaderSettings {
            CloseInput = true,
            ConformanceLevel = ConformanceLevel.Document,
            IgnoreComments = true,
            IgnoreWhitespace = true,
            IgnoreProcessingInstructions = false
         });
         try {
            reader.Read();
            // Steps past an XML declaration so that ReadFrom starts at the root element.
            while (reader.NodeType == XmlNodeType.XmlDeclaration) {
               reader.Read();
            }

            // ReadFrom consumes the whole root element and its children into an XElement tree, so
            // everything after this works on the tree, not the reader.
            var declaration = (System.Xml.Linq.XElement)System.Xml.Linq.XNode.ReadFrom(reader);
            // The root must be named linker, compared without regard to case; any other name
            // throws.
            if (declaration == null || !string.Equals(declaration.Name.LocalName, "linker", StringComparison.OrdinalIgnoreCase)) {
               throw new XmlException(Loc.GetString("Exception_ScriptBuilderUnknownElementInDeclaration", declaration.Name, "composer"));
            }
            // These lookups are case-sensitive and take the first match. A missing section yields
            // null, which each Set* method ignores, leaving the base-class defaults.
            var settingsEl = declaration.Element("settings");
            var cachingEl = declaration.Element("caching");
            var sourcesEl = declaration.Element("sources");
            var compressionEl = declaration.Element("compression");
            SetSettings(settingsEl, typeCtr);
            SetCaching(cachingEl, typeCtr);
            SetCompression(compressionEl, typeCtr);

            // Each child of sources adds exactly one statement to CollectScripts, in document
            // order, so scripts are collected in the order they were declared. An unknown child
            // name stops the build with an XmlException.
            if (sourcesEl != null) {
               foreach (var sourceEl in sourcesEl.Elements()) {
                  if (string.Equals(sourceEl.Name.LocalName, "code")) {
                     method.Statements.Add(ReadCodeDeclaration(sourceEl));
                  }
                  else if (string.Equals(sourceEl.Name.LocalName, "file")) {
                     method.Statements.Add(ReadFileDeclaration(sourceEl));
                  }
                  else if (string.Equals(sourceEl.Name.LocalName, "directory")) {
                     method.Statements.Add(ReadDirectoryDeclaration(sourceEl));
                  }
                  else if (string.Equals(sourceEl.Name.LocalName, "linker")) {
                     method.Statements.Add(ReadLinkerDeclaration(sourceEl));
                  }
                  else if (string.Equals(sourceEl.Name.LocalName, "files")) {
                     method.Statements.Add(ReadFilesDeclaration(sourceEl));
                  }
                  else {
                     throw new XmlException(Loc.GetString("Exception_ScriptBuilderUnknownElementInDeclaration", declaration.Name, "code|file|directory|handler|files"));
                  }
               }
            }
         }
         finally {
            reader.Close();
            configStream.Dispose();
         }

         // The type goes into the System.Web.ScriptBuilder namespace, the prefix GetGeneratedType
         // uses to look it up after compilation.
         var compileUnit = new CodeCompileUnit();
         {
            var globalNamespace = new CodeNamespace("System.Web.ScriptBuilder");

            linkerType.Members.Add(method);
            linkerType.Members.Add(typeCtr);

            globalNamespace.Types.Add(linkerType);
            compileUnit.Namespaces.Add(globalNamespace);
            assemblyBuilder.AddCodeCompileUnit(this, compileUnit);
         }
      }

      /// <summary>
      /// Emits a constructor-local Dictionary named settings holding every compression attribute
      /// except type. It then assigns the ScriptCompressor member named by type to Compressor and
      /// the dictionary to CompressorSettings. For compression type="X" level="9" the constructor
      /// gets settings.Add("level", "9"), Compressor = ScriptCompressor.X and CompressorSettings =
      /// settings. Without the element, or with an empty type, nothing is emitted.
      /// </summary>
      private void SetCompression(System.Xml.Linq.XElement compression, CodeConstructor typeCtr) {
         if (compression == null)
            return;
         var type = (string)compression.Attribute("type");
         if (string.IsNullOrEmpty(type))
            return;

         // The type text is not checked here; a name that is not a member of ScriptCompressor
         // fails only when the generated code is compiled.
         var compressor = new CodePropertyReferenceExpression(
            new CodeTypeReferenceExpression(typeof(ScriptCompressor)), type);
         typeCtr.Statements.Add(
            new CodeVariableDeclarationStatement(typeof(System.Collections.Generic.Dictionary<string, string>), "settings", 
               new CodeObjectCreateExpression(typeof(System.Collections.Generic.Dictionary<string, string>))));
         var settingsVar = new CodeVariableReferenceExpression("settings");
         foreach (var attr in compression.Attributes()) {
            if (attr.Name.LocalName != "type") {
               typeCtr.Statements.Add(new CodeMethodInvokeExpression(settingsVar, "Add",
                  new CodePrimitiveExpression(attr.Name.LocalName), new CodePrimitiveExpression((string)attr)));
            }
         }
         typeCtr.Statements.Add(new CodeAssignStatement(
            new CodePropertyReferenceExpression(thisRef, "Compressor"),
            compressor));
         typeCtr.Statements.Add(new CodeAssignStatement(
            new CodePropertyReferenceExpression(thisRef, "CompressorSettings"), settingsVar));
      }

      /// <summary>
      /// Each caching attribute that is present becomes one property assignment in the constructor;
      /// absent attributes emit nothing.
      /// </summary>
      private void SetCaching(System.Xml.Linq.XElement caching, CodeConstructor typeCtr) {
         if (caching == null) return;
         if (caching.Attribute("enabled") != null) {
            bool enabled;
            // TryParse leaves false when the text is not a boolean, so enabled="yes" compiles as
            // CachingEnabled = false rather than failing.
            bool.TryParse((string)caching.Attribute("enabled"), out enabled);
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CachingEnabled"), new CodePrimitiveExpression(enabled)));
         }
         if (caching.Attribute("duration") != null) {
            int duration;
            // A duration that does not parse becomes 0 the same way; duration="1h" gives
            // CacheDuration = 0.
            int.TryParse((string)caching.Attribute("duration"), out duration);
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CacheDuration"), new CodePrimitiveExpression(duration)));
         }
         if (caching.Attribute("location") != null) {
            // Enum.Parse ignores case and throws for unknown names, so a bad location stops the
            // build. The value is emitted by its canonical name, so "server" becomes
            // OutputCacheLocation.Server.
            var location = (OutputCacheLocation)Enum.Parse(typeof(OutputCacheLocation), (string)caching.Attribute("location"), true);
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CacheLocation"), new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(OutputCacheLocation)), location.ToString())));
         }
         if (caching.Attribute("noStore") != null) {
            bool noStore;
            bool.TryParse((string)caching.Attribute("noStore"), out noStore);
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CacheNoStore"), new CodePrimitiveExpression(noStore)));
         }
         if (caching.Attribute("varyByContentEncoding") != null) {
            // The vary-by values are copied into the generated code verbatim.
            var encoding = (string)caching.Attribute("varyByContentEncoding");
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CacheVaryByContentEncoding"), new CodePrimitiveExpression(encoding)));
         }
         if (caching.Attribute("varyByHeader") != null) {
            var header = (string)caching.Attribute("varyByHeader");
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CacheVaryByHeader"), new CodePrimitiveExpression(header)));
         }
         if (caching.Attribute("varyByParam") != null) {
            var param = (string)caching.Attribute("varyByParam");
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CacheVaryByParam"), new CodePrimitiveExpression(param)));
         }
      }

      /// <summary>
      /// Follows the same pattern as SetCaching: the buffer size and compression flag fall back to
      /// 0 and false when their text does not parse, and contentType is copied as is.
      /// </summary>
      private void SetSettings(System.Xml.Linq.XElement settings, CodeConstructor typeCtr) {
         if (settings == null) return;
         if (settings.Attribute("stringBufferSize") != null) {
            int bufferSize;
            int.TryParse((string)settings.Attribute("stringBufferSize"), out bufferSize);
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "StringBufferSize"), new CodePrimitiveExpression(bufferSize)));
         }
         if (settings.Attribute("contentType") != null) {
            var contentType = (string)settings.Attribute("contentType");
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "ContentType"), new CodePrimitiveExpression(contentType)));
         }
         if (settings.Attribute("compression") != null) {
            bool compression;
            bool.TryParse((string)settings.Attribute("compression"), out compression);
            typeCtr.Statements.Add(new CodeAssignStatement(
               new CodePropertyReferenceExpression(thisRef, "CompressionEnabled"), new CodePrimitiveExpression(compression)));
         }
      }

      /// <summary>
      /// Replaces each character that is not a letter or digit, and also a leading digit, with an
      /// underscore, so "/scripts/site.linker" becomes "_scripts_site_linker".
      /// </summary>
      private string CreateValidIdentifier(string virtualPath) {
         var sb = new StringBuilder(virtualPath);
         for (int i = 0; i < sb.Length; i++) {
            if (!Char.IsLetterOrDigit(sb[i])) {
               sb[i] = '_';
            }
         }
         if (Char.IsDigit(sb[0])) {
            sb[0] = '_';
         }
         return sb.ToString();
      }

      /// <summary>
      /// Value joins all text inside the element, which is embedded as a string literal and passed
      /// to AddCode.
      /// </summary>
      private CodeMethodInvokeExpression ReadCodeDeclaration(System.Xml.Linq.XElement declaration) {
         return new CodeMethodInvokeExpression(thisRef, "AddCode", new CodePrimitiveExpression(declaration.Value));
      }

      /// <summary>
      /// The path is required; a missing encoding passes null to AddFile.
      /// </summary>
      private CodeMethodInvokeExpression ReadFileDeclaration(System.Xml.Linq.XElement declaration) {
         CodeExpression path = GetPrimitive(declaration, "path");
         CodeExpression encoding = GetEncoding(declaration);
         return new CodeMethodInvokeExpression(thisRef, "AddFile", path, encoding);
      }

      private CodeMethodInvokeExpression ReadDirectoryDeclaration(System.Xml.Linq.XElement declaration) {
         CodeExpression path = GetPrimitive(declaration, "path");

         var encoding = GetEncoding(declaration);
         return new CodeMethodInvokeExpression(thisRef, "AddDirectory", path, encoding);
      }

      /// <summary>
      /// Only a path is passed; this call carries no encoding.
      /// </summary>
      private CodeMethodInvokeExpression ReadLinkerDeclaration(System.Xml.Linq.XElement declaration) {
         CodeExpression path = GetPrimitive(declaration, "path");
         return new CodeMethodInvokeExpression(thisRef, "AddLinker", path);
      }

      /// <summary>
      /// The argument order must match AddFiles: include paths, exclude paths, comparer, then
      /// encoding.
      /// </summary>
      private CodeMethodInvokeExpression ReadFilesDeclaration(System.Xml.Linq.XElement declaration) {
         CodeExpression include = GetListOf(declaration, "include");
         CodeExpression exclude = GetListOf(declaration, "exclude");
         var encoding = GetEncoding(declaration);
         CodeExpression sorter = GetSorter(declaration);

         return new CodeMethodInvokeExpression(thisRef, "AddFiles", include, exclude, sorter, encoding);
      }

      /// <summary>
      /// Builds a string array literal from the path attribute of each child with the given name.
      /// Two include children give their two paths in document order, none gives an empty array,
      /// and a child without path throws.
      /// </summary>
      private CodeExpression GetListOf(System.Xml.Linq.XElement declaration, string elementName) {
         var array = new CodeArrayCreateExpression(typeof(string), new CodePrimitiveExpression(declaration.Elements(elementName).Count()));
         foreach (var includeEl in declaration.Elements(elementName)) {
            var item = GetPrimitive(includeEl, "path");
            array.Initializers.Add(item);
         }
         return array;
      }

      /// <summary>
      /// With comparerType, the generated CollectScripts resolves the type by name with
      /// Type.GetType, creates it with Activator.CreateInstance and casts it to
      /// IComparer&lt;string&gt; each time it runs; the name is not checked during the build.
      /// Without comparerType, null is passed.
      /// </summary>
      private CodeExpression GetSorter(System.Xml.Linq.XElement declaration) {
         if (declaration.Attribute("comparerType") != null) {
            var comparerTypeName = (string)declaration.Attribute("comparerType");
            return new CodeCastExpression(typeof(System.Collections.Generic.IComparer<string>), new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Activator)), 
               "CreateInstance", new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Type)), "GetType", new CodePrimitiveExpression(comparerTypeName))));
         }
         return new CodePrimitiveExpression(null);
      }

      /// <summary>
      /// Turns a required attribute into a string literal, and throws an XmlException naming the
      /// element and attribute when it is absent.
      /// </summary>
      private CodeExpression GetPrimitive(System.Xml.Linq.XElement declaration, String attr) {
         if (declaration.Attribute(attr) == null) {
            throw new XmlException(Loc.GetString("Exception_ScriptBuilderMissingRequiredAttribute", declaration, attr));
         }
         return new CodePrimitiveExpression((string)declaration.Attribute(attr));
      }

      /// <summary>
      /// Resolves the encoding name at build time only to reject unknown names early; the generated
      /// code calls Encoding.GetEncoding again with the same name when it runs.
      /// </summary>
      private CodeExpression GetEncoding(System.Xml.Linq.XElement declaration) {
         if (declaration.Attribute("encoding") != null) {
            var encodingName = (string)declaration.Attribute("encoding");
            try {
               System.Text.Encoding.GetEncoding(encodingName);
            }
            catch (ArgumentException) {
               throw new XmlException(Loc.GetString("Exception_ScriptBuilderWrongContentEncoding", declaration, encodingName));
            }
            return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Text.Encoding)), "GetEncoding", 
               new CodePrimitiveExpression(encodingName));
         }
         // An empty CodePrimitiveExpression has a null value, so a missing encoding is emitted as
         // null.
         return new CodePrimitiveExpression();
      }

      /// <summary>
      /// Depends on m_typeName from GenerateCode and on the namespace written there.
      /// </summary>
      public override Type GetGeneratedType(System.CodeDom.Compiler.CompilerResults results) {
         return results.CompiledAssembly.GetType("System.Web.ScriptBuilder." + m_typeName);
      }
   }
}
