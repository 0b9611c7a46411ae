/*
 * Reads objects whose JSON may carry members declared only on subclasses of the declared type.
 * FindMember gathers every member with the given name from that type and from its heirs, which the
 * contract yields level by level. BestMatch then reduces the candidates pairwise to one, deciding
 * by the token the reader is on. When the winner is declared on an heir, the ref type is narrowed
 * to that heir so the caller continues against it. Deserialize requires a public parameterless
 * constructor before handing off to the base strategy.
 */
using System;
using System.Collections.Generic;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

namespace Lannera.Serialization.Strategies {
	public class InheritedObjectSerializationStrategy : ObjectSerializationStrategy {
		/// <summary>
		/// CLR type of the declared type, used by the constructor check and by ToString.
		/// </summary>
		Type m_objectType;

		public InheritedObjectSerializationStrategy( DataContract contract, TypeInfo objectType )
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

			MemberInfo member = null;
			// Folds the candidates from left to right: the first becomes the current pick and each
			// later one is weighed against it. An unresolvable pair throws at once, even if a
			// later candidate could have settled the choice.
			foreach ( MemberInfo m in FindMembers( type, memberName ) )
				if ( member == null )
					member = m;
				else
					member = BestMatch( reader, member, m );
			// only ever narrowed to an heir: a base member met later keeps the heir
			if ( member != null && member.DeclaringType.IsDescendantOf( type ) )
				type = member.DeclaringType;
			// Null when neither the type nor any heir has a member with this name.
			return member;
		}

		IEnumerable<MemberInfo> FindMembers( TypeInfo type, string memberName )
		{
			if ( type == null )
				throw new ArgumentNullException( "type" );
			if ( memberName == null )
				throw new ArgumentNullException( "memberName" );

			// Names are compared exactly and case-sensitively here; unlike the heir loop below, no
			// declaring-type filter is applied to the type's own members.
			foreach ( MemberInfo typeMember in type.Members )
				if ( typeMember.Name == memberName )
					yield return typeMember;

			// The list works as a queue: each heir's own heirs are appended to the list being
			// walked, so the tree is visited level by level without recursion. The capacity of 100
			// only presizes the list.
			List<TypeInfo> heirs = new List<TypeInfo>( 100 );
			heirs.AddRange( Contract.GetTypeHeirs( type ) );
			for ( int i = 0; i < heirs.Count; i++ ) {
				TypeInfo heir = heirs[i];
				// An interface is skipped before its heirs are appended, so classes reached only
				// through an interface are never searched.
				if ( heir.IsInterface )
					continue;
				foreach ( MemberInfo typeMember in heir.Members )
					if ( typeMember.Name == memberName && typeMember.DeclaringType == heir )
						yield return typeMember;
				heirs.AddRange( Contract.GetTypeHeirs( heir ) );
			}
		}

		/// <summary>
		/// Chooses between two same-named candidates. A redeclaration along one inheritance line
		/// keeps the more derived member. Otherwise the reader's token decides, in this order:
		/// number, array, object, a type-code match, then Guid, TimeSpan, DateTime and
		/// DateTimeOffset for string literals, and finally null. Whenever both members fit the same
		/// step, AmbiguousMemberFound is thrown, as it is when no step separates them.
		/// </summary>
		MemberInfo BestMatch( IJsonReader reader, MemberInfo member1, MemberInfo member2 )
		{
			if ( reader == null )
				throw new ArgumentNullException( "Reader" );

			if ( member1 == null )
				return member2;
			if ( member2 == null )
				return member1;

			if ( member1.Equals( member2 ) )
				return member1;
			// Same name and member type, with one declaring type descending from the other, means
			// the descendant wins. For example, Shape.Size and Circle.Size, both int, give
			// Circle.Size.
			if ( member1.Name == member2.Name && member1.MemberType == member2.MemberType && member1.DeclaringType.IsDescendantOf( member2.DeclaringType ) )
				return member1;
			if ( member1.Name == member2.Name && member1.MemberType == member2.MemberType && member2.DeclaringType.IsDescendantOf( member1.DeclaringType ) )
				return member2;

			bool member1IsNumeric = member1.MemberTypeInfo.IsNumeric;
			bool member2IsNumeric = member2.MemberTypeInfo.IsNumeric;
			if ( reader.Token == JsonToken.Number && member1IsNumeric && !member2IsNumeric )
				return member1;
			if ( reader.Token == JsonToken.Number && !member1IsNumeric && member2IsNumeric )
				return member2;
			if ( reader.Token == JsonToken.Number && member1IsNumeric && member2IsNumeric )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );

			// Any type that is not a built-in scalar, such as a class, Guid or TimeSpan, gives
			// TypeCode.Object.
			TypeCode type1 = Type.GetTypeCode( member1.MemberType );
			TypeCode type2 = Type.GetTypeCode( member2.MemberType );
			TypeCode tokenType;
			// Any token carrying a non-null value counts as String here, so the type-code
			// comparison below favours a string member for such tokens.
			if ( reader.Value == null )
				tokenType = TypeCode.DBNull;
			else
				tokenType = TypeCode.String;

			bool member1IsEnumerable = member1.MemberTypeInfo.IsEnumerable;
			bool member2IsEnumerable = member2.MemberTypeInfo.IsEnumerable;
			if ( reader.Token == JsonToken.ArrayBegin && member1IsEnumerable && !member2IsEnumerable )
				return member1;
			if ( reader.Token == JsonToken.ArrayBegin && !member1IsEnumerable && member2IsEnumerable )
				return member2;
			if ( reader.Token == JsonToken.ArrayBegin && member1IsEnumerable && member2IsEnumerable )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );

			// TypeCode.Object covers classes and non-scalar structs alike. For example, with '{'
			// and members of types int and Point, only Point counts, so Point wins.
			bool member1IsDictionary = (type1 == TypeCode.Object) || member1.MemberTypeInfo.IsDictionary;
			bool member2IsDictionary = (type2 == TypeCode.Object) || member2.MemberTypeInfo.IsDictionary;
			if ( reader.Token == JsonToken.ObjectBegin && member1IsDictionary && !member2IsDictionary )
				return member1;
			if ( reader.Token == JsonToken.ObjectBegin && !member1IsDictionary && member2IsDictionary )
				return member2;
			if ( reader.Token == JsonToken.ObjectBegin && member1IsDictionary && member2IsDictionary )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );

			// For example, for a string literal with a string member and an int member, String
			// matches and Int32 does not, so the string member is chosen.
			if ( type1 == tokenType && type2 != tokenType )
				return member1;
			if ( type1 != tokenType && type2 == tokenType )
				return member2;
			if ( type1 == tokenType && type2 == tokenType )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );

			// Reached only when neither member's type code equals the token's. For a string
			// literal, a Guid member, then a TimeSpan, DateTime or DateTimeOffset member, takes
			// priority over the other candidate, in that order.
			bool member1IsGuid = member1.MemberType == typeof( Guid );
			bool member2IsGuid = member2.MemberType == typeof( Guid );
			if ( reader.Token == JsonToken.StringLiteral && member1IsGuid && !member2IsGuid )
				return member1;
			if ( reader.Token == JsonToken.StringLiteral && !member1IsGuid && member2IsGuid )
				return member2;
			if ( reader.Token == JsonToken.StringLiteral && member1IsGuid && member2IsGuid )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );
			bool member1IsTimeSpan = member1.MemberType == typeof( TimeSpan );
			bool member2IsTimeSpan = member2.MemberType == typeof( TimeSpan );
			if ( reader.Token == JsonToken.StringLiteral && member1IsTimeSpan && !member2IsTimeSpan )
				return member1;
			if ( reader.Token == JsonToken.StringLiteral && !member1IsTimeSpan && member2IsTimeSpan )
				return member2;
			if ( reader.Token == JsonToken.StringLiteral && member1IsTimeSpan && member2IsTimeSpan )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );
			bool member1IsDateTime = member1.MemberType == typeof( DateTime );
			bool member2IsDateTime = member2.MemberType == typeof( DateTime );
			if ( reader.Token == JsonToken.StringLiteral && member1IsDateTime && !member2IsDateTime )
				return member1;
			if ( reader.Token == JsonToken.StringLiteral && !member1IsDateTime && member2IsDateTime )
				return member2;
			if ( reader.Token == JsonToken.StringLiteral && member1IsDateTime && member2IsDateTime )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );
			bool member1IsDateTimeOffset = member1.MemberType == typeof( DateTimeOffset );
			bool member2IsDateTimeOffset = member2.MemberType == typeof( DateTimeOffset );
			if ( reader.Token == JsonToken.StringLiteral && member1IsDateTimeOffset && !member2IsDateTimeOffset )
				return member1;
			if ( reader.Token == JsonToken.StringLiteral && !member1IsDateTimeOffset && member2IsDateTimeOffset )
				return member2;
			if ( reader.Token == JsonToken.StringLiteral && member1IsDateTimeOffset && member2IsDateTimeOffset )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );

			// For a null token, a nullable member beats a non-nullable one.
			bool member1IsNullable = member1.MemberTypeInfo.IsNullable;
			bool member2IsNullable = member2.MemberTypeInfo.IsNullable;
			if ( reader.Token == JsonToken.Null && member1IsNullable && !member2IsNullable )
				return member1;
			if ( reader.Token == JsonToken.Null && !member1IsNullable && member2IsNullable )
				return member2;
			if ( reader.Token == JsonToken.Null && member1IsNullable && member2IsNullable )
				throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );

			// For example, a boolean token with a bool member and an int member passes every
			// earlier step unresolved and ends here.
			throw new AmbiguousMemberFound( member1.DeclaringType, member1.Name, member2.DeclaringType, member2.Name );
		}

		public override object Deserialize( IJsonReader reader, ISerializationContext context )
		{
			// Checked on each call rather than at construction. Unlike the plain strategy, value
			// types are not exempt from this check.
			if ( m_objectType.GetConstructor( Type.EmptyTypes ) == null )
				throw new TypeContractViolation( GetType(), m_objectType, "have a public empty constructor" );
			return base.Deserialize( reader, context );
		}

		public override string ToString()
		{
			return String.Format( "object with heirs, {0}", m_objectType );
		}
	}
}
