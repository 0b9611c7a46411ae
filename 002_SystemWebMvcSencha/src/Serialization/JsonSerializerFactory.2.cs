/*
 * Chooses how JSON serializers are created: each factory returns an XmlObjectSerializer for a
 * type, optionally with known types. Sencha() returns a factory that builds this library's
 * JsonSerializer, and ServiceModel() one that builds DataContractJsonSerializer, so callers depend
 * only on the abstract base.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace System.Web.Mvc.Sencha.Serialization
{
    #region JsonSerializerFactory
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

        /// <summary>
        /// Protected so that instances come only from subclasses or the static methods.
        /// </summary>
        protected JsonSerializerFactory()
        {
        }

    }
    #endregion

    public class SenchaJsonSerializerFactory : JsonSerializerFactory
    {
        public override XmlObjectSerializer CreateSerializer(Type serializableType)
        {
            return new JsonSerializer(serializableType);
        }

        public override XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes)
        {
            return new JsonSerializer(serializableType, knownTypes);
        }
    }

    public class ServiceModelJsonSerializerFactory : JsonSerializerFactory
    {
        public override XmlObjectSerializer CreateSerializer(Type serializableType)
        {
            // No known types, no surrogate, extension data not ignored, no forced type
            // information, and the object graph item limit raised to Int32.MaxValue.
            return new DataContractJsonSerializer(serializableType, null, Int32.MaxValue, false, null, false);
        }

        public override XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes)
        {
            return new DataContractJsonSerializer(serializableType, knownTypes, Int32.MaxValue, false, null, false);
        }
    }

    

}
