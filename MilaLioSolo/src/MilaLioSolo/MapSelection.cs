using System.Linq;

namespace MilaLioSolo
{
    internal static partial class MapSelection
    {
        /// <summary>
        /// A map or save identity is a SHA-256 written as 64 upper-case hex digits, the form this
        /// plugin writes.
        /// </summary>
        internal static bool IsHash(string hash)
        {
            return hash != null && hash.Length == 64 && hash.All(c => c >= '0' && c <= '9' || c >= 'A' && c <= 'F');
        }
    }
}
