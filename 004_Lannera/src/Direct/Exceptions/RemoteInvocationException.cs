/*
 * Exception raised on the client when a response reports a remote error. It keeps the server's
 * JsError and builds its message from a localized template filled with the error's name, message
 * and description. As a WebException, it can be caught along with transport failures.
 */
using System;
using System.Web.Mvc.Sencha;
using Lannera.Direct;
using Lannera.Direct.Client;
using System.Net;
using System.Runtime.Serialization;

namespace Lannera.Direct.Exceptions {
    [Serializable]
    public sealed class RemoteInvocationException : WebException {

        private JsError m_jsError;

        public JsError OriginalError {
            get { return this.m_jsError; }
        }

        /// <summary>
        /// jsError must not be null, since its members are read while calling the base constructor.
        /// </summary>
        internal RemoteInvocationException(JsError jsError)
            : base(Loc.GetString("Exception_RemoteInvocationException", jsError.Name, jsError.Message, jsError.Description)) {
            this.m_jsError = jsError;
        }

        protected RemoteInvocationException(SerializationInfo info, StreamingContext context)
            :base(info, context) {
        }
    }
}
