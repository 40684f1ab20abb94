using System.Linq;
using System.Text;

namespace A10TXRemote.Helpers
{
    public static class StringUtils
    {
        /// <summary>
        /// A name's or serial's bytes as a string, without its zero padding
        /// </summary>
        public static string BytesToSanitizedString(byte[] bytes)
        {
            if (bytes == null)
                return string.Empty;
            return Encoding.UTF8.GetString(bytes).Replace("\0", string.Empty);
        }

        public static bool HasNonPrintableCharacters(string value)
        {
            return value == null || value.Any(char.IsControl);
        }
    }
}
