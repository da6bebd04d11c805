/*
 * Loads localized UI strings from a properties file in the agent's data folder into a static
 * dictionary. LoadI18Keys picks AgentApplicationResources_<culture>.properties from the installed
 * UI culture name (for example "en-US") and falls back to the file without a suffix. It needs
 * Global_Data.agent_InstalledPath to be set first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DCProxyFinder.Model
{
    class I18NHandler
    {
        public static IDictionary<string, string> hashValues { get; set; }
		private static string i18DataPath = string.Empty;
		private static string i18FilePath = string.Empty;
		public static int LoadI18Keys()
        {
            int errorCode = 0;
            hashValues = new Dictionary<string, string>();
            // No separator is added here, so agent_InstalledPath must already end with one.
            i18DataPath = Global_Data.agent_InstalledPath + @"data";
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InstalledUICulture;            
            i18FilePath = string.Format( @"{0}\AgentApplicationResources_{1}.properties" , i18DataPath, ci.Name);
            if (!File.Exists(i18FilePath))
            {
                i18FilePath = string.Format( @"{0}\AgentApplicationResources.properties", i18DataPath);
            }
            try
            {
                string line = string.Empty;
                using (StreamReader sr = new StreamReader(new FileStream(i18FilePath, FileMode.Open, FileAccess.Read)))
                {
                    line = sr.ReadLine();
                    while (line != null)
                    {
                        if (!line.StartsWith("#"))
                        {
                            // Only lines with exactly one '=' are kept. A value that itself
                            // contains '=' splits into three parts and is dropped, and so is a
                            // blank line.
                            string[] keyValueStr = line.Split('=');
                            if (keyValueStr.Length == 2)
                            {
                                // A duplicate key makes Add throw, so 1 is returned and only the
                                // entries read before it are kept.
                                hashValues.Add(keyValueStr[0], keyValueStr[1]);
                            }
                        }
                        line = sr.ReadLine();
                    }
                }
            }
            catch (Exception)
            {
                // Returned when the file cannot be opened or read, or on a duplicate key.
                return 1;
            }
            return errorCode;
        }

        public static void UnLoadI18Keys()
        {
            // LoadI18Keys must have run first, because hashValues is null until it does.
            hashValues.Clear();
            i18DataPath = string.Empty;
            i18FilePath = string.Empty;
        }

        public static string GetValueForKey(string key)
        {
            string value = string.Empty;
            // A missing key returns an empty string rather than throwing. hashValues must already
            // be loaded.
            if (hashValues.ContainsKey(key))
            {
                hashValues.TryGetValue(key, out value);
            }
            return value;
        }

    }
}
