/*
 * Adapts a strongly typed IDictionary to the untyped GenericDictionaryWrap surface. It reports the
 * key and value types and casts object keys and values to KeyT and ValueT on each access.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Web.Mvc.Sencha.Serialization
{
	class GenericDictionaryWrap<ItemT, KeyT, ValueT>: GenericDictionaryWrap
		where ItemT: IDictionary<KeyT, ValueT>
	{
		private IDictionary<KeyT, ValueT> m_internalDict;

		public override System.Type KeyType
		{
			get { return typeof(KeyT); }
		}

		public override System.Type ValueType
		{
			get { return typeof(ValueT); }
		}

		public GenericDictionaryWrap(IDictionary<KeyT, ValueT> dict)
			:base()
		{
			m_internalDict = dict;
		}

		public override object this[object key]
		{
			get
			{
				// An object key that is not a KeyT fails the cast before the wrapped dictionary is
				// consulted.
				return m_internalDict[(KeyT)key];
			}
			set
			{
				m_internalDict[(KeyT)key] = (ValueT)value;
			}
		}

		public override IEnumerator<DictionaryEntry> GetEnumerator()
		{
			foreach (var pair in m_internalDict)
			{
				yield return new DictionaryEntry(pair.Key, pair.Value);
			}
		}
	}

}
