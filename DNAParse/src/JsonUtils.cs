using Newtonsoft.Json.Linq;

namespace DNAParse
{
	public static class JsonUtils
	{
		/// <summary>
		/// Returns null when the token is a JSON null rather than a real value - a property
		/// that is missing entirely already returns null from SelectToken, so this only
		/// adds the case where the key exists and the value is null.
		/// </summary>
		public static JToken Check(this JToken token)
		{
			// A token that is null or a JSON null yields null; any other token comes back as is.
			return token == null || token.Type == JTokenType.Null ? null : token;
		}
	}
}
