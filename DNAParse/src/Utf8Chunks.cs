using System.Collections.Generic;
using System.Text;

namespace DNAParse
{
    /// <summary>
    /// Decodes response bodies that arrive chunk by chunk. Each URL keeps its own decoder, so a
    /// multi-byte UTF-8 character split across two chunks comes out whole; the caller removes the
    /// URL's decoder when its request completes.
    /// </summary>
    public static class Utf8Chunks
    {
        public static string Decode(Dictionary<string, Decoder> decoders, string url, byte[] data)
        {
            if (!decoders.TryGetValue(url, out var decoder))
                decoders[url] = decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[decoder.GetCharCount(data, 0, data.Length, false)];
            decoder.GetChars(data, 0, data.Length, chars, 0, false);
            return new string(chars);
        }
    }
}
