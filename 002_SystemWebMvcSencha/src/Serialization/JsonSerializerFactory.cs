using System.Web.Mvc.Sencha.Serialization;
using System.Web.Mvc.Sencha.Serialization.Json;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Serialization
{
	/// <summary>
	/// Encapsulates creation and configuration of Serializers.
	/// </summary>
	public abstract class JsonSerializerFactory
	{
		/// <summary>
		/// Creates a serializer to work with given type.
		/// </summary>
		/// <param name="serializableType"></param>
		/// <returns></returns>
		public abstract XmlObjectSerializer CreateSerializer(Type serializableType);

		/// <summary>
		/// Creates specific serializer for <see cref="serializableType"/> that supports given <see cref="knownTypes"/>.
		/// </summary>
		/// <param name="serializableType">Type of object to serialize.</param>
		/// <param name="knownTypes">Serialization polymorphic support list.</param>
		/// <returns></returns>
		public abstract XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes);

		/// <summary>
		/// Uses the <see cref="SenchaJsonSerializerFactory"/> factory implementation.
		/// </summary>
		/// <value>The serializer implementation.</value>
		public static JsonSerializerFactory Sencha()
		{
			return new SenchaJsonSerializerFactory();
		}

		/// <summary>
		/// Uses the <see cref="ServiceModelJsonSerializerFactory"/> factory implementation.
		/// </summary>
		/// <value>The serializer implementation.</value>
		public static JsonSerializerFactory ServiceModel()
		{
			return new ServiceModelJsonSerializerFactory();
		}
	}


	/// <summary>
    /// The Sencha Json Serializer factory.
	/// </summary>
	public class SenchaJsonSerializerFactory : JsonSerializerFactory
	{

		/// <summary>
		/// Creates a serializer to work with given type.
		/// </summary>
		/// <param name="serializableType"></param>
		/// <returns></returns>
		public override XmlObjectSerializer CreateSerializer(Type serializableType)
		{
			return new JsonSerializer(serializableType);
		}

		/// <summary>
		/// Creates specific serializer for <see cref="serializableType"/> that supports given <see cref="knownTypes"/>.
		/// </summary>
		/// <param name="serializableType">Type of object to serialize.</param>
		/// <param name="knownTypes">Serialization polymorphic support list.</param>
		/// <returns></returns>
		public override XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes)
		{
			return new JsonSerializer(serializableType, knownTypes);
		}
	}

	
	/// <summary>
	/// The ServiceModel Json Serializer factory.
	/// </summary>
	public class ServiceModelJsonSerializerFactory : JsonSerializerFactory
	{
		/// <summary>
		/// Creates a serializer to work with given type.
		/// </summary>
		/// <param name="serializableType"></param>
		/// <returns></returns>
		public override XmlObjectSerializer CreateSerializer(Type serializableType)
		{
			return new DataContractJsonSerializer(serializableType, null, Int32.MaxValue, false, null, false);
		}

		/// <summary>
		/// Creates specific serializer for <see cref="serializableType"/> that supports given <see cref="knownTypes"/>.
		/// </summary>
		/// <param name="serializableType">Type of object to serialize.</param>
		/// <param name="knownTypes">Serialization polymorphic support list.</param>
		/// <returns></returns>
		public override XmlObjectSerializer CreateSerializer(Type serializableType, Type[] knownTypes)
		{
			return new DataContractJsonSerializer(serializableType, knownTypes, Int32.MaxValue, false, null, false);
		}
	}
}
