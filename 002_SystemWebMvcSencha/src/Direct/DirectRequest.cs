namespace System.Web.Mvc.Sencha.Direct
{
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.Serialization;
	using System.Web.Routing;
	using System.Web.Mvc.Sencha.Serialization;

	/// <summary>
	/// Represent an inbound request from an Ext.Direct client.
	/// </summary>
	/// <remarks>
	/// The following required form fields are sent in JSON format:
	///  <code>
	///  extTID : the transaction id
	///  extAction : the action being executed
	///  extMethod : the method being executed
	///  extUpload = Is Form Upload (optional)
	///  _cls = POST Class (optional)
	///  </code>
	/// </remarks>
	[DataContract]
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Low priority to fix it right now.")]
	internal class DirectRequest
	{
		/// <summary>
		/// The post, upload parameters.
		/// </summary>
		public const string RequestFormTransactionId = "extTID";
		public const string RequestFormAction = "extAction";
		public const string RequestFormMethod = "extMethod";
		public const string RequestFormUpload = "extUpload";
		public const string RequestFormType = "extType";


		/// <summary>
		/// Gets or sets the name of the action being executed.
		/// </summary>
		/// <remarks>Required for an Ext.Direct request.</remarks>
		[DataMember(Name = "action")]
		public string Action { get; set; }

		/// <summary>
		/// Gets or sets the name of the method being executed.
		/// </summary>
		[DataMember(Name = "method")]
		public string Method { get; set; }

		/// <summary>
		/// Gets or sets the arguments of the method being executed.
		/// </summary>
		/// <remarks>
		/// This property is not required for a form submit.
		/// </remarks>
		[DataMember(Name = "data")]
		public string[] Data { get; set; }

		/// <summary>
		/// Gets or sets the names of the parameter of the method being executed.
		/// </summary>
		/// <remarks>
		/// This property is not required for a form submit.
		/// </remarks>
		[DataMember(Name = "paramNames")]
		public string[] ParameterNames { get; set; }

		/// <summary>
		/// Gets or sets the Direct <see cref="HttpRequest"/> type.
		/// </summary>
		[DataMember(Name = "type")]
		public string Type { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is form.
		/// </summary>
		[IgnoreDataMember]
		public bool IsForm { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is upload.
		/// </summary>
		[IgnoreDataMember]
		public bool IsUpload { get; set; }

		/// <summary>
		/// Gets or sets whatever transaction id.
		/// </summary>
		[DataMember(Name = "tid")]
		public int TransactionId { get; set; }

		public static DirectRequest Capture(HttpContextBase httpContextBase)
		{
			// the form's own fields, but the Direct ones, are the parameters of the action
			var form = httpContextBase.Request.Form;
			var names = Array.FindAll(form.AllKeys, name => name != null && Array.IndexOf(
				new[] { RequestFormTransactionId, RequestFormAction, RequestFormMethod, RequestFormUpload, RequestFormType }, name) < 0);
			return new DirectRequest
			{
				Action = httpContextBase.Request[RequestFormAction] ?? string.Empty,
				Method = httpContextBase.Request[RequestFormMethod] ?? string.Empty,
				Type = httpContextBase.Request[RequestFormType] ?? string.Empty,
				IsUpload = Convert.ToBoolean(httpContextBase.Request[RequestFormUpload]),
				IsForm = true,
				TransactionId = Convert.ToInt32(httpContextBase.Request[RequestFormTransactionId]),
				ParameterNames = names,
				Data = Array.ConvertAll(names, name => form[name])
			};
		}
	}
}
