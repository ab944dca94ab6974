/*
 * Turns a player-supplied string (a nickname, a Steam ID) into a name that is safe as a single
 * folder name on Windows, Linux and macOS alike, since a bank folder written on one may be read
 * on another.
 */
using System.Linq;

namespace NorveLin.QuavavanFramework.Utils
{
    public static class FileSystemSanitizer
    {
        /// <summary>
        /// Windows' set, the widest of the three: the running platform's own list would let a name made on
        /// Linux through with characters Windows refuses.
        /// </summary>
        private static readonly char[] Invalid =
            "<>:\"/\\|?*".Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>
        /// The value with every invalid character replaced by '_', and without the surrounding spaces and
        /// trailing dots Windows drops (which also rules out "." and ".."); the fallback when nothing is left.
        /// </summary>
        public static string Sanitize(string value, string fallback)
        {
            string name = new string((value ?? "").Select(c => Invalid.Contains(c) ? '_' : c).ToArray())
                .Trim().TrimEnd('.', ' ');
            return name.Length == 0 ? fallback : name;
        }
    }
}
