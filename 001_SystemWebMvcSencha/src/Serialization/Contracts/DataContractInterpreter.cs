/*
 * Maps the interpreter's attribute kinds onto data contract attributes: IgnoreDataMemberAttribute
 * excludes a member, DataMemberAttribute both includes and renames it, and KnownTypeAttribute adds
 * referenced types. The converter kind falls through to the base mapping.
 */
using System;
using System.Runtime.Serialization;
using System.Reflection;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public class DataContractInterpreter : AttributeBasedInterpreter
    {
        protected override Type GetAttributeType(ContractAttributeKind kind)
        {
            switch (kind)
            {
                case ContractAttributeKind.MemberIgnore:
                    return typeof(IgnoreDataMemberAttribute);
                case ContractAttributeKind.MemberInclude:
                    return typeof(System.Runtime.Serialization.DataMemberAttribute);
                // DataMemberAttribute serves as include marker and name source; one without a Name
                // includes the member under its own name.
                case ContractAttributeKind.NameAlternation:
                    return typeof(System.Runtime.Serialization.DataMemberAttribute);
                case ContractAttributeKind.Reference:
                    return typeof(System.Runtime.Serialization.KnownTypeAttribute);
            }

            return base.GetAttributeType(kind);
        }

        protected override bool ExtractName(Attribute nameAttribute, object metadataMember, ref string name)
        {
            DataMemberAttribute dma = nameAttribute as DataMemberAttribute;
            if (dma == null)
            {
                return false;
            }

            string altName = dma.Name;

            if (String.IsNullOrEmpty(altName))
            {
                return false;
            }

            name = altName;
            return true;
        }

        protected override bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref Type[] references)
        {
            KnownTypeAttribute ka = typeRefAttribute as KnownTypeAttribute;
            if (ka == null)
            {
                return false;
            }

            // A type given directly on the attribute is used, and the method name is then ignored.
            if (ka.Type != null)
            {
                references = new Type[] { ka.Type };
                return true;
            }

            #region [ MethodName processing ]
            if (String.IsNullOrEmpty(ka.MethodName) || metadataMember == null)
            {
                return false;
            }

            // metadataMember is the contracted Type passed from FindReferences; the named static
            // method, public or not, is invoked without arguments, and only a Type[] result
            // counts, any other return value yields no references.
            MethodInfo method = ((Type)metadataMember).GetMethod(ka.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            if (method == null)
            {
                return false;
            }

            references = method.Invoke(null, null) as Type[];
            return (references != null); 
            #endregion
        }
    }
}
