/*
 * Loads key/value translation pairs from the string elements of an XML file and looks them up by
 * key, falling back to the key itself or a given default when a key is missing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace bos_updater_ng
{
    class Locale
    {
        private bool ready;

        Dictionary<string, string> locDic = new Dictionary<string, string>(64);

        private Locale()
        {
        }

        public string GetStringValue(XElement elem, string attribute)
        {
            XAttribute xatt = elem.Attribute(attribute);
            if (xatt == null)
                return null;

            return xatt.Value;
        }

        /// <summary>
        /// Returns the key itself when it has no translation.
        /// </summary>
        public string Translate(string key)
        {
            string value = null;
            if (locDic.TryGetValue(key, out value))
                return value;

            return key;
        }

        public string Translate(string key, string defValue)
        {
            string value = null;
            if (locDic.TryGetValue(key, out value))
                return value;

            return defValue;
        }

        public bool IsReady()
        {
            return ready;
        }

        /// <summary>
        /// If the file cannot be loaded or parsed, ready stays false and the dictionary stays
        /// empty, so every lookup falls back. Elements without a key or value are skipped, and for
        /// a duplicate key the first value is kept because the failed Add is ignored.
        /// </summary>
        public Locale(string filename)
        {
            XDocument doc;
            try { doc = XDocument.Load(filename); }
            catch { return; }

            var xelem = doc.Document.Descendants("string");

            foreach (var child in xelem)
            {
                string key = GetStringValue(child, "key");
                if (key == null)
                    continue;

                string val = GetStringValue(child, "value");
                if (val == null)
                    continue;

                try
                {
                    locDic.Add(key, val);
                }
                catch (System.ArgumentException)
                {
                }
            }

            ready = true;
        }
    }
}
