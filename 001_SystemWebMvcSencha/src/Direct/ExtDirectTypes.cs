/*
 * Holds the reply shape for one Ext.Direct call and a class-level attribute carrying a Namespace
 * and a Name. A DirectResponse is built from the DirectRequest it answers, so the reply echoes
 * that request's type, transaction id, action and method alongside the result.
 */
using System;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Compilation;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Hosting;
using System.Web.Security;
using System.Security.Cryptography;

namespace System.Web.Mvc.Sencha.Direct
{
    [DataContract]
    class DirectResponse
    {
        /// <summary>
        /// Copying tid from the request lets the client pair this reply with its call; IsUpload is
        /// carried over but is marked IgnoreDataMember, so it is left out of the data contract.
        /// </summary>
        public DirectResponse(DirectRequest request, object result)
        {
            Type = request.Type;
            TransactionId = request.TransactionId;
            Action = request.Action;
            Method = request.Method;
            Result = result;
            IsUpload = request.IsUpload;
        }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name="tid")]
        public int TransactionId { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "method")]
        public string Method { get; set; }

        [DataMember(Name = "result")]
        public object Result { get; set; }

        [IgnoreDataMember]
        public bool IsUpload { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DirectContractAttribute : Attribute
    {
        public string Namespace { get; set; }

        public string Name { get; set; }
    }
}
