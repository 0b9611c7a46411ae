/*
 * Gives serializers a non-generic view over any IDictionary<K,V>, so keys and values can be read,
 * written and enumerated as plain objects without knowing K and V at compile time. Create takes
 * the runtime type of a value, builds the closed generic wrapper with reflection and passes the
 * dictionary to the wrapper's constructor. The wrapper keeps a reference to that same dictionary,
 * so writes through the indexer change the original. Enumeration yields DictionaryEntry pairs in
 * the dictionary's own order.
 */
namespace Lannera.Serialization.Strategies
{
using System;

using System.Collections.Generic;

    internal abstract class GenericDictionaryWrap : IEnumerable<System.Collections.DictionaryEntry>
    {
    public abstract Object WrappedDictionary { get; }

    public abstract Type KeyType { get; }

    public abstract Type ValueType { get; }

    public abstract object this[object key] { get; set; }

    public static GenericDictionaryWrap Create(Object value)
        {
        if (value == null)
            throw new ArgumentNullException("value");

        Type type = value.GetType ();
        if (!type.IsInstantiationOf (typeof (IDictionary<,>)))
            throw new ArgumentException ("value");

        Type[] genericArguments = type.GetInstantiationArguments (typeof (IDictionary<,>));
        // For a Dictionary<String, Int32> this builds GenericDictionaryWrap<Dictionary<String,
        // Int32>, String, Int32>. The constraint on ItemT makes MakeGenericType throw if the two
        // arguments do not form an IDictionary that the type implements.
        Type wrapType = typeof (GenericDictionaryWrap<,,>).MakeGenericType (type, genericArguments [0], genericArguments [1]);
        return (GenericDictionaryWrap)Activator.CreateInstance (wrapType, value);
        }

    #region IEnumerable<DictionaryEntry> Members

    public abstract IEnumerator<System.Collections.DictionaryEntry> GetEnumerator ();

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
        return this.GetEnumerator ();
        }

    #endregion
    }

// Wraps IDictionary<TKey, TValue> behind a non-generic interface
// This is needed for better encapsulation of serialization logic
internal sealed class GenericDictionaryWrap<ItemT, KeyT, ValueT> : GenericDictionaryWrap where ItemT : IDictionary<KeyT, ValueT>
        {
        IDictionary<KeyT, ValueT> m_internalDict;

        public override Type KeyType
            {
            get { return typeof (KeyT); }
            }

        public override Type ValueType
            {
            get { return typeof (ValueT); }
            }

        public override Object WrappedDictionary
            {
            get { return m_internalDict; }
            }

        public GenericDictionaryWrap (IDictionary<KeyT, ValueT> dict)
            {
            m_internalDict = dict;
            }

        public override Object this [Object key]
            {
            get
                {
                if (key == null)
                    throw new ArgumentNullException("key");
                // The cast throws InvalidCastException when the key is not a KeyT. A missing key
                // makes the dictionary indexer throw KeyNotFoundException.
                return m_internalDict [(KeyT)key];
                }
            set
                {
                if (key == null)
                    throw new ArgumentNullException("key");
                // A null value casts only when ValueT is a reference or nullable type; for any
                // other value type the cast throws.
                m_internalDict [(KeyT)key] = (ValueT)value;
                }
            }

        #region IEnumerable<DictionaryEntry> Members

        public override IEnumerator<System.Collections.DictionaryEntry> GetEnumerator ()
            {
            foreach (KeyValuePair<KeyT, ValueT> item in m_internalDict)
                {
                yield return new System.Collections.DictionaryEntry(item.Key, item.Value);
                }
            }

        #endregion
        }
}
