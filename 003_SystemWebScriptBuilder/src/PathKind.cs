/*
 * Classifies a path as a file, a directory, a masked directory, or unknown.
 */
namespace System.Web.ScriptBuilder {
   enum PathKind {
      FilePath,
      DirectoryPath,
      DirectoryWithMask,
      Unknown
   }
}
