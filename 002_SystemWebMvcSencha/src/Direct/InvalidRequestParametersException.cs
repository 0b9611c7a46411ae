namespace System.Web.Mvc.Sencha.Direct {
    /// <summary>
    /// The exception thrown by Ext.Direct handlers when request parameters and parameter names counts are not equal.
    /// </summary>
    public class InvalidRequestParametersException : RoutingException {

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidRequestParametersException"/> class.
        /// </summary>
        public InvalidRequestParametersException() :
            base(Loc.GetString("Exception_RequestParametersCoundDoesNotMatchParameterNamesCount")) {
        }
    }
}
