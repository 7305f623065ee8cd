/*
 * Internal exception type whose constructor just passes a message to Exception.
 */
using System;

namespace DNAParse
{
	internal class SessionExpiredException : Exception
	{
		public SessionExpiredException(string message)
			: base(message) { }
	}
}
