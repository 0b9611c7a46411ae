/*
 * Converts object graphs to JSON text and back, using a DataContract that maps each CLR type to a
 * TypeInfo listing its serializable members. A public WriteObject or ReadObject call sets up a
 * writer or reader in a field for that one call. Write or Read then sends each value by its type
 * to a primitive, dictionary, array or object handler, and these recurse through members and
 * items. Every container being processed is pushed on m_hierarchy, which is exposed through
 * ISerializationContext together with nested read and write calls. Types implementing
 * IJsonSerializable can use these to take over their own JSON. The reader, writer and stack are
 * reset in finally blocks, so the context methods work only during a public call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Web.Mvc;
using System.Web.Mvc.Ajax;
using System.Web.Mvc.Async;
using System.Web.Mvc.Sencha.Serialization.Contracts;
using TypeInfo = System.Web.Mvc.Sencha.Serialization.Contracts.TypeInfo;
using MemberInfo = System.Web.Mvc.Sencha.Serialization.Contracts.MemberInfo;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// Derives from XmlObjectSerializer, but every XmlDictionaryReader/Writer override throws
    /// NotSupportedException; only the Stream, TextReader and TextWriter paths do any work.
    /// </summary>
    public class JsonSerializer : XmlObjectSerializer, ISupportTextSerialization, ISerializationContext
    {


        /// <summary>
        /// Types written as a single JSON value by WritePrimitive and read by ReadPrimitive. String
        /// is listed here and is checked before the IEnumerable tests, so a string is never written
        /// as an array of chars. Stream and Uri are also handled as scalars.
        /// </summary>
        private static readonly Type[] Primitives = 
        { 
            typeof( Byte ), 
            typeof( Decimal ), 
            typeof( Double ), 
            typeof( Int16 ),
            typeof( Int32 ), 
            typeof( Int64 ), 
            typeof( SByte ), 
            typeof( Single ),
            typeof( UInt16 ), 
            typeof( UInt32 ),
            typeof( Boolean ),
            typeof( Char ),
            typeof( DateTime ),
            typeof( DateTimeOffset ),
            typeof( Guid ),
            typeof( String ),
            typeof( TimeSpan ),
            typeof( UInt64 ),
            typeof( Stream ),
            typeof( Uri )
        };

        /// <summary>
        /// Primitive types that are emitted as JSON number tokens. Char, Guid, TimeSpan,
        /// DateTimeOffset and Uri are not listed, so they are written as string literals.
        /// </summary>
        private static readonly Type[] Numbers =
        { 
            typeof( Byte ), 
            typeof( SByte ),
            typeof(SByte),
            typeof( Decimal ), 
            typeof( Single ),
            typeof( Double ),
            typeof( Int16 ),
            typeof( Int32 ), 
            typeof( Int64 ),
            typeof( UInt16 ),
            typeof( UInt32 ),
            typeof( UInt64 )
        };






        /// <summary>
        /// Returns this instance, so IJsonSerializable implementations reach the explicit
        /// ISerializationContext members below.
        /// </summary>
        private ISerializationContext Context
        {
            get { return this; }
        }

        /// <summary>
        /// When true, IJsonSerializable is ignored on both write and read, and such types use their
        /// contract members like any other object.
        /// </summary>
        public bool IgnoreCustomSerialization { get; set; }
        /// <summary>
        /// Lets Read choose a concrete type from the current token when the target type is object,
        /// instead of treating every value as a dictionary.
        /// </summary>
        public bool AutoTypeDetection { get; set; }
        /// <summary>
        /// Lets a single JSON value be read into a one-element array when the target is a real
        /// array type.
        /// </summary>
        public bool ArrayInterchange { get; set; }
        /// <summary>
        /// Lets a non-string JSON value be captured as its JSON text when the target type is
        /// string.
        /// </summary>
        public bool StringInterchange { get; set; }
        /// <summary>
        /// When true, JSON members with no matching contract member are skipped; otherwise they
        /// throw.
        /// </summary>
        public bool SkipUnknownMember { get; set; }
        /// <summary>
        /// When true, values for read-only members are read and discarded; otherwise they throw.
        /// </summary>
        public bool SkipUnaccessibleMembers { get; set; }
        /// <summary>
        /// Writes enum values as numbers converted to UInt64; otherwise they are written by name
        /// through Convert.ToString.
        /// </summary>
        public bool SerializeEnumAsSubtype { get; set; }
        /// <summary>
        /// Makes byte[] a base64 string on write and accepts a base64 string for byte[] on read.
        /// </summary>
        public bool SerializeByteArrayAsBase64 { get; set; }
        /// <summary>
        /// When true, types missing from the contract are added on first use instead of throwing.
        /// </summary>
        public bool SerializeAnyType { get; set; }
        /// <summary>
        /// Passed to each writer and used by DateTime.ParseExact in ReadPrimitive, so the written
        /// and parsed forms of a DateTime stay in step.
        /// </summary>
        public string DataTimeFormat { get; set; }
        /// <summary>
        /// Also used to turn dictionary keys into strings on write and back into key types on read,
        /// not only to format numbers.
        /// </summary>
        public IFormatProvider NumberFormat { get; set; }

        /// <summary>
        /// Builds a contract from the default DataContractInterpreter and
        /// ReflectionMetadataDescriptor.
        /// </summary>
        public JsonSerializer( Type serializableType )
            : this( serializableType, new DataContractInterpreter(), new ReflectionMetadataDescriptor() )
        {
        }

        /// <summary>
        /// Known types are registered after the contract is built; a null array is ignored.
        /// </summary>
        public JsonSerializer( Type serializableType, Type[] knownTypes )
            : this( serializableType, new DataContractInterpreter(), new ReflectionMetadataDescriptor() )
        {
            if( knownTypes != null )
                foreach( Type type in knownTypes )
                    AddKnownType( type );
        }

        public JsonSerializer( Type serializableType, MetadataInterpreter interpreter, MetadataDescriptor descriptor )
            : this( new DataContract( serializableType, interpreter, descriptor ) )
        {
        }

        /// <summary>
        /// Defaults are set before the default profile is applied, so the profile can override
        /// them. The profile is applied once, here, so later changes to SerializerProfiles.Default
        /// do not affect this instance.
        /// </summary>
        public JsonSerializer( DataContract contract )
        {
            if( contract == null ) throw new ArgumentNullException( "contract" );

            NumberFormat = System.Globalization.CultureInfo.InvariantCulture;
            DataTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

            if( SerializerProfiles.Default != null )
                SerializerProfiles.Default.ApplyTo( this );

            m_contract = contract;
            // The stack grows past 10 as needed; 10 is only the starting capacity.
            m_hierarchy = new Stack<object>( 10 );
        }

        /// <summary>
        /// Reads one value of the contract's root type. ArgumentException and SyntaxException are
        /// wrapped as SerializationException; other exceptions pass through unchanged. The finally
        /// block clears the reader and the stack, so a failed call leaves no state for the next
        /// one.
        /// </summary>
        public override object ReadObject( Stream stream )
        {
            if( stream == null ) throw new ArgumentNullException( "stream" );

            try
            {
                m_reader = new JsonStreamReader( stream );
                return Read( m_contract.Root );
            }
            catch( ArgumentException ex )
            {
                throw new SerializationException( Loc.GetString( "Exception_DeserializationException", ex.Message ), ex );
            }
            catch( SyntaxException jsex )
            {
                throw new SerializationException( Loc.GetString( "Exception_DeserializationException", jsex.Message ), jsex );
            }
            finally
            {
                m_reader = null;
                m_hierarchy.Clear();
            }
        }

        /// <summary>
        /// Declared virtual rather than override because XmlObjectSerializer has no TextReader
        /// overload; otherwise it behaves like the Stream overload.
        /// </summary>
        public virtual object ReadObject( TextReader input )
        {
            if( input == null ) throw new ArgumentNullException( "input" );

            try
            {
                m_reader = new JsonTextReader( input );
                return Read( m_contract.Root );
            }
            catch( ArgumentException ex )
            {
                throw new SerializationException( Loc.GetString( "Exception_DeserializationException", ex.Message ), ex );
            }
            catch( SyntaxException jsex )
            {
                throw new SerializationException( Loc.GetString( "Exception_DeserializationException", jsex.Message ), jsex );
            }
            finally
            {
                m_reader = null;
                m_hierarchy.Clear();

            }
        }

        /// <summary>
        /// The writer takes the current DataTimeFormat and NumberFormat when the call starts. Flush
        /// runs only after the whole graph has been written, so a failure partway through skips it.
        /// </summary>
        public override void WriteObject( Stream stream, object graph )
        {
            if( stream == null ) throw new ArgumentNullException( "stream" );

            try
            {
                m_writer = new JsonStreamWriter( stream ) { DataTimeFormat = DataTimeFormat, NumberFormat = NumberFormat };
                Write( graph, m_contract.Root );
                m_writer.Flush();
            }
            catch( ArgumentException ex )
            {
                throw new SerializationException( Loc.GetString( "Exception_SerializationException", ex.Message ), ex );

            }
            catch( SyntaxException jsex )
            {
                throw new SerializationException( Loc.GetString( "Exception_SerializationException", jsex.Message ), jsex );
            }
            finally
            {
                m_writer = null;
                m_hierarchy.Clear();
            }
        }

        /// <summary>
        /// Same as the Stream overload, writing to a TextWriter instead.
        /// </summary>
        public virtual void WriteObject( TextWriter output, object graph )
        {
            if( output == null ) throw new ArgumentNullException( "output" );

            try
            {
                m_writer = new JsonTextWriter( output ) { DataTimeFormat = DataTimeFormat, NumberFormat = NumberFormat };
                Write( graph, m_contract.Root );
                m_writer.Flush();
            }
            catch( ArgumentException ex )
            {
                throw new SerializationException( Loc.GetString( "Exception_SerializationException", ex.Message ), ex );
            }
            catch( SyntaxException jsex )
            {
                throw new SerializationException( Loc.GetString( "Exception_SerializationException", jsex.Message ), jsex );
            }
            finally
            {
                m_writer = null;
                m_hierarchy.Clear();
            }
        }

        /// <summary>
        /// Sends one value to a writer routine. The order of tests matters: byte[] is checked
        /// before arrays so it can become base64, Primitives before IEnumerable because String is
        /// enumerable, and dictionaries before IEnumerable because they are enumerable too.
        /// </summary>
        private void Write( object value, TypeInfo valueType )
        {
            // Null is checked first because dictionary callers pass a null TypeInfo for null
            // values, and valueType is not dereferenced on this path.
            if( value == null )
            {
                m_writer.Write( JsonToken.Null, null );
                return;
            }

            Type valueNativeType = valueType.GetNativeType();

            // A member declared as object, or a value with no TypeInfo, is sent by its runtime
            // type. For example, an int held in an object member resolves to Int32 and goes to
            // WritePrimitive.
            if( valueNativeType == null || valueNativeType == typeof( object ) )
                valueNativeType = GetKnownType( value.GetType() ).GetNativeType();

            // Nullable<T> is unwrapped to T. The null case has already returned, so this path only
            // ever sees a value.
            if( valueNativeType.IsGenericType && !valueNativeType.IsGenericTypeDefinition && valueNativeType.GetGenericTypeDefinition() == typeof( Nullable<> ) )
                valueNativeType = valueNativeType.GetGenericArguments()[0];

            if( SerializeByteArrayAsBase64 && valueNativeType == typeof( byte[] ) )
            {
                string base64 = System.Convert.ToBase64String( value as byte[] );
                m_writer.Write( JsonToken.StringLiteral, base64 );
            }
            else if( Array.IndexOf( Primitives, valueNativeType ) != -1 || valueNativeType.IsEnum )
                WritePrimitive( value, valueNativeType );
            else if( IsDictionary( valueNativeType ) )
                WriteDictionary( value );
            else if( valueNativeType.IsArray || IsCollection( valueNativeType ) || typeof( IEnumerable ).IsAssignableFrom( valueNativeType ) )
                WriteArray( value );
            else
                WriteObject( value, valueNativeType );
        }

        /// <summary>
        /// Writes a JSON object from the contract of valueType, which Write passes as the declared
        /// type unless that type is object. A derived instance held in a base-typed member is
        /// therefore written with the base type's members.
        /// </summary>
        private void WriteObject( object value, Type valueType )
        {
            if( valueType == null )
                valueType = value.GetType();

            // Pushed before the custom hook, so an IJsonSerializable implementation sees itself at
            // the top of Hierarchy.
            m_hierarchy.Push( value );

            if( !IgnoreCustomSerialization && value is IJsonSerializable )
            {
                (value as IJsonSerializable).WriteJson( m_writer, Context );
                m_hierarchy.Pop();
                return;
            }

            TypeInfo typeContract = GetKnownType( valueType );

            m_writer.Write( JsonToken.ObjectBegin, null );

            foreach( MemberInfo memberContract in typeContract.Members )
            {
                m_writer.Write( JsonToken.Member, memberContract.Name );
                // Each member value is written with the member's declared type, so members
                // declared as object fall back to their runtime types inside Write.
                Write( memberContract.GetValue( value ), GetKnownType( memberContract.MemberType ) );
            }

            m_writer.Write( JsonToken.ObjectEnd, null );
            m_hierarchy.Pop();
        }

        /// <summary>
        /// The element type comes from the first IEnumerable&lt;T&gt; found, else object. For
        /// example, int[] gives Int32, while an ArrayList gives object, so each of its items is
        /// resolved by its runtime type.
        /// </summary>
        private void WriteArray( object value )
        {
            Type elementType = GetElementType( value.GetType() ) ?? typeof( object );


            m_hierarchy.Push( value );

            m_writer.Write( JsonToken.ArrayBegin, null );
            foreach( object item in value as IEnumerable )
                Write( item, GetKnownType( elementType ) );
            m_writer.Write( JsonToken.ArrayEnd, null );
            m_hierarchy.Pop();
        }

        /// <summary>
        /// Writes any dictionary as a JSON object whose member names are the keys.
        /// IDictionary&lt;string, object&gt; is tested before non-generic IDictionary, so a
        /// Dictionary&lt;string, object&gt; uses its string keys directly.
        /// </summary>
        private void WriteDictionary( object dictionary )
        {
            m_hierarchy.Push( dictionary );

            m_writer.Write( JsonToken.ObjectBegin, null );

            if( dictionary is IDictionary<string, object> )
            {
                IDictionary<string, object> typedDictionary = dictionary as IDictionary<string, object>;
                foreach( KeyValuePair<string, object> pair in typedDictionary )
                {
                    m_writer.Write( JsonToken.Member, pair.Key );
                    Write( pair.Value, GetKnownType( pair.Value == null ? null : pair.Value.GetType() ) );
                }
            }
            else if( dictionary is IDictionary )
            {
                IDictionary typedDictionary = dictionary as IDictionary;
                foreach( DictionaryEntry pair in typedDictionary )
                {
                    // Non-string keys are formatted with NumberFormat; an int key 5 becomes the
                    // member name "5".
                    m_writer.Write( JsonToken.Member, System.Convert.ToString( pair.Key, NumberFormat ) );
                    Write( pair.Value, GetKnownType( pair.Value == null ? null : pair.Value.GetType() ) );
                }
            }
            else
            {
                // Generic dictionaries that do not implement non-generic IDictionary but pass
                // IsDictionary are enumerated through GenericDictionaryWrap as DictionaryEntry
                // pairs.
                var typedDictionary = GenericDictionaryWrap.Create( dictionary );
                foreach( DictionaryEntry pair in typedDictionary )
                {
                    m_writer.Write( JsonToken.Member, System.Convert.ToString( pair.Key, NumberFormat ) );
                    Write( pair.Value, GetKnownType( pair.Value == null ? null : pair.Value.GetType() ) );
                }
            }


            m_writer.Write( JsonToken.ObjectEnd, null );
            m_hierarchy.Pop();


        }

        /// <summary>
        /// Writes a scalar. Anything not matched by an earlier branch falls to the last one as a
        /// string literal: Char, Guid, TimeSpan, DateTimeOffset, Uri, String, and enum names when
        /// SerializeEnumAsSubtype is off.
        /// </summary>
        private void WritePrimitive( object value, Type valueType )
        {
            if( valueType == typeof( DateTime ) )
            {
                // Written as a Date token; the writer was given DataTimeFormat when the call
                // started.
                m_writer.Write( JsonToken.Date, value );
            }
            else if( valueType == typeof( Stream ) )
            {
                // A Stream must be seekable and readable, or serialization stops with a
                // SerializationException.
                Stream stream = value as Stream;
                if( stream.CanSeek == false ) throw new SerializationException( Loc.GetString( "Exception_StreamSerializationError", Loc.GetString( "Exception_OperationOnUnseakableStream" ) ) );
                if( stream.CanRead == false ) throw new SerializationException( Loc.GetString( "Exception_StreamSerializationError", Loc.GetString( "Exception_OperationOnUnreadableStream" ) ) );

                byte[] buffer = null;

                if( stream is MemoryStream )
                {
                    // A MemoryStream gives its whole contents whatever its Position is. Other
                    // streams are read from the current Position to the end: with Length 10 and
                    // Position 4, the buffer is 6 bytes.
                    buffer = ( stream as MemoryStream ).ToArray();
                }
                else
                {
                    stream.Read( buffer = new Byte[stream.Length - stream.Position], 0, (int)( stream.Length - stream.Position ) );
                }

                m_writer.Write( JsonToken.StringLiteral, System.Convert.ToBase64String( buffer ) );
            }
            else if( Array.IndexOf( Numbers, valueType ) != -1 )
            {
                m_writer.Write( JsonToken.Number, value );
            }
            else if( SerializeEnumAsSubtype && valueType.IsEnum == true )
            {
                // The enum is converted through IConvertible to UInt64 before being written as a
                // number.
                m_writer.Write( JsonToken.Number, ( value as IConvertible ).ToType( typeof( UInt64 ), null ) );
            }
            else if( valueType == typeof( Boolean ) )
            {
                m_writer.Write( JsonToken.Boolean, value );
            }
            else
            {
                m_writer.Write( JsonToken.StringLiteral, System.Convert.ToString( value, NumberFormat ) );
            }
        }

        /// <summary>
        /// Reads one value whose first token must already be current; callers advance the reader
        /// before calling. A null TypeInfo means object. The special cases run in a fixed order
        /// before the final switch by type, and each returns early when it applies.
        /// </summary>
        private object Read( TypeInfo valueType )
        {
            if( valueType == null )
                valueType = GetKnownType( typeof( object ) );

            if( m_reader.Token == JsonToken.Null )
            {
                // A JSON null is allowed only for targets whose TypeInfo is nullable; otherwise it
                // throws.
                if( valueType.IsNullable == false )
                    throw new SerializationException( Loc.GetString( "Exception_UnexpectedNullDuringDeserializing", valueType ) );
                else
                    return null;
            }

            Type valueNativeType = valueType.GetNativeType();

            //Use string type if flag StringInterchange on
            if( StringInterchange && valueNativeType == typeof( string ) && m_reader.Token != JsonToken.StringLiteral )
            {
                // For example, a string target with a Number 42 token re-emits that token and
                // returns "42". An object or array value is copied token by token, so the whole
                // subtree comes back as JSON text.
                var target = new StringBuilder( 100 );
                var buffer = new JsonStringBuilderWriter( target ) { DataTimeFormat = DataTimeFormat, NumberFormat = NumberFormat };

                SkipValue( buffer );

                buffer.Flush();
                return target.ToString();
            }

            // The base64 case applies only to a string token; a JSON array aimed at byte[] falls
            // through to ReadArray.
            if( SerializeByteArrayAsBase64 && valueNativeType == typeof( byte[] ) && m_reader.Token == JsonToken.StringLiteral )
            {
                byte[] result = System.Convert.FromBase64String( m_reader.Value as string );
                return result;
            }

            // ObjectBegin is left out so that objects still go to ReadDictionary below. Null has
            // already returned and other tokens such as Date throw. Without this flag, a Number
            // token aimed at object reaches ReadDictionary, which throws because the token is not
            // ObjectBegin.
            if( AutoTypeDetection && valueNativeType == typeof( object ) && m_reader.Token != JsonToken.ObjectBegin )
            {
                switch( m_reader.Token )
                {
                    case JsonToken.ArrayBegin:
                        valueNativeType = typeof( object[] );
                        break;
                    case JsonToken.Boolean:
                        valueNativeType = typeof( Boolean );
                        break;
                    case JsonToken.Number:
                        valueNativeType = typeof( decimal );
                        break;
                    case JsonToken.StringLiteral:
                        valueNativeType = typeof( String );
                        break;
                    default:
                        throw new SerializationException( Loc.GetString( "Exception_UndefinedValueType", m_reader.Token, m_reader.Value ) );
                }
            }


            // For example, an int[] target with a Number 5 token returns a one-element int[]
            // holding 5. Only real arrays qualify, not List<T>.
            if( ArrayInterchange && IsArray( valueNativeType ) && m_reader.Token != JsonToken.ArrayBegin )
            {
                Type elementType = valueNativeType.GetElementType();
                Array source = Array.CreateInstance( elementType, 1 );
                source.SetValue( Read( GetKnownType( elementType ) ), 0 );
                return source;
            }

            if( valueNativeType.IsGenericType && !valueNativeType.IsGenericTypeDefinition && valueNativeType.GetGenericTypeDefinition() == typeof( Nullable<> ) )
            {
                valueNativeType = valueNativeType.GetGenericArguments()[0];
                // An empty string read into a Nullable target gives null, so "" for int? returns
                // null instead of failing to parse.
                if( string.Empty == ( m_reader.Value as string ) )
                    return null;
            }


            // Uses the same order as Write: scalars and enums first, then dictionaries and object,
            // then IEnumerable<T> types, then contract objects.
            if( Array.IndexOf( Primitives, valueNativeType ) != -1 || valueNativeType.IsEnum )
            {
                return ReadPrimitive( valueNativeType );
            }
            else if( IsDictionary( valueNativeType ) || valueNativeType == typeof( object ) )
            {
                return ReadDictionary( valueNativeType );
            }
            else if( IsCollection( valueNativeType ) )
            {
                return ReadArray( valueNativeType, GetElementType( valueNativeType ) );
            }
            else
            {
                return ReadObject( valueNativeType );
            }
        }

        /// <summary>
        /// Signature for Add(object), which PopulateArray looks up before Add(T).
        /// </summary>
        private static readonly Type[] AddSig = new Type[] { typeof( object ) };


        /// <summary>
        /// Converts the current token's value to valueType. A null value, as with an ObjectBegin
        /// token, throws. String values are parsed; other values are returned only if they already
        /// fit the target type. A reader value of a different numeric type than the target is not
        /// converted and throws CantConvertToType.
        /// </summary>
        private object ReadPrimitive( Type valueType )
        {
            if( m_reader.Value == null )
                throw new SerializationException( Loc.GetString( "Exception_PrimitiveValueExpected", valueType ) );

            if( m_reader.Value is string )
            {
                if( valueType == typeof( DateTime ) )
                {
                    // The string must match DataTimeFormat exactly; any other layout throws
                    // FormatException.
                    return DateTime.ParseExact(
                            m_reader.Value as string,
                            DataTimeFormat,
                            NumberFormat
                            );
                }
                else if( valueType == typeof( Stream ) )
                {
                    // A base64 string becomes a new MemoryStream over the decoded bytes.
                    return new MemoryStream( System.Convert.FromBase64String( System.Convert.ToString( m_reader.Value, NumberFormat ) ) );
                }
                else if( valueType == typeof( Uri ) )
                {
                    return new Uri( System.Convert.ToString( m_reader.Value, NumberFormat ) );
                }
                else
                {
                    // Other targets, such as Boolean from "true" or a Guid, go through
                    // ConvertToObject.
                    return ConvertToObject( m_reader.Value as string, valueType, NumberFormat );
                }
            }
            else if( valueType.IsAssignableFrom( m_reader.Value.GetType() ) )
            {
                return m_reader.Value;
            }
            else
            {
                throw new SerializationException( Loc.GetString( "Exception_CantConvertToType", m_reader.Value, valueType ) );
            }
        }

        /// <summary>
        /// Reads a JSON object into an instance of objectType, or of a heir chosen by member names.
        /// Member values are collected into a dictionary first and the instance is created only at
        /// the end, because the concrete type can still change while members are being read.
        /// </summary>
        private object ReadObject( Type objectType )
        {
            if( m_reader.Token != JsonToken.ObjectBegin )
                throw new SyntaxException( Loc.GetString( "Exception_UnexpectedToken", m_reader.Token, JsonToken.ObjectBegin ) );


            if( !IgnoreCustomSerialization && typeof( IJsonSerializable ).IsAssignableFrom( objectType ) )
            {
                // Custom types are created through their parameterless constructor, and ReadJson
                // consumes the object's tokens itself.
                object instance = CreateInstance( objectType );
                m_hierarchy.Push( instance );
                ( instance as IJsonSerializable ).ReadJson( m_reader, Context );
                m_hierarchy.Pop();
                return instance;
            }

            TypeInfo typeContract = GetKnownType( objectType );
            // Capacity is twice the member count, capped at 20.
            var items = new Dictionary<string, object>( Math.Min( 20, typeContract.Members.Count * 2 ) );
            // The dictionary under construction is pushed, not the instance, because the instance
            // does not exist yet.
            m_hierarchy.Push( items );

            // Each pass advances to a member name or to ObjectEnd. If ReadNext returns false, the
            // loop ends without an error.
            while( m_reader.ReadNext() && m_reader.Token != JsonToken.ObjectEnd )
            {
                if( m_reader.Token != JsonToken.Member )
                    throw new SyntaxException( Loc.GetString( "Exception_UnexpectedToken", m_reader.Token, JsonToken.Member ) );

                string memeberName = m_reader.Value as string;
                if( string.IsNullOrEmpty( memeberName ) ) throw new SyntaxException( Loc.GetString( "Exception_EmptyMemberName" ) );

                // Moves to the first token of the member's value before it is read or skipped.
                m_reader.ReadNext();

                MemberInfo membeContract = null;

                // Looks for an exact name match in the current contract; two members with that
                // name throw. If none is found, PromoteByMember moves to the single heir that
                // declares the name and the search repeats. For example, with Shape {Name} and a
                // heir Circle {Radius}, the member "Radius" switches typeContract to Circle, and
                // this choice holds for the rest of the object.
                while( true )
                {
                    foreach( MemberInfo info in typeContract.Members )
                    {
                        if( info.Name == memeberName )
                        {
                            if( membeContract != null ) throw new SerializationException( Loc.GetString( "Exception_AmbigiusMemberName", memeberName, objectType ) );
                            membeContract = info;
                        }
                    }
                    if( membeContract != null ) break;

                    TypeInfo heir = PromoteByMember( typeContract, memeberName );
                    if( heir == null ) break;
                    typeContract = heir;
                }




                if( membeContract == null )
                {
                    if( SkipUnknownMember )
                    {
                        // SkipValue with no buffer only consumes the value's tokens, leaving the
                        // reader on its last token for the next ReadNext.
                        SkipValue( null );
                        continue;
                    }
                    else throw new SerializationException( Loc.GetString( "Exception_MemberNotFound", memeberName ) );
                }

                // The value is read before the read-only check so its tokens are consumed either
                // way. A member name repeated in the JSON makes items.Add throw ArgumentException,
                // which the public ReadObject wraps.
                object value = Read( GetKnownType( membeContract.MemberType ) );
                if( membeContract.IsReadOnly )
                {
                    if( SkipUnaccessibleMembers == false )
                        throw new SerializationException( Loc.GetString( "Exception_MemberIsReadonly", memeberName ) );
                }
                else
                    items.Add( membeContract.Name, value );
            }

            m_hierarchy.Pop();


            // Builds the possibly promoted type. Only members present in the JSON are set; all
            // others keep the values the constructor gave them.
            object instance2 = CreateInstance( typeContract.GetNativeType() );

            foreach( MemberInfo member in typeContract.Members )
            {
                if( items.ContainsKey( member.Name ) )
                    member.SetValue( instance2, items[member.Name] );
            }

            return instance2;
        }

        /// <summary>
        /// Keys default to string and values to object, unless the target implements
        /// IDictionary&lt;K, V&gt;; then V drives how values are read, and keys stay strings until
        /// PopulateDictionary converts them to K. A repeated key in the JSON throws from items.Add.
        /// </summary>
        private object ReadDictionary( Type dictionaryType )
        {
            if( m_reader.Token != JsonToken.ObjectBegin )
                throw new SyntaxException( Loc.GetString( "Exception_UnexpectedToken", m_reader.Token, JsonToken.ObjectBegin ) );

            Type elementType = typeof( string );
            Type valueSubstType = typeof( object );

            Type instantiation = dictionaryType.FindInstantiationOf( typeof( IDictionary<,> ) );
            if( instantiation != null )
            {
                Type[] args = instantiation.GetGenericArguments();
                elementType = args[0];
                valueSubstType = args[1];
            }

            var items = new Dictionary<string, object>( 10 );

            m_hierarchy.Push( items );
            while( m_reader.ReadNext() && m_reader.Token != JsonToken.ObjectEnd )
            {
                if( m_reader.Token != JsonToken.Member )
                    throw new SyntaxException( Loc.GetString( "Exception_UnexpectedToken", m_reader.Token, JsonToken.Member ) );

                string item = null;
                object element = null;

                item = m_reader.Value as string;
                m_reader.ReadNext();
                element = Read( GetKnownType( valueSubstType ) );
                items.Add( item, element );
            }
            m_hierarchy.Pop();

            return PopulateDictionary( dictionaryType, elementType, items );
        }

        /// <summary>
        /// Reads every item with the element type's contract into an ArrayList, then PopulateArray
        /// builds the requested collection type from it.
        /// </summary>
        private object ReadArray( Type arrayType, Type elementType )
        {
            if( m_reader.Token != JsonToken.ArrayBegin )
                throw new SyntaxException( Loc.GetString( "Exception_UnexpectedToken", m_reader.Token, JsonToken.ArrayBegin ) );

            var items = new ArrayList( 100 );
            m_hierarchy.Push( items );

            while( m_reader.ReadNext() && m_reader.Token != JsonToken.ArrayEnd )
            {
                items.Add( Read( GetKnownType( elementType ) ) );
            }

            m_hierarchy.Pop();

            return PopulateArray( arrayType, elementType, items );
        }

        /// <summary>
        /// Consumes one value starting at the current token and leaves the reader on its last
        /// token: unchanged for a scalar, on ArrayEnd or ObjectEnd for a container. When a buffer
        /// is given, each consumed token, closing ones included, is written to it, which is how
        /// StringInterchange rebuilds JSON text.
        /// </summary>
        private void SkipValue( IJsonWriter buffer )
        {
            if( buffer != null && m_reader.Token != JsonToken.None )
                buffer.Write( m_reader.Token, m_reader.Value );

            switch( m_reader.Token )
            {
                case JsonToken.None:
                    break;
                case JsonToken.Null:
                    break;
                case JsonToken.Boolean:
                    break;
                case JsonToken.Number:
                    break;
                case JsonToken.StringLiteral:
                    break;
                case JsonToken.Date:
                    break;
                case JsonToken.Member:
                    break;
                case JsonToken.ArrayBegin:
                    m_reader.ReadNext();
                    while( m_reader.Token != JsonToken.ArrayEnd )
                    {
                        SkipValue( buffer );
                        m_reader.ReadNext();
                    }
                    SkipValue( buffer );
                    break;
                case JsonToken.ArrayEnd:
                    break;
                case JsonToken.ObjectBegin:
                    m_reader.ReadNext();
                    while( m_reader.Token != JsonToken.ObjectEnd )
                    {
                        // Each object entry takes two calls, one for the member name token and one
                        // for its value.
                        SkipValue( buffer ); m_reader.ReadNext();
                        SkipValue( buffer ); m_reader.ReadNext();
                    }
                    SkipValue( buffer );
                    break;
                case JsonToken.ObjectEnd:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resolves the contract TypeInfo for a type; null gives null. By-ref and pointer types are
        /// reduced to their element type. An unknown type is added when SerializeAnyType is set and
        /// throws otherwise; a Guid member with Guid absent from the contract and the flag off
        /// fails here.
        /// </summary>
        private TypeInfo GetKnownType( Type type )
        {
            if( type == null ) return null;

            if( type.IsByRef || type.IsPointer ) type = type.GetElementType();
            if( IsDynamic( type ) ) return AddKnownType( type );

            TypeInfo result;
            if( m_contract.TryGetKnownType( type, out result ) == false )
            {
                if( SerializeAnyType )
                    return AddKnownType( type );
                else
                    throw new SerializationException( Loc.GetString( "Exception_SerializerUnknownType", type ) );
            }
            return result;
        }

        /// <summary>
        /// Applies the same by-ref and pointer reduction, then lets the contract register the type
        /// and return its TypeInfo.
        /// </summary>
        private TypeInfo AddKnownType( Type type )
        {
            if( type == null ) return null;

            if( type.IsByRef || type.IsPointer )
                type = type.GetElementType();

            return m_contract.AddKnownType( type );
        }



        /// <summary>
        /// Looks only at the direct heirs of typeContract; deeper levels are reached because
        /// ReadObject calls again after each promotion. Two or more matching heirs throw
        /// AmbiguousMatchException, which is not one of the exception types the public ReadObject
        /// wraps, so it propagates as is.
        /// </summary>
        private TypeInfo PromoteByMember( TypeInfo typeContract, string memberName )
        {
            var candidates = new List<TypeInfo>();
            foreach( TypeInfo heir in typeContract.Heirs )
                if( heir.Members.Contains( memberName, false ) ) candidates.Add( heir );

            if( candidates.Count > 1 )
                throw new AmbiguousMatchException( Loc.GetString( "Exception_SerializerAmbiguousTypeMatch", typeContract.Name, String.Join( ", ", candidates.ConvertAll<string>( t => t.Name ).ToArray() ), memberName ) );
            else if( candidates.Count == 1 )
                return candidates[0];
            else return null;


        }

        private static bool IsDynamic( Type type )
        {
            return false;
        }

        private static bool IsDynamic( object instance )
        {
            return false;
        }

        private static bool IsArray( Type type )
        {
            return type.IsArray;
        }

        /// <summary>
        /// True only for IEnumerable&lt;T&gt; or types implementing it; non-generic IEnumerable
        /// alone does not count.
        /// </summary>
        private static bool IsCollection( Type type )
        {
            Type foo;
            return IsEnumerable( type, out foo );
        }

        /// <summary>
        /// The type itself is tested first, since GetInterfaces on IEnumerable&lt;T&gt; does not
        /// list IEnumerable&lt;T&gt;. For a type implementing several IEnumerable&lt;T&gt;, the
        /// first one in GetInterfaces order is used.
        /// </summary>
        private static bool IsEnumerable( Type type, out Type elementType )
        {
            elementType = null;
            if( type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == typeof( IEnumerable<> ) )
            {
                elementType = type.GetGenericArguments()[0];
                return true;
            }

            foreach( Type face in type.GetInterfaces() )
                if( face.IsGenericType && !face.IsGenericTypeDefinition && face.GetGenericTypeDefinition() == typeof( IEnumerable<> ) )
                {
                    elementType = face.GetGenericArguments()[0];
                    return true;
                }
            return false;
        }


        private static bool IsDictionary( Type dictionaryType )
        {
            return typeof( IDictionary ).IsAssignableFrom( dictionaryType ) || dictionaryType.IsInstantiationOf( typeof( IDictionary<,> ) );
        }

        /// <summary>
        /// Returns null when the type has no IEnumerable&lt;T&gt;.
        /// </summary>
        private static Type GetElementType( Type type )
        {
            Type result = null;
            IsEnumerable( type, out result );
            return result;
        }

        /// <summary>
        /// Tries conversions in order: string as is, case-insensitive Enum.Parse, IConvertible via
        /// the string's ToType, a TypeConverter that accepts strings, static Parse(string,
        /// IFormatProvider), Parse(string), then a constructor taking a string. For example, "42"
        /// to Int32 uses the IConvertible step. If none applies, FormatException is thrown, and the
        /// public ReadObject does not wrap it.
        /// </summary>
        public static object ConvertToObject( string valueToConvert, Type valueType, IFormatProvider formatter )
        {
            if( valueType == null ) throw new ArgumentNullException( "valueType" );
            if( formatter == null ) formatter = System.Globalization.CultureInfo.InvariantCulture;

            // A null string is allowed only for a by-ref valueType; for all other types it throws.
            if( valueType.IsByRef && valueToConvert == null )
                return null;

            if( valueToConvert == null ) throw new ArgumentNullException( "valueToConvert" );

            if( valueType == typeof( string ) )
                return valueToConvert;

            if( valueType.IsEnum )
                return Enum.Parse( valueType, valueToConvert, true );

            if( Array.IndexOf( valueType.GetInterfaces(), typeof( IConvertible ) ) != -1 )
                return ( (IConvertible)valueToConvert ).ToType( valueType, formatter );

            var converter = System.ComponentModel.TypeDescriptor.GetConverter( valueType );
            if( converter.CanConvertFrom( typeof( string ) ) )
                return converter.ConvertFrom( valueToConvert );


            var method = valueType.GetMethod( "Parse", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, CallingConventions.Any, new Type[] { typeof( string ), typeof( IFormatProvider ) }, null );
            if( method != null ) return method.Invoke( null, new object[] { valueToConvert, formatter } );

            method = valueType.GetMethod( "Parse", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, CallingConventions.Any, new Type[] { typeof( string ) }, null );
            if( method != null ) return method.Invoke( null, new object[] { valueToConvert } );

            var ctor = valueType.GetConstructor( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof( string ) }, null );
            if( ctor != null ) return ctor.Invoke( new object[] { valueToConvert } );

            throw new FormatException( Loc.GetString( "Exception_CantConvertToType", valueToConvert, valueType ) );
        }

        /// <summary>
        /// Uses the parameterless constructor when args is empty. MethodAccessException derives
        /// from MemberAccessException, so it must be caught first. MissingMethodException, for a
        /// type with no parameterless constructor, falls under MemberAccessException and is wrapped
        /// as well.
        /// </summary>
        private object CreateInstance( Type objectType, params object[] args )
        {
            Exception iex = null;
            try
            {
                return System.Activator.CreateInstance( objectType, args );
            }
            catch( TargetInvocationException tiex )
            {
                iex = tiex;
            }
            catch( MethodAccessException maex )
            {
                iex = maex;
            }
            catch( MemberAccessException mmex )
            {
                iex = mmex;
            }
            throw new SerializationException( Loc.GetString( "Exception_TypeInstanceCreationFailed", objectType ), iex );
        }

        /// <summary>
        /// Picks a concrete target: Hashtable for IDictionary, Dictionary&lt;K, V&gt; for
        /// IDictionary&lt;K, V&gt; or Dictionary&lt;K, V&gt;, otherwise the requested type itself.
        /// Each string key is converted with Convert.ChangeType, so "5" becomes int 5 for an int
        /// key. Assignment goes through the indexer, so keys such as "1" and "01" that convert to
        /// the same value leave a single entry.
        /// </summary>
        private object PopulateDictionary( Type dictionaryType, Type keyType, Dictionary<string, object> source )
        {
            object dictionary = null;

            if( dictionaryType == typeof( IDictionary ) )
            {
                dictionary = new Hashtable();
            }
            else if( dictionaryType.IsGenericType &&
                ( dictionaryType.GetGenericTypeDefinition() == typeof( IDictionary<,> ) ||
                  dictionaryType.GetGenericTypeDefinition() == typeof( Dictionary<,> ) ) )
            {
                dictionaryType = typeof( Dictionary<,> ).MakeGenericType( dictionaryType.GetGenericArguments() );
                dictionary = GenericDictionaryWrap.Create( CreateInstance( dictionaryType ) );
            }
            else
            {
                dictionary = CreateInstance( dictionaryType );

                if( dictionaryType.IsInstantiationOf( typeof( IDictionary<,> ) ) )
                    dictionary = GenericDictionaryWrap.Create( dictionary );
            }

            if( dictionary is IDictionary )
            {

                IDictionary typedDictionary = dictionary as IDictionary;
                foreach( KeyValuePair<string, object> pair in source )
                {
                    object key = System.Convert.ChangeType( pair.Key, keyType, NumberFormat );
                    typedDictionary[key] = pair.Value;
                }
                return typedDictionary;
            }
            else if( dictionary is GenericDictionaryWrap )
            {
                GenericDictionaryWrap typedDictionary = dictionary as GenericDictionaryWrap;
                foreach( KeyValuePair<string, object> pair in source )
                {
                    object key = System.Convert.ChangeType( pair.Key, keyType, NumberFormat );
                    typedDictionary[key] = pair.Value;
                }
                return typedDictionary;
            }
            else
                throw new SerializationException( Loc.GetString( "Exception_CantPopulateDictionary", dictionaryType ) );
        }


        /// <summary>
        /// Interface targets such as IList&lt;T&gt; or IEnumerable become T[]. Other types are
        /// built from the first public single-parameter constructor taking a collection type. As a
        /// last step, a parameterless instance is filled through Add. List&lt;int&gt; matches
        /// List(IEnumerable&lt;int&gt;) and is built from an int[]; List(int capacity) is skipped
        /// because its parameter type is not in the list.
        /// </summary>
        private object PopulateArray( Type arrayType, Type elementType, ArrayList items )
        {
            Type nativeEnumerable = typeof( IEnumerable );
            Type nativeCollection = typeof( ICollection );
            Type nativeList = typeof( IList );
            Type genericEnumerable = typeof( IEnumerable<> ).MakeGenericType( elementType );
            Type genericCollection = typeof( ICollection<> ).MakeGenericType( elementType );
            Type genericList = typeof( IList<> ).MakeGenericType( elementType );


            if( arrayType == genericEnumerable || arrayType == genericList || arrayType == genericCollection || arrayType == nativeEnumerable || arrayType == nativeList || arrayType == nativeCollection )
            {
                arrayType = elementType.MakeArrayType();
            }

            if( arrayType.IsArray )
            {
                return items.ToArray( elementType );
            }

            foreach( var ci in arrayType.GetConstructors() )
            {
                var ps = ci.GetParameters();
                if( ps.Length == 1 )
                {
                    var c = ps[0].ParameterType;
                    if( c == nativeEnumerable ||
                        c == nativeList ||
                        c == nativeCollection ||
                        c == genericEnumerable ||
                        c == genericList ||
                        c == genericCollection ||
                        c == arrayType )
                        return ci.Invoke( new object[] { items.ToArray( elementType ) } );
                }
            }




            object instance = CreateInstance( arrayType );

            if( instance is ICollection )
            {
                var reply = instance as IList;
                for( int i = 0; i < items.Count; i++ ) reply.Add( items[i] );
                return reply;
            }else
            {
                // Add(object) is looked up first, then Add(T); a type with neither throws.
                var method = arrayType.GetMethod( "Add", AddSig );
                var args = new Object[1];

                if( method == null )
                    method = arrayType.GetMethod( "Add", new Type[] { elementType } );

                if( method == null )
                    throw new SerializationException( Loc.GetString( "Exception_ArrayTypeDoesNotContainsAddMethod", arrayType ) );

                for( int i = 0; i < items.Count; i++ )
                {
                    args[0] = items[i];
                    method.Invoke( instance, args );
                }

                return instance;
            }
        }




        /// <summary>
        /// None of the XmlDictionaryReader/Writer members are supported; they all throw
        /// NotSupportedException.
        /// </summary>
        public override bool IsStartObject( XmlDictionaryReader m_reader )
        {
            throw new NotSupportedException();
        }

        public override object ReadObject( XmlDictionaryReader m_reader, bool verifyObjectName )
        {
            throw new NotSupportedException();
        }

        public override void WriteEndObject( XmlDictionaryWriter m_writer )
        {
            throw new NotSupportedException();
        }

        public override void WriteObjectContent( XmlDictionaryWriter m_writer, object graph )
        {
            throw new NotSupportedException();
        }

        public override void WriteStartObject( XmlDictionaryWriter m_writer, object graph )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The live stack: its top is the innermost container being processed. While a plain object
        /// is being read, the top is its member-value dictionary, not the instance.
        /// </summary>
        ICollection ISerializationContext.Hierarchy
        {
            get { return m_hierarchy; }
        }

        /// <summary>
        /// Valid only during a public WriteObject call, while m_writer is set. The value is written
        /// with graphType's contract, which is subject to SerializeAnyType like any other type.
        /// </summary>
        void ISerializationContext.WriteObject( object graph, Type graphType )
        {
            if( m_writer == null ) throw new NotSupportedException();
            if( graphType == null ) throw new ArgumentNullException( "graphType" );

            Write( graph, GetKnownType( graphType ) );
        }

        /// <summary>
        /// Valid only during a public ReadObject call, and the reader must be on the first token of
        /// the value to read.
        /// </summary>
        object ISerializationContext.ReadObject( Type graphType )
        {
            if( m_reader == null ) throw new NotSupportedException();
            if( graphType == null ) throw new ArgumentNullException( "graphType" );

            return Read( GetKnownType( graphType ) );
        }









        /// <summary>
        /// Fixed at construction and shared by every call on this instance.
        /// </summary>
        private DataContract m_contract;
        /// <summary>
        /// Non-null only for the length of a public WriteObject call.
        /// </summary>
        private IJsonWriter m_writer;
        /// <summary>
        /// Non-null only for the length of a public ReadObject call.
        /// </summary>
        private IJsonReader m_reader;
        /// <summary>
        /// Cleared in the finally block of every public read and write call.
        /// </summary>
        private Stack<object> m_hierarchy;
    }
}
