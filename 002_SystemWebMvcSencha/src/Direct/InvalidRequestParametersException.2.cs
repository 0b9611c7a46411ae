// ReSharper disable CheckNamespace

namespace System.Web.Mvc.Sencha.Direct
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Возникает, когда сервер не может корректно интерпретировать входные параметры, заданные клиентом, для вызова метода exec.
    /// </summary>
    public class InvalidRequestParametersException : RoutingException
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        public InvalidRequestParametersException()
            : base(Loc.GetString("Exception_RequestParametersCoundDoesNotMatchParameterNamesCount"))
        {
        }
    }
}
