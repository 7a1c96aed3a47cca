using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WDLocale
{
    /// <summary>
    /// Looks up the user-visible texts by key. They are read once from Strings.txt beside the
    /// assembly, one "KEY=text" a line; a key that the file lacks comes back as itself.
    /// </summary>
    public class LocaleMgr
    {
        private const string StringsFile = "Strings.txt";
        private static readonly Lazy<LocaleMgr> instance = new Lazy<LocaleMgr>(() => new LocaleMgr());
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        private LocaleMgr()
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), StringsFile);
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    strings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public static LocaleMgr Instance
        {
            get
            {
                return instance.Value;
            }
        }

        public string LookupString(string key)
        {
            string text;
            return strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
