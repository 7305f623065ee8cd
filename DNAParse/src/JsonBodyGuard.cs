using AlnoTro.Logging;
using System;

namespace DNAParse
{
	/// <summary>
	/// Guards against acting on response bodies that are not JSON - a challenge
	/// page, a sign-in page or a 404/500 page surfaces as "HTML", an empty body
	/// as "Empty", and either would just throw inside a handler that expects JSON.
	/// </summary>
	public static class JsonBodyGuard
	{
		private const int HintScanLength = 16 * 1024;

		/// <summary>
		/// High level classification of a response body.
		/// </summary>
		public enum BodyKind
		{
			Json,
			Empty,
			Html
		}

		/// <summary>
		/// Classifies a response body.
		/// </summary>
		public static BodyKind Classify(string body)
		{
			if (body == null)
			{
				return BodyKind.Empty;
			}

			int start = FirstSignificantIndex(body);
			if (start < 0)
			{
				return BodyKind.Empty;
			}

			// Only the first significant character is looked at and the body is not parsed, so any
			// non-empty text not starting with '<' counts as Json.
			return body[start] == '<' ? BodyKind.Html : BodyKind.Json;
		}

		/// <summary>
		/// True when the body is anything other than JSON.
		/// </summary>
		public static bool IsNotJson(string body)
		{
			return Classify(body) != BodyKind.Json;
		}

		/// <summary>
		/// A short description of an HTML body, safe to put in a log message:
		/// challenge page, sign-in page, error page, or plain HTML.
		/// </summary>
		public static string Hint(string body)
		{
			BodyKind kind = Classify(body);
			if (kind == BodyKind.Empty)
			{
				return "empty body";
			}
			if (kind == BodyKind.Json)
			{
				return "JSON";
			}

			// Markers and titles past the first 16,384 characters are not seen.
			string head = body.Length > HintScanLength ? body.Substring(0, HintScanLength) : body;

			string title = Title(head);
			// The order of tests decides ties: a challenge page that also has a password field
			// reports as a challenge page.
			if (ContainsAny(head, "cf-chl", "challenge-platform", "__cf_chl", "cf_chl_opt", "px-captcha", "/_Incapsula_") ||
				ContainsAny(title, "just a moment", "attention required", "verify you are human", "security check", "enhance your security", "captcha"))
			{
				return "challenge page";
			}
			if (ContainsAny(head, "type=\"password\"", "type='password'", "type=password") ||
				ContainsAny(title, "sign in", "sign-in", "log in", "login", "signin"))
			{
				return "sign-in page";
			}
			if (ContainsAny(title, "error", "not found", "unavailable", "forbidden", "access denied", "too many requests", "bad gateway",
				"something went wrong", "404", "500", "502", "503", "504"))
			{
				return "error page";
			}

			return "HTML page";
		}

		/// <summary>
		/// Strips the query string and fragment off a URL so a log entry records the
		/// shape of the endpoint, not its parameters - kit numbers, guids and tokens
		/// live there. Path segments that look like ids (guids and long tokens of
		/// hex letters and digits) are replaced with {id}; real route segments are
		/// words and are left alone.
		/// </summary>
		public static string SafePath(string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				return string.Empty;
			}

			string path = url;
			int cut = path.IndexOfAny(new[] { '?', '#' });
			if (cut >= 0)
			{
				path = path.Substring(0, cut);
			}

			string[] segments = path.Split('/');
			for (int i = 0; i < segments.Length; i++)
			{
				if (LooksLikeId(segments[i]))
				{
					segments[i] = "{id}";
				}
			}

			return string.Join("/", segments);
		}

		private static bool LooksLikeId(string segment)
		{
			// Segments under 6 characters are never replaced, so short version or numeric route
			// parts like "v2" or "12345" survive.
			if (segment.Length < 6)
			{
				return false;
			}

			bool hasDigit = false;
			bool allHex = true;
			foreach (char c in segment)
			{
				bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
				if (!hex && c != '-')
				{
					return false;
				}
				if (c >= '0' && c <= '9')
				{
					hasDigit = true;
				}
				else
				{
					allHex = false;
				}
			}

			// && binds tighter than ||, so this is (digit and length 8 or more) or allHex. allHex
			// stays true only when every character is a digit, since any hex letter or dash clears
			// it. So "123456" and a guid become {id}, while "abc123" (too short for the first
			// test) and "abcdef" (no digit) stay.
			return hasDigit && segment.Length >= 8 || allHex;
		}

		/// <summary>
		/// <see cref="SafePath(string)"/> over a Uri. Null gives an empty string.
		/// </summary>
		public static string SafePath(Uri uri)
		{
			if (uri == null)
			{
				return string.Empty;
			}
			// GetLeftPart already drops the query and fragment of an absolute Uri. A relative one
			// relies on the string overload to cut them.
			return SafePath(uri.IsAbsoluteUri ? uri.GetLeftPart(UriPartial.Path) : uri.OriginalString);
		}

		private static string Title(string head)
		{
			int tag = head.IndexOf("<title", StringComparison.OrdinalIgnoreCase);
			if (tag < 0)
			{
				return string.Empty;
			}
			int open = head.IndexOf('>', tag);
			if (open < 0)
			{
				return string.Empty;
			}
			int close = head.IndexOf("</title", open, StringComparison.OrdinalIgnoreCase);
			if (close < 0)
			{
				// With no closing tag, the title runs at most 200 characters past the '>'.
				close = Math.Min(head.Length, open + 200);
			}
			return head.Substring(open + 1, close - open - 1).ToLowerInvariant();
		}

		private static bool ContainsAny(string haystack, params string[] needles)
		{
			if (string.IsNullOrEmpty(haystack))
			{
				return false;
			}
			foreach (string needle in needles)
			{
				if (haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		private static int FirstSignificantIndex(string s)
		{
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				// U+FEFF survives char.IsWhiteSpace, so an explicit BOM check is needed
				// or a BOM-prefixed HTML body reads as JSON.
				if (c == '\uFEFF')
				{
					continue;
				}
				if (!char.IsWhiteSpace(c))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// The skip warning standing in for a failed parse, in one shape so every
		/// place reads the same: "Handler: skipped a response that was not JSON
		/// (Hint, N chars) from path". Hint and path only - never a query string,
		/// which carries kit numbers and tokens.
		/// </summary>
		public static string SkipMessage(string handler, string url, string body)
		{
			// A null body is reported as 0 chars.
			int length = body?.Length ?? 0;
			return $"{handler}: skipped a response that was not JSON ({Hint(body)}, {length} chars) from {SafePath(url)}";
		}

		/// <summary>
		/// The guard for handlers that take response bodies rather than a file path:
		/// when the body is not JSON it logs a warning - the Hint stands in for the
		/// message a failed parse would have carried, and only the SafePath'd url,
		/// never a query string with kit numbers and tokens - and returns true so
		/// the caller just returns. Otherwise it returns false and writes nothing.
		/// </summary>
		public static bool ShouldSkip(string body, string url, AppInsightsLogger.ServiceArea area,
			string handler)
		{
			if (!IsNotJson(body))
			{
				return false;
			}

			AppInsightsLogger.LogWarning(area, SkipMessage(handler, url, body), handler + ".NotJson");
			return true;
		}

		/// <summary>
		/// <see cref="ShouldSkip(string, string, AppInsightsLogger.ServiceArea,
		/// string)"/> for callers holding a Uri rather than a string.
		/// </summary>
		public static bool ShouldSkip(string body, Uri uri, AppInsightsLogger.ServiceArea area,
			string handler)
		{
			// The path arrives already stripped and SkipMessage strips it again. That is harmless
			// because "{id}" has braces and never looks like an id.
			return ShouldSkip(body, SafePath(uri), area, handler);
		}
	}
}
