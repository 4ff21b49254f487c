// Small working replacement of the outside HPTools library: the service preferences, read from
// Preferences.xml in the root folder, which also set up DebugOutput.
using System;
using System.Collections;
using System.IO;
using System.Xml;
using HPDebug;

namespace HPTools
{
    public class Preferences
    {
        public const string FileName = "Preferences.xml";
        public const string LogFileName = "DebugOutput.log";

        private static Hashtable _values = new Hashtable();

        public Preferences(string rootDir)
            : this(rootDir, false)
        {
        }

        public Preferences(string rootDir, bool debugToFile)
            : this(rootDir, debugToFile, null, null, null)
        {
        }

        /// <summary>
        /// Loads rootDir\Preferences.xml (one element a key). Debug values given here win over the file's.
        /// </summary>
        public Preferences(string rootDir, bool debugToFile, string debugTypes, string debugLevel, string debugClasses)
        {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(rootDir, FileName));

            Hashtable text = new Hashtable();
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    text[node.Name] = node.InnerText.Trim();
                }
            }
            if (debugTypes != null)
            {
                text["DebugTypes"] = debugTypes;
            }
            if (debugLevel != null)
            {
                text["DebugLevel"] = debugLevel;
            }
            if (debugClasses != null)
            {
                text["DebugClasses"] = debugClasses;
            }

            Hashtable values = new Hashtable();
            foreach (DictionaryEntry entry in text)
            {
                values[entry.Key] = ConvertValue((string)entry.Key, (string)entry.Value, rootDir);
            }
            values["RootDirectory"] = rootDir;
            _values = values;

            DebugOutput.Configure(values.ContainsKey("DebugLevel") ? (int)values["DebugLevel"] : 1,
                debugToFile ? Path.Combine(rootDir, LogFileName) : null);
        }

        private static object ConvertValue(string key, string value, string rootDir)
        {
            switch (key)
            {
                case "EnumerateFromFile":
                    return Boolean.Parse(value);
                case "DebugLevel":
                    return Int32.Parse(value);
                case "DebugTypes":
                case "DebugClasses":
                    return value.Split(',');
                case "MinWorkingSet":
                case "MaxWorkingSet":
                    return new IntPtr(Int64.Parse(value));
                case "DefaultsDirectory":
                case "ProductsDirectory":
                    return Path.Combine(rootDir, value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// The value of key as the type its callers cast to, or null for an unknown key.
        /// </summary>
        public static object GetValue(object key)
        {
            return _values[key];
        }
    }
}
