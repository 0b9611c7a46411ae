/*
 * Serializable error payload whose isError flag always reads true and whose success flag always
 * reads false. It is filled either with localized generic text or from an exception.
 */
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    [DataContract]
    public class JsError
    {
        [DataMember(Name = "isError")]
        public bool IsError
        {
            get { return true; }
            // The empty setter lets the member be deserialized without changing its fixed value.
            set { }
        }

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
        public bool Success
        {
            get { return false; }
            set { }
        }

        public JsError()
        {
            Name = Loc.GetString("JsError_GenericName");
            Message = Loc.GetString("JsError_GenericMessage");
            Description = Loc.GetString("JsError_GenericDescription");
            // Number -1 marks the generic error; the exception constructor leaves Number at 0.
            Number = -1;
        }

        public JsError(Exception exc)
        {
            if (exc == null)
            {
                throw new ArgumentNullException("exc");
            }

            Name = exc.GetType().FullName;
            Message = exc.Message;
            HelpUrl = exc.HelpLink;
            // The stack trace serves as the description, and HelpUrl takes the exception's
            // HelpLink, which may be null.
            Description = exc.StackTrace;
        }
    }
}
