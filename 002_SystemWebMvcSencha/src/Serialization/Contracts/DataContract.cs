/*
 * Builds and holds the type descriptions (TypeInfo) a serializer works from for one root type.
 * Every instance starts from one shared, read-only list of built-in scalar, nullable and array
 * types, which the static constructor makes once. It then adds a few base types and asks the
 * MetadataInterpreter to describe the root type. Further types are described on demand through
 * AddKnownType. The known-types dictionary only gains entries in the constructor and in
 * AddTypeInfo, and every access goes through SyncRoot. A process-wide static cache, keyed by any
 * object the caller picks, lets finished contracts be stored and reused.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts {

    /// <summary>
    /// Represents a serialization contract.
    /// </summary>
    public sealed class DataContract {

        /// <summary>
        /// The sync root.
        /// </summary>
        public readonly object SyncRoot = new object();

        /// <summary>
        /// Contains a list of primitive types.
        /// </summary>
        private readonly static IList<TypeInfo> Primitives;

        /// <summary>
        /// Contains a collection of contracts grouped by user defined key.
        /// </summary>
        static Dictionary<object, DataContract> s_Cache = new Dictionary<object, DataContract>();

        /// <summary>
        /// Holds a information about known types.
        /// </summary>
        private Dictionary<Type, TypeInfo> InternalKnownTypes;

        /// <summary>
        /// Gets the root type info.
        /// </summary>
        public TypeInfo Root { get; private set; }

        /// <summary>
        /// Gets the known types.
        /// </summary>
        public ICollection<TypeInfo> KnownTypes { get { return InternalKnownTypes.Values; } }

        /// <summary>
        /// Gets the metadata interpreter.
        /// </summary>
        public MetadataInterpreter Interpreter { get; private set; }

        /// <summary>
        /// Gets the descriptor.
        /// </summary>
        public MetadataDescriptor Descriptor { get; private set; }

        /// <summary>
        /// Initializes the <see cref="DataContract"/> class.
        /// </summary>
        static DataContract() {

            // Every built-in type gets the same shape: it is marked built-in and ISerializable,
            // and its other flags come straight from reflection. For int?, the Nullable<> check
            // makes IsNullable true while IsReference stays false because it is a value type; for
            // string, IsClass gives IsNullable true and IsReference true.
            Converter<Type, TypeInfo> converter = (t) => {

                // CanBeInstantiated is false only for abstract or interface types, and none of the
                // listed types is either.
                TypeInfo result = new TypeInfo(t) {
                    Name = t.Name,
                    IsBuiltIn = true,
                    IsISerializable = true,
                    IsArray = t.IsArray,
                    IsPrimitive = t.IsPrimitive,
                    IsReference = !t.IsValueType,
                    IsNullable = (t.IsClass || (t.IsGenericType && ((t.GetGenericTypeDefinition() == typeof(Nullable<>))))),
                    IsValueType = t.IsValueType,
                    CanBeInstantiated = !(t.IsAbstract || t.IsInterface),
                };

                return result;
            };

            // Each scalar appears in three forms: the plain type, its Nullable form (string has
            // none, being a reference type) and its one-dimensional array. That gives 18 plain, 17
            // nullable and 18 array types, 53 in all.
            Type[] primitives = new Type[] {
                typeof(byte),
                typeof(decimal),
                typeof(double),
                typeof(float),
                typeof(short),
                typeof(int),
                typeof(long),
                typeof(sbyte),
                typeof(ushort),
                typeof(uint),
                typeof(ulong),
                typeof(bool),
                typeof(char),
                typeof(DateTime),
                typeof(TimeSpan),
                typeof(DateTimeOffset),
                typeof(Guid),
                typeof(string),
                typeof(byte?),
                typeof(decimal?),
                typeof(double?),
                typeof(float?),
                typeof(short?),
                typeof(int?),
                typeof(long?),
                typeof(sbyte?),
                typeof(ushort?),
                typeof(uint?),
                typeof(ulong?),
                typeof(bool?),
                typeof(char?),
                typeof(DateTime?),
                typeof(TimeSpan?),
                typeof(DateTimeOffset?),
                typeof(Guid?),
                typeof(byte[]),
                typeof(decimal[]),
                typeof(double[]),
                typeof(float[]),
                typeof(short[]),
                typeof(int[]),
                typeof(long[]),
                typeof(sbyte[]),
                typeof(ushort[]),
                typeof(uint[]),
                typeof(ulong[]),
                typeof(bool[]),
                typeof(char[]),
                typeof(DateTime[]),
                typeof(TimeSpan[]),
                typeof(DateTimeOffset[]),
                typeof(Guid[]),
                typeof(string[])
                };

            // The ReadOnlyCollection wrapper keeps the shared list from being changed, and every
            // contract adds these same TypeInfo instances to its dictionary rather than new ones.
            Primitives = new ReadOnlyCollection<TypeInfo>(Array.ConvertAll<Type, TypeInfo>(primitives, converter));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataContract"/> class.
        /// </summary>
        /// <param name="rootType">Type of contract root.</param>
        /// <param name="interpreter">Contract interpreter.</param>
        /// <param name="descriptor">The <see cref="MetadataDescriptor"/> describing a <see cref="DataContract"/> metadata.</param>
        public DataContract(Type rootType, MetadataInterpreter interpreter, MetadataDescriptor descriptor) {

            // All three arguments are checked up front because the constructor itself runs the
            // interpreter with the descriptor on the root type before returning.
            if (rootType == null) {
                throw new ArgumentNullException("contractedObject");
            }

            if (interpreter == null) {
                throw new ArgumentNullException("interpreter");
            }

            if (descriptor == null) {
                throw new ArgumentNullException("descriptor");
            }

            // With 53 built-in entries, the initial capacity is 73, which leaves room for about
            // twenty more types before the dictionary has to grow.
            this.InternalKnownTypes = new Dictionary<Type, TypeInfo>(DataContract.Primitives.Count + 20);
            this.Interpreter = interpreter;
            this.Descriptor = descriptor;

            // Keys come from GetNativeType on each shared TypeInfo, and no type appears twice in
            // the list, so Add cannot hit a duplicate here.
            for (int i = 0; i < DataContract.Primitives.Count; ++i) {

                this.InternalKnownTypes.Add(
                    DataContract.Primitives[i].GetNativeType(),
                    DataContract.Primitives[i]
                    );
            }

            // These base types go through the interpreter rather than the built-in list, and they
            // are added before the root so they are already present when the root type is
            // described.
            this.AddKnownType(typeof(object));
            this.AddKnownType(typeof(object[]));
            this.AddKnownType(typeof(ValueType));
            this.AddKnownType(typeof(Enum));

            // Root holds whatever the interpreter returns; this line does not add it to the
            // dictionary itself.
            this.Root = this.Interpreter.Interpret(this, this.Descriptor, rootType);
        }

        /// <summary>
        /// Adds known type.
        /// </summary>
        /// <param name="contractedType">Known type to add.</param>
        /// <returns>A <see cref="TypeInfo"/> associated with added type.</returns>
        public TypeInfo AddKnownType(Type contractedType) {

            TypeInfo result = null;

            // The lookup and the interpreter call share one lock, so two threads cannot both find
            // a type missing and describe it at once. Monitor locks are re-entrant, so an
            // interpreter that calls back into AddTypeInfo or AddKnownType on the same thread does
            // not deadlock.
            lock (this.SyncRoot) {

                if (InternalKnownTypes.TryGetValue(contractedType, out result)) {
                    return result;
                }

                // The new TypeInfo is returned but not stored by this method; a later lookup finds
                // the type only if it was recorded through AddTypeInfo.
                result = this.Interpreter.Interpret(this, this.Descriptor, contractedType);
            }

            return result;
        }

        /// <summary>
        /// Gets the type info associated with specified type.
        /// </summary>
        /// <param name="contractedType">The type to search.</param>
        /// <returns>The requested <see cref="TypeInfo"/>.</returns>
        public TypeInfo GetKnownType(Type contractedType) {

            TypeInfo result;

            lock (this.SyncRoot) {

                // TryGetKnownType takes the same lock again, which the owning thread is allowed to
                // do. A miss raises ArgumentException with a localized message naming the type,
                // and nothing is interpreted.
                if (!TryGetKnownType(contractedType, out result)) {

                    throw new ArgumentException(Loc.GetString("Exception_TypeDescriptionNotFound", contractedType), "contractedType");
                }
            }

            return result;
        }

        /// <summary>
        /// Adds known types.
        /// </summary>
        /// <param name="contractedTypes">List of known types to add.</param>
        /// <returns>A list of <see cref="TypeInfo"/> structures representing updated types.</returns>
        public TypeInfo[] AddKnownTypes(params Type[] contractedTypes) {

            // The cast selects the IList<Type> overload instead of calling this params overload
            // again, and an explicit null array reaches that overload's null check.
            return this.AddKnownTypes((IList<Type>)contractedTypes);
        }

        /// <summary>
        /// Adds known types.
        /// </summary>
        /// <param name="contractedTypes">List of known types to add.</param>
        /// <returns>A list of <see cref="TypeInfo"/> structures representing updated types.</returns>
        public TypeInfo[] AddKnownTypes(IList<Type> contractedTypes) {

            if (contractedTypes == null) {
                throw new ArgumentNullException("contractedTypes");
            }

            // Results keep the input order, one entry per input element, and a type that is
            // already known returns its existing TypeInfo.
            TypeInfo[] results = new TypeInfo[contractedTypes.Count];

            for (int i = 0; i < contractedTypes.Count; ++i) {
                results[i] = this.AddKnownType(contractedTypes[i]);
            }

            return results;
        }

        /// <summary>
        /// Attempts to get a type info of known type.
        /// </summary>
        /// <param name="contractedType">Known type to lookup an associated type info object for.</param>
        /// <param name="result">The located <see cref="TypeInfo"/>.</param>
        /// <returns>True if this instance of <see cref="DataContract"/> indeed contains the type info object for a specified type.</returns>
        public bool TryGetKnownType(Type contractedType, out TypeInfo result) {

            lock (this.SyncRoot) {

                return InternalKnownTypes.TryGetValue(contractedType, out result);
            }
        }

        /// <summary>
        /// Adds the type info to known types.
        /// </summary>
        /// <param name="contactedType">The key of type mapping.</param>
        /// <param name="info">Associated info.</param>
        internal void AddTypeInfo(Type contactedType, TypeInfo info) {

            lock (this.SyncRoot) {

                // A type that is already present keeps its first TypeInfo, and the new one is
                // ignored rather than replacing it or throwing.
                if (this.InternalKnownTypes.ContainsKey(contactedType)) {
                    return;
                }

                this.InternalKnownTypes.Add(contactedType, info);
            }
        }

        /// <summary>
        /// Retrieves the specified contract from cache.
        /// </summary>
        /// <param name="cacheKey">The user defined key.</param>
        /// <returns>The requested <see cref="DataContract"/> or <see langword="null"/> if requested information was not found.</returns>
        public static DataContract RetrieveFromCache(object cacheKey) {

            // The static cache lives for the whole process and is shared by all contracts, so each
            // access locks on the dictionary itself.
            if (cacheKey == null) {
                throw new ArgumentNullException("cacheKey");
            }

            lock (s_Cache) {

                DataContract result = null;
                // A miss leaves result null, and that null is returned as is.
                s_Cache.TryGetValue(cacheKey, out result);
                return result;
            }
        }

        /// <summary>
        /// Caches the specified contract.
        /// </summary>
        /// <param name="cacheKey">The user defined key to cache at.</param>
        /// <param name="contract">The contract to cache.</param>
        public static void Cache(object cacheKey, DataContract contract) {

            if (cacheKey == null) {
                throw new ArgumentNullException("cacheKey");
            }

            if (contract == null) {
                throw new ArgumentNullException("contract");
            }

            lock (s_Cache) {

                // Caching under an existing key replaces the earlier contract; the old entry is
                // removed first because Dictionary.Add throws on a duplicate key.
                if (s_Cache.ContainsKey(cacheKey)) {

                    s_Cache.Remove(cacheKey);
                }

                s_Cache.Add(cacheKey, contract);
            }
        }
    }
}
