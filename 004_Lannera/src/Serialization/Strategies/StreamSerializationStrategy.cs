/*
 * Writes a readable stream as one base64 JSON string and reads such a string back into a new
 * MemoryStream over the decoded bytes. A small seekable stream is read whole and written as a
 * normal string literal. Any other stream is encoded chunk by chunk and written as raw JSON
 * between quote marks, so its whole content is never held at once.
 */
using System;
using System.IO;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

namespace Lannera.Serialization.Strategies {
	public sealed class StreamSerializationStrategy : CustomSerializationStrategy {
		/// <summary>
		/// Shared instance for the default contract's known Stream type, built when the class is
		/// first used.
		/// </summary>
		public static SerializationStrategy Instance = new StreamSerializationStrategy( DataContractCache.DefaultContract.GetKnownType( typeof( Stream ) ) );
		public StreamSerializationStrategy( TypeInfo streamType )
			: base( streamType )
		{
			if ( streamType == null )
				throw new ArgumentNullException( "streamType" );
			if ( !typeof( Stream ).IsAssignableFrom( streamType.GetClrType() ) )
				throw new TypeContractViolation( GetType(), streamType, "be a Stream" );
        }

		public override object Deserialize( IJsonReader reader, ISerializationContext context )
		{
			if (reader == null)
				throw new ArgumentNullException( "reader" );
			if (context == null)
				throw new ArgumentNullException( "context" );
			if (reader.Token == JsonToken.Null)
				return null;

			// The whole text is decoded in one step, so the resulting stream holds every byte in
			// memory.
			string base64 = Convert.ToString( reader.Value, context.Format );
			byte[] buffer = Convert.FromBase64String( base64 );
			return new MemoryStream( buffer );
		}

		public override void Serialize( IJsonWriter writer, ISerializationContext context, object value )
		{
			if (writer == null)
				throw new ArgumentNullException( "writer" );
			if (context == null)
				throw new ArgumentNullException( "context" );
			if (value == null) {
				writer.WriteNull();
				return;
			}
			Stream stream = value as Stream;
			if (stream == null)
				throw new TypeContractViolation( GetType(), value.GetType(), "be a Stream" );
			if (!stream.CanRead)
				throw new UnreadableStream( "value" );

			// 3 MiB, which is 3,145,728 bytes; each full chunk encodes to 4,194,304 base64
			// characters.
			int bufferSize = 1024 * 1024 * 3;
			byte[] buffer = new byte[bufferSize];
			string base64;
			int bytesRead = 0, count;
			// Length is compared rather than the bytes left after the current position, so the
			// remaining bytes always fit in the buffer.
			if (stream.CanSeek && stream.Length < bufferSize) {
				// the bytes from the stream's position on, however many reads they take
				while ((count = stream.Read( buffer, bytesRead, buffer.Length - bytesRead )) > 0)
					bytesRead += count;
				base64 = Convert.ToBase64String( buffer, 0, bytesRead );
				writer.WriteStringLiteral( base64 );
				return;
			}

			// Base64 text needs no escaping, so the chunks can be emitted raw between hand-written
			// quotes.
			writer.WriteJson( "\"" );
			while ((bytesRead = stream.Read( buffer, 0, buffer.Length )) > 0) {
				// every chunk but the last fills the buffer, a multiple of three bytes, so no padding falls inside the text
				while (bytesRead < buffer.Length && (count = stream.Read( buffer, bytesRead, buffer.Length - bytesRead )) > 0)
					bytesRead += count;
				base64 = Convert.ToBase64String( buffer, 0, bytesRead );
				writer.WriteJson( base64 );
			}
			writer.WriteJson( "\"" );
		}

		public override string ToString()
		{
			return String.Format( "stream" );
		}
	}
}
