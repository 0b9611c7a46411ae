using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web.Mvc.Sencha.Serialization;
using System;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// Creates the serializers used by the Json helper
    /// </summary>
    public abstract class JsonSerializerFactory
    {
        public abstract XmlObjectSerializer CreateSerializer(Type serializableType);
        public abstract XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes);

        public static JsonSerializerFactory Sencha()
        {
            return new SenchaJsonSerializerFactory();
        }

        public static JsonSerializerFactory ServiceModel()
        {
            return new ServiceModelJsonSerializerFactory();
        }
    }

    /// <summary>
    /// Provides WCF JSON serializer for use with JSON serializer
    /// </summary>
    public class ServiceModelJsonSerializerFactory : JsonSerializerFactory
    {
        #region JsonScriptSerializerFactory Members

        public override XmlObjectSerializer CreateSerializer(Type serializableType)
        {
            return new DataContractJsonSerializer(serializableType,
                                                null, Int32.MaxValue, false, null, false);
        }

        public override XmlObjectSerializer CreateSerializer(
              Type serializableType, Type[] knownTypes)
        {
            return new DataContractJsonSerializer(serializableType,
                                                knownTypes, Int32.MaxValue, false, null, false);
        }

        #endregion
    }

    /// <summary>
    /// Provides the library's own JSON serializer for use with JSON serializer
    /// </summary>
    public class SenchaJsonSerializerFactory : JsonSerializerFactory
    {
        #region JsonScriptSerializerFactory Members

        /// <summary>
        /// Creates a new <see cref="T:JsonSerializer"/> for the given type.
        /// </summary>
        /// <param name="serializableType">Type of the serializable.</param>
        public override XmlObjectSerializer CreateSerializer(Type serializableType)
        {
            return new JsonSerializer(serializableType);
        }

        /// <summary>
        /// Creates a new <see cref="T:JsonSerializer"/> for the given type.
        /// </summary>
        /// <param name="serializableType">Type of the serializable.</param>
        /// <param name="knownTypes">The known types.</param>
        public override XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes)
        {
            return new JsonSerializer(serializableType, knownTypes);
        }
        #endregion
    }
}
