using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
    /// <summary>
    /// Describes Sencha Touch 2.x [Validation configuration](http://docs.sencha.com/touch/2-0/#!/api/Ext.data.validations).
    /// Validations are a set of assertions which may be made on a data object/model to determine whether it is valid. 
    /// An example of such an assertion is that model property «name» must be specified:
    /// </summary>
    [DataContract]
    public sealed class Validation
    {

        private string m_type;
        private string m_field;
        private int? m_lengthMin;
        private int? m_lengthMax;
        private string[] m_list;
        private string m_matcher;

        /// <summary>
        /// The validation type one of: 
        /// </summary>
        /// <remarks>
        /// «exclusion» The value is present in the list of excluded values 
        /// «format» The value matches the configured regex matcher 
        /// «inclusion» The value is present in the list of allowed values 
        /// «length» The value lies between the minimum and maximum length (either or both of which may be undefined) 
        /// «presence» The value must be present, this is the same as validating using a regex of /.+/ except that it will allow whitespace. 
        /// </remarks>
        [DataMember(Name = "type")]
        public string Type
        {
            get { return m_type; }
            private set { m_type = value; }
        }

        [DataMember(Name = "field")]
        public string Field
        {
            get { return m_field; }
            private set { m_field = value; }
        }

        /// <summary>
        /// The minimum length for the value. Defaults to undefined for no minimum (used with «length» type only). 
        /// Get or sets value of 'min' property
        /// </summary>
        [DataMember(Name = "min")]
        public int? LengthMin
        {
            get { return m_lengthMin; }
            set { m_lengthMin = value; }
        }

        /// <summary>
        /// The maximum length for the value. Defaults to undefined for no maximum (used with «length» type only). 
        /// Gets or sets value of 'max' property
        /// </summary>
        [DataMember(Name = "max")]
        public int? LengthMax
        {
            get { return m_lengthMax; }
            set { m_lengthMax = value; }
        }

        /// <summary>
        /// The list of exlcuded or included values, specified when constructing an inclusion or exclusion validation 
        /// (used with «exclusion» and «inclusion» types only)
        /// </summary>
        [DataMember(Name = "list")]
        public string[] List
        {
            get { return m_list; }
            set { m_list = value; }
        }

        /// <summary>
        /// Gets or sets value of 'matcher' property. The regex to match against. Required (and only used with «format» type)
        /// </summary>
        [DataMember(Name = "matcher")]
        public string Matcher
        {
            get { return m_matcher; }
            set { m_matcher = value; }
        }

        /// <summary>
        /// Initializes Ext.data.validation.<b>type</b> on field <i>field</i>.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="field"></param>
        public Validation(string type, string field)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            if (field == null)
                throw new ArgumentNullException("field");

            Type = type;
            Field = field;
        }

        public override string ToString()
        {
            return string.Format("Validation| '{0}' on '{1}'", Type, Field);
        }

        public Validation exclusion(string field, string[] excludedValues)
        {
            if (string.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");
            if (excludedValues == null)
                throw new ArgumentNullException("excludedValues");

            return new Validation("exclusion", field)
                                {
                                    List = excludedValues
                                };
        }

        public Validation inclusion(string field, string[] inclusionValues)
        {
            if (string.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");
            if (inclusionValues == null)
                throw new ArgumentNullException("inclusionValues");

            return new Validation("inclusion", field) {
                                    List = inclusionValues
                                };
        }

        public Validation length(string field, int? minLength, int? maxLength)
        {
            if (string.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");

            return new Validation("length", field)
                {
                    LengthMin = minLength,
                    LengthMax = maxLength
                };
        }

        public Validation presence(string field)
        {
            if (string.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");

            return new Validation("presence", field);
        }

        public Validation format(string field, string matcher)
        {
            if (string.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");
            if (string.IsNullOrEmpty(matcher))
                throw new ArgumentNullOrEmptyException("matcher");

            return new Validation("format", field)
                {
                    Matcher = matcher
                };
        }
    }
}
