using System;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
    ///<summary>
    /// Contains information about data field
    ///</summary>
    [DataContract]
    public sealed class Field
    {
        #region [- Constants -]

        /// <summary>The default type for <see cref="Field.Type" /></summary>
        public const string TypeAuto 	= "auto";
        /// <summary>Possible data type for <see cref="Field.Type" /></summary>
        public const string TypeString 	= "string";
        /// <summary>Possible data type for <see cref="Field.Type" /></summary>
        public const string TypeInt 	= "int";
        /// <summary>Possible data type for <see cref="Field.Type" /></summary>
        public const string TypeFloat 	= "float";
        /// <summary>Possible data type for <see cref="Field.Type" /></summary>
        public const string TypeBoolean = "boolean";

        /// <summary>
        /// Possible data types for <see cref="Field.Type" />. 
        /// Custom function used to perform sophisticated date parsing.
        /// </summary>
        public const string TypeDate 	= "date";
	
        #endregion
	
        #region [- Private Constructors -]

        private Field()
        {  
            this.AllowBlank 	= true;
            this.DateFormat 	= "c";
            
            this.Mapping 		= null;
            this.SortDirection 	= "ASC";
            this.Type 			= TypeAuto;

            this.ConvertionFailuresAsNulls    = true;
        }
        #endregion

        #region [- Public Constructors -]
        ///<summary>
        /// Initializes a new instance of <see href="Field" /> class.
        ///</summary>
        public Field(string name, string type)
            : this(name, type, null)
        {
        }
        ///<summary>
        /// Initializes a new instance of <see href="Field" /> class.
        ///</summary>
        public Field(string name, string type, string dateFormat)
            : this()
        {
            if (name == null)
                throw new ArgumentNullException("name");

            if (type == null)
                type = TypeAuto;

            if (dateFormat != null)
	            this.DateFormat = dateFormat;

            this.Name = name;
            this.Mapping = name;
            this.Type = type;
        }
        #endregion

        #region [- Public Properties -]

        ///<summary>
        /// Indicates if this field can have <see href="null" /> or empty values.
        ///</summary>
        [DataMember(Name = "allowBlank")]
        public bool AllowBlank { get; set; }

        ///<summary>
        /// (Optional) Used when parsing date strings according to a fixed format. It indicates the format string of date based fields.
        /// Defaults to <see href="c" />.
        ///</summary>        
        /// <example>
        /// "m/d/Y" for dates with 2-digit month, date, and four-digit year "Y-m-d" for dates with four-digit year, 
        /// 2-digit month and date separated by hyphens "m/d/Y h:i:s" for dates with 2-digit month, date and four-digit year, 
        /// hour, minutes, and seconds
        /// </example>
        [DataMember(Name = "dateFormat")]
        public string DateFormat { get; set; }

        ///<summary>
        /// (Optional) Name (or numerical Array index) of the field's property in the object that the Reader reads to return the data for this Record. 
        /// The path to the value uses node.renderNode.apply syntax, so it can also pick up properties further down the object tree.
        /// Defaults to the field <see href="name" />.
        ///</summary>
        ///
        [DataMember(Name = "mapping")]
        public string Mapping { get; set; }

        ///<summary>
        /// Name (or numerical Array index) of the field's property in the object that the Reader reads to return the data for this Record.
        ///</summary>        
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        ///<summary>
        /// (Optional)
        ///</summary>        
        [DataMember(Name = "sortDir")]
        public string SortDirection { get; set; }

        ///<summary>
        /// (Optional)
        ///</summary>
        ///<remarks>
        /// Possible data types for mapping use: 
        /// <see href="auto" /> (...), 
        /// <see href="string" />, 
        /// <see href="int" />, 
        /// <see href="float" />, 
        /// <see href="boolean" />, 
        /// <see href="date" /> 
        /// Defaults to <see href="auto" />
        ///</remarks>        
        [DataMember(Name = "type")]
        public string Type { get; set; }

        ///<summary>
        /// (Optional)
        ///</summary>        
        [DataMember(Name = "useNull")]
        public bool ConvertionFailuresAsNulls { get; set; }

        #endregion

        #region [- Public Methods -]

        ///<summary>
        /// Returns <see cref="string" /> representation of this object.
        ///</summary>
        public override string ToString()
        {
            return String.Format("Field('{0}'): {1}", Name, Type);
        }

        #endregion
    }
}
