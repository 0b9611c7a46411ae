/*
 * A serialization error that carries a numeric Code alongside its message. The internal
 * constructors that take an ErrorCode store that value as an integer, and the ones without it set
 * the fixed code 3001. Because the type is marked Serializable, Code is written to and read back
 * from SerializationInfo under the key "Code", so it survives when the exception itself is
 * serialized and rebuilt, for example when it crosses an application domain boundary.
 */
namespace Lannera.Serialization.Exceptions
{
	using System;
	using System.Runtime.Serialization;
	using System.Security;

	/// <summary>Defines exceptin type.</summary>
	[Serializable]
	public class DataContractException : SerializationException
	{
		/// <summary>Gets or sets an error code.</summary>
		/// <value>Type: <see cref="System.Int32"/></value>
		public Int32 Code { get; set; }

		/// <summary>Initializes a new instance of the <see cref="DataContractException" /> class with a specified error message and the exception that is the cause of this exception.</summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="errorCode">An error code.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the <paramref name="innerException"/> parameter is not <c>null</c>, the current exception is raised in a catch block that handles the inner exception.</param>
		internal DataContractException(string message, ErrorCode errorCode, System.Exception innerException) : base(message, innerException) { Code = (int)errorCode; }

		/// <summary>Initializes a new instance of the <see cref="DataContractException" /> class with a specified error message and the exception that is the cause of this exception.</summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="errorCode">An error code.</param>
		internal DataContractException(string message, ErrorCode errorCode) : base(message) { Code = (int)errorCode; }

		/// <summary>Initializes a new instance of the <see cref="DataContractException" /> class with a specified error message and the exception that is the cause of this exception.</summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the <paramref name="innerException"/> parameter is not <c>null</c>, the current exception is raised in a catch block that handles the inner exception.</param>
		internal DataContractException(string message, Exception innerException) : base(message, innerException) { Code = 3001; }

		/// <summary>Initializes a new instance of the <see cref="DataContractException" /> class with a specified error message.</summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		internal DataContractException(string message) : base(message) { Code = 3001; }

		#region Serialization Hell

		/// <summary>Initializes a new instance of the <see cref="DataContractException" /> class with serialized data.</summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="info"/> is null.</exception>
		protected DataContractException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// The base constructor runs first and raises ArgumentNullException for a null info.
			// This line then reads the entry GetObjectData wrote under the same key; GetInt32
			// throws SerializationException if the data has no "Code" entry.
			this.Code = info.GetInt32("Code");
		}

		/// <summary>Populates a <see cref="System.Runtime.Serialization.SerializationInfo"/> with the data needed to serialize the exception.</summary>
		/// <param name="context">The destination (see <see cref="System.Runtime.Serialization.StreamingContext"/>) for this serialization.</param>
		/// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The key must match the one the serialization constructor reads. The base call then
			// adds the standard exception fields, such as the message and the inner exception.
			info.AddValue("Code", this.Code);
			base.GetObjectData(info, context);
		}

		#endregion
	}
}
