using System;

namespace System.Web.Mvc.Sencha.Serialization {
    public enum JsonToken {
        None,
        ArrayBegin,
        ArrayEnd,
        ObjectBegin,
        ObjectEnd,
        Member,
        Number,
        StringLiteral,
        Date,
        Null,
        Boolean,
        Unknown
    }

    public interface IJsonReader {

        JsonToken Token {
            get;
        }

        object Value {
            get;
        }

        /// <summary>
        /// Forwards current pointer to the next element.
        /// Returns false when end of stream is reached
        /// </summary>
        bool ReadNext();
    }
}
