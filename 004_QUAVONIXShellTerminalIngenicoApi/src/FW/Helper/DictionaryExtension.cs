using System.Collections.Generic;

namespace FW.Helper
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// Reads one "key&lt;separator&gt;value" entry a line; lines without the separator are
        /// skipped, and a repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, string> Parse2Dict(this string text, string separator)
        {
            var dictionary = new Dictionary<string, string>();
            foreach (var line in (text ?? "").Split('\r', '\n'))
            {
                var pos = line.IndexOf(separator);
                if (pos > 0)
                {
                    dictionary[line.Substring(0, pos).Trim()] = line.Substring(pos + separator.Length).Trim();
                }
            }
            return dictionary;
        }
    }
}
