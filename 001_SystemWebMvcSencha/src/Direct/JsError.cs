/*
 * Error object sent to the client. The constructors fill it from defaults or from an exception,
 * and ExecutionError gives a fixed generic error that carries a log id in Number.
 */
using System;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    [DataContract]
    public class JsError
    {
        /// <summary>
        /// Always serialized as true; the setter discards any assigned value.
        /// </summary>
        [DataMember(Name="isError")]
        public Boolean IsError
        { 
            get { return true; }
            set {;}
        }

        [DataMember(Name="name")]
        public String Name { get; set; }

        [DataMember(Name="message")]
        public String Message { get; set; }

        [DataMember(Name="number")]
        public Int32 Number { get; set; }

        [DataMember(Name="helpUrl")]
        public String HelpUrl { get; set; }

        [DataMember(Name="description")]
        public String Description { get; set; }

        /// <summary>
        /// Always false, so an error reply also reads as unsuccessful.
        /// </summary>
        [DataMember(Name="success")]
        public bool Success
        {
	        get{return false;}
	        set{;}
        }

        public JsError() 
        {
            Name = "Generic error";
            Message = "Error happens";
            Number = -1;
        }

        /// <summary>
        /// Number stays 0 here, and the stack trace goes into Description and so reaches the
        /// client.
        /// </summary>
        public JsError(Exception exc) 
        {
            if (exc == null)
            {
                throw new ArgumentNullException("exc");
            }
            Name = exc.GetType().FullName;
            Message = exc.Message;
            HelpUrl = exc.HelpLink;
            Description = exc.StackTrace;
        }

        public static JsError ExecutionError() 
        {
            return ExecutionError(-1);
        }

        /// <summary>
        /// Number carries the given id, which is -1 when the parameterless overload is used.
        /// </summary>
        public static JsError ExecutionError(Int32 loggedMessageId) 
        {
            return new JsError() 
            {
                Name = "ExecutionError",
                Message = "Ошибка во время исполнения метода",
                Description = "Во время исполнения метода произошла ошибка. Более подробная информация может быть доступна в логах",
                Number = loggedMessageId,
            };
        }
    }
}
