/*
 * Wraps Json.NET: Serialize writes compact single-line JSON, and Deserialize reads JSON into the
 * runtime type given.
 */
using System;
using Newtonsoft.Json;

namespace KLicenUtils
{
	/// <summary>
	/// json序列化(单行输出)
	/// </summary>
	public static class JsonHelper
	{
		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value, Formatting.None);
		}

		public static object Deserialize(string json, Type type)
		{
			return JsonConvert.DeserializeObject(json, type);
		}
	}
}
