/*
 * Defines the error payload a server returns for a failed call, and an action result that sends
 * it. JsError carries a name, message, number, help URL and description, and it always serializes
 * isError as true and success as false. ErrorActionResult wraps a JsError as the data of a
 * DirectJsonResult. An exception is converted by joining messages and stack traces from the
 * innermost inner exception outward.
 */
using System;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha;
using System.Web.Mvc;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;

namespace Lannera.Direct {
    public class ErrorActionResult : DirectJsonResult {

        /// <summary>
        /// Typed view over the base Data; the constructors always store a JsError.
        /// </summary>
        public new JsError Data {
            get { return (JsError)base.Data; }
            set { base.Data = value; }
        }

        public override Type DataType {
            get { return typeof(JsError); }
        }

        public ErrorActionResult()
            : this(new JsError()) {
        }

        public ErrorActionResult(string name, string message)
            : this(new JsError(name, message)) {
        }

        public ErrorActionResult(Exception exc)
            : this(new JsError(exc)) {
        }

        public ErrorActionResult(JsError error) {
            if (error == null)
                throw new ArgumentNullException("error");
            this.Data = error;
        }

        public override string ToString() {
            return Convert.ToString(this.Data);
        }
    }

    [DataContract]
    [Serializable()]
    public class JsError {

        /// <summary>
        /// Text comes from localized resources, and Number is -1 for the generic error.
        /// </summary>
        public JsError() {
            this.Name = Loc.GetString("JsError_GenericName");
            this.Message = Loc.GetString("JsError_GenericMessage");
            this.Description = Loc.GetString("JsError_GenericDescription");
            this.Number = -1;
        }

        public JsError(string name, string message) {
            this.Name = name ?? Loc.GetString("JsError_GenericName");
            this.Message = message ?? Loc.GetString("JsError_GenericMessage");
            this.Description = Loc.GetString("JsError_GenericDescription");
            this.Number = -1;
        }

        /// <summary>
        /// Number stays 0 here, unlike in the other constructors.
        /// </summary>
        public JsError(Exception exc) {
            if (exc == null)
                throw new ArgumentNullException("exc");
            this.Name = exc.GetType().FullName;
            this.Message = CollectMessages(exc, 0);
            this.HelpUrl = exc.HelpLink;
            this.Description = CollectTrace(exc);
        }

        /// <summary>
        /// Constant value with an empty setter, so the member round-trips through serialization
        /// without affecting the object.
        /// </summary>
        [DataMember(Name = "isError", Order = 10)]
        public bool IsError { get { return true; } set { } }

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "message", Order = 3)]
        public string Message { get; set; }

        [DataMember(Name = "number", Order = 2)]
        public int Number { get; set; }

        [DataMember(Name = "helpUrl", Order = 4)]
        public string HelpUrl { get; set; }

        [DataMember(Name = "description", Order = 5)]
        public string Description { get; set; }

        [DataMember(Name = "success", Order = 9)]
        public bool Success { get { return false; } set { } }

        /// <summary>
        /// Recurses to the innermost exception first: "Save failed" wrapping "Disk full" gives
        /// "Disk full\r\nSave failed".
        /// </summary>
        private string CollectMessages(Exception exc, int depth) {
            if (exc.InnerException != null)
                return CollectMessages(exc.InnerException, depth+1) + "\r\n" + exc.Message;
            return exc.Message;
        }

        /// <summary>
        /// Same innermost-first order as the messages; a null StackTrace adds nothing but its
        /// separator.
        /// </summary>
        private string CollectTrace(Exception exc) {
            if (exc.InnerException != null)
                return CollectTrace(exc.InnerException) + "\r\n" + exc.StackTrace;
            return exc.StackTrace;
        }

        public override string ToString() {
            // The arguments are swapped in the format, so the name comes first: "Error: Name,
            // Message".
            return String.Format("Error: {1}, {0}", this.Message, this.Name);
        }
    }
}
