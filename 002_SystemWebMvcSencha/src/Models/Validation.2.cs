/*
 * Describes one client-side validation rule as a data contract whose member names are the keys the
 * client reads: a rule type, a field name, and the options that rule needs. The constructor sets
 * the two required values. The lowercase methods build ready-made rules of each kind, each filling
 * only the option its rule uses and leaving the rest null.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace System.Web.Mvc.Sencha.Models
{
    /// <summary>
    /// Определяет правило вадидации данных на клиенте. 
    /// </summary>
    /// <remarks>
    /// On the client side, there are a number of similarities between models and stores that make it reasonable to define a <see cref="Validation"/> field on both. 
    /// For now, it would be unlikely for client-side validation to contribute a great deal of protection against bad data (e.g. form values). 
    /// 
    /// The most useful way we can use this now is within the Store. We don’t want to load that data into our Store unless we’re sure it is valid, 
    /// so we specify our validations on the Store and configure it to execute these validations when a data load has completed. 
    /// </remarks>
    [DataContract]
    public sealed class Validation
    {
        /// <summary>
        /// Определить тип (правило) вадидации.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; private set; }
        /// <summary>
        /// Имя поля для которого задается правило валидации.
        /// </summary>
        [DataMember(Name = "field")]
        public string Field { get; private set; }

        /// <summary>
        /// Used only by the length rule; either bound may stay null to leave that side open.
        /// </summary>
        [DataMember(Name = "min")]
        public int? LengthMin { get; set; }
        [DataMember(Name = "max")]
        public int? LengthMax { get; set; }
        /// <summary>
        /// Holds the values for the inclusion and exclusion rules.
        /// </summary>
        [DataMember(Name = "list")]
        public string[] List { get; set; }
        /// <summary>
        /// Regular expression text for the format rule.
        /// </summary>
        [DataMember(Name = "matcher")]
        public string Matcher { get; set; }


        /// <summary>
        /// Type and field are fixed here and cannot be changed later, since their setters are
        /// private; only null is rejected, so an empty name still passes.
        /// </summary>
        public Validation(string type, string field)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (field == null) throw new ArgumentNullException("field");

            Type = type;
            Field = field;
        }

        public override string ToString() 
        {
            // For example, a presence rule on "name" prints as Validation| 'presence' on 'name'.
            return String.Format("Validation| '{0}' on '{1}'", Type, Field);
        }



        /// <summary>
        /// The exclusion validation is deemed invalid if the field's value is a member of the given array (by strict equality comparison).
        /// </summary>
        public Validation exclusion(string field, string[] excludedValues)
        {
            // Each builder creates a new rule and reads nothing from the instance it is called on;
            // unlike the constructor, these reject an empty field name as well as null.
            if (String.IsNullOrEmpty(field)) 
                throw new ArgumentNullOrEmptyException("field");
            // An empty array is accepted, and the array reference is stored as given.
            if (excludedValues == null)
                throw new ArgumentNullException("excludedValues");
            return new Validation("exclusion", field) { List = excludedValues };
        }
        /// <summary>
        /// The inclusion validation is valid if the field's value is a member of the given array (by strict equality comparison).
        /// </summary>
        public Validation inclusion(string field, string[] inclusionValues)
        {
            if (String.IsNullOrEmpty(field)) 
                throw new ArgumentNullOrEmptyException("field");
            if (inclusionValues == null)
                throw new ArgumentNullException("inclusionValues");
            
            return new Validation("inclusion", field) { List = inclusionValues };
        }
        /// <summary>
        /// The length validation is valid if the length of the field's value falls within the range defined by this validation's configuration min and max values. 
        /// If the value is not a string (i.e. is null or a number) the validation will fail.
        /// </summary>
        public Validation length(string field, int? minLength, int? maxLength)
        {
            if (String.IsNullOrEmpty(field)) throw new ArgumentNullOrEmptyException("field");
            // Both bounds are passed through unchecked, so min greater than max, or both null, is
            // accepted.
            return new Validation("length", field) { LengthMin = minLength, LengthMax = maxLength };
        }
        /// <summary>
        /// The presence validation is valid if a field is specified and it's value is non-empty. If the field value is an empty string it will be invalid.
        /// </summary>
        public Validation presence(string field)
        {
            if (String.IsNullOrEmpty(field)) throw new ArgumentNullOrEmptyException("field");
            // Presence needs no option, so only type and field are set.
            return new Validation("presence", field);
        }
        /// <summary>
        /// The format validation matches the value of a field against a regular expression set in the matcher configuration.
        /// </summary>
        public Validation format(string field, string matcher)
        {
            if (String.IsNullOrEmpty(field)) 
                throw new ArgumentNullOrEmptyException("field");
            // The matcher must be non-empty; it is not checked here for being a valid expression.
            if (String.IsNullOrEmpty(matcher))
                throw new ArgumentNullOrEmptyException("matcher");
            return new Validation("format", field) { Matcher = matcher };
        }
    }
}
