using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization;

namespace System.Web.Mvc.Sencha.Direct
{
    /// <typeparam name="T">The type of the <see cref="RecordsActionResult{T}" /></typeparam>
    [DataContract]
    public class RecordsActionResult<T> : JsonResult
    {
        [IgnoreDataMember]
        public XmlObjectSerializer Serializer { get; set; }
        
        /// <summary>
        /// Gets the items to process.
        /// </summary>
        /// <value>The items that will became the result after processing.</value>
        [DataMember(Name = "records")]
        public IEnumerable<T> Items { get; private set; }
        
        /// <summary>
        /// Gets or sets the total.
        /// </summary>
        /// <value>The total.</value>
        [DataMember(Name = "total")]
        public int Total { get; set; }
        
        /// <summary>
        /// Gets or sets the page.
        /// </summary>
        /// <value>The page.</value>
        [DataMember(Name = "start")]
        public int Page { get; set; }
        
        /// <summary>
        /// Gets or sets the size of the page.
        /// </summary>
        /// <value>The size of the page.</value>
        [DataMember(Name = "limit")]
        public int PageSize { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether action was success or not.
        /// </summary>
        /// <value><c>true</c> if succeeded; otherwise, <c>false</c>.</value>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="RecordsActionResult{T}" /> class.
        /// </summary>
        /// <param name="items">The items to process.</param>
        public RecordsActionResult(IEnumerable<T> items)
        {
            Items = items;
            Total = items != null ? items.Count() : 0;
            Page = 0;
            PageSize = Total;
            Success = items != null;
            Data = this;
        }

        /// <summary>
        /// Enables processing of the result of an action method by a custom <see cref="JsonResult"/> type.
        /// </summary>
        /// <param name="context">The context within which the 
        /// result is executed.</param>
        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            var response = context.HttpContext.Response;

            if (!String.IsNullOrEmpty(ContentType))
            {
                response.ContentType = ContentType;
            }
            else
            {
                response.ContentType = "application/json";
            }

            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }

            var serializer = this.Serializer ?? Json.SerializerFactory.CreateSerializer(this.GetType());
            serializer.WriteObject(response.OutputStream, this);
        }
    }
}
