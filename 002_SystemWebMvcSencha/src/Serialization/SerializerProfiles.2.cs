/*
 * Supplies two ready-made ISerializerProfile instances whose ApplyTo sets the same eight switches
 * on a JsonSerializer. Strict turns every switch off. Default turns all of them on except
 * IgnoreCustomSerialization, which both profiles leave false. A profile only assigns properties,
 * so applying one after another overwrites every switch and the later call decides. Strict is
 * readonly, while Default is a writable static field that any code can replace for all later users
 * of SerializerProfiles.Default.
 */
using System;
using System.Linq;

namespace System.Web.Mvc.Sencha.Serialization {
    /// <summary>
    ///  Represents a collection of options to choose for initializing a <see cref="JsonSerializer"/>.
    /// </summary>
    public class SerializerProfiles {
        #region Predefined profiles
        /// <summary>
        /// Gets a collection of options with the most strict JSON specification.
        /// </summary>
        public static readonly ISerializerProfile Strict = new StrictSerializerProfile();

        /// <summary>
        /// Gets a collection of options with some options from CLR and Silverlight serialization.
        /// </summary>
        public static ISerializerProfile Default = new DefaultSerializerProfile();

        /// <summary>
        /// Represents a collection of options with the most strict JSON specification.
        /// </summary>
        public class StrictSerializerProfile : ISerializerProfile {
            /// <summary>
            /// Applies a collection of options to a <see cref="JsonSerializer"/>.
            /// </summary>
            /// <param name="serializer">The serializer.</param>
            public void ApplyTo(JsonSerializer serializer) {
                // when we need to serialize unknown instace, first look if type
                // contains public static abstract method CustomInitialize and if we need to serialize with.
                serializer.IgnoreCustomSerialization = false;

                // This option must be disabled. We don't need de typeinfo in the output.
                serializer.AutoTypeDetection = false;

                // IF this property is set, we delegate the transformation of the input into the
                // a descriptive type, not into an array.
                serializer.ArrayInterchange = false;

                // This option let's you serialize/deserialize Boolean/Number values using a
                // string representation, otherwise you'll need to use como JS/CLR primitives.
                serializer.StringInterchange = false;

                // This option set's how to behaive when we need to deserialize a key/value pair but 
                // there's no descriptive type.
                serializer.SkipUnknownMember = false;

                // Skips serializing unaccessible members
                serializer.SkipUnaccessibleMembers = false;

                // This option set's if we need to serialize the typeinfo
                serializer.SerializeAnyType = false;

                // Used for serialize a byte array as a base64 string
                serializer.SerializeByteArrayAsBase64 = false;
            }
        }

        /// <summary>
        /// Represents a collection of options with some options from CLR and Silverlight serialization.
        /// </summary>
        public class DefaultSerializerProfile : ISerializerProfile {
            /// <summary>
            /// Applies a collection of options to a <see cref="JsonSerializer"/>.
            /// </summary>
            /// <param name="serializer">The serializer.</param>
            public void ApplyTo(JsonSerializer serializer) {
                // when we need to serialize unknown instace, first look if type
                // contains public static abstract method CustomInitialize and if we need to serialize with.
                serializer.IgnoreCustomSerialization = false;

                // This is the one switch set here without a comment of its own. Strict sets it
                // false with the note that type information is not wanted in the output, so
                // turning it on here, together with SerializeAnyType below, lets JSON written
                // under this profile differ in shape from Strict's.
                serializer.AutoTypeDetection = true;

                // IF this property is set, we delegate the transformation of the input into the
                // a descriptive type, not into an array.
                serializer.ArrayInterchange = true;

                // This option let's you serialize/deserialize Boolean/Number values using a
                // string representation, otherwise you'll need to use como JS/CLR primitives.
                serializer.StringInterchange = true;

                // This option set's how to behaive when we need to deserialize a key/value pair but 
                // there's no descriptive type.
                serializer.SkipUnknownMember = true;

                // Skips serializing unaccessible members
                serializer.SkipUnaccessibleMembers = true;

                // This option set's if we need to serialize the typeinfo
                serializer.SerializeAnyType = true;

                // Used for serialize a byte array as base64
                serializer.SerializeByteArrayAsBase64 = true;
            }
        }
        #endregion
    }
}
