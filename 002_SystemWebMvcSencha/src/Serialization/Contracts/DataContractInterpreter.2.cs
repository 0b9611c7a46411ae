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
			if (string.IsNullOrEmpty(result))
				return false;

			name = result;
			return true;
		}

		protected override bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref Type[] references)
		{
			KnownTypeAttribute knownTypeAttrubute = typeRefAttribute as KnownTypeAttribute;
			if (knownTypeAttrubute == null)
				return false;

			if (knownTypeAttrubute.Type != null)
			{
				references = new Type[] { knownTypeAttrubute.Type };
				return true;
			}

			if (String.IsNullOrEmpty(knownTypeAttrubute.MethodName) || metadataMember == null)
				return false;

			MethodInfo knownTypeMethod = ((Type)metadataMember).GetMethod(knownTypeAttrubute.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			if (knownTypeMethod == null)
				// method is marked as "knwon type", but does not exist
				return false;

			references = knownTypeMethod.Invoke(null, null) as Type[];
			return (references != null);
		}
	}
}
