/*
 * Describes a named model for JSON output as its name, fields, associations and validations, each
 * under the key given in its DataMember attribute.
 */
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
	[DataContract()]
	public sealed class Model
	{
		#region Constructors

		/// <summary>
		/// Only the name is set here; the three arrays stay null until assigned.
		/// </summary>
		public Model(string name)
		{
			this.Name = name;
		}

		#endregion


		#region Properties

		#region Name Property

		[DataMember(Name = "modelName")]
		public string Name { get; private set; }

		#endregion

		#region Fields Property

		[DataMember(Name = "fields")]
		public Field[] Fields { get; set; }

		#endregion

		#region Associations Property

		[DataMember(Name = "associations")]
		public Association[] Associations { get; set; }

		#endregion

		#region Validations Property

		[DataMember(Name = "validations")]
		public Validation[] Validations { get; set; }

		#endregion

		#endregion


		#region Overrides

		public override string ToString()
		{
			return string.Format("Model, Name={0}", Name);
		}

		#endregion
	}
}
