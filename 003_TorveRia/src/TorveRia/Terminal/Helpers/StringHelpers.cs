using System;
using System.Collections.Generic;
using FW.Helper;

namespace TorveRia.Terminal.Helpers
{
    /// <summary>
    /// Reads the per-AID settings of PinPadConfig, written as "AID=value;AID=value".
    /// </summary>
    public static class StringHelpers
    {
        public static Dictionary<string, string> ParseDictionary(string text)
        {
            return text.Replace(';', '\n').Parse2Dict("=");
        }

        /// <summary>
        /// "true" (in any case) and "1" are true; anything else is false.
        /// </summary>
        public static bool ParseBool(string value)
        {
            value = (value ?? "").Trim();
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
