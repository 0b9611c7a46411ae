using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

namespace Lannera.Serialization.Contracts
{
    /// <summary>
    /// Represents a static memory cache of <see cref="DataContract" /> instances created from type metadata.
    /// </summary>
    internal static class DataContractCache
    {
        private static readonly IList<TypeInfo> s_Primitives;
        private static readonly ReaderWriterLockCache<object, DataContract> s_Cache;
        private static readonly DataContract s_DefaultContract;

        /// <summary>
        /// Gets the default <see cref="DataContract" />.
        /// </summary>
        /// <value>
        /// The default <see cref="DataContract" />.
        /// </value>
        public static DataContract DefaultContract
        {
            get { return s_DefaultContract; }
        }

        /// <summary>
        /// Initializes the <see cref="DataContractCache" /> class.
        /// </summary>
        static DataContractCache()
        {
            s_Cache = new ReaderWriterLockCache<object, DataContract>(100);

            #region Initialize primitive types

            Converter<Type, TypeInfo> converter = delegate(Type t)
            {
                return new TypeInfo(t)
                {
                    Name = t.Name,
                    TypeFullName = t.FullName,
                    IsBuiltIn = !t.IsArray,
                    IsSerializable = true,
                    IsArray = t.IsArray,
                    IsPrimitive = (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>) ? Nullable.GetUnderlyingType(t) : t).IsPrimitive,
                    IsReferenceType = !t.IsValueType,
                    IsNumeric = (Array.IndexOf(TypeInfo.Numbers, t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>) ? Nullable.GetUnderlyingType(t) : t) != -1),
                    IsObjectType = (t == typeof(object)),
                    IsNullable = (t.IsClass || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))),
                    IsValueType = t.IsValueType,
                    IsEnumerable = t.IsArray,
                };
            };

            Type[] knownTypes = new[] {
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
                typeof(string[])};

            s_Primitives = Array.AsReadOnly(Array.ConvertAll(knownTypes, converter));

            #endregion

            s_DefaultContract = new DataContract();
            s_DefaultContract.AddKnownType(typeof(object[]));
            s_DefaultContract.AddKnownType(typeof(ValueType));
            s_DefaultContract.AddKnownType(typeof(Enum));

            for (int index = 0; index < s_Primitives.Count; index++)
            {
                TypeInfo info = s_Primitives[index];
                Type baseType = info.GetClrType().BaseType ?? typeof(object);
                info.BaseType = s_DefaultContract.AddKnownType(baseType);
                if (baseType != typeof(object))
                {
                    s_DefaultContract.AddTypeHeir(info.BaseType, info);
                }
                s_DefaultContract.AddTypeInfo(info);
            }

            s_DefaultContract.AddKnownType(typeof(IJsonSerializable));
            s_DefaultContract.AddKnownType(typeof(byte[]));
            s_DefaultContract.AddKnownType(typeof(System.Collections.IDictionary));
            s_DefaultContract.AddKnownType(typeof(System.Collections.IEnumerable));
            s_DefaultContract.AddKnownType(typeof(IDictionary<string, object>));
            s_DefaultContract.AddKnownType(typeof(System.IO.Stream));
        }

        /// <summary>
        /// Gets the object of the given cache key from the cache.
        /// </summary>
        /// <param name="cacheKey">An object that will be used as key while caching.</param>
        /// <returns>The object that was cached under the key; <see langword="null" /> if there was no object cached under the key.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="cacheKey"/> is <see langword="null"/>.</exception>
        public static DataContract FetchFromCache(object cacheKey)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException("cacheKey");
            }
            DataContract contract = s_Cache.FetchValueOrDefault(cacheKey);
            return contract;
        }

        /// <summary>
        /// Caches the specified <paramref name="contract" /> with the specified <paramref name="cacheKey" />.
        /// </summary>
        /// <param name="cacheKey">An object that will be used as key while caching.</param>
        /// <param name="contract">The object will be cached with the specified <paramref name="cacheKey" />.</param>
        /// <exception cref="ArgumentNullException">
        ///   <para><paramref name="cacheKey"/> is <see langword="null"/>.</para>
        ///   <para>-or-</para>
        ///   <para><paramref name="contract"/> is <see langword="null"/>.</para>
        /// </exception>
        public static void PutInCache(object cacheKey, DataContract contract)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException("cacheKey");
            }
            if (contract == null)
            {
                throw new ArgumentNullException("contract");
            }
            s_Cache.ExchangeValue(cacheKey, contract);
        }

        /// <summary>
        /// Gets the data contract previously created with.
        /// </summary>
        /// <param name="cacheKey">An object that will be used as key while caching.</param>
        /// <param name="creator">A data contract creator function that will be used, if there isn't data contract with specified <paramref name="cacheKey" />.</param>
        /// <returns>A new or already cached data contract created by the <see cref="DataContract" />.</returns>
        /// <exception cref="ArgumentNullException">
        ///   <para><paramref name="cacheKey"/> is <see langword="null"/>.</para>
        ///   <para>-or-</para>
        ///   <para><paramref name="creator"/> is <see langword="null"/>.</para>
        /// </exception>
        public static DataContract FetchOrCreate(object cacheKey, Func<DataContract> creator)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException("cacheKey");
            }
            if (creator == null)
            {
                throw new ArgumentNullException("creator");
            }

            return s_Cache.FetchOrCreateValue(cacheKey, creator);
        }
    }
}
