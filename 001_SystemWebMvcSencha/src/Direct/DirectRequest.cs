/*
 * Describes one remote call. Its JSON members carry the action, method, positional data, parameter
 * names, type and transaction id. Capture builds the same object from plain request fields when
 * the call arrives as a form post, marking it as a form and leaving Data unset.
 */
using System;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    [DataContract]
    class DirectRequest
    {
        /// <summary>
        /// Request field names that Capture reads.
        /// </summary>
        public const String RequestFormTransactionId = "extTID";
        public const String RequestFormAction = "extAction";
        public const String RequestFormMethod = "extMethod";
        public const String RequestFormUpload = "extUpload";
        public const String RequestFormType = "extType";

        [DataMember(Name = "action")]
        public String Action { get; set; }

        [DataMember(Name = "method")]
        public String Method { get; set; }

        [DataMember(Name = "data")]
        public String[] Data { get; set; }

        [DataMember(Name = "paramNames")]
        public String[] ParameterNames { get; set; }

        [DataMember(Name = "type")]
        public String Type { get; set; }

        /// <summary>
        /// Not part of the JSON; set only by Capture.
        /// </summary>
        [IgnoreDataMember]
        public Boolean IsForm { get; set; }

        [IgnoreDataMember]
        public Boolean IsUpload { get; set; }

        [DataMember(Name = "tid")]
        public Int32 TransactionId { get; set; }

        /// <summary>
        /// Missing text fields become empty strings, and a missing upload flag or transaction id
        /// becomes false or 0 through Convert. Text that is not a valid boolean or number throws
        /// FormatException.
        /// </summary>
        public static DirectRequest Capture(HttpContextBase httpContextBase)
        {
            return new DirectRequest()
            {
                Action = httpContextBase.Request[RequestFormAction] ?? String.Empty,
                Method = httpContextBase.Request[RequestFormMethod] ?? String.Empty,
                Type = httpContextBase.Request[RequestFormType] ?? String.Empty,
                IsUpload = Convert.ToBoolean(httpContextBase.Request[RequestFormUpload]),
                IsForm = true,
                TransactionId = Convert.ToInt32(httpContextBase.Request[RequestFormTransactionId]),
                Data = null//< Uploaded via Web request
            };
        }
    }
}
