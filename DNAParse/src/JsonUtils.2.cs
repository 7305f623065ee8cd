/*
 * Maps a null reference or JSON null token to null; other tokens pass through.
 */
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    public static class JsonUtils
    {
        public static JToken? Check(this JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            return token;
        }
    }
}
