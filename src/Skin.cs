/*
 * Holds the launcher's look and fills it from an XML file. The flags, colours, header image and
 * server feed come from attributes of the root element, and carousel image paths come from Image
 * elements anywhere below it. Each value read passes the current field value as its default, so a
 * missing or unparsable attribute leaves that field unchanged. If the file cannot be loaded or
 * parsed, every field keeps its earlier value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Media;

namespace bos_updater_ng
{
    /// <summary>
    /// Optional look of the launcher, read from the attributes of the Skin element of an XML file
    /// and its Image elements. Whatever is missing or unreadable keeps the default below.
    /// </summary>
    public class Skin
    {
        public bool showLogo = true;
        public bool showDefaultImage = true;
        public bool mergeCarousels = true;
        public bool showNews = true;

        // The colours of the brushes in MainWindow.xaml, which ApplySkin always overwrites.
        public Color baseColor = Color.FromArgb(0xFF, 0xC8, 0xA0, 0x50);
        public Color backgroundColor = Color.FromArgb(0xFF, 0x1E, 0x1E, 0x1E);
        public Color foregroundColor = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
        public Color inactiveColor = Color.FromArgb(0xFF, 0x80, 0x80, 0x80);

        /// <summary>
        /// Null means no header image and no server feed.
        /// </summary>
        public string headerImage = null;
        public string serverFeed = null;

        /// <summary>
        /// An empty array rather than null means no carousel images.
        /// </summary>
        public string[] carouselImages = new string[0];

        /// <summary>
        /// A present but empty attribute returns an empty string, not the default.
        /// </summary>
        private static string GetString(XElement elem, string attribute, string defaultValue)
        {
            XAttribute xatt = elem.Attribute(attribute);
            if (xatt == null)
                return defaultValue;

            return xatt.Value;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case. A missing attribute reaches
        /// it as null and fails the parse, so the default is returned.
        /// </summary>
        private static bool GetBool(XElement elem, string attribute, bool defaultValue)
        {
            bool value;
            if (!bool.TryParse(GetString(elem, attribute, null), out value))
                return defaultValue;

            return value;
        }

        /// <summary>
        /// ColorConverter accepts named colours and hex forms such as "#FF0000", which gives opaque
        /// red. Any text it cannot parse throws, and the catch turns that into the default.
        /// </summary>
        private static Color GetColor(XElement elem, string attribute, Color defaultValue)
        {
            string value = GetString(elem, attribute, null);
            if (value == null)
                return defaultValue;

            try { return (Color)ColorConverter.ConvertFromString(value); }
            catch { return defaultValue; }
        }

        public void Load(string fileName)
        {
            Console.WriteLine("Loading skin {0}", fileName);

            XDocument doc;
            try { doc = XDocument.Load(fileName); }
            catch
            {
                Console.WriteLine("Skin is not accessible");
                return;
            }

            // Attributes come from the document's root element, whatever that element is named.
            XElement root = doc.Root;

            showLogo = GetBool(root, "showLogo", showLogo);
            showDefaultImage = GetBool(root, "showDefaultImage", showDefaultImage);
            mergeCarousels = GetBool(root, "mergeCarousels", mergeCarousels);
            showNews = GetBool(root, "showNews", showNews);

            baseColor = GetColor(root, "baseColor", baseColor);
            backgroundColor = GetColor(root, "backgroundColor", backgroundColor);
            foregroundColor = GetColor(root, "foregroundColor", foregroundColor);
            inactiveColor = GetColor(root, "inactiveColor", inactiveColor);

            headerImage = GetString(root, "headerImage", headerImage);
            serverFeed = GetString(root, "serverFeed", serverFeed);

            var images = new List<string>();
            // Image elements are taken in document order at any depth, and those without a local
            // attribute are skipped.
            foreach (var child in root.Descendants("Image"))
            {
                string local = GetString(child, "local", null);
                if (local == null)
                    continue;

                images.Add(local);
            }
            // The list replaces the earlier array in full, so a file with no usable Image elements
            // clears any carousel images set before.
            carouselImages = images.ToArray();

            Console.WriteLine("Loaded skin");
        }
    }
}
