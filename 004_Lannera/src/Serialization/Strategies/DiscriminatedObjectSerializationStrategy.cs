/*
 * Lets a subclass name one member as the discriminator and map that member's values to concrete
 * types. While an object is read, meeting the discriminator switches the target type to the mapped
 * one. The mapping starts empty and is filled only through MapType, so a subclass must register
 * its values before deserialization reaches the discriminator.
 */
using System;
using System.Collections.Generic;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

namespace Lannera.Serialization.Strategies {
	public abstract class DiscriminatedObjectSerializationStrategy : ObjectSerializationStrategy {
		MemberInfo m_discriminatorMember;
		/// <summary>
		/// Keys use the dictionary's default case-sensitive string equality, so "Circle" and
		/// "circle" are separate discriminator values.
		/// </summary>
		Dictionary<string, TypeInfo> m_typeMapping;

		protected abstract MemberInfo GetDiscriminatorMember( TypeInfo disriminatedType );

		protected DiscriminatedObjectSerializationStrategy( DataContract contract, TypeInfo disriminatedType )
			: base( contract, disriminatedType )
		{
			if ( disriminatedType == null )
				throw new ArgumentNullException( "disriminatedType" );

			m_typeMapping = new Dictionary<string, TypeInfo>();
			// A type with no discriminator is reported as a contract failure of that type, not as
			// a null argument.
			m_discriminatorMember = GetDiscriminatorMember( disriminatedType );
			if ( m_discriminatorMember == null )
				throw new TypeContractViolation( GetType(), disriminatedType, "have discriminator" );
		}

		protected void MapType( string discriminatorValue, TypeInfo type )
		{
			if ( type == null )
				throw new ArgumentNullException( "type" );

			if ( m_typeMapping.ContainsKey( discriminatorValue ) )
				throw new DiscriminatorValueAlreadyMapped( SerializableType, discriminatorValue );

			m_typeMapping.Add( discriminatorValue, type );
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
			// Searches the given type first and then each base type, matching names
			// case-insensitively. The first match ends both loops, so a derived member hides a
			// base member of the same name.
			for ( TypeInfo t = type; t != null && memberFound == null; t = t.BaseType )
				foreach ( MemberInfo member in t.Members )
					if ( String.Equals( member.Name, memberName, StringComparison.OrdinalIgnoreCase ) ) {
						memberFound = member;
						break;
					}

			if ( memberFound == m_discriminatorMember ) {
				// A value that is not a string is turned into text, so a numeric discriminator 3
				// looks up the key "3". On success, the ref type becomes the mapped type, so later
				// members are looked up on it.
				string discriminatorValue = (reader.Value is string) ? (reader.Value as string) : Convert.ToString( reader.Value );
				if ( !m_typeMapping.TryGetValue( discriminatorValue, out type ) )
					throw new UnmappedDiscriminatorValue( SerializableType, m_discriminatorMember, discriminatorValue );
			}
			return memberFound;
		}
	}
}
