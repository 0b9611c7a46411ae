/*
 * Converts the types listed in Primitives, plus enums and their nullable forms, between CLR values
 * and JSON tokens. Reading accepts a boolean, date-time, number or string token. String values are
 * parsed through TryParse; other values are converted with Convert.ChangeType. Writing picks the
 * token kind from the underlying type. TryParse is internal so its chain of parsers can be reused
 * elsewhere, and IsPrimitive tests whether a type belongs to this strategy.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Security;
using System.Reflection;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;
using TypeInfo = Lannera.Serialization.Contracts.TypeInfo;

namespace Lannera.Serialization.Strategies {
	public sealed class PrimitiveSerializationStrategy : SerializationStrategy {
		/// <summary>
		/// Membership list for IsPrimitive; enums are accepted separately and need not appear here.
		/// </summary>
		static readonly Type[] Primitives = { typeof( float ), typeof( decimal ),
																				 typeof( double ),
																				 typeof( byte ), typeof( short ), typeof( int ), typeof( long ), typeof( sbyte ),
																				 typeof( ushort ), typeof( uint ), typeof( ulong ),
																				 typeof( bool ),
																				 typeof( char ),
																				 typeof( string ),
																				 typeof( TimeSpan ), typeof( DateTime ), typeof( DateTimeOffset ), typeof( Guid ), typeof( Uri )
        };
		Type m_primitiveType;

		public PrimitiveSerializationStrategy( TypeInfo type )
			: base( type )
		{
			if ( type == null )
				throw new ArgumentNullException( "type" );

			// Nullable<T> is unwrapped once so every later check sees T, while nullability is
			// still read from SerializableType.
			m_primitiveType = type.GetClrType();
			if ( m_primitiveType.IsGenericType && m_primitiveType.GetGenericTypeDefinition() == typeof( Nullable<> ) )
				m_primitiveType = Nullable.GetUnderlyingType( m_primitiveType );
		}

		public override object Deserialize( IJsonReader reader, ISerializationContext context )
		{
			if ( reader == null )
				throw new ArgumentNullException( "reader" );
			if ( context == null )
				throw new ArgumentNullException( "context" );

			bool isNullable = SerializableType.IsNullable;
			if ( reader == null )
				throw new ArgumentNullException( "reader" );
			if ( context == null )
				throw new ArgumentNullException( "context" );
			// A null token yields null only when the serializable type is nullable. For a plain
			// int it throws, naming the tokens that would have been accepted.
			if ( reader.Token == JsonToken.Null ) {
				if ( !isNullable )
					throw new UnexpectedToken( reader, JsonToken.Boolean, JsonToken.DateTime, JsonToken.Number, JsonToken.StringLiteral );
				return null;
			}
			if ( reader.Token != JsonToken.Boolean &&
					 reader.Token != JsonToken.DateTime &&
					 reader.Token != JsonToken.Number &&
					 reader.Token != JsonToken.StringLiteral )
				throw new UnexpectedToken( reader, JsonToken.Boolean, JsonToken.DateTime, JsonToken.Null, JsonToken.Number, JsonToken.StringLiteral );

			// String values go through TryParse even for numeric targets, so "42" read into an int
			// becomes 42. Typed values are converted with the context's format provider. Enums go
			// through their underlying integer type, so a number 2 becomes the enum value 2.
			if ( reader.Value is string )
				return TryParse( reader.Value as string, m_primitiveType, isNullable, context.Format, context.DateTimeFormats );
			else if ( m_primitiveType.IsEnum )
				return Enum.ToObject( m_primitiveType, Convert.ChangeType( reader.Value, Enum.GetUnderlyingType( m_primitiveType ), context.Format ) );
			else
				return Convert.ChangeType( reader.Value, m_primitiveType, context.Format );
		}

		public override void Serialize( IJsonWriter writer, ISerializationContext context, object value )
		{
			if ( writer == null )
				throw new ArgumentNullException( "writer" );
			if ( context == null )
				throw new ArgumentNullException( "context" );

			// Null is written as JSON null whatever the type's nullability.
			if ( value == null ) {
				writer.WriteNull();
				return;
			}

			// Both date kinds are handed over as values with the DateTime token, leaving their
			// text layout to the writer.
			if ( m_primitiveType == typeof( DateTime ) || m_primitiveType == typeof( DateTimeOffset ) ) {
				writer.Write( JsonToken.DateTime, value );
				return;
			}

			if ( m_primitiveType == typeof( TimeSpan ) ) {
				// A boxed TimeSpan unboxes into TimeSpan?. Its ToString text, for example
				// "01:30:00" for ninety minutes, is written as a string literal that
				// TimeSpan.Parse reads back.
				TimeSpan? v = (TimeSpan?)value;
				if ( !v.HasValue ) {
					writer.WriteNull();
					return;
				}
				writer.Write( JsonToken.StringLiteral, v.Value.ToString() );
				return;
			}

			// TypeInfo.Numbers decides which types are written as number tokens.
			if ( Array.IndexOf( TypeInfo.Numbers, m_primitiveType ) != -1 ) {
				writer.Write( JsonToken.Number, value );
				return;
			}

			// Enums are written as their underlying integer only when the context has
			// SerializeEnumsAsInteger. Otherwise they fall through to the final branch, where
			// Convert.ToString gives their name.
			if ( m_primitiveType.IsEnum && (context.Features & Features.SerializeEnumsAsInteger) != 0 ) {
				writer.Write( JsonToken.Number, (value as IConvertible).ToType( Enum.GetUnderlyingType( m_primitiveType ), null ) );
				return;
			}

			if ( m_primitiveType == typeof( bool ) ) {
				writer.Write( JsonToken.Boolean, value );
				return;
			}

			// All remaining values, such as strings, Guids, Uris and enums by name, are written as
			// text formatted with the context's provider.
			writer.Write( JsonToken.StringLiteral, Convert.ToString( value, context.Format ) );
		}

		internal static object TryParse( string valueToConvert, Type primitiveType, bool isNullable, IFormatProvider formatter, string[] dateTimeFormats )
		{
			if ( primitiveType == null )
				throw new ArgumentNullException( "primitiveType" );
			// Missing format settings fall back to the library defaults, so callers may pass null
			// for either.
			if ( formatter == null )
				formatter = Json.DefaultFormatProvider;
			if ( dateTimeFormats == null )
				dateTimeFormats = Json.DateTimeFormats;

			// Null text is accepted only for a nullable target; otherwise it is an argument error.
			if ( isNullable && valueToConvert == null )
				return null;
			if ( valueToConvert == null )
				throw new ArgumentNullException( "valueToConvert" );

			// Dates must match one of the given formats exactly.
			if ( primitiveType == typeof( DateTime ) )
				return DateTime.ParseExact( valueToConvert, dateTimeFormats, formatter, DateTimeStyles.None );
			if ( primitiveType == typeof( DateTimeOffset ) )
				return DateTimeOffset.ParseExact( valueToConvert, dateTimeFormats, formatter, DateTimeStyles.None );
			if ( primitiveType == typeof( TimeSpan ) )
				return TimeSpan.Parse( valueToConvert );
			if ( primitiveType == typeof( Uri ) )
				return new Uri( Convert.ToString( valueToConvert, formatter ) );
			if ( primitiveType == typeof( string ) )
				return valueToConvert;

			// The remaining types try, in order: enum names ignoring case, IConvertible, a
			// TypeConverter from string, a static Parse(string, IFormatProvider), a static
			// Parse(string), and a public constructor taking a string. The first route present is
			// used.
			try {
				if ( primitiveType.IsEnum )
					return Enum.Parse( primitiveType, valueToConvert, true );

				if ( Array.IndexOf( primitiveType.GetInterfaces(), typeof( IConvertible ) ) != -1 )
					return ((IConvertible)valueToConvert).ToType( primitiveType, formatter );

				TypeConverter typeConverter = TypeDescriptor.GetConverter( primitiveType );
				if ( typeConverter.CanConvertFrom( typeof( string ) ) )
					return typeConverter.ConvertFrom( null, formatter as CultureInfo, valueToConvert );

				MethodInfo parse = primitiveType.GetMethod( "Parse", BindingFlags.Public | BindingFlags.Static, null, CallingConventions.Standard, new Type[] { typeof( string ),
                                                                                                                      typeof( IFormatProvider ) }, null );
				if ( parse != null )
					return parse.Invoke( null, new object[] { valueToConvert, formatter } );

				parse = primitiveType.GetMethod( "Parse", BindingFlags.Public | BindingFlags.Static, null, CallingConventions.Standard, new Type[] { typeof( string ) }, null );
				if ( parse != null )
					return parse.Invoke( null, new object[] { valueToConvert } );

				ConstructorInfo construct = primitiveType.GetConstructor( BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof( string ) }, null );
				if ( construct != null )
					return construct.Invoke( new object[] { valueToConvert } );

			} catch ( Exception ex ) {
				// Failures of the listed kinds become a contract violation. This includes
				// exceptions raised inside an invoked Parse method or constructor, which arrive
				// wrapped as TargetInvocationException. Any other exception propagates unchanged.
				if ( ex is FormatException ||
						 ex is InvalidCastException ||
						 ex is OverflowException ||
						 ex is ArgumentException ||
						 ex is TargetInvocationException ||
						 ex is NotSupportedException ||
						 ex is MethodAccessException ||
						 ex is TargetException ||
						 ex is MemberAccessException ||
						 ex is SecurityException )
					throw new TypeContractViolation( typeof( PrimitiveSerializationStrategy ), primitiveType, "be convertible from string" );
				throw;
			}
			// Reached only when no conversion route exists for the type.
			throw new TypeContractViolation( typeof( PrimitiveSerializationStrategy ), primitiveType, "be convertible from string via Parse, Constructor, Cast or IConvertible interface" );
		}

		/// <summary>
		/// Enums count directly. By-ref and Nullable wrappers are then stripped in that order; for
		/// example, a by-ref int? becomes int? and then int, which is listed.
		/// </summary>
		public static bool IsPrimitive( Type type )
		{
			if ( type == null )
				throw new ArgumentNullException( "type" );
			if ( type.IsEnum )
				return true;

			if ( type.IsByRef )
				type = type.GetElementType();
			if ( type.IsGenericType && type.GetGenericTypeDefinition() == typeof( Nullable<> ) )
				type = Nullable.GetUnderlyingType( type );
			return type.IsEnum || !(Array.IndexOf( Primitives, type ) == -1);
		}

		public override string ToString()
		{
			return String.Format( "primitive: {0}", m_primitiveType.Name );
		}
	}
}
