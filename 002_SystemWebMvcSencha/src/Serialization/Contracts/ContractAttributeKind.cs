/*
 * Lists six kinds of serialization contract attribute, from member ignore to type clarification.
 */
namespace System.Web.Mvc.Sencha.Serialization.Contracts {
    public enum ContractAttributeKind {
        MemberIgnore,
        MemberInclude,
        Reference,
        NameAlternation,
        Convertor,
        TypeClarification
    }
}
