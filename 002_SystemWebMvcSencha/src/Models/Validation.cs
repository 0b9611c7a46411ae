using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
    /// <summary>
    /// <para>Represents a validation rule for implementing into Sencha Ext.Data.Model</para>
    /// <para>Learn more: <a href="http://docs.sencha.com/extjs/5.0.0/apidocs/#!/api/Ext.data.validator.Validator"/></para>
    /// </summary>
    [DataContract]
    public sealed class Validation
    {
        /// <summary>
        /// Represents a validator's "type" attribute.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; private set; }

        /// <summary>
        /// Represents a validator's "field" attribute.
        /// </summary>
        [DataMember(Name = "field")]
        public string Field { get; private set; }
               
        /// <summary>
        /// [optional] Represents a Length validator's "min" attribute.
        /// </summary>
        [DataMember(Name = "min")]
        public int? LengthMin { get; set; }
        
        /// <summary>
        /// [optional] Represents a Length validator's "max" attribute.
        /// </summary>
        [DataMember(Name = "max")]
        public int? LengthMax { get; set; }
        
        /// <summary>
        /// [optional] Represents an Inclusion/Exclusion validator's "list" attribute.
        /// </summary>        
        [DataMember(Name = "list")]
        public string[] List { get; set; }

        /// <summary>
        /// [optional] Represents a Format validator's "matcher" attribute.<br/>
        /// Attention! Format validator automatically adds "^" and "$" symbols to begin and end of string!
        /// </summary>
        [DataMember(Name = "matcher")]
        public string Matcher { get; set; }

        /// <summary>
        /// Creates a new validator instance with given validator type and field.
        /// </summary>
        /// <param name="type">"type" attribute of validator</param>
        /// <param name="field">"field" attribute of validator</param>
        public Validation(string type, string field)
        {
            if (type == null) { throw new ArgumentNullException("type"); }
            if (field == null) { throw new ArgumentNullException("field"); }

            this.Type = type;
            this.Field = field;
        }

        public override string ToString()
        {
            return string.Format(@"Validation| '{0}' on '{1}'", this.Type, this.Field);
        }

        #region Validation Rule Factories.

        /// <summary>
        /// Ensures the value of a given field is NOT present in the set of excluded values.
        /// <br/>
        /// Example: validation.exclusion("someField", new string[] { "foo", "bar", "test" });
        /// </summary>
        /// <param name="field">Field to validate</param>
        /// <param name="excludedValues">Excluded values</param>
        /// <returns>New validator rule.</returns>
        public Validation exclusion(string field, string[] excludedValues)
        {
            if (String.IsNullOrEmpty(field)) { throw new ArgumentNullOrEmptyException("field"); }
            if (excludedValues == null) { throw new ArgumentNullException("excludedValues"); }

            return new Validation("exclusion", field) { List = excludedValues };
        }

        /// <summary>
        /// Ensures the value of a given field is present in the set of inclusion values.
        /// <br/>
        /// Example: validation.inclusion("someField", new string[] { "1", "2", "3" });
        /// </summary>
        /// <param name="field">Field to validate</param>
        /// <param name="inclusionValues">Inclusion values</param>
        /// <returns></returns>
        public Validation inclusion(string field, string[] inclusionValues)
        {
            if (String.IsNullOrEmpty(field)) { throw new ArgumentNullOrEmptyException("field"); }
            if (inclusionValues == null) { throw new ArgumentNullException("inclusionValues"); }

            return new Validation("inclusion", field) { List = inclusionValues };
        }

        /// <summary>
        /// Ensures the length of a string is between a given min and max value. 
        /// At least one of minimum or maximum is required.
        /// </summary>
        /// <param name="field">Field to validate</param>
        /// <param name="minLength">Value of minimum input length</param>
        /// <param name="maxLength">Value of maximum input length</param>
        /// <returns></returns>
        public Validation length(string field, int? minLength, int? maxLength)
        {
            if (String.IsNullOrEmpty(field)) { throw new ArgumentNullOrEmptyException("field"); }

            return new Validation("length", field) { LengthMin = minLength, LengthMax = maxLength };
        }

        /// <summary>
        /// Validates that the field has a vaue. 
        /// It is possible to encounter a value that is present but empty (e.g.String of Length 0)
        /// </summary>
        /// <param name="field">Field to validate</param>
        /// <returns></returns>
        public Validation presence(string field)
        {
            if (String.IsNullOrEmpty(field)) { throw new ArgumentNullOrEmptyException("field"); }

            return new Validation("presence", field);
        }

        /// <summary>
        /// Validates that the field passes the given regex.
        /// <br/>
        /// Attention! Format validator automatically adds "^" and "$" symbols to begin and end of string!
        /// </summary>
        /// <param name="field">Field to validate</param>
        /// <param name="matcher">RegEx string</param>
        /// <returns>New validator rule.</returns>
        public Validation format(string field, string matcher)
        {
            if (String.IsNullOrEmpty(field)) { throw new ArgumentNullOrEmptyException("field"); }
            if (String.IsNullOrEmpty(matcher)) { throw new ArgumentNullOrEmptyException("matcher"); }

            return new Validation("format", field) { Matcher = matcher };
        }

        #endregion
    }
}
