/*
 * Gives non-generic, object-typed access to any value implementing IDictionary<,>, exposing its
 * key and value types, an indexer and enumeration as DictionaryEntry items; Create picks the
 * closed wrapper type at runtime by reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal abstract class GenericDictionaryWrap : IEnumerable<DictionaryEntry>
    {
        public abstract System.Type KeyType { get; }
        public abstract System.Type ValueType { get; }

        public abstract object this[object key] { get; set; }
        
        public abstract IEnumerator<DictionaryEntry> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static GenericDictionaryWrap Create(object value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }

            var dictType = value.GetType().FindInstantiationOf(typeof(IDictionary<,>));
            if (dictType == null) { throw new ArgumentException("value"); }

            var genericArgs = dictType.GetGenericArguments();
            // The wrapper is closed over the found instantiation and its key and value types, e.g.
            // IDictionary<string,int> yields
            // GenericDictionaryWrap<IDictionary<string,int>,string,int>.
            var wrapType = typeof(GenericDictionaryWrap<,,>).MakeGenericType(dictType, genericArgs[0], genericArgs[1]);
            return (GenericDictionaryWrap)Activator.CreateInstance(wrapType, value);
        }
    }
}
