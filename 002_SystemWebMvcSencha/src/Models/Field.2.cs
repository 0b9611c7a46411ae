/*
 * Describes one field of a model for JSON output through data contract serialization, with each
 * property written under the lower-case key set in its DataMember attribute. The public
 * constructors chain to the private one, so the defaults are in place before the arguments
 * override them.
 */
using System;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
	[DataContract()]
	public sealed class Field
	{
		#region Constants

		public const string TypeAuto = "auto";
		public const string TypeString = "string";
		public const string TypeInt = "int";
		public const string TypeFloat = "float";
		public const string TypeBoolean = "boolean";
		public const string TypeDate = "date";

		#endregion


		#region Constructors

		/// <summary>
		/// Sets the defaults every instance starts with; the public constructors overwrite only
		/// what their arguments supply.
		/// </summary>
		private Field()
		{
			this.AllowBlank = true;
			this.DateFormat = "c";
			this.Mapping = null;
			this.SortDirection = "ASC";
			this.Type = TypeAuto;
			this.ConvertionFailuresAsNulls = true;
		}

		public Field(string name, string type)
			: this(name, type, null)
		{
		}

		public Field(string name, string type, string dateFormat)
			: this()
		{
			if (name == null)
				throw new ArgumentNullException("name");
			// A null type falls back to auto, while a null date format leaves the default c in
			// place.
			if (type == null)
				type = Field.TypeAuto;
			if (dateFormat != null)
				this.DateFormat = dateFormat;

			this.Name = name;
			// Mapping starts equal to the name, so Field("id", null) gives mapping id with type
			// auto.
			this.Mapping = name;
			this.Type = type;
		}

		#endregion


		#region Properties

		#region AllowBlank Property

		[DataMember(Name = "allowBlank")]
		public bool AllowBlank { get; set; }

		#endregion

		#region DateFormat Property

		[DataMember(Name = "dateFormat")]
		public string DateFormat { get; set; }

		#endregion

		#region Mapping Property

		[DataMember(Name = "mapping")]
		public string Mapping { get; set; }

		#endregion

		#region Name Property

		[DataMember(Name = "name")]
		public string Name { get; private set; }

		#endregion

		#region SortDirection Property

		[DataMember(Name = "sortDir")]
		public string SortDirection { get; set; }

		#endregion

		#region Type Property

		[DataMember(Name = "type")]
		public string Type { get; set; }

		#endregion

		#region ConvertionFailuresAsNulls Property

		[DataMember(Name = "useNull")]
		public bool ConvertionFailuresAsNulls { get; set; }

		#endregion

		#endregion


		#region Overrides

		public override string ToString()
		{
			return string.Format("Field('{0}'): {1}", this.Name, this.Type);
		}

		#endregion
	}
}
