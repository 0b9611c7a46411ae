/*
 * Maps contract attribute kinds onto the standard data contract attributes, and reads member names
 * and referenced types from those attributes when the base interpreter asks for them.
 */
using System.Reflection;
using System.Runtime.Serialization;


namespace System.Web.Mvc.Sencha.Serialization.Contracts {
	public class DataContractInterpreter : AttributeBasedInterpreter
	{
		protected override Type GetAttributeType(ContractAttributeKind kind)
		{
			switch (kind)
			{
				case ContractAttributeKind.MemberIgnore:
					return typeof(IgnoreDataMemberAttribute);
				case ContractAttributeKind.MemberInclude:
					return typeof(DataMemberAttribute);
				// DataMember serves both to include a member and to rename it; ExtractName reads
				// the new name from it.
				case ContractAttributeKind.NameAlternation:
					return typeof(DataMemberAttribute);
				case ContractAttributeKind.Reference:
					return typeof(KnownTypeAttribute);
				default:
					return base.GetAttributeType(kind);
			}
		}

		protected override bool ExtractName(Attribute nameAttribute, object metadataMember, ref string name)
		{
			DataMemberAttribute dataMemberAttribute = nameAttribute as DataMemberAttribute;
			if (dataMemberAttribute == null)
				return false;

			string result = dataMemberAttribute.Name;
			// An attribute with no Name leaves the passed name untouched and reports false.
			if (string.IsNullOrEmpty(result))
				return false;

			name = result;
			return true;
		}

		protected override bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref Type[] references)
		{
			KnownTypeAttribute knownTypeAttribute = typeRefAttribute as KnownTypeAttribute;
			if (knownTypeAttribute == null)
				return false;

			if (knownTypeAttribute.Type != null)
			{
				references = new Type[] { knownTypeAttribute.Type };
				return true;
			}

			// With no Type given, the attribute must name a static method on the type passed as
			// metadataMember, which is cast to Type.
			if (String.IsNullOrEmpty(knownTypeAttribute.MethodName) || metadataMember == null)
				return false;

			MethodInfo knownTypeMethod = ((Type)metadataMember).GetMethod(knownTypeAttribute.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			if (knownTypeMethod == null)
				// method is marked as "knwon type", but does not exist
				return false;

			// The method is invoked with no arguments; a result that is not a Type array gives
			// false.
			references = knownTypeMethod.Invoke(null, null) as Type[];
			return (references != null);
		}
	}
}
