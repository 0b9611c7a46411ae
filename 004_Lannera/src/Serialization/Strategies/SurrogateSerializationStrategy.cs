/*
 * Delegates a type's JSON form to a surrogate class that implements ITypeSurrogate. The surrogate
 * type is checked at construction. Each read or write creates a fresh surrogate instance and
 * brackets the call with a push and a pop on the context's hierarchy.
 */
using System;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

namespace Lannera.Serialization.Strategies {
	public class SurrogateSerializationStrategy : SerializationStrategy {
		public Type m_objectType;

		public SurrogateSerializationStrategy( TypeInfo objectType )
			: base( objectType )
		{
			if (objectType == null)
				throw new ArgumentNullException( "objectType" );
			m_objectType = objectType.GetClrType();

			if (!typeof( ITypeSurrogate ).IsAssignableFrom( m_objectType ))
				throw new TypeContractViolation( GetType(), m_objectType, "be a surrogate type" );

			if (m_objectType.GetConstructor( Type.EmptyTypes ) == null)
				throw new TypeContractViolation( GetType(), m_objectType, "have a public empty constructor" );
		}

		public override object Deserialize( IJsonReader reader, ISerializationContext context )
		{
			if (reader == null)
				throw new ArgumentNullException( "reader" );
			if (context == null)
				throw new ArgumentNullException( "context" );

			// A new surrogate for each call means no state carries over between values.
			ITypeSurrogate surrogate = (ITypeSurrogate)Activator.CreateInstance( m_objectType );
			object result = null;

			// While reading, the surrogate itself sits on the hierarchy; while writing, the value
			// being written does.
			context.Hierarchy.Push( surrogate );
			result = surrogate.Deserialize( reader, context );
			context.Hierarchy.Pop();
			return result;
		}

		public override void Serialize( IJsonWriter writer, ISerializationContext context, object value )
		{
			if (writer == null)
				throw new ArgumentNullException( "writer" );
			if (context == null)
				throw new ArgumentNullException( "context" );

			ITypeSurrogate surrogate = (ITypeSurrogate)Activator.CreateInstance( m_objectType );
			context.Hierarchy.Push( value );
			surrogate.SerializeJson( writer, context, value );
			context.Hierarchy.Pop();
		}

		public override string ToString()
		{
			return String.Format( "surrogate, {0}", m_objectType );
		}
	}
}
