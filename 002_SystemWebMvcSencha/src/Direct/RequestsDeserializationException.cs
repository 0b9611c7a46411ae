using System;

namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Represents an exception that occurred on requests parsing.
    /// </summary>
	public class RequestsDeserializationException : RoutingException
    {
        /// <summary>
        /// Initializes an instance of <see cref="RequestsDeserializationException" /> class. 
        /// </summary>
        /// <param name="innerException" type="Exception">
        ///     <para>
        /// The <see cref="Exception" /> instance that 
        /// caused the current <see cref="RequestsDeserializationException" /> instance to be thrown.
        ///     </para>
        /// </param>
	    public RequestsDeserializationException(Exception innerException) : base(Loc.GetString("Exception_DirectRequestDeserializationException"), innerException) 
	    {
	    }
    }
}
