/*
 * Copies the settings of an OutputCacheAttribute into read-only properties so action and
 * controller descriptions can carry caching data without holding the attribute; a null attribute
 * throws.
 */
namespace Lannera.Direct.Api
{
	using System;
	using System.Web.Mvc;
	using System.Web.UI;
	using Lannera.Serialization;	

	public class CacheParameters 
	{
		public string CacheProfile
		{
			get;
			private set;
		}

		public int Duration
		{
			get;
			private set;
		}

		public OutputCacheLocation Location
		{
			get;
			private set;
		}

		public bool NoStore
		{
			get;
			private set;
		}

		public string SqlDependency
		{
			get;
			private set;
		}

		public string VaryByContentEncoding
		{
			get;
			private set;
		}

		public string VaryByCustom
		{
			get;
			private set;
		}

		public string VaryByHeader
		{
			get;
			private set;
		}

		public string VaryByParam
		{
			get;
			private set;
		}

		public CacheParameters(OutputCacheAttribute cacheAttribute)
		{
			if (cacheAttribute == null) throw new ArgumentNullException("cacheAttribute");

			this.CacheProfile = cacheAttribute.CacheProfile;
			this.Duration = cacheAttribute.Duration;
			this.Location = cacheAttribute.Location;
			this.NoStore = cacheAttribute.NoStore;
			this.SqlDependency = cacheAttribute.SqlDependency;
			this.VaryByContentEncoding = cacheAttribute.VaryByContentEncoding;
			this.VaryByCustom = cacheAttribute.VaryByCustom;
			this.VaryByHeader = cacheAttribute.VaryByHeader;
			this.VaryByParam = cacheAttribute.VaryByParam;
		}

		/// <summary>
		/// Formats location, duration in seconds and one word per set option: NoStore when true and
		/// each vary-by value when non-null. For Location Server, Duration 60 and only VaryByParam
		/// set, the result is "Server, duration=60s, vary-by-param"; every word but vary-by-param
		/// carries a trailing space.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}, duration={1}s, {2}", this.Location, this.Duration,
				(this.NoStore ? "nostore " : "") +
					(this.VaryByContentEncoding != null ? "vary-by-content-encoding " : "") +
					(this.VaryByCustom != null ? "vary-by-custom " : "") +
					(this.VaryByHeader != null ? "vary-by-header " : "") +
					(this.VaryByParam != null ? "vary-by-param" : "")
			);
		}
	}
}
