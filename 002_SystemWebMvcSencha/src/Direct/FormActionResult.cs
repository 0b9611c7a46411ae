/*
 * Reports the outcome of an AJAX form post or file upload as a JSON object with success, data,
 * errors and errorText members. Every constructor chains to the parameterless one. The error
 * constructors set Success to false, and the data constructor sets it to true. ExecuteResult sets
 * the content type, defaulting to application/json, and the encoding, then serializes this object
 * to the response.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Web.Mvc;
using System.Web.Mvc.Sencha.Serialization;
using static System.Web.Mvc.Sencha.Serialization.Json;

namespace System.Web.Mvc.Sencha.Direct
{
	/// <summary>
	/// <see cref="FormActionResult"/> is an expansion of the <see cref="JsonResult"/> object that is used for AJAX forms when posting forms and
    /// file upload to communicate the success and failure of the transaction.
	/// </summary>
	[DataContract]
	public class FormActionResult : JsonResult
	{
		/// <summary>
		/// Backs Errors. The getter creates it on first read with capacity 10, so reading Errors
		/// yields an empty list instead of null unless null was assigned.
		/// </summary>
		private List<JsError> m_errors;


		[IgnoreDataMember]
		public XmlObjectSerializer Serializer
		{
			get;
			set;
		}


		[DataMember(Name = "success")]
		public bool Success
		{
			get;
			set;
		}


		[DataMember(Name = "data")]
		public new object Data
		{
			get;
			set;
		}


		[DataMember(Name = "errors")]
		public List<JsError> Errors
		{
			get
			{
				if (m_errors == null)
					m_errors = new List<JsError>(10);
				return m_errors;
			}
			set
			{
				m_errors = value;
			}
		}


		[DataMember(Name = "errorText")]
		public string ErrorMessage
		{
			get;
			set;
		}



		public FormActionResult()
		{
			// Points the inherited JsonResult data at this object, so anything reading base.Data
			// gets the whole result, not the value of the new Data property.
			base.Data = this;
		}


		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Condition is checked at a different level.")]
		public FormActionResult(params JsError[] errors)
			: this((IEnumerable<JsError>)errors)
		{
		}


		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Arguments are being checked.")]
		public FormActionResult(IEnumerable<JsError> errors)
			: this()
		{
			if (errors == null)
				throw new ArgumentNullException("errors");
			Success = false;
			Data = null;
			// The errors are copied into a new list, so later changes to the caller's sequence do
			// not reach this result.
			m_errors = new List<JsError>(errors);
		}


		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Arguments are being checked.")]
		public FormActionResult(string errorMessage)
			: this()
		{
			if (errorMessage == null)
				throw new ArgumentNullException("errorMessage");
			ErrorMessage = errorMessage;
			Success = false;
		}


		public FormActionResult(object data)
			: this()
		{
			Success = true;
			Data = data;
		}


		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Condition is checked at a different level.")]
		public override void ExecuteResult(ControllerContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			HttpResponseBase response = context.HttpContext.Response;


			if (!string.IsNullOrEmpty(ContentType))
			{
				response.ContentType = this.ContentType;
			}
			else
			{
				response.ContentType = "application/json";
			}
			if (ContentEncoding != null)
			{
				response.ContentEncoding = this.ContentEncoding;
			}

			//Resolve serializer to use
			var serializer = Serializer ?? SerializerFactory.CreateSerializer(this.GetType());
			// Serializes this object, not base.Data. It uses Serializer if one is set, otherwise a
			// serializer made for the runtime type.
			serializer.WriteObject(response.OutputStream, this);
		}
	}
}
