/*
 * Copies an MVC parameter descriptor's name, type and default value into read-only properties,
 * keeping the descriptor itself; ActionDescription builds one per action parameter and serializes
 * the names.
 */
namespace Lannera.Direct.Api
{	
	using System;
	using System.Web.Mvc;

	public class ParameterDescription
	{
		private ParameterDescriptor m_descriptor;

		public ParameterDescriptor Descriptor
		{
			get
			{
				return m_descriptor;
			}
		}

		public string Name
		{
			get;
			private set;
		}

		public Type Type
		{
			get;
			private set;
		}

		public object DefaultValue
		{
			get;
			private set;
		}

		public ParameterDescription(ParameterDescriptor parameterDescriptor)
		{
			if (parameterDescriptor == null) throw new ArgumentNullException("parameterDescriptor");

			this.m_descriptor = parameterDescriptor;
			this.Name = parameterDescriptor.ParameterName;
			this.Type = parameterDescriptor.ParameterType;
			this.DefaultValue = parameterDescriptor.DefaultValue;
		}

		public override string ToString()
		{
			// Type then name, e.g. "System.Int32 id".
			return string.Format("{0} {1}", this.Type, this.Name);
		}
	}
}
