/*
 * Binds an MVC action parameter from a value that holds JSON text. Strings, chars and simple types
 * are converted straight from the text, with quoted literals unquoted and unescaped. Other types
 * go through a JSON serializer, taken from the controller when it is a DirectController and from
 * the shared factory otherwise. For direct-routed invoke requests, only strings, chars and true
 * primitives take the shortcut. Elsewhere, empty text yields null, and any type whose type code is
 * not Object, nullable ones included, is converted after unquoting.
 */
using System;
using System.Web.Mvc;
using Lannera.Serialization;
using System.Web.Mvc.Sencha.Serialization;
using DirectController = System.Web.Mvc.Sencha.Direct.DirectController;

namespace Lannera.Direct {
    public class JsonModelBinder : IModelBinder {

        public static readonly JsonModelBinder Default = new JsonModelBinder();

        static readonly JsonSerializer DummySerializer = new JsonSerializer(typeof(object));

        #region IModelBinder Members

        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext) {
            var controller = controllerContext.Controller as DirectController;

            Type type = bindingContext.ModelType;
            ValueProviderResult valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            if (valueResult == null) {
                return null;
            }

            string jsonString = Convert.ToString(valueResult.AttemptedValue);
            // Unquoted text null, or a missing attempted value, binds to null.
            if (jsonString == "null" || valueResult.AttemptedValue == null) {
                return null;
            }

            bool isEcmaRequest = controllerContext.RequestContext.IsDirectRouted();
            // An invoke request is recognized by a non-empty extAction value in the HTTP request.
            bool isInvoke = !String.IsNullOrEmpty(controllerContext.HttpContext.Request["extAction"]);            

            if (isEcmaRequest && isInvoke) { 

                // Optimizations for string
                if (type == typeof(String)) {
                    // Unquoted text is taken as the string itself, so "abc" in quotes and abc both
                    // bind to abc.
                    return IsQuoted(jsonString) ? JsonString.UnquoteAndUnescape(jsonString) : jsonString;
                }

                //Optimizations for primitive values
                if (type == typeof(char) && jsonString.Length == 1) {
                    return jsonString[0];
                }

                // IsPrimitive excludes decimal, DateTime and nullable types, so on this path they
                // fall through to the serializer.
                if (type.IsPrimitive && type != typeof(char)) {
                    return JsonSerializer.ConvertToObject(jsonString, type, Json.DefaultFormatProvider);
                }

            } else {

                Boolean quoted = IsQuoted(jsonString);
                // Optimizations for string
                if (type == typeof(String))  {
                    if (quoted) {
                        return JsonString.UnquoteAndUnescape(jsonString); //we KNOW that string is properly escaped and has quotes, even if it is not valid
                    } else {
                        return jsonString;
                    }
                }

                // Optimizations for char
                if (type == typeof(char) && jsonString.Length == 1)  {
                    return jsonString[0];
                }
                // return null for empty input
                if (jsonString.Length == 0)  {
                    return null;
                }

                // Optimizations for primitive values
                if (Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) != TypeCode.Object) {
                    if (quoted)
                        jsonString = JsonString.UnquoteAndUnescape(jsonString); //we KNOW that string is properly escaped and has quotes, even if it is not valid
                    return JsonSerializer.ConvertToObject(jsonString, type, Json.DefaultFormatProvider);
                }

            }

            // for non-primitive types, we have to create the serializer

           var serializer = controller != null ? controller.CreateSerializer(type) : Json.SerializerFactory.CreateSerializer(type);

           return serializer.ReadObject(jsonString);
        }

        /// <summary>
        /// Needs at least two characters with the same quote, double or single, at both ends; a
        /// lone quote character does not count.
        /// </summary>
        private bool IsQuoted( string literal) {
            if (literal.Length < 2) {
                return false;
            }

            char first = literal[0];
            char last = literal[literal.Length - 1];
            return (first == '"' && last == '"') || (first == '\'' && last == '\'');
        }

        #endregion
    }
}
