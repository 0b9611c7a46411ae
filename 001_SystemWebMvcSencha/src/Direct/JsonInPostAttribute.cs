/*
 * Binds an action parameter by deserializing the whole request body as JSON into the parameter's
 * declared model type. Putting JsonInPostAttribute on a parameter makes MVC call GetBinder, which
 * creates one binder lazily and reuses it.
 */
using System;
using System.Web.Mvc;
using System.Web.Mvc.Sencha.Serialization;
using System.IO; 

namespace System.Web.Mvc.Sencha.Direct
{
    public class JsonInPostDataModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            Type modelType = bindingContext.ModelType;
            Stream postDataStream = controllerContext.HttpContext.Request.InputStream;
            // Rewinds the input stream so deserialization reads the body from its first byte even
            // if something already read part of it.
            postDataStream.Position = 0;

            return Json.Deserialize(modelType, postDataStream);
        }
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public class JsonInPostAttribute : CustomModelBinderAttribute
    {
        private JsonInPostDataModelBinder m_binder;

        public override IModelBinder GetBinder()
        {
            if (m_binder == null)
            {
                m_binder = new JsonInPostDataModelBinder();
            }
            return m_binder;
        }
    } 
}
