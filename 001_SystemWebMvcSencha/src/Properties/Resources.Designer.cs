namespace System.Web.Mvc.Sencha.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("System.Web.Mvc.Sencha.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Exception_AmbiguousMatch {
            get {
                return ResourceManager.GetString("Exception_AmbiguousMatch", resourceCulture);
            }
        }
        
        internal static string Exception_ArgumentTypeMismatch {
            get {
                return ResourceManager.GetString("Exception_ArgumentTypeMismatch", resourceCulture);
            }
        }
        
        internal static string Exception_DeserializationException {
            get {
                return ResourceManager.GetString("Exception_DeserializationException", resourceCulture);
            }
        }
        
        internal static string Exception_DirectControllerNotFound {
            get {
                return ResourceManager.GetString("Exception_DirectControllerNotFound", resourceCulture);
            }
        }
        
        internal static string Exception_DirectGenericException {
            get {
                return ResourceManager.GetString("Exception_DirectGenericException", resourceCulture);
            }
        }
        
        internal static string Exception_DirectInvalidActionInvoker {
            get {
                return ResourceManager.GetString("Exception_DirectInvalidActionInvoker", resourceCulture);
            }
        }
        
        internal static string Exception_DirectOnlyRpcSupported {
            get {
                return ResourceManager.GetString("Exception_DirectOnlyRpcSupported", resourceCulture);
            }
        }
        
        internal static string Exception_DirectRequestDeserializationException {
            get {
                return ResourceManager.GetString("Exception_DirectRequestDeserializationException", resourceCulture);
            }
        }
        
        internal static string Exception_DirectRoutingFailed {
            get {
                return ResourceManager.GetString("Exception_DirectRoutingFailed", resourceCulture);
            }
        }
        
        internal static string Exception_DirectUnexpectedResult {
            get {
                return ResourceManager.GetString("Exception_DirectUnexpectedResult", resourceCulture);
            }
        }
        
        internal static string Exception_DynamicsDoestHaveNativeTypes {
            get {
                return ResourceManager.GetString("Exception_DynamicsDoestHaveNativeTypes", resourceCulture);
            }
        }
        
        internal static string Exception_GenericSyntaxError {
            get {
                return ResourceManager.GetString("Exception_GenericSyntaxError", resourceCulture);
            }
        }
        
        internal static string Exception_OperationOnUnreadableStream {
            get {
                return ResourceManager.GetString("Exception_OperationOnUnreadableStream", resourceCulture);
            }
        }
        
        internal static string Exception_OperationOnUnseakableStream {
            get {
                return ResourceManager.GetString("Exception_OperationOnUnseakableStream", resourceCulture);
            }
        }
        
        internal static string Exception_OperationOnUnwriteableStream {
            get {
                return ResourceManager.GetString("Exception_OperationOnUnwriteableStream", resourceCulture);
            }
        }
        
        internal static string Exception_SerializationException {
            get {
                return ResourceManager.GetString("Exception_SerializationException", resourceCulture);
            }
        }
        
        internal static string Exception_TypeDescriptionNotFound {
            get {
                return ResourceManager.GetString("Exception_TypeDescriptionNotFound", resourceCulture);
            }
        }
        
        internal static string Exception_UnableToParseValue {
            get {
                return ResourceManager.GetString("Exception_UnableToParseValue", resourceCulture);
            }
        }
        
        internal static string Exception_UndeterminableValueType {
            get {
                return ResourceManager.GetString("Exception_UndeterminableValueType", resourceCulture);
            }
        }
        
        internal static string Exception_UnexpectedNull {
            get {
                return ResourceManager.GetString("Exception_UnexpectedNull", resourceCulture);
            }
        }
        
        internal static string Exception_UnexpectedToken {
            get {
                return ResourceManager.GetString("Exception_UnexpectedToken", resourceCulture);
            }
        }
        
        internal static string Exception_UnknownEscapeSequence {
            get {
                return ResourceManager.GetString("Exception_UnknownEscapeSequence", resourceCulture);
            }
        }
        
        internal static string Exception_UnknownTypeMet {
            get {
                return ResourceManager.GetString("Exception_UnknownTypeMet", resourceCulture);
            }
        }
        
        internal static string Exception_UnterminatedStringLiteral {
            get {
                return ResourceManager.GetString("Exception_UnterminatedStringLiteral", resourceCulture);
            }
        }
        
        internal static string Exception_ValueWriteError {
            get {
                return ResourceManager.GetString("Exception_ValueWriteError", resourceCulture);
            }
        }
        
        internal static string Exception_WrongMemberTypeFieldOrPropertyExpected {
            get {
                return ResourceManager.GetString("Exception_WrongMemberTypeFieldOrPropertyExpected", resourceCulture);
            }
        }
    }
}
