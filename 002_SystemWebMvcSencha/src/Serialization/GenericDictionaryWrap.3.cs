/*
 * Gives untyped, object-based access to any object implementing IDictionary<TKey,TValue>. Create
 * finds the closed dictionary interface on the value's runtime type, builds the matching generic
 * subclass by reflection and hands the value to it. Callers then read and write entries and
 * enumerate DictionaryEntry pairs without knowing the key and value types at compile time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Web.Mvc.Sencha.Serialization {
    internal abstract class GenericDictionaryWrap : IEnumerable<DictionaryEntry> {
        public abstract Type KeyType {
            get;
        }

        public abstract Type ValueType {
            get;
        }

        public abstract object this[object key] {
            get;
            set;
        }

        public static GenericDictionaryWrap Create(object value) {
            if (value == null)
                throw new ArgumentNullException("value");

            // A null result means the type implements no IDictionary<,>, and the call fails with
            // ArgumentException.
            var interfaceType = value.GetType().FindInstantiationOf(typeof(IDictionary<,>));

            if (interfaceType == null)
                throw new ArgumentException("value");

            Type[] genericArgs = interfaceType.GetGenericArguments();

            // For a Dictionary<string,int>, this builds
            // GenericDictionaryWrap<IDictionary<string,int>, string, int>.
            Type wrapperType = typeof(GenericDictionaryWrap<,,>).MakeGenericType(
                interfaceType, genericArgs[0], genericArgs[1]);

            // Activator passes the value to the constructor that takes IDictionary<KeyT, ValueT>.
            return (GenericDictionaryWrap)Activator.CreateInstance(wrapperType, value);
        }

        public abstract IEnumerator<DictionaryEntry> GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }
    }

    internal class GenericDictionaryWrap<ItemT, KeyT, ValueT> : GenericDictionaryWrap
        where ItemT : IDictionary<KeyT, ValueT> {
        private IDictionary<KeyT, ValueT> m_internalDict;

        public override Type KeyType {
            get {
                return typeof(KeyT);
            }
        }

        public override Type ValueType {
            get {
                return typeof(ValueT);
            }
        }

        public GenericDictionaryWrap(IDictionary<KeyT, ValueT> dict) {
            m_internalDict = dict;
        }

        public override object this[object key] {
            get {
                // Keys are cast to KeyT, so a key of another type throws InvalidCastException; a
                // missing key behaves as the wrapped dictionary's indexer does.
                return m_internalDict[(KeyT)key];
            }

            set {
                // Assigning through the indexer adds or replaces the entry; a null value only
                // works when ValueT is a reference or nullable type.
                m_internalDict[(KeyT)key] = (ValueT)value;
            }
        }

        public override IEnumerator<DictionaryEntry> GetEnumerator() {
            // The using block inside the iterator disposes the underlying enumerator when
            // enumeration finishes or the caller stops early; entries come out in the wrapped
            // dictionary's own order.
            using (var enumerator = m_internalDict.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    KeyValuePair<KeyT, ValueT> current = enumerator.Current;

                    yield return new DictionaryEntry(current.Key, current.Value);
                }
            }
        }
    }
}
