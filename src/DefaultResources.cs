/*
 * Holds the built-in English fallback texts, the default update and news addresses, the help and
 * social links, the game executable name and the pack URIs of two images. All of them are
 * compile-time string constants, so the class has no state and needs no set-up.
 */
namespace bos_updater_ng
{
    /// <summary>
    /// English texts and default addresses, used when the current locale file has no value for
    /// the key of the same name.
    /// </summary>
    public static class DefaultResources
    {
        /// <summary>
        /// Each constant name is also a locale key, so renaming a constant breaks its match with
        /// the key in the locale files. Because they are const, any other assembly that uses them
        /// keeps its own compiled copy until it is rebuilt.
        /// </summary>
        public const string title = "Game Launcher";
        public const string second_instance = "The launcher is already running.";
        public const string backend_failed = "Failed to load the updater library.";

        public const string site = "Site";
        public const string forum = "Forum";
        public const string agreement = "Agreement";
        public const string support = "Support";
        public const string settings = "Settings";
        public const string play = "Play";
        public const string read_more = "Read more";
        public const string stop_label = "Stopping the update, please wait...";

        public const string setting_resolution = "Resolution";
        public const string setting_fullscreen = "Fullscreen";
        public const string setting_mgpu = "Multi-GPU compatibility";
        public const string setting_FourK = "4K texture cache";
        public const string setting_vr = "VR";
        public const string setting_autoscale = "Interface autoscale";
        public const string setting_mods = "Mods";

        /// <summary>
        /// These are the status-line texts. Only update_get_patches and update_torrent carry
        /// String.Format placeholders, so a literal brace added to either of those two must be
        /// doubled.
        /// </summary>
        public const string update_get_latest_version = "Checking the latest version...";
        public const string update_started = "Update started";
        public const string update_cache_checking = "Checking the cache...";
        public const string update_analyze = "Checking game files...";
        public const string update_extracting = "Extracting...";
        public const string update_get_snapshot = "Downloading the snapshot...";
        public const string update_get_patches_info = "Getting the patch list...";
        /// <summary>{0} downloaded, {1} total, {2} speed.</summary>
        public const string update_get_patches = "Downloading: {0} of {1} ({2})";
        public const string update_installation = "Installing...";
        /// <summary>{0} size, {1} speed.</summary>
        public const string update_torrent = "Downloading {0} ({1})";
        public const string update_ok = "The game is up to date";
        public const string update_failed = "Update failed";
        public const string update_pre_actions = "Preparing the update...";
        public const string update_post_actions = "Finishing the update...";
        public const string update_aborted = "Update aborted";

        /// <summary>
        /// The master and mirror addresses end in a slash, as does each site link below, while the
        /// news feed is the full address of a file.
        /// </summary>
        public const string default_master = "http://update.example.com/";
        public const string default_mirror = "http://mirror.example.com/";
        public const string news_feed = "http://www.example.com/news/rss.xml";

        public const string link_site = "http://www.example.com/";
        public const string link_forum = "http://forum.example.com/";
        public const string link_agreement = "http://www.example.com/agreement/";
        public const string link_support = "http://support.example.com/";
        public const string link_vkontakte = "http://vk.example.com/";
        public const string link_twitter = "http://twitter.example.com/";
        public const string link_facebook = "http://facebook.example.com/";
        public const string link_youtube = "http://youtube.example.com/";

        /// <summary>
        /// This is a bare file name with no folder part.
        /// </summary>
        public const string game_executable = "game.exe";

        /// <summary>
        /// These are WPF pack URIs: application:,,, names a resource compiled into the
        /// application's own assembly, so both files must be built as Resource items.
        /// </summary>
        public const string tray_icon = "pack://application:,,,/Resources/tray.ico";
        public const string logo_source = "pack://application:,,,/Resources/logo.png";
    }
}
