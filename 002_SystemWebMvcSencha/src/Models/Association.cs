using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
	/// <summary>
	/// Association for a model.
	/// </summary>
	[DataContract]
	public sealed class Association
	{
		/// <summary>
		/// Association type that indicates master-detail hierarchical relationship.
		/// </summary>
		public const string HasMany = "hasMany";

		/// <summary>
		/// Association type that indicates slave-master hierarchical relationship.
		/// </summary>
		public const string BelongsTo = "belongsTo";

		/// <summary>
		/// Gets or sets the type. Model type key with which the implemented association: <see cref="HasMany"/> or <see cref="BelongsTo"/>.
		/// </summary>
		/// <value>The type.</value>
		[DataMember(Name = "type")]
		public string Type { get; private set; }

		/// <summary>
		/// Gets or sets the associated model.
		/// </summary>
		/// <value>The associated model.</value>
		[DataMember(Name = "associatedModel")]
		public string AssociatedModel { get; set; }

		/// <summary>
		/// Gets or sets the owner model.
		/// </summary>
		/// <value>The owner model.</value>
		[DataMember(Name = "ownerModel")]
		public string OwnerModel { get; set; }

		/// <summary>
		/// Gets or sets the primary key. Generally the name of the object that 'owns' the association. It is the source model/store field name which foreign key refers to.
		/// </summary>
		/// <value>The primary key.</value>
		[DataMember(Name = "primaryKey")]
		public string PrimaryKey { get; set; }

		/// <summary>
		/// Gets or sets the foreign key. Generally the name of the object that is 'owned' by the association. It is the target model/store field name which references primary key.
		/// </summary>
		/// <value>The foreign key.</value>
		[DataMember(Name = "foreignKey")]
		public string ForeignKey { get; set; }

		/// <summary>
		/// Gets or sets the name of the filter property. If set, the filter '&lt;filterProperty==value&gt;' is applied to loaded slave store/model, associated with this association. Also, if the filter specified, the associated store/model are split on-the-client into the sub-stores with filtered data. 
		/// The sub-store can be  accessed via <code>model.stores (associationKey)</code> property.
		/// </summary>
		/// <value>The name of the filter property.</value>
		[DataMember(Name = "filterProperty")]
		public string FilterProperty { get; set; }

		/// <summary>
		/// Gets or sets the 'name' of the association. Association name. GetFoo will be automatically generated from it and added to the 'owner' object, FetchBat will be automatically generated from it and added to the 'owner' object.
		/// </summary>
		/// <value>The name.</value>
		[DataMember(Name = "name")]
		public string Name { get; set; }


		public Association(string type)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			Type = type;
		}


		public override string ToString()
		{
			return string.Format("Association| '{0}' => '{1}' on {2}", OwnerModel, AssociatedModel, PrimaryKey);
		}
	}
}
