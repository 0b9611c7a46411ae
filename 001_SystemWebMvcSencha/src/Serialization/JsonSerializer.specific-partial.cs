/*
 * Holds the static type tables that classify values while reading and writing. Also holds the
 * explicit ISerializationContext members through which IJsonSerializable types reach the hierarchy
 * stack and make nested reads or writes, which work only while a top-level call is running.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Mvc.Sencha.Serialization.Contracts;

using Numeric = System.Double;
using ContractTypeInfo = System.Web.Mvc.Sencha.Serialization.Contracts.TypeInfo;

#endregion

namespace System.Web.Mvc.Sencha.Serialization
{
    public partial class JsonSerializer : ISerializationContext
    {
        /// <summary>
        /// These types are handled as single values by WritePrimitive and ReadPrimitive, never as
        /// objects. Stream and Uri are included, so each becomes one string.
        /// </summary>
        private static readonly Type[] Primitives = new Type[]
        {
            typeof(byte),
            typeof(decimal),
            typeof(double),
            typeof(short),
            typeof(int),
            typeof(long),
            typeof(sbyte),
            typeof(float),
            typeof(ushort),
            typeof(uint),
            typeof(bool),
            typeof(char),
            typeof(DateTime),
            typeof(DateTimeOffset),
            typeof(Guid),
            typeof(String),
            typeof(TimeSpan),
            typeof(ulong),
            typeof(Stream),
            typeof(Uri),
        };

        /// <summary>
        /// Primitive types written as JSON number tokens. Other primitives, apart from bool and
        /// DateTime, are written as strings.
        /// </summary>
        private static readonly Type[] Numbers = new Type[]
        {
            typeof(byte),
            typeof(sbyte),
            typeof(sbyte),
            typeof(decimal),
            typeof(float),
            typeof(double),
            typeof(short),
            typeof(int),
            typeof(long),
            typeof(ushort),
            typeof(uint),
            typeof(ulong),
        };

        /// <summary>
        /// The parameter list used when PopulateArray looks up an Add(object) method.
        /// </summary>
        private static readonly Type[] AddSig = new Type[] { typeof(object) };


        #region ISerializationContext Members

        ICollection ISerializationContext.Hierarchy
        {
            get { return m_hierarchy; }
        }

        /// <summary>
        /// Writes a nested value with the active writer, resolving its type through the contract.
        /// It throws when no top-level WriteObject call is running.
        /// </summary>
        void ISerializationContext.WriteObject(object graph, Type graphType)
        {
            if (m_writer == null) throw new NotSupportedException();
            if (graphType == null) throw new ArgumentNullException("graphType");
            Write(graph, GetKnownType(graphType));
        }

        /// <summary>
        /// Reads a nested value with the active reader, as the given type. It throws when no
        /// top-level ReadObject call is running.
        /// </summary>
        object ISerializationContext.ReadObject(Type graphType)
        {
            if (m_reader == null) throw new NotSupportedException();
            if (graphType == null) throw new ArgumentNullException("graphType");
            return Read(GetKnownType(graphType));
        }

        #endregion
    }
}
