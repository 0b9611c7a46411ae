/*
 * Provides two ready-made sets of JsonSerializer options. Strict turns off every listed option,
 * while Default turns them all on except IgnoreCustomSerialization, which both leave false.
 */
namespace System.Web.Mvc.Sencha.Serialization
{
	public class SerializerProfiles
	{
		public class StrictSerializerProfile : ISerializerProfile
		{
			public void ApplyTo(JsonSerializer serializer)
			{
				serializer.IgnoreCustomSerialization = false;
				serializer.AutoTypeDetection = false;
				serializer.ArrayInterchange = false;
				serializer.StringInterchange = false;
				serializer.SkipUnknownMember = false;
				serializer.SkipUnaccessibleMembers = false;
				serializer.SerializeAnyType = false;
				serializer.SerializeByteArrayAsBase64 = false;
			}
		}

		public class DefaultSerializerProfile : ISerializerProfile
		{
			public void ApplyTo(JsonSerializer serializer)
			{
				serializer.IgnoreCustomSerialization = false;
				serializer.AutoTypeDetection = true;
				serializer.ArrayInterchange = true;
				serializer.StringInterchange = true;
				serializer.SkipUnknownMember = true;
				serializer.SkipUnaccessibleMembers = true;
				serializer.SerializeAnyType = true;
				serializer.SerializeByteArrayAsBase64 = true;
			}
		}

		public static readonly ISerializerProfile Strict = new StrictSerializerProfile();
		/// <summary>
		/// Unlike Strict, Default is not readonly, so assigning another profile here changes what
		/// every later reader of SerializerProfiles.Default receives.
		/// </summary>
		public static ISerializerProfile Default = new DefaultSerializerProfile();
	}

}
