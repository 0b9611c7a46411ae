using System.Runtime.Serialization;
using System.Reflection;


using SysType = System.Type;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
	public class DataContractInterpreter : AttributeBasedInterpreter
	{
		protected override SysType GetAttributeType(ContractAttributeKind kind)
		{
			switch (kind)
			{
				case ContractAttributeKind.MemberIgnore: return typeof(IgnoreDataMemberAttribute);
				case ContractAttributeKind.MemberInclude: return typeof(DataMemberAttribute);
				case ContractAttributeKind.NameAlternation: return typeof(DataMemberAttribute);
				case ContractAttributeKind.Reference: return typeof(KnownTypeAttribute);
			}
			return base.GetAttributeType(kind);
		}


		protected override bool ExtractName(Attribute nameAttribute, object metadataMember, ref string name)
		{
			var alt = nameAttribute as DataMemberAttribute;
			if (alt == null)
				return false;
			string nameVal = alt.Name;
			if (string.IsNullOrEmpty(nameVal))
				return false;
			name = nameVal;
			return true;
		}

		protected override bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref SysType[] references)
		{
			var typeReffrence = typeRefAttribute as KnownTypeAttribute;
			if (typeReffrence == null)
				return false;
			if (typeReffrence.Type != null)
			{
				references = new SysType[]{ typeReffrence.Type };
				return true;
			}
			else
			{
				if (string.IsNullOrEmpty(typeReffrence.MethodName) || (metadataMember == null))
					return false;
				var method = ((SysType)metadataMember).GetMethod(typeReffrence.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (method == null)
					return false;
				references = method.Invoke(null, null) as SysType[];
				return references != null;
			}
		}
	}
}
