namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Represents an exception that occurred if <see cref="Ext.Direct.Request" /> has an unsupported type.
    /// </summary>
	public class UnsupportedRequestTypeException : RoutingException
	{
		/// <summary>
		/// Creates a new instance of the <see cref="UnsupportedRequestTypeException"/> class.
		/// </summary>
		public UnsupportedRequestTypeException() : 
            base(Loc.GetString("Exception_DirectOnlyRpcSupported")) { }
	}
}
