using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Mvc.Sencha.Serialization.Contracts;

namespace System.Web.Mvc.Sencha.Direct
{
    public abstract class DirectController : Controller
    {
        protected static readonly ReadOnlyCollection<Type> DefaultKnownTypes;

        protected internal virtual string DirectRouterName
        {
            get { return "DirectRouter"; }
        }

        protected internal virtual string DirectProviderName
        {
            get { return GetType().Name; }
        }

        protected internal virtual string DirectProviderNamespace
        {
            get { return GetType().Namespace; }
        }

        static DirectController()
        {
            DefaultKnownTypes  = new ReadOnlyCollection<Type>(new [] { typeof(DirectRequest[]), typeof(DirectResponse[]), typeof(RemotingAction[]), typeof(RemotingApi[]) });
        }

        #region JSON & Utility Routines

        protected override JsonResult Json(object data, string contentType, System.Text.Encoding contentEncoding, JsonRequestBehavior behavior)
        {
            return new JsonResultOverride
                {
                    Serializer = data != null ? CreateSerializer(data.GetType()) : null,
                    Data = data,
                    ContentEncoding = contentEncoding,
                    ContentType = contentType,
                    JsonRequestBehavior = behavior
                };
        }

        protected class JsonResultOverride : JsonResult
        {
            public XmlObjectSerializer Serializer { get; set; }

            public override void ExecuteResult(ControllerContext context)
            {
                if (context == null)
                {
                    throw new ArgumentNullException("context");
                }

                HttpResponseBase response = context.HttpContext.Response;
                if (!string.IsNullOrEmpty(ContentType))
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

                if (Data != null)
                {
                    XmlObjectSerializer serializer = (Serializer ?? Serialization.Json.SerializerFactory.CreateSerializer(Data.GetType()));
                    serializer.WriteObject(response.OutputStream, Data);
                }
                else
                {
                    response.Output.Write("null");
                }
            }
        }

        #endregion

        #region Records

        /// <summary>
        /// Creates a new instance of RecordsActionResult class
        /// </summary>
        /// <returns>Deserialized result</returns>
        protected JsonResult Records()
        {
            return new RecordsActionResult<object>(null)
                {
                    Serializer = CreateSerializer(typeof(RecordsActionResult<object>))
                };
        }

        /// <summary>
        /// Creates a new instance of RecordsActionResult class
        /// </summary>
        /// <typeparam name="T">The type of the payload to return</typeparam>
        /// <param name="items">The payload of the response</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Records<T>(IEnumerable<T> items)
        {
            if (items == null)
            {
                items = Enumerable.Empty<T>();
            }

            return new RecordsActionResult<T>(items)
                {
                    Serializer = CreateSerializer(typeof(RecordsActionResult<T>))
                };
        }

        /// <summary>
        /// Creates a new instance of RecordsActionResult class
        /// </summary>
        /// <typeparam name="T">The type of the payload to return</typeparam>
        /// <param name="items">The payload of the response</param>
        /// <param name="total">The number of payload records available on server</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Records<T>(IEnumerable<T> items, int total)
        {
            if (items == null)
            {
                items = Enumerable.Empty<T>();
            }

            return new RecordsActionResult<T>(items)
                {
                    Total = total,
                    Serializer = CreateSerializer(typeof(RecordsActionResult<T>))
                };
        }

        /// <summary>
        /// Creates a new instance of RecordsActionResult class
        /// </summary>
        /// <typeparam name="T">The type of the payload to return</typeparam>
        /// <param name="items">The payload of the response</param>
        /// <param name="page">The zero-based number of the page from the server payload</param>
        /// <param name="pageSize">The size of the page, which was used to calculate the payload</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Records<T>(IEnumerable<T> items, int page, int pageSize)
        {
            if (items == null)
            {
                items = Enumerable.Empty<T>();
            }

            return new RecordsActionResult<T>(items)
                {
                    Page = page,
                    PageSize = pageSize,
                    Serializer = CreateSerializer(typeof(RecordsActionResult<T>))
                };
        }

        /// <summary>
        /// Creates a new instance of RecordsActionResult class
        /// </summary>
        /// <typeparam name="T">The type of the payload to return</typeparam>
        /// <param name="items">The payload of the response</param>
        /// <param name="page">The zero-based number of the page from the server payload</param>
        /// <param name="pageSize">The size of the page, which was used to calculate the payload</param>
        /// <param name="total">The number of payload records available on server</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Records<T>(IEnumerable<T> items, int page, int pageSize, int total)
        {
            if (items == null)
            {
                items = Enumerable.Empty<T>();
            }

            return new RecordsActionResult<T>(items)
                {
                    Page = page,
                    PageSize = pageSize,
                    Total = total,
                    Serializer = CreateSerializer(typeof(RecordsActionResult<T>))
                };
        }

        #endregion

        #region Form Results

        /// <summary>
        /// Creates a new instance of FormActionResult class
        /// </summary>
        /// <param name="success">Specifies whether the form result was a success</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Form(bool success)
        {
            return new FormActionResult
                {
                    Success = success,
                    Serializer = CreateSerializer(typeof(FormActionResult))
                };
        }

        /// <summary>
        /// Creates a new instance of FormActionResult class
        /// </summary>
        /// <param name="data">The object containing result data</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Form(object data)
        {
            return new FormActionResult(data)
                {
                    Serializer = CreateSerializer(typeof(FormActionResult))
                };
        }

        /// <summary>
        /// Creates a new instance of FormActionResult class
        /// </summary>
        /// <param name="error">The exception that occurred</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Form(Exception error)
        {
            if (error == null)
            {
                throw new ArgumentNullException("error");
            }

            return new FormActionResult(error.Message)
                {
                    Serializer = CreateSerializer(typeof(FormActionResult))
                };
        }

        /// <summary>
        /// Creates a new instance of FormActionResult class
        /// </summary>
        /// <param name="errorMessage">The error message</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Form(string errorMessage)
        {
            if (errorMessage == null)
            {
                throw new ArgumentNullException("errorMessage");
            }

            return new FormActionResult(errorMessage)
                {
                    Serializer = CreateSerializer(typeof(FormActionResult))
                };
        }

        /// <summary>
        /// Creates a new instance of FormActionResult class
        /// </summary>
        /// <param name="errors">The enumerable collection of errors pairs</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Form(IEnumerable<JsError> errors)
        {
            if (errors == null)
            {
                errors = Enumerable.Empty<JsError>();
            }

            return new FormActionResult(errors)
                {
                    Serializer = CreateSerializer(typeof(FormActionResult))
                };
        }
        
        /// <summary>
        /// Creates a new instance of FormActionResult class
        /// </summary>
        /// <param name="state">The model state whose errors are reported</param>
        /// <returns>Deserialized result</returns>
        protected JsonResult Form(ModelStateDictionary state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            if (state.IsValid)
            {
                return Form(true);
            }

            string name;
            List<JsError> validationResults = new List<JsError>(100);
            foreach (string key in state.Keys)
            {
                foreach (ModelError error in state[key].Errors)
                {
                    name = key;

                    if (error.Exception != null)
                    {
                        validationResults.Add(new JsError(error.Exception) { Name = name });
                    }
                    else
                    {
                        validationResults.Add(new JsError { Name = name, Message = error.ErrorMessage });
                    }
                }
            }

            return new FormActionResult(validationResults)
                {
                    Serializer = CreateSerializer(typeof(FormActionResult))
                };
        }
        
        #endregion

        #region Misc

        /// <summary>
        /// The generator of API for Ext.Direct providers
        /// </summary>
        /// <returns>The instance of JsonResult object</returns>
        [DirectMethodIgnore]
        public ActionResult Api()
        {
            Type type = GetType();
            RemotingApi remotingApi = RemotingApi.RetrieveFromCache(type);
            if (remotingApi == null)
            {
                remotingApi = RemotingApi.GenerateApi(this);
                RemotingApi.Cache(type, remotingApi);
            }

            return base.Json(remotingApi);
        }

        #endregion

        protected virtual Type[] GetKnownTypesForSerializer()
        {
            return Type.EmptyTypes;
        }

        protected internal virtual XmlObjectSerializer CreateSerializer(Type forType)
        {
            Type type = forType;
            Tuple<Type, Type> cacheKey = Tuple.Create(type, this.GetType());
            DataContract dataContract;

            dataContract = DataContract.RetrieveFromCache(cacheKey);
            if (dataContract == null)
            {
                Type[] knownTypes = GetKnownTypesForSerializer();
                ReadOnlyCollection<Type> defaultKnownTypes = DefaultKnownTypes;

                DataContractInterpreter metadataInterpreter = new DataContractInterpreter();
                ReflectionMetadataDescriptor metadataDescriptor = new ReflectionMetadataDescriptor();
                dataContract = new DataContract(forType, metadataInterpreter, metadataDescriptor);
                dataContract.AddKnownTypes(defaultKnownTypes);
                dataContract.AddKnownTypes(knownTypes);

                DataContract.Cache(cacheKey, dataContract);
            }

            JsonSerializer serializer = new JsonSerializer(dataContract);
            return serializer;
        }
    }
}
