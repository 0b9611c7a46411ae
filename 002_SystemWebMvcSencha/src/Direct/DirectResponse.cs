/*
 * Reply to one Direct request, serialized as a data contract that echoes the request's type, tid,
 * action and method back beside the result.
 */
using System;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Transport class for responses to direct requests.
    /// </summary>
    [DataContract]
    class DirectResponse
    {
        public DirectResponse(DirectRequest request, object result)
        {
            this.Type = request.Type;
            this.TransactionId = request.TransactionId;
            this.Action = request.Action;
            this.Method = request.Method;
            this.Result = result;
            this.IsUpload = request.IsUpload;
        }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "tid")]
        public int TransactionId { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "method")]
        public string Method { get; set; }

        [DataMember(Name = "result")]
        public object Result { get; set; }

        /// <summary>
        /// Copied from the request but left out of serialization, so server code can read it
        /// without it reaching the JSON reply.
        /// </summary>
        [IgnoreDataMember]
        public bool IsUpload { get; private set; }
    }
}
