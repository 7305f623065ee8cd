/*
 * Accumulates one request's response body from chunks appended in arrival order, and timestamps
 * the latest change. A chunk is dropped when it matches the chunk appended just before it in
 * length, FNV hash and bytes. Only that one chunk is remembered, so a repeat of an earlier chunk
 * is still appended. Complete only sets a flag; appending afterwards still works.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DNAParse.Gather
{
    /// <summary>A captured browser request whose response body arrives in chunks.
    /// A chunk identical to the one just appended is ignored.</summary>
    internal sealed class HttpRequest
    {
        /// <summary>
        /// Length and hash of the last chunk actually appended; both start at zero.
        /// </summary>
        private int _lastChunkLength;
        private uint _lastChunkHash;

        private readonly List<byte> responseData = new List<byte>();

        public HttpRequest(string requestUrl)
        {
            Url = requestUrl;
            LastUpdated = DateTimeOffset.UtcNow;
        }

        public bool IsCompleted { get; private set; }

        public string MimeType { get; set; }

        /// <summary>
        /// Decodes the whole buffer as UTF-8 again on each read.
        /// </summary>
        public string Response => Encoding.UTF8.GetString(responseData.ToArray());

        public IReadOnlyList<byte> ResponseData => responseData;

        public string Url { get; }

        public DateTimeOffset LastUpdated { get; private set; }

        public void AppendResponseBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            var hash = FnvHash(data);
            // The hash check is only a quick filter, and the byte loop confirms it. On the first
            // chunk the buffer is shorter than the data, so the chunk is always kept. Appending
            // "abc" and then "abc" drops the second, while "abc" and then "abd" keeps both.
            if (data.Length == _lastChunkLength && hash == _lastChunkHash && responseData.Count >= data.Length)
            {
                var offset = responseData.Count - data.Length;
                var repeated = true;
                for (var i = 0; i < data.Length; i++)
                {
                    if (data[i] != responseData[offset + i])
                    {
                        repeated = false;
                        break;
                    }
                }
                if (repeated)
                    return;
            }

            _lastChunkLength = data.Length;
            _lastChunkHash = hash;
            responseData.AddRange(data);
            LastUpdated = DateTimeOffset.UtcNow;
        }

        public void Complete() => IsCompleted = true;

        // 32-bit FNV-1a.
        private static uint FnvHash(byte[] data)
        {
            uint hash = 2166136261u;
            // The multiply must wrap modulo 2^32 and not throw in a checked build.
            unchecked
            {
                foreach (var b in data)
                {
                    hash ^= b;
                    hash *= 16777619u;
                }
            }
            return hash;
        }
    }
}
