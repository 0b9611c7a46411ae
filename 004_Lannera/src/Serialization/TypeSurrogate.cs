/*
 * Base for typed surrogates: it takes the surrogated type from the generic argument and routes the
 * untyped ITypeSurrogate calls into typed Deserialize and Serialize overrides.
 */
using System;

namespace Lannera.Serialization {
	public abstract class TypeSurrogate<SurrogatedType> : ITypeSurrogate {
		Type ITypeSurrogate.SurrogatedType { get { return typeof( SurrogatedType ); } }

		public abstract SurrogatedType Deserialize( IJsonReader reader, ISerializationContext context );
		object ITypeSurrogate.Deserialize( IJsonReader reader, ISerializationContext context )
		{
			if (reader == null)
				throw new ArgumentNullException( "reader" );
			if (context == null)
				throw new ArgumentNullException( "context" );
			return Deserialize( reader, context );
		}

		public void SerializeJson( IJsonWriter writer, ISerializationContext context, object value )
		{
			if (writer == null)
				throw new ArgumentNullException( "writer" );
			if (context == null)
				throw new ArgumentNullException( "context" );
			// The cast throws InvalidCastException for a value of another type, and also for null
			// when SurrogatedType is a non-nullable value type.
			Serialize( writer, context, (SurrogatedType)value );
		}

		public abstract void Serialize( IJsonWriter writer, ISerializationContext context, SurrogatedType value );
	}
}
