/*
 * Reads CashDrawerDescription.json from the application's base directory once, in the static
 * constructor, and returns that same deserialized object on every call. A missing or malformed
 * file makes the first use of the class throw TypeInitializationException. Callers that change the
 * returned entries change them for all later callers.
 */
using QUAVONIX.Shell.CashDrawer.Models;
using Newtonsoft.Json;
using System;
using System.IO;

namespace QUAVONIX.Shell.CashDrawer.Constants
{
    internal static class DrawersConfig
    {
        private static CashDrawerDescriptions _conf;
        private static string _pathToConfiguration;

        static DrawersConfig()
        {

            _pathToConfiguration = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CashDrawerDescription.json");
            _conf = JsonConvert.DeserializeObject<CashDrawerDescriptions>(File.ReadAllText(_pathToConfiguration));
        }

        public static CashDrawerDescriptions GetConfig()
        {
            return _conf;
        }
    }
}
