using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Mvc.Sencha.Serialization.Contracts;
using System.Text;

namespace System.Web.Mvc.Sencha.Direct
{
    public abstract class DirectController : Controller
    {
        /// <summary>
        /// Types must be known for serialization/deserialization in case of LoadMethod overloading.
        /// <br /><br />
        /// Used for to prepend KnownTypes inside of CreateSerializer method.
        ///  </summary>
        protected static readonly ReadOnlyCollection<Type> DefaultKnownTypes = new ReadOnlyCollection<Type>(new Type[] {
            typeof(DirectRequest[]), typeof(DirectResponse[]),
            typeof(RemotingAction[]), typeof(RemotingApi[])
        });

        /// <summary>
        /// Gets the namespace for ExtDirect JSON Request Route Registry name.
        /// Default value is 'DirectRouter'.
        /// </summary>
        /// <value>The namespace for ExtDirect JSON Request Route Registry name.</value>
        protected internal virtual string DirectRouterName
        {
            get { return "DirectRouter"; }
        }

        /// <summary>
        /// Gets the class name for ExtDirect JSON Request Route Registry.
        /// Default value is the Controller type name determined via GetType().Name;
        /// </summary>
        /// <value>The class name for ExtDirect JSON Request Route Registry. Default value is the Controller type name determined via GetType().Name;</value>
        protected internal virtual string DirectProviderName
        {
            get
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// Gets the namespace for ExtDirect JSON Request Route Registry.
        /// Default value is Controller namespace determined via GetType().Namespace;
        /// </summary>
        /// <value>The namespace for ExtDirect JSON Request Route Registry. Default value is Controller namespace determined via GetType().Namespace;</value>
        protected internal virtual string DirectProviderNamespace
        {
            get
            {
                return this.GetType().Namespace;
            }
        }

        /// <summary>
        /// The callback parameter name for JSONP request. If null or empty - JSONP isn't supported at all.
        /// Default value is null.
        /// </summary>
        protected internal virtual string JSONPCallbackParameterName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Override of standard Json method which allows you to specify known types for serialization of data object.
        /// <br /><br />
        /// In case when some properties in the data may contain derived classes - this approach is required.
        /// </summary>
        /// <param name="data">JSON-serializable object. If you use Model CLass assigned to a View - make sure it's serializable.</param>
        /// <param name="contentType">The type of the content.</param>
        /// <param name="contentEncoding">The content encoding.</param>
        /// <param name="behavior">The behavior.</param>
        protected override JsonResult Json(object data, string contentType, Text.Encoding contentEncoding, JsonRequestBehavior behavior)
        {
            return new JsonResultOverride
            {
                Serializer = data != null ? CreateSerializer(data.GetType()) : null,
                Data = data,
                ContentEncoding = contentEncoding,
                ContentType = contentType,
                JsonRequestBehavior = behavior,
                CallbackParameterName = JSONPCallbackParameterName
            };
        }

        /// <summary>
        /// Converts any data to a StoreResponse format. 
        /// </summary>
        protected JsonResult Records()
        {
            return new RecordsActionResult<Object>(null)
            {
                Serializer = this.CreateSerializer(typeof(RecordsActionResult<Object>))
            };
        }

        /// <summary>
        /// Converts any data to a StoreResponse format. 
        /// </summary>
        /// <param name="items">IEnumeralbe items.</param>
        protected JsonResult Records<T>(IEnumerable<T> items)
        {
            if (items == null)
            {
                items = Enumerable.Empty<T>();
            }

            return new RecordsActionResult<T>(items)
            {
                Serializer = this.CreateSerializer(typeof(RecordsActionResult<T>))
            };
        }

        /// <summary>
        /// Converts any data to a StoreResponse format. 
        /// </summary>
        /// <param name="items">IEnumeralbe items.</param>
        /// <param name="total">The total records count, which is bigger than count of provided items, since they might be part 
        /// of total collection and Paging is used over this collection.</param>
        protected JsonResult Records<T>(IEnumerable<T> items, int total)
        {
            if (items == null)
            {
                items = Enumerable.Empty<T>();
            }

            return new RecordsActionResult<T>(items)
            {
                Total = total,
                Serializer = this.CreateSerializer(typeof(RecordsActionResult<T>))
            };
        }

        /// <summary>
        /// Converts any data to a StoreResponse format. 
        /// </summary>
        /// <param name="items">IEnumeralbe items.</param>
        /// <param name="page">Current page number.</param>
        /// <param name="pageSize">Page size.</param>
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
                Serializer = this.CreateSerializer(typeof(RecordsActionResult<T>))
            };
        }

        /// <summary>
        /// Converts any data to a StoreResponse format. 
        /// </summary>
        /// <param name="items">IEnumeralbe items.</param>
        /// <param name="page">Current page number.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="total">The total records count, which is bigger than count of provided items, since they might be part 
        /// of total collection and Paging is used over this collection.</param>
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
                Serializer = this.CreateSerializer(typeof(RecordsActionResult<T>))
            };
        }

        /// <summary>
        /// Converts any data to a FormResponse format. 
        /// </summary>
        /// <param name="success">Indicates success or failure of request.</param>
        protected JsonResult Form(bool success)
        {
            return new FormActionResult
            {
                Success = success,
                Serializer = this.CreateSerializer(typeof(FormActionResult))
            };
        }

        /// <summary>
        /// Converts any data to a FormResponse format. 
        /// </summary>
        /// <param name="data">Data object for successful response.</param>
        protected JsonResult Form(object data)
        {
            return new FormActionResult(data)
            {
                Serializer = this.CreateSerializer(typeof(FormActionResult))
            };
        }

        /// <summary>
        /// Converts any data to a FormResponse format. 
        /// </summary>
        /// <param name="error">Exception from which error message will be resolved.</param>
        protected JsonResult Form(Exception error)
        {
            if (error == null)
            {
                throw new ArgumentNullException("error");
            }

            return new FormActionResult(error.Message)
            {
                Serializer = this.CreateSerializer(typeof(FormActionResult))
            };
        }

        /// <summary>
        /// Converts any data to a FormResponse format. 
        /// </summary>
        /// <param name="errorMessage">Error message.</param>
        protected JsonResult Form(string errorMessage)
        {
            if (errorMessage == null)
            {
                throw new ArgumentNullException("errorMessage");
            }

            return new FormActionResult(errorMessage)
            {
                Serializer = this.CreateSerializer(typeof(FormActionResult))
            };
        }

        /// <summary>
        /// Converts any data to a FormResponse format. 
        /// </summary>
        /// <param name="errors">Collection of errors represented using JsError class.</param>        
        protected JsonResult Form(IEnumerable<JsError> errors)
        {
            if (errors == null)
            {
                errors = Enumerable.Empty<JsError>();
            }

            return new FormActionResult(errors)
            {
                Serializer = this.CreateSerializer(typeof(FormActionResult))
            };
        }

        /// <summary>
        /// Converts any data to a FormResponse format. 
        /// </summary>
        /// <param name="state">State dictionary holding model state validation errors.</param>                
        protected JsonResult Form(ModelStateDictionary state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            if (state.IsValid)
            {
                return this.Form(true);
            }

            List<JsError> errors = new List<JsError>(100);

            foreach (string stateKey in state.Keys)
            {
                foreach (ModelError error in state[stateKey].Errors)
                {
                    if (error.Exception != null)
                    {
                        errors.Add(new JsError(error.Exception)
                        {
                            Name = stateKey
                        });
                    }
                    else
                    {
                        errors.Add(new JsError
                        {
                            Name = stateKey,
                            Message = error.ErrorMessage
                        });
                    }
                }
            }

            return new FormActionResult(errors)
            {
                Serializer = this.CreateSerializer(typeof(FormActionResult))
            };
        }
        
        /// <summary>
        /// Generates Configuration API for Ext.Direct component.
        /// </summary>
        [DirectMethodIgnore]
        public ApiActionResult Api()
        {
            Type type = this.GetType();
            RemotingApi cachedApi = RemotingApi.RetrieveFromCache(type);

            if (cachedApi == null)
            {
                cachedApi = RemotingApi.GenerateApi(this);
                RemotingApi.Cache(type, cachedApi);
            }

            return new ApiActionResult(cachedApi);
        }

        /// <summary>
        /// Gets the suitable KnownTypes for serializer. You should provide here Types
        /// used in Arguments if they might have derived classes.
        /// </summary>
        protected virtual Type[] GetKnownTypesForSerializer()
        {
            return Type.EmptyTypes;
        }

        /// <summary>
        /// Creates JSON Serializer based on specific type.
        /// <br /><br />
        /// For instance, some people prefer to change the way how DateTime objects are handled.
        /// You can do that by overriding this method, and configure specific DataFormat property
        /// for a DataContractInterpreter you plan use.
        /// </summary>
        /// <param name="forType">Type which suppose to be serialized/deserialized.</param>
        protected internal virtual XmlObjectSerializer CreateSerializer(Type forType)
        {
            Type objType = forType;
            // Each controller has its own known types, so its contracts are cached apart.
            Tuple<Type, Type> cacheKey = Tuple.Create(objType, this.GetType());
            DataContract contract = null;

            contract = DataContract.RetrieveFromCache(cacheKey);
            if (contract == null)
            {
                Type[] knownTypes = this.GetKnownTypesForSerializer();
                ReadOnlyCollection<Type> defaultKnownTypes = DirectController.DefaultKnownTypes;
                DataContractInterpreter dataInterpreter = new DataContractInterpreter();
                ReflectionMetadataDescriptor descriptor = new ReflectionMetadataDescriptor();

                contract = new DataContract(forType, dataInterpreter, descriptor);
                contract.AddKnownTypes(defaultKnownTypes);
                contract.AddKnownTypes(knownTypes);

                DataContract.Cache(cacheKey, contract);
            }

            JsonSerializer result = new JsonSerializer(contract);

            return result;
        }

        protected class JsonResultOverride : JsonResult
        {
            /// <summary>
            /// Gets or sets the callback parameter name.
            /// </summary>
            /// <value>The callback parameter name.</value>
			public string CallbackParameterName { get; set; }

            /// <summary>
            /// Gets or sets the serializer.
            /// </summary>
            /// <value>The serializer.</value>
			public XmlObjectSerializer Serializer { get; set; }

            /// <summary>
            /// Enables processing of the result of an action method by a custom type that inherits from <see cref="T:System.Web.Mvc.ActionResult"/> .
            /// </summary>
            /// <param name="context">The context within which the result is executed.</param>
            public override void ExecuteResult(ControllerContext context)
            {
                if (context == null)
                {
                    throw new ArgumentNullException("context");
                }

                if (this.JsonRequestBehavior == JsonRequestBehavior.DenyGet && string.Equals(context.HttpContext.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("A GET request is not allowed for this JSON result; set JsonRequestBehavior to AllowGet to allow it.");
                }

                HttpResponseBase response = context.HttpContext.Response;

                string callback = string.Empty;

                if (!string.IsNullOrEmpty(this.CallbackParameterName))
                {
                    callback = context.HttpContext.Request.QueryString[this.CallbackParameterName];

                    if (!IsCallbackName(callback))
                    {
                        callback = string.Empty;
                    }
                }

                bool jsonp = !string.IsNullOrEmpty(callback);
                

                if (!string.IsNullOrEmpty(this.ContentType))
                {
                    response.ContentType = this.ContentType;
                }
                else if (!jsonp)
                {
                    response.ContentType = "application/json";
                }
                else
                {
                    response.ContentType = "text/javascript";
                }

                if (this.ContentEncoding != null)
                {
                    response.ContentEncoding = this.ContentEncoding;
                }

                if (jsonp)
                {
                    response.Write(callback);
                    response.Write("(");
                }

                if (this.Data != null)
                {
                    XmlObjectSerializer serializer = this.Serializer ?? Serialization.Json.SerializerFactory.CreateSerializer(this.Data.GetType());
                    serializer.WriteObject(response.OutputStream, this.Data);
                }
                else
                {
                    response.Output.Write("null");
                }

                if (jsonp)
                {
                    response.Write(")");
                }
            }

            /// <summary>
            /// Checks that the callback name is a JavaScript identifier or a dotted path of identifiers.
            /// </summary>
            private static bool IsCallbackName(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }

                foreach (string part in name.Split('.'))
                {
                    if (part.Length == 0 || char.IsDigit(part[0]))
                    {
                        return false;
                    }

                    foreach (char c in part)
                    {
                        if (!char.IsLetterOrDigit(c) && c != '_' && c != '$')
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }
    }
}
