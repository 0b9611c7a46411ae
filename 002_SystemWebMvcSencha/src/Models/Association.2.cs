/*
 * Describes one link between two client models, such as hasMany or belongsTo, as a data contract
 * whose member names are the keys sent to the client. The link type is fixed at construction; the
 * model names, key fields and other options are plain settable values with no checks.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace System.Web.Mvc.Sencha.Models
{
    /// <summary>
    /// Описывает структура взаимосвязи данных на клиенте.
    /// </summary>
    [DataContract]
    public sealed class Association
    {
        /// <summary>
        /// Имя ассоциации по умолчанию.
        /// </summary>
        public const string HasMany = "hasMany";
        /// <summary>
        /// Имя ассоциации по умолчанию.
        /// </summary>
        public const string BelongsTo = "belongsTo";

        /// <summary>
        /// Получить или задать тип ассоциации.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; private set; }

        /// <summary>
        /// Имя модели, находящейся в связи. 
        /// Константа типа, представляется клиенту как имя <see cref="Model.Extjs"/>, с данным именем.
        /// </summary>
        [DataMember(Name = "associatedModel")]
        public string AssociatedModel { get; set; }
        /// <summary>
        /// Имя основной модели, в которую добавляется ассоциация.
        /// Константа типа, представляется клиенту как имя <see cref="Model"/> с данным именем, доданным <see cref="Model.BuildAssociation"/>.
        /// </summary>
        [DataMember(Name = "ownerModel")]
        public string OwnerModel { get; set; }
        /// <summary>
        /// Поле в <see cref="AssociatedModel"/> по которому идет связывание с <see cref="OwnerModel"/>.
        /// </summary>
        [DataMember(Name = "primaryKey")]
        public string PrimaryKey { get; set; }
        /// <summary>
        /// Поле в <see cref="OwnerModel"/> по которому идет связывание с <see cref="AssociatedModel"/>.
        /// </summary>
        [DataMember(Name = "foreignKey")]
        public string ForeignKey { get; set; }
        /// <summary>
        /// Serialized under "filterProperty"; left null unless set.
        /// </summary>
        [DataMember(Name = "filterProperty")]
        public string FilterProperty { get; set; }
        /// <summary>
        /// Serialized under "name"; no default is given here.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }


        public Association(string type)
        {
            // Any string is allowed, not only the HasMany and BelongsTo constants; only null is
            // rejected.
            if (type == null) throw new ArgumentNullException("type");
            Type = type;
        }

        public override string ToString()
        {
            // Shows owner, associated model and primary key, e.g. Association| 'Order' => 'Line'
            // on id; the foreign key and name are not part of the text.
            return String.Format("Association| '{0}' => '{1}' on {2}", OwnerModel, AssociatedModel, PrimaryKey);
        }
    }
}
