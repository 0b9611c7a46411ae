#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Web.Mvc.Sencha.Serialization.Contracts;

#endregion

namespace System.Web.Mvc.Sencha.Serialization
{
	#region ISerializationContext

	public interface ISerializationContext
	{
		/// <summary>
		/// Gets the object hierarchy.
		/// </summary>
		ICollection Hierarchy { get; }

		/// <summary>
		/// Writes the object of given type.
		/// </summary>
		/// <param name="graph">The graph.</param>
		/// <param name="graphType">Type of the graph.</param>
		void WriteObject(object graph, Type graphType);

		/// <summary>
		/// Reads the object of given type.
		/// </summary>
		/// <param name="graphType">Type of the graph.</param>
		/// <returns>graph</returns>
		object ReadObject(Type graphType);

		/// <summary>
		/// Gets a value indicating whether to skip custom json serialization.
		/// </summary>
		bool IgnoreCustomSerialization { get; set; }
	}

	#endregion

	public partial class JsonSerializer : ISerializationContext
	{
		#region Unsupporteds

		public override bool IsStartObject(XmlDictionaryReader m_reader)
		{
			throw new NotSupportedException();
		}

		public override object ReadObject(XmlDictionaryReader m_reader, bool verifyObjectName)
		{
			throw new NotSupportedException();
		}

		public override void WriteEndObject(XmlDictionaryWriter m_writer)
		{
			throw new NotSupportedException();
		}

		public override void WriteObjectContent(XmlDictionaryWriter m_writer, object graph)
		{
			throw new NotSupportedException();
		}

		public override void WriteStartObject(XmlDictionaryWriter m_writer, object graph)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region Serialization Context

		ICollection ISerializationContext.Hierarchy
		{
			get { return m_hierarchy; }
		}

		void ISerializationContext.WriteObject(object graph, Type graphType)
		{
			if (m_writer == null) throw new NotSupportedException();
			if (graphType == null) throw new ArgumentNullException("graphType");

			Write(graph, GetKnownType(graphType));
		}

		object ISerializationContext.ReadObject(Type graphType)
		{
			if (m_reader == null) throw new NotSupportedException();
			if (graphType == null) throw new ArgumentNullException("graphType");

			return Read(GetKnownType(graphType));
		}

		#endregion
	}
}
