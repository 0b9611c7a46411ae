/*
 * Supporting routines for JsonSerializer. They resolve CLR types to contract type infos, adding
 * types when allowed, and promote a base contract to a heir by member name. They also classify
 * types as collections or dictionaries, convert strings to arbitrary types and create instances.
 * Finally, they turn the ArrayList and Dictionary<string, object> built during reading into the
 * collection or dictionary type that was asked for.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization.Contracts;


using ContractTypeInfo=System.Web.Mvc.Sencha.Serialization.Contracts.TypeInfo;

namespace System.Web.Mvc.Sencha.Serialization
{
    public partial class JsonSerializer
    {
        /// <summary>
        /// By-ref and pointer types are reduced to their element type before lookup. A type missing
        /// from the contract throws unless SerializeAnyType is set, in which case it is added. A
        /// null type gives null.
        /// </summary>
        private ContractTypeInfo GetKnownType(Type type)
        {
            if (type == null) return null;
            if (type.IsByRef || type.IsPointer) type = type.GetElementType();

            if (IsDynamic(type)) return AddKnownType(type);

            ContractTypeInfo contract;
            if (!m_contract.TryGetKnownType(type, out contract))
            {
                if (SerializeAnyType) return AddKnownType(type);
                throw new SerializationException(Loc.GetString("Exception_UnknownTypeMet", type));
            }
            
            return contract;
        }

        private ContractTypeInfo AddKnownType(Type type)
        {
            if (type == null) return null;
            if (type.IsByRef || type.IsPointer) type = type.GetElementType();
            return m_contract.AddKnownType(type);
        }

        /// <summary>
        /// Looks through the contract's Heirs for those that declare the member name. Exactly one
        /// match is returned. None gives null, which makes ReadObject stop searching. More than one
        /// throws AmbiguousMatchException, naming the base type and every candidate.
        /// </summary>
        private ContractTypeInfo PromoteByMember(ContractTypeInfo typeContract, string memberName)
        {
            List<ContractTypeInfo> promotedContracts = new List<ContractTypeInfo>();
            foreach (var heir in typeContract.Heirs)
            {
                if (heir.Members.Contains(memberName, false))
                    promotedContracts.Add(heir);
            }

            if (promotedContracts.Count > 1)
            {
                throw new AmbiguousMatchException(Loc.GetString("Exception_AmbiguousMatch", typeContract.Name, String.Join(", ", promotedContracts.ConvertAll((t) => t.Name).ToArray()), memberName));
            }
            
            if (promotedContracts.Count == 1)
            {
                return promotedContracts[0];
            }

            return null;
        }


        private static bool IsDynamic(Type type)
        {
            return false;
        }
        
        private static bool IsDynamic(object instance)
        {
            return false;
        }

        private static bool IsArray(Type type)
        {
            return type.IsArray;
        }

        /// <summary>
        /// True only for types that are or implement IEnumerable&lt;T&gt;. A non-generic collection
        /// such as ArrayList does not count here.
        /// </summary>
        private static bool IsCollection(Type type)
        {
            Type itemType = null;
            return IsEnumerable(type, out itemType);
        }

        /// <summary>
        /// The type itself is checked first because GetInterfaces on an interface type does not
        /// include that interface. If several IEnumerable&lt;T&gt; are implemented, the first one
        /// GetInterfaces returns sets the element type. For Dictionary&lt;K,V&gt;, the element type
        /// is KeyValuePair&lt;K,V&gt;.
        /// </summary>
        private static bool IsEnumerable(Type type, out Type elementType)
        {
            elementType = null;
            if (type.IsGenericType && !type.IsGenericTypeDefinition &&
                type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                elementType = type.GetGenericArguments()[0];
                return true;
            }

            foreach (var @interface in type.GetInterfaces())
            {
                if (@interface.IsGenericType && !@interface.IsGenericTypeDefinition &&
                    @interface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    elementType = @interface.GetGenericArguments()[0];
                    return true;
                }
            }

            return false;
        }

        private static bool IsDictionary(Type dictionaryType)
        {
            return (typeof(IDictionary).IsAssignableFrom(dictionaryType) ||
                dictionaryType.IsInstantiationOf(typeof(IDictionary<,>)));
        }

        /// <summary>
        /// Returns null for types that implement no IEnumerable&lt;T&gt;.
        /// </summary>
        private static Type GetElementType(Type type)
        {
            Type elementType = null;
            IsEnumerable(type, out elementType);
            return elementType;
        }


        /// <summary>
        /// Tries a chain of conversions in turn. Enums are parsed case-insensitively, so "red"
        /// gives Color.Red. IConvertible targets go through string.ToType with the formatter, so
        /// "42" with the invariant culture gives 42. After that come a TypeConverter, a static
        /// Parse(string, IFormatProvider), a static Parse(string) and a string constructor. When
        /// none applies, it throws FormatException.
        /// </summary>
        public static object ConvertToObject(String valueToConvert, Type valueType, IFormatProvider formatter)
        {

            if (valueType == null)
                throw new ArgumentNullException("valueType");

            if (formatter == null)
                formatter = CultureInfo.InvariantCulture;


            // A null string gives null only for a by-ref target type. For any other target it
            // throws.
            if (valueType.IsByRef && valueToConvert == null)
                return null;

            if (valueToConvert == null)
                throw new ArgumentNullException("valueToConvert");

            if (valueType == typeof(string))
                return valueToConvert;


            if (valueType.IsEnum)
                return Enum.Parse(valueType, valueToConvert, true);

            // The check is on the target type's interfaces. Guid and TimeSpan do not implement
            // IConvertible, so they reach the TypeConverter step.
            if (Array.IndexOf(valueType.GetInterfaces(), typeof(IConvertible)) != -1)
                return ((IConvertible)valueToConvert).ToType(valueType, formatter);

            TypeConverter cvt = TypeDescriptor.GetConverter(valueType);
            if (cvt.CanConvertFrom(typeof(string)))
                return cvt.ConvertFrom(valueToConvert);

            MethodInfo parse = valueType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, CallingConventions.Any, new Type[] { typeof(String), typeof(IFormatProvider) }, null);
            if (parse != null)
                return parse.Invoke(null, new Object[] { valueToConvert, formatter });

            parse = valueType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, CallingConventions.Any, new Type[] { typeof(String) }, null);
            if (parse != null)
                return parse.Invoke(null, new Object[] { valueToConvert });

            ConstructorInfo ctor = valueType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(String) }, null);
            if (ctor != null)
                return ctor.Invoke(new Object[] { valueToConvert });

            throw new FormatException(Loc.GetString("Exception_UnableToParseValue", valueToConvert, valueType.FullName));
        }

        /// <summary>
        /// TargetInvocationException and MemberAccessException, including its subclasses such as
        /// MethodAccessException, are wrapped in a SerializationException that keeps the original
        /// as its inner exception. Other exceptions propagate unchanged.
        /// </summary>
        private object CreateInstance(Type objectType, params object[] args)
        {
            Exception exception = null;
            try
            {
                return Activator.CreateInstance(objectType, args);
            }
            catch (TargetInvocationException ex1)
            {
                exception = ex1;
            }
            catch (MethodAccessException ex2)
            {
                exception = ex2;
            }
            catch (MemberAccessException ex3)
            {
                exception = ex3;
            }
            throw new SerializationException(Loc.GetString("Exception_TypeInstanceCreationFailed", objectType), exception);
        }


        /// <summary>
        /// A plain object target returns the string-keyed dictionary itself. IDictionary becomes a
        /// Hashtable. IDictionary&lt;K,V&gt; and Dictionary&lt;K,V&gt; become a new
        /// Dictionary&lt;K,V&gt; behind a GenericDictionaryWrap. Any other type is instantiated,
        /// and wrapped if it is a generic dictionary. Keys go through Convert.ChangeType, so "7"
        /// becomes 7 for an int key.
        /// </summary>
        private object PopulateDictionary(Type dictionaryType, Type keyType, Dictionary<string, object> source)
        {
            object target = null;
            object result = null;

            if (dictionaryType == typeof(object))
            {
                return source;
            }

            if (dictionaryType == typeof(IDictionary))
            {
                target = new Hashtable();
            }
            else if (dictionaryType.IsGenericType)
            {
                if (dictionaryType.GetGenericTypeDefinition() == typeof(IDictionary<,>) ||
                    dictionaryType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    dictionaryType = typeof(Dictionary<,>).MakeGenericType(dictionaryType.GetGenericArguments());
                    target = GenericDictionaryWrap.Create(result = CreateInstance(dictionaryType));
                }
            }

            if (target == null)
            {
                target = CreateInstance(dictionaryType);
                if (dictionaryType.IsInstantiationOf(typeof(IDictionary<,>)))
                {
                    target = GenericDictionaryWrap.Create(result = target);
                }
            }

            if (target is IDictionary)
            {
                var dicTo = target as IDictionary;
                foreach (var keyMember in source)
                {
                    object key = Convert.ChangeType(keyMember.Key, keyType, NumberFormat);
                    dicTo[key] = keyMember.Value;
                }
                return dicTo;
            }

            if (target is GenericDictionaryWrap)
            {
                var dicTo = target as GenericDictionaryWrap;
                foreach (var keyMember in source)
                {
                    object key = Convert.ChangeType(keyMember.Key, keyType, NumberFormat);
                    dicTo[key] = keyMember.Value;
                }
                // Returns the underlying dictionary that was created, not the wrapper around it.
                return result;
            }

            throw new SerializationException(Loc.GetString("Exception_CantPopulateDictionary", dictionaryType));
        }

        /// <summary>
        /// Interface targets (IEnumerable, IList, ICollection and their generic forms over the
        /// element type) are turned into element arrays. Other types get the first one-parameter
        /// constructor that accepts one of those types or the target type itself. Failing that,
        /// items are added one by one. For example, List&lt;int&gt; is built through its
        /// IEnumerable&lt;int&gt; constructor.
        /// </summary>
        private object PopulateArray(Type arrayType, Type elementType, ArrayList items)
        {
            Type enumerableType = typeof(IEnumerable);
            Type listType = typeof(IList);
            Type collectionType = typeof(ICollection);
            Type enumerableGenericType = typeof(IEnumerable<>).MakeGenericType(elementType);
            Type listGenericType = typeof(IList<>).MakeGenericType(elementType);
            Type collectionGenericType = typeof(ICollection<>).MakeGenericType(elementType);

            if ((arrayType == enumerableGenericType) || (arrayType == listGenericType) || (arrayType == collectionGenericType) ||
                (arrayType == enumerableType) || (arrayType == listType) || (arrayType == collectionType))
            {
                arrayType = elementType.MakeArrayType();
            }

            if (arrayType.IsArray)
            {
                // ArrayList.ToArray(elementType) creates a typed array, so each item must be of
                // that element type.
                return items.ToArray(elementType);
            }

            foreach (ConstructorInfo ci in arrayType.GetConstructors())
            {
                ParameterInfo[] parameters = ci.GetParameters();
                if (parameters.Length == 1)
                {
                    var paramType = parameters[0].ParameterType;
                    if (paramType == enumerableType || paramType == listType || paramType == collectionType ||
                        paramType == enumerableGenericType || paramType == listGenericType || paramType == collectionGenericType ||
                        paramType == arrayType)
                    {
                        return ci.Invoke(new object[] { items.ToArray(elementType) });
                    }
                }
            }


            object result = CreateInstance(arrayType);

            // Non-generic collections receive their items through IList.Add.
            if (result is ICollection)
            {
                var targetList = result as IList;
                for (int i = 0; i < items.Count; i++)
                {
                    targetList.Add(items[i]);
                }
                return targetList;
            }

            // An Add(object) method is preferred. An Add that takes the element type is the
            // fallback, and a type with neither throws.
            var method = arrayType.GetMethod("Add", AddSig);
            object[] parameters1 = new object[1];

            if (method == null)
            {
                method = arrayType.GetMethod("Add", new Type[] { elementType });
            }

            if (method == null)
            {
                throw new SerializationException(Loc.GetString("Exception_ArrayTypeDoesNotContainsAddMethod", arrayType));
            }

            for (int i = 0; i < items.Count; i++)
            {
                parameters1[0] = items[i];
                method.Invoke(result, parameters1);
            }

            return result;
        }
    }
}
