    /*
     * Reads per-user options from one fixed registry key and returns a fallback when a value is
     * missing or has the wrong type.
     */
    namespace FenveZa.CommsServer.Settings
    {
        using Microsoft.Win32;

        public static class GeneralSettings
        {
            private const string regOptionsPath = @"HKEY_CURRENT_USER\Software\FenveZa\Comms";

            public static bool IsSet(string optionName)
            {
                // A missing key gives null and a missing value gives the 0 default, so only an int
                // value above 0 counts as set.
                var optionValue = Registry.GetValue(regOptionsPath, optionName, 0);
                return optionValue is int && (int) optionValue > 0;
            }

            public static int GetValue(string optionName, int fallback = 0)
            {
                var optionValue = Registry.GetValue(regOptionsPath, optionName, null);
                // A value stored as a string, even one holding digits, is not converted and yields
                // the fallback.
                return optionValue is int
                    ? (int) optionValue
                    : fallback;
            }

            public static string GetString(string optionName, string fallback = null)
            {
                // A missing value returns the fallback directly, and a missing key returns null,
                // which the type test also maps to the fallback.
                var optionValue = Registry.GetValue(regOptionsPath, optionName, fallback);
                return optionValue is string
                    ? (string) optionValue
                    : fallback;
            }
        }
    }
