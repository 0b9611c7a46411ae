/*
 * Holds the TypeInfo descriptions for one root type and for types added later, keyed by CLR type.
 * The static constructor prebuilds TypeInfo for built-in scalars, their Nullable forms and their
 * arrays. Each instance seeds its dictionary with these, adds Object, Object[], ValueType and
 * Enum, and then has the MetadataInterpreter describe the root. Instance lookups and additions
 * lock SyncRoot. A separate static dictionary lets callers store and fetch built contracts under
 * any key.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
	public sealed class DataContract
	{
		public readonly object SyncRoot = new Object();

		private static readonly IList<TypeInfo> Primitives;
		private static Dictionary<object, DataContract> s_Cache = new Dictionary<object, DataContract>();

		private Dictionary<Type, TypeInfo> InternalKnownTypes;

		public TypeInfo Root
		{
			get;
			private set;
		}

		public ICollection<TypeInfo> KnownTypes 
		{ 
			get { return InternalKnownTypes.Values; }
		}

		public MetadataInterpreter Interpreter
		{
			get;
			private set;
		}

		public MetadataDescriptor Descriptor
		{
			get;
			private set;
		}

		static DataContract()
		{
			// Example flags: Int32 is a value type and not nullable; Nullable<Int32> is a value
			// type and nullable; String and Int32[] are nullable references.
			var converter = new Converter<Type, TypeInfo>
			(
				(t) =>
				{
					return new TypeInfo(t)
					{
						Name = t.Name,
						IsBuiltIn = true,
						IsISerializable = true,
						IsArray = t.IsArray,
						IsPrimitive = t.IsPrimitive,
						IsReference = !t.IsValueType,
						IsNullable = t.IsClass || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)),
						IsValueType = t.IsValueType,
                        CanBeInstantiated = !t.IsAbstract && !t.IsInterface
					};
				}
			);
			Type[] types = 
			{
				typeof(Byte),
				typeof(Decimal),
				typeof(Double),
				typeof(Single),
				typeof(Int16),
				typeof(Int32),
				typeof(Int64),
				typeof(SByte),
				typeof(UInt16),
				typeof(UInt32),
				typeof(UInt64),
				typeof(Boolean),
				typeof(Char),
				typeof(DateTime),
				typeof(TimeSpan),
				typeof(DateTimeOffset),
				typeof(Guid),
				typeof(String),
				typeof(Nullable<Byte>),
				typeof(Nullable<Decimal>),
				typeof(Nullable<Double>),
				typeof(Nullable<Single>),
				typeof(Nullable<Int16>),
				typeof(Nullable<Int32>),
				typeof(Nullable<Int64>),
				typeof(Nullable<SByte>),
				typeof(Nullable<UInt16>),
				typeof(Nullable<UInt32>),
				typeof(Nullable<UInt64>),
				typeof(Nullable<Boolean>),
				typeof(Nullable<Char>),
				typeof(Nullable<DateTime>),
				typeof(Nullable<TimeSpan>),
				typeof(Nullable<DateTimeOffset>),
				typeof(Nullable<Guid>),
				typeof(Byte[]),
				typeof(Decimal[]),
				typeof(Double[]),
				typeof(Single[]),
				typeof(Int16[]),
				typeof(Int32[]),
				typeof(Int64[]),
				typeof(SByte[]),
				typeof(UInt16[]),
				typeof(UInt32[]),
				typeof(UInt64[]),
				typeof(Boolean[]),
				typeof(Char[]),
				typeof(DateTime[]),
				typeof(TimeSpan[]),
				typeof(DateTimeOffset[]),
				typeof(Guid[]),
				typeof(String[])
			};
			// One read-only list is shared by all instances, so the same TypeInfo objects appear
			// in every contract.
			Primitives = new ReadOnlyCollection<TypeInfo>(Array.ConvertAll<Type, TypeInfo>(types, converter));
		}

		public DataContract(Type rootType, MetadataInterpreter interpreter, MetadataDescriptor descriptor)
		{
			if (rootType == null) throw new ArgumentNullException("contractedObject");
			if (interpreter == null) throw new ArgumentNullException("interpreter");
			if (descriptor == null) throw new ArgumentNullException("descriptor");

			InternalKnownTypes = new Dictionary<Type, TypeInfo>(Primitives.Count + 20);
			Interpreter = interpreter;
			Descriptor = descriptor;

			for (int i = 0; i < Primitives.Count; i++)
			{
				InternalKnownTypes.Add(Primitives[i].GetNativeType(), Primitives[i]);
			}

			// These four are not prebuilt, so each goes through AddKnownType and the interpreter.
			AddKnownType(typeof(Object));
			AddKnownType(typeof(Object[]));
			AddKnownType(typeof(ValueType));
			AddKnownType(typeof(Enum));

			// The interpreter receives this contract along with the descriptor and the root type.
			Root = Interpreter.Interpret(this, Descriptor, rootType);
		}

		/// <summary>
		/// Returns an existing entry if there is one; otherwise it returns the interpreter's result
		/// without storing it itself. The lock is reentrant, so the interpreter may call
		/// AddTypeInfo on the same thread without deadlock.
		/// </summary>
		public TypeInfo AddKnownType(Type contractedType)
		{
			TypeInfo result = null;

			lock (SyncRoot)
			{
				if (InternalKnownTypes.TryGetValue(contractedType, out result)) return result;
				result = Interpreter.Interpret(this, Descriptor, contractedType);
			}

			return result;
		}

		/// <summary>
		/// Unlike TryGetKnownType, an unknown type raises ArgumentException here.
		/// </summary>
		public TypeInfo GetKnownType(Type contractedType)
		{
			TypeInfo result;
			lock (SyncRoot)
			{
				if (!TryGetKnownType(contractedType, out result))
				{
					throw new ArgumentException(Loc.GetString("Exception_TypeDescriptionNotFound", contractedType), "contractedType");
				}

				return result;
			}
		}

		public TypeInfo[] AddKnownTypes(params Type[] contractedTypes)
		{
			return AddKnownTypes((IList<Type>)contractedTypes);
		}

		/// <summary>
		/// Results keep the input order; a null list throws ArgumentNullException.
		/// </summary>
		public TypeInfo[] AddKnownTypes(IList<Type> contractedTypes)
		{
			if (contractedTypes == null) throw new ArgumentNullException("contractedTypes");

			var results = new TypeInfo[contractedTypes.Count];
			for (int i = 0; i < contractedTypes.Count; i++)
			{
				results[i] = AddKnownType(contractedTypes[i]);
			}

			return results;
		}

		public bool TryGetKnownType(Type contractedType, out TypeInfo result)
		{
			bool success;
			lock (SyncRoot)
			{
				success = InternalKnownTypes.TryGetValue(contractedType, out result);
			}

			return success;
		}

		/// <summary>
		/// The first registration for a type wins; later ones are ignored.
		/// </summary>
		internal void AddTypeInfo(Type contactedType, TypeInfo info)
		{
			lock (SyncRoot)
			{
				if (InternalKnownTypes.ContainsKey(contactedType)) return;
				InternalKnownTypes.Add(contactedType, info);
			}
		}

		/// <summary>
		/// Returns null when the key is absent.
		/// </summary>
		public static DataContract RetrieveFromCache(object cacheKey)
		{
			if (cacheKey == null) throw new ArgumentNullException("cacheKey");

			lock (s_Cache)
			{
				DataContract result = null;
				s_Cache.TryGetValue(cacheKey, out result);
				return result;
			}
		}

		/// <summary>
		/// Replaces any contract already stored under the key.
		/// </summary>
		public static void Cache(object cacheKey, DataContract contract)
		{
			if (cacheKey == null) throw new ArgumentNullException("cacheKey");
			if (contract == null) throw new ArgumentNullException("contract");

			lock (s_Cache)
			{
				if (s_Cache.ContainsKey(cacheKey)) s_Cache.Remove(cacheKey);
				s_Cache.Add(cacheKey, contract);
			}
		}
	}
}
