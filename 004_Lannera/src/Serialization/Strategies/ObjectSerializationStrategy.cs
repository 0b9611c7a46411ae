/*
 * Maps a JSON object onto a CLR instance member by member, using a contract and the member list of
 * the type info. Deserialize first reads every name/value pair into a property bag, asking the
 * subclass's FindMember to resolve each name. Only after the closing brace does it create the
 * instance and copy the collected values into it, so a malformed object never yields a partly
 * built instance. FindMember can also replace the type to build through its ref argument.
 * Serialize writes every member of the declared type in member-list order. While nested values are
 * read or written, the bag or the instance sits on context.Hierarchy.
 */
namespace Lannera.Serialization.Strategies
{
using System;
using System.Collections.Generic;

using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

public abstract class ObjectSerializationStrategy : SerializationStrategy
    {
    private Type m_objectType;
    private DataContract m_contract;

    public DataContract Contract
        {
        get { return m_contract; }
        }

    /// <summary>
    /// Resolves a JSON member name to a member and returns null when the name is unknown. It sees
    /// the values collected so far, and it may replace type, which then decides the class that is
    /// created and the member list that is applied.
    /// </summary>
    protected abstract MemberInfo FindMember(IJsonReader reader, ISerializationContext context, ref  TypeInfo type, String memberName, IDictionary<String, Object> propertyBag);
    protected ObjectSerializationStrategy(DataContract contract, TypeInfo objectType)
        : base(objectType)
        {
        if (contract == null)
            throw new ArgumentNullException("contract");

        if (objectType == null)
            throw new ArgumentNullException("objectType");

        m_objectType = objectType.GetClrType ();
        m_contract = contract;   
        }

    public override Object Deserialize(IJsonReader reader, ISerializationContext context)
        {
        if (reader == null)
            throw new ArgumentNullException("reader");

        if (context == null)
            throw new ArgumentNullException("context");

        if (reader.Token == JsonToken.Null)
            return null;

        if (reader.Token != JsonToken.ObjectBegin)
            throw new UnexpectedToken(reader, JsonToken.ObjectBegin);

        TypeInfo declaredType = this.SerializableType;
        // Capacity is capped at 20: a type with 35 members starts with 20 slots, and one with 3
        // members starts with 3.
        Dictionary<String, Object> propertyBag = new Dictionary<String, Object>(Math.Min(20, this.SerializableType.Members.Count)); // we dont need case insensetive dictionary here

        context.Hierarchy.Push (propertyBag);

        while (reader.NextToken () && reader.Token != JsonToken.ObjectEnd)
            {
            if (reader.Token != JsonToken.Member)
                {
                throw new UnexpectedToken(reader, JsonToken.Member);
                }

            String memberName = reader.Value as String;
            if (String.IsNullOrEmpty (memberName))
                {
                throw new EmptyMemberName (reader);
                }

            // Object definition is incomplete
            if (reader.IsEndOfStream ())
                {
                throw new UnexpectedToken(reader, JsonToken.ObjectEnd);
                }

            // Moves from the member name to its value, which ReadValue then consumes.
            reader.NextToken ();
            MemberInfo memberInfo = this.FindMember (reader, context, ref declaredType, memberName, propertyBag);
            if (memberInfo == null)
                {
                // Member isn't found
                if ((context.Features & Features.SkipUnknownMember) != 0)
                    {
                    // Unknown properties are read and ignored
                    reader.Context.ReadValue (reader, typeof (Object));
                    }
                else
                    {
                    throw new MemberIsNotFound (memberName, this.SerializableType, reader);
                    }
                }
            else
                {
                Object value = reader.Context.ReadValue (reader, memberInfo.MemberType);
                // Keyed by the member's own name, so a name repeated in the JSON keeps the last
                // value.
                propertyBag[memberInfo.Name] = value;
                }

            // Object definition is incomplete
            if (reader.IsEndOfStream ())
                {
                throw new UnexpectedToken(reader, JsonToken.ObjectEnd);
                }
            }

        // The input ended before the object was closed
        if (reader.Token != JsonToken.ObjectEnd)
            {
            throw new UnexpectedToken(reader, JsonToken.ObjectEnd);
            }

        context.Hierarchy.Pop ();

        // If no exception happened, we build object instance and populate its members

        Object result = Activator.CreateInstance(declaredType.GetClrType ());

        // Members absent from the JSON keep whatever the constructor gave them.
        foreach (MemberInfo member in declaredType.Members)
            {
            if (propertyBag.ContainsKey (member.Name))
                {
                Object value = propertyBag[member.Name];
                ValidateMemberValue(member, ref value);

                // Read-only members go to SetReadOnlyMember. When it returns false, the value is
                // dropped if SkipUnaccessibleMembers is set; otherwise deserialization fails.
                if (member.IsReadOnly)
                {
                    if (!SetReadOnlyMember(member, value) && 
                        (context.Features & Features.SkipUnaccessibleMembers) == 0)
                        throw new TypeContractViolation(GetType(), this.SerializableType, String.Format ("have a writable '{0}' property", member.Name));
                }
                else
                    member.SetValue (result, value);
                }
            }
        return result;
        }

    public override void Serialize(IJsonWriter writer, ISerializationContext context, Object instance)
        {
        if (writer == null)
            throw new ArgumentNullException("writer");

        if (context == null)
            throw new ArgumentNullException("context");

        if (instance == null)
            {
            writer.WriteNull ();
            return;
            }

        context.Hierarchy.Push (instance);

        writer.Write (JsonToken.ObjectBegin, null);
        foreach (MemberInfo member in this.SerializableType.Members)
            {
            String name = member.Name;
            Object value = member.GetValue (instance);
            writer.Write (JsonToken.Member, name);
            // Each value is written with the member's declared type as the expected type.
            writer.Context.WriteValue (writer, value, member.MemberType);
            }
        writer.Write (JsonToken.ObjectEnd, null);

        context.Hierarchy.Pop ();
        }

    /// <summary>
    /// Override to store values into members that have no setter; returning true marks the value as
    /// applied.
    /// </summary>
    protected virtual bool SetReadOnlyMember(MemberInfo member, Object value)
        {
        return false; // By default, read-only properies are ignored
        }

    /// <summary>
    /// Override to check or replace a value before it is stored. It runs for every member present
    /// in the JSON, read-only or not.
    /// </summary>
    protected virtual void ValidateMemberValue(MemberInfo member, ref Object value)
        {
        // nothing happens by default - placeholder for the custom member validation methods
        }

    public override String ToString()
        {
        return String.Format ("object, {0}", m_objectType);
        }
    }
}
