/*
 * Holds two reusable ISerializerProfile settings sets, each pushing eight option flags onto a
 * JsonSerializer through ApplyTo. Strict turns every listed option off. Default turns all of them
 * on except IgnoreCustomSerialization, which both profiles leave false. Neither profile class
 * declares fields, so one instance can be applied to any number of serializers.
 */
namespace System.Web.Mvc.Sencha.Serialization
{
    public class SerializerProfiles
    {
        public static readonly ISerializerProfile Strict      = new StrictSerializerProfile();
        /// <summary>
        /// Not readonly, unlike Strict, so any code can assign another profile here and change what
        /// every later reader of Default gets.
        /// </summary>
        public static ISerializerProfile          Default = new DefaultSerializerProfile();

        public class StrictSerializerProfile : ISerializerProfile
        {

            #region ISerializerProfile Members

            /// <summary>
            /// Sets all eight flags explicitly, so none of them keeps a value left by a profile
            /// applied earlier.
            /// </summary>
            public void ApplyTo(JsonSerializer serializer)
            {
                serializer.IgnoreCustomSerialization = false;
                serializer.AutoTypeDetection         = false;
                serializer.ArrayInterchange          = false;
                serializer.StringInterchange         = false;
                serializer.SkipUnknownMember         = false;
                serializer.SkipUnaccessibleMembers   = false;
                serializer.SerializeAnyType          = false;
                serializer.SerializeByteArrayAsBase64= false;
            }

            #endregion

        }

        public class DefaultSerializerProfile : ISerializerProfile
        {
            #region ISerializerProfile Members

            public void ApplyTo(JsonSerializer serializer)
            {
                serializer.IgnoreCustomSerialization = false;
                serializer.AutoTypeDetection         = true;
                serializer.ArrayInterchange          = true;
                serializer.StringInterchange         = true;
                serializer.SkipUnknownMember         = true;
                serializer.SkipUnaccessibleMembers   = true;
                serializer.SerializeAnyType          = true;
                serializer.SerializeByteArrayAsBase64= true;
            }

            #endregion

        }

    }
}
