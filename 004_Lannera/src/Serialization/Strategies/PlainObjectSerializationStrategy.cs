/*
 * Reads and writes an object without heirs or a discriminator. Members are looked up only on the
 * given type, and the ref type is left unchanged. Deserialize requires a reference type to have a
 * public parameterless constructor before the base strategy builds the instance.
 */
using System;
using System.Collections.Generic;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

namespace Lannera.Serialization.Strategies {
	public sealed class PlainObjectSerializationStrategy : ObjectSerializationStrategy {
		Type m_objectType;

		public PlainObjectSerializationStrategy( DataContract contract, TypeInfo objectType )
			: base( contract, objectType )
		{
			if ( contract == null )
				throw new ArgumentNullException( "contract" );
			if ( objectType == null )
				throw new ArgumentNullException( "objectType" );

			m_objectType = objectType.GetClrType();
		}

		protected override MemberInfo FindMember( IJsonReader reader, ISerializationContext context, ref TypeInfo type, string memberName, IDictionary<string, object> propertyBag )
		{
			if ( reader == null )
				throw new ArgumentNullException( "reader" );
			if ( context == null )
				throw new ArgumentNullException( "context" );
			if ( type == null )
				throw new ArgumentNullException( "type" );
			if ( propertyBag == null )
				throw new ArgumentNullException( "propertyBag" );

			MemberInfo memberFound = null;
			// Names match case-insensitively and the loop never stops early, so when two members
			// differ only in case, the last one listed wins.
			foreach ( MemberInfo member in type.Members )
				if ( String.Equals( member.Name, memberName, StringComparison.OrdinalIgnoreCase ) )
					memberFound = member;
			return memberFound;
		}

		public override object Deserialize( IJsonReader reader, ISerializationContext context )
		{
			// Value types are exempt because they can be created without a declared constructor.
			if ( !m_objectType.IsValueType && m_objectType.GetConstructor( Type.EmptyTypes ) == null )
				throw new TypeContractViolation( GetType(), m_objectType, "have a public empty constructor" );

			return base.Deserialize( reader, context );
		}

		public override string ToString()
		{
			return String.Format( "plain object, {0}", SerializableType.GetClrType() );
		}
	}
}
