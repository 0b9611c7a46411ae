/*
 * Sends a list of records to a client data store as one JSON object with records, total, start,
 * limit and success members. The constructor fills the paging values from the list. ExecuteResult
 * sets the response headers and writes the object itself through an XmlObjectSerializer: the one
 * assigned to Serializer, or one obtained from SerializerFactory for the runtime type.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization;
using static System.Web.Mvc.Sencha.Serialization.Json;

namespace System.Web.Mvc.Sencha.Direct {
	/// <summary>
	/// Returns a collection of items.
	/// </summary>
	/// <typeparam name="T">The type of the collection items.</typeparam>
	/// <remarks>
	/// This is a specialized result that adds the items into records as understood by Store results.
	/// </remarks>
	[DataContract]
	public class RecordsActionResult<T> : JsonResult {
		/// <summary>
		/// Gets or sets the serializer to use when wrinting the result.
		/// </summary>
		/// <value>The serializer.</value>
		[IgnoreDataMember]
		public XmlObjectSerializer Serializer { get; set; }

		/// <summary>
		/// Gets the records.
		/// </summary>
		[DataMember(Name = "records")]
		public IEnumerable<T> Items { get; private set; }

		/// <summary>
		/// Gets or sets the total.
		/// </summary>
		/// <value>The total.</value>
		[DataMember(Name = "total")]
		public int Total { get; set; }

		/// <summary>
		/// Gets or sets the current page.
		/// </summary>
		/// <value>The page.</value>
		[DataMember(Name = "start")]
		public int Page { get; set; }

		/// <summary>
		/// Gets or sets the page size.
		/// </summary>
		/// <value>The size of the page.</value>
		[DataMember(Name = "limit")]
		public int PageSize { get; set; }

		/// <summary>
		/// Named "success" in the output; the constructor sets it true whenever a non-null list was
		/// passed, and callers may change it afterwards.
		/// </summary>
		[DataMember(Name = "success")]
		public bool Success { get; set; }

		/// <summary>
		/// Initializes a new instance of the actionresult class.
		/// </summary>
		/// <param name="items">The items.</param>
		public RecordsActionResult(IEnumerable<T> items) {
			Items = items;
			// Count() enumerates the sequence here, and serialization enumerates it again, so a
			// deferred query runs twice. Three items give Total 3, Page 0 and PageSize 3; null
			// gives 0 for all three and Success false.
			Total = items != null ? items.Count() : 0;
			Page = 0;
			PageSize = Total;
			Success = items != null;

			// Force the data to be serialized
			Data = this;
		}

		/// <summary>
		/// Handles the result and writes the content to the response.
		/// </summary>
		/// <param name="context"></param>
		public override void ExecuteResult(ControllerContext context) {
			if (context == null)
				throw new ArgumentNullException("context");

			var response = context.HttpContext.Response;

			// An explicitly set ContentType wins; otherwise the response is marked
			// application/json.
			if (! String.IsNullOrEmpty(this.ContentType ))
				response.ContentType = this.ContentType;
			else
				response.ContentType = "application/json";

			// The response keeps its existing encoding unless ContentEncoding was set.
			if (this.ContentEncoding != null)
				response.ContentEncoding = this.ContentEncoding;

			// fix the results
			Data = null;

			// Unless Serializer was set, a factory serializer is created on every execution for
			// the closed type, e.g. RecordsActionResult<Customer>.
			var serializer = Serializer ?? SerializerFactory.CreateSerializer(this.GetType());
			serializer.WriteObject(response.OutputStream, this);
		}
		}
}
