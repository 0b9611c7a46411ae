using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Models
{
    /// <summary>
    /// Model
    /// </summary>
    [DataContract]
    public sealed class Model
    {
        /// <summary>
        /// model name
        /// </summary>
        [DataMember(Name = "modelName")]
        public string Name {get; private set;}
        
        /// <summary>
        /// fields
        /// </summary>
        [DataMember(Name = "fields")]
        public Field[] Fields {get; set;}

        /// <summary>
        /// associations
        /// </summary>
        [DataMember(Name = "associations")]
        public Association[] Associations {get; set;}

        /// <summary>
        /// validations
        /// </summary>
        [DataMember(Name = "validations")]
        public Validation[] Validations {get; set;}

        /// <summary>
        /// model ctor
        /// </summary>
        /// <param name="name">model's name</param>
        public Model(string name)
        {
            Name = name;
        }
        
        /// <summary>
        /// text
        /// </summary>
        /// <returns>description</returns>
        public override string ToString()
        {
            return string.Format("Model, Name={0}", Name);
        }
    }
}
