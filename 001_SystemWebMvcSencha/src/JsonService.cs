/*
 * Lets MVC action parameters or types marked with JsonAttribute be bound by parsing their raw
 * request value as JSON through the Json helper, instead of by field-by-field binding.
 */
using System;
using System.Web.Mvc.Sencha.Serialization;
using System.Web;

namespace System.Web.Mvc.Sencha
{
    public class JsonModelBinder : IModelBinder
    {
        /// <summary>
        /// The binder keeps no state, so one shared instance serves every binding.
        /// </summary>
        public static readonly JsonModelBinder Default = new JsonModelBinder();

        /// <summary>
        /// Binds the model by using the specified controller context and binding context.
        /// </summary>
        /// <param name="controllerContext">The controller context.</param>
        /// <param name="bindingContext">The binding context.</param>
        /// <returns></returns>
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            ValueProviderResult valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            // When the value provider has nothing under the model name, the parameter gets null
            // and no parse is attempted.
            if (valueResult == null)
                return null;
            return Json.DeserializeFromString(
                        bindingContext.ModelType,
                        Convert.ToString(valueResult.AttemptedValue));
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct |
                    AttributeTargets.Enum | AttributeTargets.Interface |
                    AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class JsonAttribute : CustomModelBinderAttribute
    {
        #region Overrides

        /// <summary>
        /// Every request for a binder returns the shared Default instance.
        /// </summary>
        public override IModelBinder GetBinder()
        {
            return JsonModelBinder.Default;
        }
        #endregion
    }
}
