/*
 * Describes a client data model as a data contract: a named Model holding arrays of fields,
 * associations and validations, and Field entries whose DataMember names are the keys written to
 * JSON. Field's private constructor sets the defaults, and the public constructors override only
 * the name, type and mapping, plus an optional date format.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization;
using System.Dynamic;

namespace System.Web.Mvc.Sencha.Models
{
    [DataContract]
    public sealed class Model
    {
        [DataMember(Name="modelName")]
        public string Name { get; private set; }

        [DataMember(Name="fields")]
        public Field[] Fields { get; set; }

        [DataMember(Name="associations")]
        public Association[] Associations { get; set; }

        [DataMember(Name="validations")]
        public Validation[] Validations { get; set; }

        /// <summary>
        /// Name is set only here; Fields, Associations and Validations stay null until assigned.
        /// </summary>
        public Model(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return string.Format("Model, Name={0}", Name);
        }
    }

    [DataContract]
    public sealed class Field
    {
        public const string TypeAuto = "auto";
        public const string TypeString = "string";
        public const string TypeInt = "int";
        public const string TypeFloat = "float";
        public const string TypeBoolean = "boolean";
        public const string TypeDate = "date";

        [DataMember(Name = "allowBlank")]
        public bool AllowBlank { get; set; }

        [DataMember(Name = "dateFormat")]
        public string DateFormat { get; set; }

        [DataMember(Name="mapping")]
        public string Mapping { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "sortDir")]
        public string SortDirection { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "useNull")]
        public bool ConvertionFailuresAsNulls { get; set; }


        /// <summary>
        /// Defaults that every public constructor starts from: blanks allowed, date format c,
        /// ascending sort, auto type and failed conversions treated as null.
        /// </summary>
        Field()
        {
            AllowBlank = true;
            DateFormat = "c";
            Mapping = null;
            SortDirection = "ASC";
            Type = TypeAuto;
            ConvertionFailuresAsNulls = true;
        }

        public Field(string name, string type) : this(name, type, null) { }

        /// <summary>
        /// Constructs a new field for an Ext.data.Model instance
        /// </summary>
        /// <param name="name">The column name</param>
        /// <param name="type">A string identifier for a well-known data type. One of
        /// 'string|int|float|boolean|date|auto'</param>
        /// <param name="dateFormat">A custom Date format to use when converting the Field into a
        /// JS/JSON friendly data form, and to use when parsing custom date strings from the client.</param>
        public Field(string name, string type, string dateFormat)
            : this()
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // Unlike a null name, a null type is accepted and replaced by auto.
            if (type == null)
                type = TypeAuto;

            // A null date format keeps the c default; e.g. new Field("age", null) ends with Type
            // auto, Mapping age, DateFormat c and SortDirection ASC.
            if (dateFormat != null)
                DateFormat = dateFormat;

            Name = name;
            // Mapping starts equal to the name; callers can change it afterwards through its
            // public setter.
            Mapping = name;
            Type = type;
        }

        public override string ToString()
        {
            return string.Format("Field('{0}'): {1}", Name, Type);
        }
    }
}
