/*
 * Serializable description of one field validation rule for the client. Type and field are fixed
 * at construction, and the optional members min, max, list and matcher are filled only for the
 * rule types that use them. Each lower-case method checks its arguments and returns a new
 * Validation of one rule type, leaving the instance it is called on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
    [DataContract]
    public sealed class Validation
    {
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        [DataMember(Name = "type")]
        public String Type { get; private set; }

        [DataMember(Name = "field")]
        public String Field { get; private set; }

        /// <summary>
        /// Used by length rules; null leaves that bound unset.
        /// </summary>
        [DataMember(Name = "min")]
        public Int32? LengthMin { get; set; }

        [DataMember(Name = "max")]
        public Int32? LengthMax { get; set; }

        [DataMember(Name = "list")]
        public String[] List { get; set; }

        [DataMember(Name = "matcher")]
        public String Matcher { get; set; }

        /// <summary>
        /// Null is rejected here, but empty strings are accepted, unlike in the rule methods.
        /// </summary>
        public Validation(String type, String field)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            if (field == null)
                throw new ArgumentNullException("field");

            Type = type;
            Field = field;
        }

        /// <summary>
        /// Example: type presence on field name gives Validation| 'presence' on 'name'.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Validation| '{0}' on '{1}'", Type, Field);
        }

        /// <summary>
        /// Called on an existing instance; the returned rule lists values the field must not take.
        /// </summary>
        public Validation exclusion(String field, String[] excludedValues)
        {
            if (String.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");
            if (excludedValues == null) 
                throw new ArgumentNullException("excludedValues");

            return new Validation("exclusion", field)
            {
                List = excludedValues
            };
        }

        public Validation inclusion(String field, String[] inclusionValues)
        {
            if (String.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");
            if (inclusionValues == null)
                throw new ArgumentNullException("inclusionValues");

            return new Validation("inclusion", field)
            {
                List = inclusionValues
            };
        }

        /// <summary>
        /// Either bound may be null, and both are stored as given.
        /// </summary>
        public Validation length(String field, Int32? minLength, Int32? maxLength)
        {
            if (String.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");

            return new Validation("length", field)
            {
                LengthMin = minLength,
                LengthMax = maxLength
            };
        }

        public Validation presence(String field)
        {
            if (String.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");

            return new Validation("presence", field);
        }

        /// <summary>
        /// The matcher must be non-empty and is stored as the given text.
        /// </summary>
        public Validation format(String field, String matcher)
        {
            if (String.IsNullOrEmpty(field))
                throw new ArgumentNullOrEmptyException("field");

            if (String.IsNullOrEmpty(matcher))
                throw new ArgumentNullOrEmptyException("matcher");

            return new Validation("format", field)
            {
                Matcher = matcher
            };
        }
    }
}
