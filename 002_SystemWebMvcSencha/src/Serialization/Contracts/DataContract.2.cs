/*
 * Keeps the set of type descriptions (TypeInfo) a serializer needs for one root type, plus a
 * process-wide cache of such sets. The constructor seeds the table with shared built-in
 * descriptions for primitives, their nullable and array forms and a few base types. It then has
 * the MetadataInterpreter describe the root type using the MetadataDescriptor, passing this
 * contract as an argument. Lookups and additions lock on SyncRoot. RetrieveFromCache and Cache let
 * callers reuse a finished contract under any key they choose.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization.Contracts {
    /// <summary>
    /// Represents a collection of contracted types. This allows serialize/deserialize types.
    /// </summary>
    public sealed class DataContract {
        #region Primitive types
        /// <summary>
        /// Built once and shared: every contract puts these same TypeInfo objects in its table, so
        /// a change to one is seen by all contracts. Flags follow the CLR type: Int32? gets
        /// IsValueType and IsNullable but not IsReference or IsPrimitive; String[] gets IsArray,
        /// IsReference and IsNullable; Decimal, DateTime and String are not IsPrimitive.
        /// </summary>
        private static readonly IList<TypeInfo> Primitives = new System.Collections.ObjectModel.ReadOnlyCollection<TypeInfo>(
            new []{
                // All know builtin supported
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
                
                // Nullable version    
                typeof(Byte?), 
                typeof(Decimal?), 
                typeof(Double?), 
                typeof(Single?), 
                typeof(Int16?), 
                typeof(Int32?), 
                typeof(Int64?), 
                typeof(SByte?), 
                typeof(UInt16?), 
                typeof(UInt32?), 
                typeof(UInt64?), 
                typeof(Boolean?), 
                typeof(Char?), 
                typeof(DateTime?), 
                typeof(TimeSpan?), 
                typeof(DateTimeOffset?), 
                typeof(Guid?), 
                
                // Array version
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
            }.Select<Type, TypeInfo>( (t) =>
                new TypeInfo(t) { 
                    Name = t.Name,
                    IsBuiltIn = true,
                    IsISerializable = true,
                    IsArray = t.IsArray,
                    IsPrimitive = t.IsPrimitive,
                    IsReference = !t.IsValueType,
                    IsNullable = t.IsClass || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>),
                    IsValueType = t.IsValueType,
                    CanBeInstantiated = !t.IsAbstract && !t.IsInterface
                }
            ).ToArray()
        );
        #endregion

        /// <summary>
        /// Shared by all threads and keyed by any object; every access locks on the dictionary
        /// itself.
        /// </summary>
        private static Dictionary<object, DataContract> s_Cache = new Dictionary<object,DataContract>();

        /// <summary>
        /// Per-contract table from CLR type to description, guarded by SyncRoot in the lookup and
        /// add methods.
        /// </summary>
        private Dictionary<Type, TypeInfo> InternalKnownTypes;

        #region Root type
        /// <summary>
        /// Gets the root type.
        /// </summary>
        /// <value>
        /// The root type.
        /// </value>
        /// <remarks>
        /// The root type is the CLR type from where we produce the DataContract.
        /// </remarks>
        public TypeInfo Root { get; private set; }
        #endregion

        /// <summary>
        /// Gets the known_types added by the user.
        /// </summary>
        /// <value>
        /// The known types.
        /// </value>
        /// <remarks>
        /// This property also returns the builtin primitives.
        /// </remarks>
        public ICollection<TypeInfo> KnownTypes {
            // Returns the dictionary's live value collection, not a copy, so types registered
            // later appear in it.
            get {
                return this.InternalKnownTypes.Values;
            }
        }

        /// <summary>
        /// Gets the type interpreter.
        /// </summary>
        /// <value>The interpreter.</value>
        public MetadataInterpreter Interpreter { get; private set; }

        /// <summary>
        /// Gets the metadata descriptor strategy to use in the Type inspection.
        /// </summary>
        /// <value>The descriptor strategy.</value>
        public MetadataDescriptor Descriptor { get; private set; }

        /// <summary>
        /// Because this lock object is public, outside code can hold it around several calls on
        /// this contract to make them one atomic step.
        /// </summary>
        public readonly object SyncRoot = new Object();

        public DataContract(Type rootType, MetadataInterpreter interpreter, MetadataDescriptor descriptor) {
            if (rootType == null)
                throw new ArgumentNullException("contractedObject");

            if (interpreter == null)
                throw new ArgumentNullException("interpreter");

            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            // Sized for the built-ins plus room for added types, so the first additions don't
            // force a resize.
            this.InternalKnownTypes = new Dictionary<Type, TypeInfo>(Primitives.Count + 20);

            this.Interpreter = interpreter;
            this.Descriptor = descriptor;

            // Built-ins go in first, keyed by GetNativeType(), so later lookups for these types
            // return the shared entries.
            for (int i = 0; i < Primitives.Count; i++)
                this.InternalKnownTypes.Add(Primitives[i].GetNativeType(), Primitives[i]);


            // These base types go through AddKnownType, which returns a stored entry when one
            // exists and otherwise calls the interpreter, so Interpreter and Descriptor must
            // already be assigned above.
            AddKnownType(typeof(Object));
            AddKnownType(typeof(Object[]));
            AddKnownType(typeof(ValueType));
            AddKnownType(typeof(Enum));


            // The root is described last, after every built-in entry is in place.
            this.Root = this.Interpreter.Interpret(this, this.Descriptor, rootType);
        }

        /// <summary>
        /// Adds the known type.
        /// </summary>
        /// <param name="contractedType">Type of the contracted.</param>
        /// <returns></returns>
        public TypeInfo AddKnownType(Type contractedType) {
            TypeInfo result = null;

            // The lookup and the interpreter call share one lock, so two threads adding the same
            // type don't interpret it at once; C# locks are re-entrant, so the interpreter,
            // running on this thread, can call the locking methods here without deadlock.
            lock (this.SyncRoot) {
                if (this.InternalKnownTypes.TryGetValue(contractedType, out result))
                    return result;

                // This method returns the interpreter's result without storing it; AddTypeInfo is
                // the method here that inserts entries.
                result = this.Interpreter.Interpret(this, Descriptor, contractedType);
            }

            return result;
        }

        /// <summary>
        /// Gets the known type strict.
        /// </summary>
        /// <param name="contractedType">Type of the contracted.</param>
        /// <returns></returns>
        public TypeInfo GetKnownType(Type contractedType) {
            TypeInfo result;

            // Unlike TryGetKnownType, this throws ArgumentException when the type isn't in the
            // table, with a message from resource "Exception_TypeDescriptionNotFound" formatted
            // with the type.
            lock (SyncRoot) {
                if (!TryGetKnownType(contractedType, out result))
                    throw new ArgumentException(Loc.GetString("Exception_TypeDescriptionNotFound", contractedType), "contractedType");
            }

            return result;
        }

        public TypeInfo[] AddKnownTypes(params Type[] contractedTypes) {
            // Casting the array to IList<Type> selects the other overload instead of calling this
            // one again; a null array throws ArgumentNullException there.
            return AddKnownTypes((IList<Type>)contractedTypes);
        }

        public TypeInfo[] AddKnownTypes(IList<Type> contractedTypes) {
            if (contractedTypes == null)
                throw new ArgumentNullException("contractedTypes");

            TypeInfo[] result = new TypeInfo[contractedTypes.Count];

            // Each type goes through AddKnownType separately, so the results hold one entry per
            // input in input order, duplicates included.
            for (int i = 0; i < contractedTypes.Count; i++)
                result[i] = AddKnownType(contractedTypes[i]);

            return result;
        }

        public bool TryGetKnownType(Type contractedType, out TypeInfo result) {
            lock (SyncRoot) {
                return this.InternalKnownTypes.TryGetValue(contractedType, out result);
            }
        }

        internal void AddTypeInfo(Type contactedType, TypeInfo info) {
            lock (SyncRoot) {
                // First registration wins: a second description for the same type is ignored
                // without error.
                if (this.InternalKnownTypes.ContainsKey(contactedType))
                    return;

                this.InternalKnownTypes.Add(contactedType, info);
            }
        }

        /// <summary>
        /// Returns null when nothing is cached under the key.
        /// </summary>
        public static DataContract RetrieveFromCache(object cacheKey) {
            if (cacheKey == null)
                throw new ArgumentNullException("cacheKey");

            DataContract result;

            lock (s_Cache) {
                result = null;
                DataContract.s_Cache.TryGetValue(cacheKey, out result);

                return result;
            }
        }

        public static void Cache(object cacheKey, DataContract contract) {
            if (cacheKey == null)
                throw new ArgumentNullException("cacheKey");

            if (contract == null)
                throw new ArgumentNullException("contract");

            lock (s_Cache) {
                // Replaces any earlier contract under the same key, so the last call wins.
                if (s_Cache.ContainsKey(cacheKey))
                    s_Cache.Remove(cacheKey);

                s_Cache.Add(cacheKey, contract);
            }
        }
    }
}
