/*
 * Declares three contracts around JsonSerializer: profiles that apply settings to a serializer,
 * reading and writing object graphs through text readers and writers, and a context that exposes a
 * Hierarchy collection and reads or writes nested graphs by their type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization {
    public interface ISerializerProfile {
        void ApplyTo(JsonSerializer serializer);
    }

    public interface ISupportTextSerialization {
        object ReadObject(TextReader input);
        void WriteObject(TextWriter output, object graph);
    }

    public interface ISerializationContext {
        ICollection Hierarchy { get; }
        void WriteObject(object graph, Type graphType);
        object ReadObject(Type graphType);
    }

}
