/*
 * Maps the generic contract attribute kinds onto the data contract attributes. Members are then
 * included, ignored, renamed and given known types according to DataMember, IgnoreDataMember and
 * KnownType.
 */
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


		/// <summary>
		/// Returns false, leaving the name unchanged, when the attribute is not a
		/// DataMemberAttribute or when its Name is null or empty.
		/// </summary>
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
			var typeReference = typeRefAttribute as KnownTypeAttribute;
			if (typeReference == null)
				return false;
			if (typeReference.Type != null)
			{
				references = new SysType[]{ typeReference.Type };
				return true;
			}
			else
			{
				// A KnownType that names a method is looked up on the type passed as
				// metadataMember. That static method, public or not, is invoked without arguments
				// and must return a Type array, otherwise false is returned.
				if (string.IsNullOrEmpty(typeReference.MethodName) || (metadataMember == null))
					return false;
				var method = ((SysType)metadataMember).GetMethod(typeReference.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (method == null)
					return false;
				references = method.Invoke(null, null) as SysType[];
				return references != null;
			}
		}
	}
}
