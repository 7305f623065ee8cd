using System.IO;
using System.Linq;

namespace DNAParse
{
    public static class FileUtils
    {
        /// <summary>
        /// A kit or person name made safe to use as a file name: every character no file name may
        /// hold, here or on Windows, becomes '_'. For example "Ann: Smith/Jones" gives
        /// "Ann_ Smith_Jones".
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
            return new string((fileName ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        }
    }
}
