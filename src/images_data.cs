using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Windows.Media.Imaging;

namespace bos_updater_ng
{
    /// <summary>
    /// A null remoteName marks an image that exists only in the local skin folder.
    /// </summary>
    public struct ImageStruct
    {
        public ImageStruct(string remoteName, string localName)
        {
            this.remoteName = remoteName;
            this.localName = localName;
        }

        public string remoteName;
        public string localName;
    }

    public class ImagesData
    {
        private List<BitmapImage> bitmapImages;
        private List<ImageStruct> imageNames = new List<ImageStruct>();

        /// <summary>
        /// From the Images element's version attribute; 0 when missing or not an integer.
        /// </summary>
        private int version;
        /// <summary>
        /// Index of the bitmap GetNextBitmap returns next.
        /// </summary>
        private int counter;

        Random rnd = new Random();

        public ImagesData()
        {
        }

        public string GetString(XElement elem, string attribute, string defaultValue)
        {
            XAttribute xatt = elem.Attribute(attribute);
            if (xatt == null)
                return defaultValue;

            return xatt.Value;
        }

        public int Count()
        {
            return imageNames.Count;
        }

        public void Add(string remote, string local)
        {
            Console.WriteLine("Added image {0} to carousel", local);

            imageNames.Add(new ImageStruct(remote, local));
        }

        /// <summary>
        /// Entries missing src or local are skipped, so entries added here always have a remote
        /// name. The list is not cleared first, so a second call appends; false is returned when no
        /// entry was ever added.
        /// </summary>
        public bool Load(XDocument doc)
        {
            Console.WriteLine("Loading carousel data");

            if (doc == null)
            {
                Console.WriteLine("Carousel data is null");
                return false;
            }

            var images = doc.Descendants("Images");
            if (images == null)
                return false;

            var image = images.FirstOrDefault();
            if (image == null)
                return false;

            var elements = image.Descendants("Image");
            if (elements == null)
                return false;

            if (!int.TryParse(GetString(image, "version", null), out version))
                version = 0;

            foreach (var child in elements)
            {
                string src = GetString(child, "src", null);
                if (src == null)
                    continue;

                string local = GetString(child, "local", null);
                if (local == null)
                    continue;

                Add(src, local);
            }

            if (imageNames.Count == 0)
                return false;

            Console.WriteLine("Loaded carousel data");

            return true;
        }

        private static string CombineInside(string baseDir, string name)
        {
            string basePath = Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling such as updates2 from passing the prefix
            // test.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            string full;
            try { full = Path.GetFullPath(basePath + name); }
            catch (Exception) { return null; }

            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return null;

            return full;
        }

        /// <summary>
        /// OnLoad caching reads the whole file during EndInit, so it is not held open afterwards;
        /// with both decode sizes set, the image is scaled to exactly that size. Any failure gives
        /// null.
        /// </summary>
        static public BitmapImage LoadBitmapImage(string localName, int width = 800, int height = 294)
        {
            Console.WriteLine("Loading local image {0}", localName);

            BitmapImage bitmap = null;
            try
            {
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(localName, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelHeight = height;
                bitmap.DecodePixelWidth = width;
                bitmap.EndInit();
            }
            catch
            {
                Console.WriteLine("Failed to load local image {0}", localName);
                bitmap = null;
            }

            return bitmap;
        }

        /// <summary>
        /// Looks only at entries without a remote source and returns the first one that loads; null
        /// if none do.
        /// </summary>
        public BitmapImage LoadOneLocalBitmap()
        {
            if (imageNames == null || imageNames.Count == 0)
                return null;

            foreach (var f in imageNames)
            {
                if (f.remoteName != null)
                    continue;

                string local = CombineInside(Directory.GetCurrentDirectory() + @"\..\..\data\updater\skin\", f.localName);
                if (local == null)
                    continue;

                BitmapImage img = null;

                if (File.Exists(local))
                {
                    Console.WriteLine("File {0} exists", local);

                    img = LoadBitmapImage(local);
                    if (img != null)
                    {
                        Console.WriteLine("File {0} was loaded", local);
                        return img;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs once: later calls return at once even if no image loaded. Files already on disk are
        /// used without downloading; a failed download (WebException) skips that image, while other
        /// exceptions propagate.
        /// </summary>
        public void LoadBitmaps()
        {
            if (bitmapImages != null)
                return;

            bitmapImages = new List<BitmapImage>(4);

            var wc = new WebClient();

            foreach (var f in imageNames)
            {
                Console.WriteLine("Processing image {0}", f.localName);

                string dest = (f.remoteName != null ?
                    CombineInside(Directory.GetCurrentDirectory() + @"\..\..\updates\", f.localName) :
                    CombineInside(Directory.GetCurrentDirectory() + @"\..\..\data\updater\skin\", f.localName));

                if (dest == null)
                {
                    Console.WriteLine("Image name {0} is not valid, ignoring it", f.localName);
                    continue;
                }

                BitmapImage img = null;

                if (File.Exists(dest))
                {
                    Console.WriteLine("File {0} exists", dest);

                    img = LoadBitmapImage(dest);
                    if (img != null)
                    {
                        Console.WriteLine("File {0} was loaded", dest);
                        bitmapImages.Add(img);
                        continue;
                    }
                }

                if (f.remoteName == null)
                {
                    Console.WriteLine("Remote name for {0} is null, ignoring it", f.localName);
                    continue;
                }

                try
                {
                    Console.WriteLine("Downloading {0}", f.remoteName);
                    wc.DownloadFile(f.remoteName, dest);
                }
                catch (System.Net.WebException)
                {
                    Console.WriteLine("WebException occured");
                    // just miss it
                    continue;
                }

                Console.WriteLine("File {0} was downloaded as {1}", f.remoteName, dest);

                img = LoadBitmapImage(dest);
                if (img != null)
                {
                    Console.WriteLine("Added {0} to carousel", dest);
                    bitmapImages.Add(img);
                }
            }

            wc.Dispose();
        }

        public bool Newer(ImagesData data)
        {
            return version > data.version;
        }

        /// <summary>
        /// No null check here, unlike GetNextBitmap, so LoadBitmaps has to have run.
        /// </summary>
        public BitmapImage GetRandomBitmap()
        {
            int cnt = bitmapImages.Count;

            if (cnt == 0)
                return null;

            if (cnt == 1)
                return bitmapImages[0];

            int i = rnd.Next(cnt);

            return bitmapImages[i];
        }

        /// <summary>
        /// Wraps round: with three bitmaps it returns indexes 0, 1, 2, 0, 1 and so on.
        /// </summary>
        public BitmapImage GetNextBitmap()
        {
            if (bitmapImages == null)
                return null;

            int cnt = bitmapImages.Count;

            if (cnt == 0)
                return null;

            if (cnt == 1)
                return bitmapImages[0];

            if (counter == cnt)
                counter = 0;

            return bitmapImages[counter++];
        }
    }
}
