/*
 * Builds an error object for data-contract serialization, with JSON member names such as isError,
 * name, message and success. It can start from fixed defaults, from an exception, or from the
 * ExecutionError factories, which put a logged message id into Number.
 */
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    [DataContract]
    public class JsError 
    {
        [DataMember(Name = "isError")]
        public bool IsError { get { return true; } set { } }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "number")]
        public int Number { get; set; }

        [DataMember(Name = "helpUrl")]
        public string HelpUrl { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get { return false; } set { } }

        public JsError() 
        {
            // Default values only: HelpUrl and Description stay null, and Number is -1.
            this.Name = "Generic error";
            this.Message = "Error happens";
            this.Number = -1;
        }

        public JsError(Exception exc) 
        {
            if (exc == null)
                throw new ArgumentNullException("exc");

            // Copies the exception's full type name, message, help link and stack trace. Number is
            // never assigned here, so it stays at the int default of 0.
            this.Name = exc.GetType().FullName;
            this.Message = exc.Message;
            this.HelpUrl = exc.HelpLink;
            this.Description = exc.StackTrace;
        }

        public static JsError ExecutionError()
        {
            return JsError.ExecutionError(-1);
        }

        /// <summary>
        /// Puts loggedMessageId into Number; the parameterless overload passes -1.
        /// </summary>
        public static JsError ExecutionError(int loggedMessageId) {
            return new JsError
            {
                Name = "ExecutionError",
                Message = "Ошибка во время исполнения метода",
                Description = "Во время исполнения метода произошла ошибка. Более подробная информация может быть доступна в логах",
                Number = loggedMessageId
            };
        }


    }
}
