namespace System.Web.Mvc.Sencha.Direct {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc.Sencha.Serialization.Json;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the response result from the execution of an ExtDirectController.
    /// </summary>
    [DataContract]
    public class FormActionResult : JsonResult {
        /// <summary>
        /// Holds the serializer instance which will be used to serialize the instance.
        /// </summary>
        private XmlObjectSerializer m_Serializer;


        /// <summary>
        /// Gets/sets the internal serializer instance to serialize with.
        /// </summary>
        [IgnoreDataMember]
        public XmlObjectSerializer Serializer {
            get { return m_Serializer; }
            set { m_Serializer = value; }
        }


        /// <summary>
        /// Holds the success flag.
        /// </summary>
        private bool m_Success;

        /// <summary>
        /// Gets the success flag.
        /// </summary>
        [DataMember(Name="success")]
        public bool Success {
            get { return m_Success; }
            set { m_Success = value; }
        }


        /// <summary>
        /// Holds the result data.
        /// </summary>
        private object m_Data;

        /// <summary>
        /// Gets the result data.
        /// </summary>
        [DataMember(Name="data")]
        public object Data {
            get { return m_Data; }
            set { m_Data = value; }
        }


        /// <summary>
        /// Holds the result error messages.
        /// </summary>
        private JsError[] m_Errors;

        [DataMember(Name="errors")]
        public JsError[] Errors {
            get { return m_Errors; }
            set { m_Errors = value; }
        }


        /// <summary>
        /// Holds the actual result error message.
        /// </summary>
        private string m_ErrorMessage;

        /// <summary>
        /// Gets the result error message.
        /// </summary>
        [DataMember(Name="errorText")]
        public string ErrorMessage {
            get { return m_ErrorMessage; }
            set { m_ErrorMessage = value; }
        }



        /// <summary>
        /// Initializes a new result instance.
        /// </summary>
        public FormActionResult()
            : base() {
                base.Data = this;
        }

        /// <summary>
        /// Initializes a new result instance.
        /// </summary>
        public FormActionResult(params JsError[] errors)
            : this((IEnumerable<JsError>)errors) {
        }

        /// <summary>
        /// Initializes a new result instance.
        /// </summary>
        public FormActionResult(IEnumerable<JsError> errors)
            : this() {
            if(errors == null)
                throw new ArgumentNullException("errors");

            this.Success = false;
            this.Data = null;
            this.Errors = errors.ToArray();
        }

        /// <summary>
        /// Initializes a new result instance.
        /// </summary>
        public FormActionResult(string errorMessage)
            : this() {
            if(errorMessage == null)
                throw new ArgumentNullException("errorMessage");

            this.ErrorMessage = errorMessage;
            this.Success = false;
        }

        /// <summary>
        /// Initializes a new result instance.
        /// </summary>
        public FormActionResult(object data)
            : this() {
            this.Success = true;
            this.Data = data;
        }



        /// <summary>
        /// Executes JSON result.
        /// </summary>
        /// <param name="context">The controller context in which to operate.</param>
        public override void ExecuteResult(ControllerContext context) {
            if(context == null)
                throw new ArgumentNullException("context");

            HttpResponseBase response = context.HttpContext.Response;

            if(!string.IsNullOrEmpty(this.ContentType)) {
                response.ContentType = this.ContentType;
            } else {
                response.ContentType = "application/json";
            }

            if(this.ContentEncoding != null) {
                response.ContentEncoding = this.ContentEncoding;
            }


            base.Data = null;   // make sure we don't serialize this instance into the result, but only this.Data

            XmlObjectSerializer serializer = this.m_Serializer ?? SerializerFactory.CreateSerializer(this.GetType());
            serializer.WriteObject(response.OutputStream, this);
        }

    }
}
