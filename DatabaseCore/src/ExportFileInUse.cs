using System;
using System.IO;

namespace DatabaseCore
{
    public static class ExportFileInUse
    {
        /// <summary>
        /// Raised with the file path only when an exception is classified as in use. Handlers run
        /// inside NotifyIfFileInUse, which swallows their exceptions.
        /// </summary>
        public static event Action<string> FileInUse;

        // Win32 sharing / lock violation (raw 0x80070020 / 0x80070021).
        private const int HResultSharingViolation = unchecked((int)0x80070020);
        private const int HResultLockViolation = unchecked((int)0x80070021);

        public static bool IsFileInUse(Exception ex)
        {
            if (!(ex is IOException ioEx))
                return false;

            // FileNotFound / DirectoryNotFound / PathTooLong are IOExceptions but not the
            // "locked / in use" case this classifier is meant for.
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is PathTooLongException)
                return false;

            int hr = ioEx.HResult;
            if (hr == HResultSharingViolation || hr == HResultLockViolation)
                return true;

            // Low 16-bit Win32 error code.
            unchecked
            {
                // Masking keeps the low 16 bits. An HResult carrying Win32 error 32 or 33 still
                // matches when its upper bits differ from the constants above, e.g. 0x80070020 &
                // 0xFFFF = 32.
                int code = hr & 0xFFFF;
                if (code == 32 || code == 33)
                    return true;
            }

            // Fallback on the textual "used by another process" message.
            string msg = ioEx.Message ?? string.Empty;
            return msg.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool NotifyIfFileInUse(Exception ex, string filePath)
        {
            if (!IsFileInUse(ex))
                return false;
            // Returns true even with no handler attached, so callers can still tell an in-use
            // failure from other errors.
            try { FileInUse?.Invoke(filePath); } catch { /* never let the notification crash the caller */ }
            return true;
        }
    }
}
