using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha;
using System.ServiceModel.Web;
using System.Web.Routing;
using System.Xml.Serialization;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Mvc.Sencha.Serialization.Contracts;


namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// DataContract describing a return of a result from a form handling operation. The
    /// FormActionResult is set as its own base Data value and is written to the response
    /// as JSON when executed.
    /// </summary>
    [DataContract]
    public class FormActionResult : JsonResult
    {
        private List<JsError> m_errors;

        /// <summary>
        /// When true, the client-side form submit logic will consider the operation a success
        /// and will follow the returned Data directive (see Data).  If false, the server is
        /// responsible for returning a set of validation errors, either by using
        /// the Errors property or the ErrorMessage (but not both).
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// The response object returned to the client as a part of the form submission result.
        /// </summary>
        [DataMember(Name = "data")]
        public object Data { get; set; }

        /// <summary>
        /// A convenience property that returns a collection (ICollection) of JsError instances.
        /// By default, this list will be empty. Adding one or more JsError instances will cause
        /// the client-side form submission code to show a validation error icon next to the
        /// corresponding field.
        /// </summary>
        [DataMember(Name = "errors")]
        public List<JsError> Errors
        {
            get
            {
                if (m_errors == null)
                {
                    m_errors = new List<JsError>(10);
                }
                return m_errors;
            }
            set { m_errors = value; }
        }

        /// <summary>
        /// You can use this in combination with the Success property if you know something went
        /// wrong and you're sure you don't want to provide detailed information about each
        /// erroneous form field.
        /// 
        /// Example:
        /// new FormActionResult{ ErrorMessage = "Something went wrong!", Success=false }
        /// </summary>
        [DataMember(Name = "errorText")]
        public string ErrorMessage { get; set; }

        public FormActionResult()
        {
            // the .Data property of the base class is our 'data'
            // object.
            base.Data = this;
        }

        /// <summary>
        /// <para>
        /// Create an instance of FormActionResult with the given errors (which stringify
        /// as JSON array has a value for an 'errors' property in the response returned to
        /// the client.  The client-side submission code will highlight, mark and/or tag
        /// with a suitable error message the form fields by the given IDs.
        /// </para>
        /// <para>
        /// This is a convenience constructor that activates the variable-length constructor
        /// with the given array of errors.
        /// </para>
        /// </summary>
        /// <param name="errors">zero or more strongly-typed errors instances. If the given array itself is null, an ArgumentNullException is raised.</param>
        public FormActionResult(params JsError[] errors) : this((IEnumerable<JsError>)errors) { }

        /// <summary>
        /// Create an instance of FormActionResult with the given errors (which stringify
        /// as JSON array has a value for an 'errors' property in the response returned to
        /// the client.  The client-side submission code will highlight, mark and/or tag
        /// with a suitable error message the form fields by the given IDs.
        /// </summary>
        /// <param name="errors">A suitable sequence of JsError instances. Each of the errors will be copied into the .Errors property. If the given sequence is null, an ArgumentNullException is raised.</param>
        public FormActionResult(IEnumerable<JsError> errors) : this()
        {
            if (errors == null)
                throw new ArgumentNullException("errors");

            Success = false;
            Data = null;
            m_errors = new List<JsError>(errors);
        }

        /// <summary>
        /// <para>
        /// Convenience constructor, when you know there is an error but you don't have
        /// any specifics about which fields are to blame or what messages to report with
        /// them, you can use this constructor which will populate the .ErrorMessage
        /// property.  This is useful, and supported by the client-side form submission
        /// validation logic, when (e.g.) you are pulling information out of a system that
        /// can throw specific exceptions which might not correlate directly to the form fields
        /// being submitted back to the server.
        /// </para>
        /// </summary>
        /// <param name="errorMessage">A string message containing a summary of all of the errors that were encountered. If the given value is null, an ArgumentNullException is raised.</param>
        public FormActionResult(string errorMessage) : this()
        {
            if (errorMessage == null)
                throw new ArgumentNullException("errorMessage");

            ErrorMessage = errorMessage;
            Success = false;
        }

        /// <summary>
        /// Create an instance of FormActionResult with no errors and the specified .Data
        /// value.  This typically needs nothing for a data value, or perhaps a value confirming
        /// the result of the operation.  Whatever you provide will stringify as JSON and appear
        /// in the client-side form result object that triggered the form submission process.
        /// </summary>
        /// <param name="data">A JSON stringify-able response object provided back to the client as a part of the form submission result.</param>
        public FormActionResult(object data) : this()
        {
            Success = true;
            Data = data;
        }

        /// <summary>
        /// Pushes the FormActionResult instance to the client using the Response.OutputStream
        /// of the current context, serialized with the Json helper of the Serialization namespace.
        /// </summary>
        /// <param name="context">Current Controller context</param>
        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            HttpResponseBase response = context.HttpContext.Response;

            if (string.IsNullOrEmpty(ContentType))
            {
                response.ContentType = "application/json";
            }
            else
            {
                response.ContentType = ContentType;
            }
            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }

            Json.Serialize(this, response.OutputStream);
        }
    }
}
