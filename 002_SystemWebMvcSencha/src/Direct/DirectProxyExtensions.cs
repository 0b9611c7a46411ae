/*
 * Describes a failure as a data-contract object that the JSON serializer writes under the
 * lowercase names given in each DataMember attribute: isError, name, message, number, helpUrl,
 * description and success. The router builds one from a caught exception when no override supplies
 * its own JSON result, and the two fixed flags mark every such object as a failed call.
 */
using System.Text;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Web.Routing;
using System.IO.Compression;
using System.Web.Mvc.Html;
using System.ComponentModel;
using System.Web.Mvc.Sencha.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    [DataContract]
    public class JsError
    {
        /// <summary>
        /// Always reads true; the empty setter lets a serializer assign the member without error
        /// while the value it is given is dropped.
        /// </summary>
        [DataMember(Name = "isError")]
        public bool IsError
        {
            set { }
            get { return true; }
        }

        [DataMember(Name = "name")]
        public string Name
        {
            get;
            set;
        }

        [DataMember(Name = "message")]
        public string Message
        {
            get;
            set;
        }

        [DataMember(Name = "number")]
        public int Number
        {
            get;
            set;
        }

        [DataMember(Name = "helpUrl")]
        public string HelpUrl
        {
            get;
            set;
        }

        [DataMember(Name = "description")]
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Always reads false, with the same discarding setter as IsError, so a serialized error
        /// never reports success.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success
        {
            set { }
            get { return false; }
        }

        /// <summary>
        /// Number is -1 in both message-based constructors, and HelpUrl is left null.
        /// </summary>
        public JsError()
        {
            this.Name = Loc.GetString("JsError_GenericName");
            this.Message = Loc.GetString("JsError_GenericMessage");
            this.Description = Loc.GetString("JsError_GenericDescription");
            this.Number = -1;
        }

        public JsError(string name, string message)
        {
            this.Name = name ?? Loc.GetString("JsError_GenericName");
            this.Message = message ?? Loc.GetString("JsError_GenericMessage");
            this.Description = Loc.GetString("JsError_GenericDescription");
            this.Number = -1;
        }

        public JsError(Exception exc)
        {
            // Number is not assigned here, so errors built from an exception carry 0 rather than
            // -1.
            if (exc == null) throw new ArgumentNullException("exc");

            Name = exc.GetType().FullName;
            Message = CollectMessages(exc, 0);
            HelpUrl = exc.HelpLink;
            Description = CollectTrace(exc);
        }

        /// <summary>
        /// Walks down the InnerException chain and joins the messages innermost first with CRLF:
        /// for an outer "A" wrapping an inner "B", the result is "B\r\nA".
        /// </summary>
        private string CollectMessages(Exception exc, int depth)
        {
            if (exc.InnerException != null)
                return CollectMessages(exc.InnerException, depth + 1) + "\r\n" + exc.Message;
            else
                return exc.Message;
        }

        /// <summary>
        /// Uses the same innermost-first order for stack traces; an exception that was never thrown
        /// has a null trace, which concatenation turns into an empty segment, and a lone such
        /// exception yields null.
        /// </summary>
        private string CollectTrace(Exception exc)
        {
            if (exc.InnerException != null)
                return CollectTrace(exc.InnerException) + "\r\n" + exc.StackTrace;
            else
                return exc.StackTrace;
        }

        public override string ToString()
        {
            // Name comes before Message despite the argument order, e.g. "Error:
            // System.InvalidOperationException, Bad state".
            return String.Format("Error: {1}, {0}", Message, Name);
        }
    }
}
