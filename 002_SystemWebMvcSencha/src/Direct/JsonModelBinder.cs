/*
 * Binds an MVC action parameter by taking the raw request value for the parameter's name and
 * deserializing it as JSON into the parameter's type. The serializer comes from the controller
 * when that is a DirectController, and otherwise from the shared SerializerFactory. Putting
 * JsonAttribute on a type or parameter makes MVC use this binder.
 */
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization;
using static System.Web.Mvc.Sencha.Serialization.Json;

namespace System.Web.Mvc.Sencha.Direct {

    /// <summary>
    /// Represents the model binder allowing to bind a parameter object from json request.
    /// </summary>
    public class JsonModelBinder : IModelBinder {

        /// <summary>
        /// Default instance.
        /// </summary>
        public static readonly JsonModelBinder Default = new JsonModelBinder();

        /// <summary>
        /// Binds the model by using the specified information from <see cref="ControllerContext"/> and <see cref="ModelBindingContext"/>.
        /// </summary>
        /// <param name="controllerContext">Context of controller being bound.</param>
        /// <param name="bindingContext">Context of model being bound.</param>
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext) {

            // When no value is supplied under the model name, the parameter is bound to null
            // rather than raising an error.
            var bindingValue = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            if (bindingValue == null)
                return null;

            string jsonString = Convert.ToString(bindingValue.AttemptedValue);
            // The literal text null counts as a JSON null, but only in that exact lowercase form;
            // "NULL" goes on to the serializer.
            if (jsonString == "null")
                return null;

            Type valueType = bindingContext.ModelType;
            XmlObjectSerializer serializer = null;

            // A DirectController supplies its own serializer for the type, while other controllers
            // use the factory default.
            if (controllerContext.Controller is DirectController) {
                serializer = (controllerContext.Controller as DirectController).CreateSerializer(valueType);
            }
            else {
                serializer = SerializerFactory.CreateSerializer(valueType);
            }

            return XmlObjectSerializerTextExtention.ReadObject(serializer, jsonString);
        }
    }

    /// <summary>
    /// Represents the attribute causing the <see cref="JsonModelBinder"/> to be in use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class JsonAttribute : CustomModelBinderAttribute {

        /// <summary>
        /// Every use returns the same Default instance; the binder has no fields, so one instance
        /// serves all requests.
        /// </summary>
        public override IModelBinder GetBinder() {
            return JsonModelBinder.Default;
        }
    }
}
