/*
 * Runs the launcher window of a game updater. On initialization it takes a single-instance mutex,
 * starts the Updater backend and loads the locales, skin, screen resolutions and saved game
 * options. It then polls the updater once a second to show the update stage, progress and speed.
 * The poll timer, the news thread, the server list and the background image worker all run off the
 * UI thread and pass their control changes to the Dispatcher. Choosing a language sets the locale
 * and thread culture, relabels the controls, swaps the icons and logo and fetches the news again.
 * Settings edits only raise isSettingChanged; the values are written to the game config when Play
 * is clicked or when Exit ends the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using System.Net;
using System.ComponentModel;
using System.Globalization;

namespace bos_updater_ng
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The three timers (status poll, background carousel and server list) call back on
		/// thread-pool threads, so their callbacks reach controls only through the Dispatcher. Exit
		/// disposes all three.
		/// </summary>
		private Timer timer;
		private Timer bgImageTimer;

		private Updater updater;

		private Dictionary<string, Locale> locales = new Dictionary<string, Locale>();

		private string browserCmd;

		/// <summary>
		/// Guards the news array, which the news thread replaces and the two link click handlers
		/// read.
		/// </summary>
		private object news_lock = new object();

		private NewsData[] news;

		/// <summary>
		/// Raised by every settings control and by ChooseLanguage. SaveSettings writes the game
		/// config only while this is true and then clears it.
		/// </summary>
		private bool isSettingChanged;

		/// <summary>
		/// Locale code that matches a locale file name without its extension, for example "eng" for
		/// eng.xml. SetGameOptions writes it back into the config.
		/// </summary>
		private string language = "eng";

		private Locale currentLocale;

		/// <summary>
		/// Locale codes in LanguageBox order, so a combo index maps directly to a code. LoadLocales
		/// rebuilds it.
		/// </summary>
		private string[] langs;

		private System.Windows.Forms.NotifyIcon notifyIcon;

		/// <summary>
		/// Kept for the life of the process so that a later launcher finds the named mutex in
		/// IsFirst and stops.
		/// </summary>
		private Mutex globalMutex;

		/// <summary>
		/// Image set chosen by LoadImageDoWork on the worker thread and read afterwards by
		/// LoadImageCompleted.
		/// </summary>
		private ImagesData dataToUse;

		/// <summary>
		/// Set once the game has been started; Exit then skips SaveSettings, because
		/// StartButton_Click has already saved.
		/// </summary>
		private bool playClicked;

		/// <summary>
		/// Decimal unit steps for MakeKiloString; each entry is 1000 times the one before.
		/// </summary>
		private static readonly string[] prefix = new string[4]
		{
			"kB",
			"MB",
			"GB",
			"TB"
		};

		private bool launcherHardwareRendering;

		/// <summary>
		/// Set by ScheduleExit. On each poll tick the dispatched part of UpdateWindow then asks the
		/// updater to abort, and exits once its threads have stopped.
		/// </summary>
		private bool abortScheduled;

		/// <summary>
		/// Lets the post-update config reload in UpdateWindow happen only the first time the OK
		/// stage is seen.
		/// </summary>
		private bool processedStartup;

		private Skin skin;

		private Timer serverTimer;

		private const int MESSAGE_CODE = 273;

		private const int QUERY_CONTROL_ID = 100;

		private const int START_CONTROL_ID = 100;

		private const int STOP_CONTROL_ID = 101;

		private Process gameProcess;

		private object gameProcessLock = new object();

		private HwndSource launcherHwndSource;

		private IntPtr foundHwnd = IntPtr.Zero;

		private int findCounter;

		/// <summary>
		/// Cache for UpdateLabelContent, so a stage key is translated once per locale instead of on
		/// every one-second poll. SetLocale clears previousKey.
		/// </summary>
		private string previousKey = null;

		private string previousValue = null;

		/// <summary>
		/// True while left Ctrl is held. The logo click uses it to toggle the debug panel.
		/// </summary>
		private bool controlPressed = false;

		[DllImport("user32.dll")]
		private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		/// <summary>
		/// The handler is registered before InitializeComponent, so exceptions raised while the
		/// XAML loads are also logged and shown.
		/// </summary>
		public MainWindow()
		{
			Console.WriteLine("Registering global exception handler");
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			InitializeComponent();
		}

		/// <summary>
		/// The HwndSource exists only after the native window has been created, so the message hook
		/// is added here rather than in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			launcherHwndSource = PresentationSource.FromVisual(this) as HwndSource;
			if (launcherHwndSource == null)
			{
				Console.WriteLine("Failed to install WndProc hook");
			}
			else
			{
				launcherHwndSource.AddHook(WndProc);
			}
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg != MESSAGE_CODE)
			{
				return IntPtr.Zero;
			}
			// Only the low 16 bits of wParam hold the control id, so the upper half is masked away
			// before the switch.
			switch (wParam.ToInt32() & 0xFFFF)
			{
			case START_CONTROL_ID:
				Console.WriteLine("GAME SAYS: you can start p2p");
				if (updater != null && !updater.IsDownloading())
				{
					Console.WriteLine("Enabling downloading");
				}
				break;
			case STOP_CONTROL_ID:
				Console.WriteLine("GAME SAYS: stop p2p");
				if (updater != null && updater.IsDownloading())
				{
					Console.WriteLine("Disabling downloading");
				}
				break;
			}
			return IntPtr.Zero;
		}

		private void SendQuery()
		{
			if (gameProcess == null)
			{
				return;
			}
			lock (gameProcessLock)
			{
				if (gameProcess.HasExited)
				{
					foundHwnd = IntPtr.Zero;
					return;
				}
			}
			IntPtr queryMessage = new IntPtr(QUERY_CONTROL_ID);
			IntPtr param = ((launcherHwndSource != null) ? launcherHwndSource.Handle : IntPtr.Zero);
			IntPtr hWndGame = gameProcess.MainWindowHandle;
			if (hWndGame == IntPtr.Zero)
			{
				hWndGame = foundHwnd;
			}
			if (hWndGame == IntPtr.Zero)
			{
				if (findCounter % 5 == 0)
				{
					findCounter = 0;
					foundHwnd = FindWindow(null, "Il-2 Sturmovik");
					hWndGame = foundHwnd;
				}
				findCounter++;
			}
			if (hWndGame != IntPtr.Zero)
			{
				PostMessage(hWndGame, MESSAGE_CODE, queryMessage, param);
			}
		}

		/// <summary>
		/// Writes the exception and its direct inner exception to the console, then flushes before
		/// the blocking message box so the log is complete if the process terminates afterwards.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Exception ex = (Exception)e.ExceptionObject;
			Console.WriteLine("Catched unhandled exception: {0}", ex.ToString());
			Exception inner = ex.InnerException;
			if (inner != null)
			{
				Console.WriteLine("Caused by exception: {0}", inner.ToString());
			}
			Console.Out.Flush();
			MessageBox.Show(ex.ToString());
		}

		private void InitTray()
		{
			Console.WriteLine("InitTray");
			notifyIcon = new System.Windows.Forms.NotifyIcon();
			notifyIcon.Click += notifyIcon_Click;
			Console.WriteLine("Loading icon from {0}", DefaultResources.tray_icon);
			Stream iconStream = Application.GetResourceStream(new Uri(DefaultResources.tray_icon, UriKind.RelativeOrAbsolute)).Stream;
			notifyIcon.Icon = new global::System.Drawing.Icon(iconStream);
			iconStream.Dispose();
			notifyIcon.Visible = true;
		}

		/// <summary>
		/// Clearing gameProcess under its lock makes SendQuery return at once from then on. With no
		/// updater the launcher exits right away. Otherwise, if a download is running, the exit is
		/// deferred: abortScheduled makes UpdateWindow exit once the updater threads stop.
		/// </summary>
		private void ScheduleExit()
		{
			lock (gameProcessLock)
			{
				gameProcess = null;
			}
			if (updater == null)
			{
				Exit();
				return;
			}
			abortScheduled = true;
			updater.RequestAbort();
			if (!updater.IsDownloading())
			{
				Exit();
			}
		}

		/// <summary>
		/// Reads skin.xml and recolors the shared brush resources in place, so every control bound
		/// to those brushes picks up the new colors. It also sets the optional header image and
		/// logo visibility, and starts server polling when a feed is configured. LoadImageDoWork
		/// and ChooseLanguage read skin later.
		/// </summary>
		private void ApplySkin()
		{
			skin = new Skin();
			skin.Load("../../data/updater/skin.xml");
			if (!skin.showLogo)
			{
				il2logo.Visibility = Visibility.Hidden;
			}
			if (this.Resources["BaseBrush"] is SolidColorBrush baseResourceBrush)
			{
				baseResourceBrush.Color = skin.baseColor;
			}
			if (this.Resources["BaseBGBrush"] is SolidColorBrush baseBGResourceBrush)
			{
				baseBGResourceBrush.Color = skin.backgroundColor;
			}
			if (this.Resources["BaseFGBrush"] is SolidColorBrush baseFGResourceBrush)
			{
				baseFGResourceBrush.Color = skin.foregroundColor;
			}
			if (this.Resources["BaseFGBrushInactive"] is SolidColorBrush baseFGInactiveResourceBrush)
			{
				baseFGInactiveResourceBrush.Color = skin.inactiveColor;
			}
			if (skin.headerImage != null)
			{
				BitmapImage bmpHeader = ImagesData.LoadBitmapImage(Directory.GetCurrentDirectory() + "\\..\\..\\data\\updater\\skin\\" + skin.headerImage, 800, 110);
				if (bmpHeader != null)
				{
					header.Source = bmpHeader;
				}
			}
			if (!skin.showDefaultImage)
			{
				bgImage.Source = null;
				bgImage2.Source = null;
			}
			if (skin.serverFeed != null)
			{
				servers_panel.Visibility = Visibility.Visible;
				TimerCallback serverCallback = UpdateServersList;
				// The first fetch runs at once, then every 300000 ms (five minutes). Each tick
				// queues LoadServerDetails on the thread pool.
				serverTimer = new Timer(serverCallback, null, 0, 300000);
			}
		}

		/// <summary>
		/// The order of these steps matters. Locales must exist before GetGameOptions calls
		/// ChooseLanguage. The skin must be applied before ChooseLanguage checks showNews and
		/// before LoadBackgroundImage reads it. The resolution items must exist before
		/// GetGameOptions selects one.
		/// </summary>
		private void LauncherWindow_Initialized(object sender, EventArgs e)
		{
			Console.WriteLine("Window intialization");
			if (!IsFirst())
			{
				Console.WriteLine("Another instance of launcher is started");
				MessageBox.Show(Translate("second_instance", DefaultResources.second_instance));
				// Exit ends the process, so startup stops here when another launcher already holds
				// the mutex.
				Exit();
			}
			Console.WriteLine("Initializing updater proxy class");
			updater = new Updater();
			if (!updater.Init())
			{
				Console.WriteLine("Failed to load backend library");
				MessageBox.Show(Translate("backend_failed", DefaultResources.backend_failed));
				Exit();
			}
			LoadLocales();
			browserCmd = GetDefaultBrowserPath();
			if (browserCmd == null)
			{
				// With no registered browser found, links fall back to this executable name.
				browserCmd = "iexplore.exe";
			}
			Console.WriteLine("browser command: {0}", browserCmd);
			ApplySkin();
			MakeDragging(Head, this);
			this.ShowInTaskbar = true;
			InitTray();
			FillResolutions();
			GetGameOptions();
			processedStartup = false;
			updater.StartUpdate();
			TimerCallback timeCallback = UpdateWindow;
			// Polls every 1000 ms, starting at once. The updater is passed as the timer state, so
			// UpdateWindow works on that instance.
			timer = new Timer(timeCallback, updater, 0, 1000);
			LoadBackgroundImage();
		}

		/// <summary>
		/// Reads the saved options into the settings controls, then applies the saved language.
		/// Flags missing from the config take the defaults given here; for example, VR and max
		/// cache resolution default to on.
		/// </summary>
		private void GetGameOptions()
		{
			bool isFullscreen = updater.GetGameIntOption("graphics", "fullscreen") == 1;
			bool isMGPUCompatible = updater.GetGameIntOption("graphics", "mgpu_compatible", 0) == 1;
			bool isMaxCacheRes = updater.GetGameIntOption("graphics", "max_cache_res", 1) == 1;
			bool isVR = updater.GetGameIntOption("graphics", "or_enable", 1) == 1;
			int scale = updater.GetGameIntOption("interface", "scale", -1);
			bool isMods = updater.GetGameIntOption("system", "modes", 0) == 1;
			int enableUDP = updater.GetGameIntOption("updater", "enable_udp", 0);
			launcherHardwareRendering = updater.GetGameIntOption("updater", "hardware_rendering", 0) == 1;
			// The language is read from the updater section first, then from the interface section
			// with "eng" as the default. A null from both still ends at "eng".
			language = updater.GetGameStringOption_Safe("updater", "language", null);
			if (language == null)
			{
				language = updater.GetGameStringOption_Safe("interface", "language", "eng");
			}
			if (language == null)
			{
				language = "eng";
			}
			setting_fullscreen.IsChecked = isFullscreen;
			setting_mgpu.IsChecked = isMGPUCompatible;
			setting_FourK.IsChecked = isMaxCacheRes;
			setting_vr.IsChecked = isVR;
			// A scale of -1 means automatic. Any other value leaves the checkbox as it is in the
			// XAML.
			if (scale == -1)
			{
				setting_autoscale.IsChecked = true;
			}
			setting_mods.IsChecked = isMods;
			int width = updater.GetGameIntOption("graphics", isFullscreen ? "full_width" : "win_width");
			int height = updater.GetGameIntOption("graphics", isFullscreen ? "full_height" : "win_height");
			// A zero width or height means no size is stored. The primary screen size is used
			// instead and marked changed, so the next save writes it.
			if (width == 0 || height == 0)
			{
				width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
				height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
				isSettingChanged = true;
			}
			// The size is matched by text against the items from FillResolutions, for example
			// "1920 X 1080". If no item matches, the combo selection is left unchanged.
			string resString = width + " X " + height;
			foreach (ComboBoxItem item in setting_resolution.Items)
			{
				string itemString = item.Content.ToString();
				if (itemString.Equals(resString))
				{
					setting_resolution.SelectedItem = item;
					break;
				}
			}
			ChooseLanguage(language);
		}

		/// <summary>
		/// OpenExisting succeeds only when another launcher has created the named mutex, which
		/// returns false. When no such mutex exists, this instance creates and owns it. An
		/// access-denied result is also treated as another instance.
		/// </summary>
		private bool IsFirst()
		{
			try
			{
				globalMutex = Mutex.OpenExisting("IL-2 BOS launcher [instance check]");
				return false;
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				globalMutex = new Mutex(initiallyOwned: true, "IL-2 BOS launcher [instance check]");
				return true;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>
		/// Writes the UI values into the loaded game config; SaveSettings calls it between
		/// LoadGameConfig and SaveGameConfig. The resolution goes to the full_* keys when
		/// fullscreen is checked and to the win_* keys otherwise.
		/// </summary>
		private void SetGameOptions()
		{
			int isFullscreen = ((setting_fullscreen.IsChecked == true) ? 1 : 0);
			updater.SetGameIntOption("graphics", "fullscreen", isFullscreen);
			updater.SetGameIntOption("graphics", "mgpu_compatible", (setting_mgpu.IsChecked == true) ? 1 : 0);
			updater.SetGameIntOption("graphics", "max_cache_res", (setting_FourK.IsChecked == true) ? 1 : 0);
			updater.SetGameIntOption("graphics", "or_enable", (setting_vr.IsChecked == true) ? 1 : 0);
			if (setting_autoscale.IsChecked == true)
			{
				updater.SetGameIntOption("interface", "scale", -1);
			}
			updater.SetGameIntOption("system", "modes", (setting_mods.IsChecked == true) ? 1 : 0);
			// The game's own language value comes from the locale's "game_language" entry. If that
			// entry is missing, the launcher code itself is used.
			string localeString = Translate("game_language", language);
			updater.SetGameStringOption("interface", "language", localeString);
			updater.SetGameStringOption("updater", "language", language);
			updater.SetGameIntOption("updater", "seed", 0);
			// "1920 X 1080" splits into "1920" and "1080". With nothing selected the empty string
			// gives one part, so no size is written.
			string[] resolutions = ((setting_resolution.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "").Split(new string[1] { " X " }, StringSplitOptions.None);
			if (resolutions != null && resolutions.Length == 2)
			{
				int width = int.Parse(resolutions[0]);
				int height = int.Parse(resolutions[1]);
				updater.SetGameIntOption("graphics", (isFullscreen == 1) ? "full_width" : "win_width", width);
				updater.SetGameIntOption("graphics", (isFullscreen == 1) ? "full_height" : "win_height", height);
			}
		}

		/// <summary>
		/// Scales by 1000 per step until the value drops below 1000. For example, 1500000 bytes
		/// becomes 1500 after one step and 1.5 after two, giving "1.50 MB". Zero returns "0" with
		/// the suffix and no unit.
		/// </summary>
		private string MakeKiloString(ulong bytes, string suffix)
		{
			if (bytes == 0)
			{
				return "0" + suffix;
			}
			double scaled = bytes;
			for (int i = 0; i < prefix.Length; i++)
			{
				scaled /= 1000.0;
				if (scaled < 1000.0)
				{
					return scaled.ToString("F2") + " " + prefix[i] + suffix;
				}
			}
			// This is reached only at 1000 TB or more.
			return (scaled / 1000.0).ToString("F2") + " PB" + suffix;
		}

		/// <summary>
		/// Percent form, used by stages whose progress the updater reports as 0 to 100.
		/// </summary>
		private void UpdateProgressInfo(int progress)
		{
			updateProgress.Minimum = 0.0;
			updateProgress.Maximum = 100.0;
			updateProgress.Value = progress;
		}

		/// <summary>
		/// Absolute form: the bar's maximum becomes the total, so the value is the share done.
		/// </summary>
		private void UpdateProgressInfo(ulong progress, ulong all)
		{
			updateProgress.Minimum = 0.0;
			updateProgress.Maximum = all;
			updateProgress.Value = progress;
		}

		/// <summary>
		/// Shows the translated text for a stage key. The translation is cached by key, so repeated
		/// polls in the same stage do no lookup.
		/// </summary>
		private void UpdateLabelContent(string key, string defValue)
		{
			if (currentLocale == null)
			{
				Update_Label.Content = defValue;
				return;
			}
			if (key != previousKey)
			{
				previousKey = key;
				previousValue = currentLocale.Translate(key, defValue);
				// A null translation shows the raw key, so the label is never left empty.
				if (previousValue == null)
				{
					previousValue = key;
				}
			}
			Update_Label.Content = previousValue;
			Update_Label.Width = 780.0;
		}

		private void UpdateLabelContent(string value)
		{
			Update_Label.Content = value;
		}

		/// <summary>
		/// Without a locale the key itself is returned; the two-argument form returns the default
		/// instead.
		/// </summary>
		private string Translate(string key)
		{
			if (currentLocale == null)
			{
				return key;
			}
			return currentLocale.Translate(key);
		}

		private string Translate(string key, string defValue)
		{
			if (currentLocale == null)
			{
				return defValue;
			}
			return currentLocale.Translate(key, defValue);
		}

		/// <summary>
		/// Runs on the poll timer thread. The control refresh is queued for the UI thread, while
		/// the config is saved here straight away and the changed flag is cleared.
		/// </summary>
		private void ReloadConfigAndResetOptions()
		{
			updater.LoadGameConfig();
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
			{
				GetGameOptions();
				LoadLocales();
				ChooseLanguage(language);
			});
			updater.SaveGameConfig();
			isSettingChanged = false;
		}

		/// <summary>
		/// Timer callback on a thread-pool thread. It reads stage, sizes and speed from the updater
		/// here, then queues one delegate that updates the label, progress bar and Play button on
		/// the UI thread.
		/// </summary>
		private void UpdateWindow(object state)
		{
			Updater updater = state as Updater;
			if (updater == null)
			{
				if (abortScheduled)
				{
					updater.RequestAbort();
					if (!updater.ThreadsAreRunning())
					{
						Exit();
					}
				}
				return;
			}
			// The stage is read once and captured, so the dispatched delegate shows the stage from
			// this tick even if the updater moves on meanwhile.
			UpdateStage stage = updater.GetUpdateStage();
			if (stage == UpdateStage.IL2_UPDATE_OK && !processedStartup)
			{
				if (updater.NeedReloadStartupConfig())
				{
					Console.WriteLine("Need to reload config.");
					ReloadConfigAndResetOptions();
				}
				processedStartup = true;
			}
			// In offline mode nothing further is shown, including the abort handling in the
			// dispatched delegate.
			if (updater.offlineMode)
			{
				return;
			}
			int progress = updater.GetProgress();
			ulong downSizeBytes = updater.GetEstimatedSize();
			// Both sizes are cut to KiB for the progress bar. Only their ratio matters there,
			// while the label uses the byte values.
			ulong downSizeKb = downSizeBytes / 1024;
			ulong curSizeBytes = updater.GetDownloadedSize();
			ulong curSizeKb = curSizeBytes / 1024;
			updater.GetValue(ValueCode.VC_UPLOAD_SPEED);
			// The speed is recomputed only after more than 64 KiB and more than one second since
			// the last sample. For example, 2000000 bytes over 2 s gives 1000000 B/s, shown as
			// "1.00 MB/s". Between samples, the last diffSize is shown again.
			if (curSizeBytes - updater.prevDownloaded > 65536)
			{
				int ticksnow = Environment.TickCount;
				double since = (ticksnow - updater.ticks) / 1000.0;
				if (since > 1.0)
				{
					updater.diffSize = (ulong)((curSizeBytes - updater.prevDownloaded) / since);
					updater.ticks = ticksnow;
					updater.prevDownloaded = curSizeBytes;
				}
			}
			updater.GetTorrentPeersNumber();
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
			{
				// While an exit is scheduled, stage updates stop and each tick asks the updater to
				// abort, until its threads stop and Exit runs.
				if (abortScheduled)
				{
					updater.RequestAbort();
					if (!updater.ThreadsAreRunning())
					{
						Exit();
					}
					Console.WriteLine("Waiting updates threads to finish...");
				}
				else
				{
					switch (stage)
					{
					case UpdateStage.IL2_UPDATE_GET_LATEST_VERSION:
						UpdateLabelContent("update_get_latest_version", DefaultResources.update_get_latest_version);
						break;
					case UpdateStage.IL2_UPDATE_STARTED:
						UpdateLabelContent("update_started", DefaultResources.update_started);
						break;
					case UpdateStage.IL2_UPDATE_CACHE_CHECK:
						UpdateLabelContent("update_cache_checking", DefaultResources.update_cache_checking);
						UpdateProgressInfo(progress);
						break;
					case UpdateStage.IL2_UPDATE_RECOVERYCHECKSUM:
						UpdateLabelContent("update_analyze", DefaultResources.update_analyze);
						UpdateProgressInfo(progress);
						break;
					case UpdateStage.IL2_UPDATE_EXTRACTING:
						UpdateLabelContent("update_extracting", DefaultResources.update_extracting);
						UpdateProgressInfo(progress);
						break;
					case UpdateStage.IL2_UPDATE_GET_SNAPSHOT:
						UpdateLabelContent("update_get_snapshot", DefaultResources.update_get_snapshot);
						break;
					case UpdateStage.IL2_UPDATE_GET_PATCHESINFO:
						UpdateLabelContent("update_get_patches_info", DefaultResources.update_get_patches_info);
						break;
					case UpdateStage.IL2_UPDATE_GET_PATCHES:
					{
						// The localized format takes downloaded size, total size and speed as
						// arguments 0, 1 and 2.
						string updateText = string.Format(Translate("update_get_patches", DefaultResources.update_get_patches), MakeKiloString(curSizeBytes, ""), MakeKiloString(downSizeBytes, ""), MakeKiloString(updater.diffSize, "/s"));
						UpdateLabelContent(updateText);
						UpdateProgressInfo(curSizeKb, downSizeKb);
						break;
					}
					case UpdateStage.IL2_UPDATE_APPLY:
						UpdateLabelContent("update_installation", DefaultResources.update_installation);
						UpdateProgressInfo(progress);
						break;
					case UpdateStage.IL2_UPDATE_TORRENT:
					{
						string updateText = string.Format(Translate("update_torrent", DefaultResources.update_torrent), MakeKiloString(downSizeBytes, ""), MakeKiloString((ulong)updater.GetTorrentSpeed(), "/s"));
						UpdateLabelContent(updateText);
						UpdateProgressInfo(progress);
						break;
					}
					// A finished update hides the status label and enables Play.
					case UpdateStage.IL2_UPDATE_OK:
						UpdateLabelContent("update_ok", DefaultResources.update_ok);
						Update_Label.Visibility = Visibility.Hidden;
						StartButton.Visibility = Visibility.Visible;
						StartButton.IsEnabled = true;
						break;
					case UpdateStage.IL2_UPDATE_FAILED:
						UpdateLabelContent("update_failed", DefaultResources.update_failed);
						break;
					case UpdateStage.IL2_UPDATE_PRE_ACTIONS:
						UpdateLabelContent("update_pre_actions", DefaultResources.update_pre_actions);
						break;
					case UpdateStage.IL2_UPDATE_POST_ACTIONS:
						UpdateLabelContent("update_post_actions", DefaultResources.update_post_actions);
						break;
					case UpdateStage.IL2_UPDATE_ABORT:
						UpdateLabelContent("update_aborted", DefaultResources.update_aborted);
						updater.Abort();
						break;
					}
				}
			});
		}

		/// <summary>
		/// LoadGameConfig is called first so values not shown in the UI are current before the UI
		/// values overwrite theirs and the file is saved. Nothing is written unless something
		/// changed.
		/// </summary>
		private void SaveSettings()
		{
			if (updater != null && isSettingChanged)
			{
				updater.LoadGameConfig();
				SetGameOptions();
				isSettingChanged = false;
				updater.SaveGameConfig();
			}
		}

		/// <summary>
		/// Releases the instance mutex; a release error is logged and ignored. Settings are saved
		/// unless Play already did it, then the updater is aborted, the timers are disposed and the
		/// tray icon is hidden before Environment.Exit ends the process.
		/// </summary>
		private void Exit()
		{
			if (globalMutex != null)
			{
				try
				{
					globalMutex.ReleaseMutex();
				}
				catch (Exception ex)
				{
					Console.WriteLine("Caught exception while releasing global mutex: {0}", ex.ToString());
				}
			}
			if (updater != null && updater.IsValid())
			{
				if (!playClicked)
				{
					SaveSettings();
				}
				updater.Abort();
			}
			timer?.Dispose();
			bgImageTimer?.Dispose();
			serverTimer?.Dispose();
			if (notifyIcon != null)
			{
				notifyIcon.Visible = false;
			}
			Environment.Exit(0);
		}

		/// <summary>
		/// Finds the user's chosen http handler in the registry and takes its open command. If the
		/// user choice cannot be read, the plain http class is used. Returns null when no command
		/// is found.
		/// </summary>
		private static string GetDefaultBrowserPath()
		{
			Console.WriteLine("Getting default browser path");
			string userChoiceSubkey = null;
			try
			{
				userChoiceSubkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice").GetValue("Progid").ToString();
				Console.WriteLine("browser id {0}", userChoiceSubkey);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to get browser command (first attempt): {0}", ex);
			}
			string commandSubkey = ((userChoiceSubkey != null) ? (userChoiceSubkey + "\\shell\\open\\command") : "http\\shell\\open\\command");
			try
			{
				Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(commandSubkey, writable: false);
				if (registryKey == null)
				{
					return null;
				}
				string openCommand = (string)registryKey.GetValue(null, null);
				if (openCommand != null)
				{
					// A command such as "\"x.exe\" -- \"%1\"" splits on quotes into an empty
					// string, then x.exe and so on, so element 1 is the executable. An unquoted
					// command yields one part and null.
					string[] partsOpenCmd = openCommand.Split('"');
					if (partsOpenCmd.Length > 1)
					{
						return partsOpenCmd[1];
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to get browser command: {0}", ex);
			}
			return null;
		}

		/// <summary>
		/// Only absolute URIs are opened. A missing browser command or a failed start is ignored
		/// silently.
		/// </summary>
		private void OpenLinkInBrowser(string link)
		{
			if (browserCmd == null)
			{
				return;
			}
			Uri linkUri;
			if (!Uri.TryCreate(link, UriKind.Absolute, out linkUri))
			{
				return;
			}
			try
			{
				// Inner quotes are percent-encoded so the whole URI stays one quoted argument.
				Process.Start(browserCmd, "\"" + linkUri.AbsoluteUri.Replace("\"", "%22") + "\"");
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Runs on its own thread, so it sets that thread's culture first. The feed address depends
		/// on the current locale. The fetched items are stored under the lock, then shown on the UI
		/// thread. Any failure leaves the old news on screen.
		/// </summary>
		private void UpdateNewsThreadProc()
		{
			SetCulture();
			try
			{
				string newsFeed = Translate("news_feed", DefaultResources.news_feed);
				if (newsFeed == null)
				{
					return;
				}
				NewsData[] localNews = NewsReader.UpdateNews(newsFeed);
				if (localNews == null)
				{
					return;
				}
				lock (news_lock)
				{
					news = localNews;
				}
				// If any item lacks a title or body, none of the news is shown, though it is still
				// stored for the link handlers.
				foreach (NewsData nd in news)
				{
					if (nd.xamlString == null || nd.title == null)
					{
						return;
					}
				}
				base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
				{
					try
					{
						// The second item shows only its title. Its panels fade in over 1.5 s only
						// on the first load, while they are still fully transparent.
						if (news.Length > 1)
						{
							news_title_2.Text = news[1].title;
							if (news_body_2_border.Opacity == 0.0)
							{
								DoubleAnimation da2 = new DoubleAnimation();
								da2.From = 0.0;
								da2.To = 1.0;
								da2.Duration = new Duration(TimeSpan.FromSeconds(1.5));
								news_body_2_border.BeginAnimation(UIElement.OpacityProperty, da2);
								news_link_2_border.BeginAnimation(UIElement.OpacityProperty, da2);
							}
						}
						if (news.Length != 0)
						{
							news_title_1.Text = news[0].title;
							FlowDocument doc = new FlowDocument();
							Paragraph par = new Paragraph();
							// The body text is added as a single plain Run, so it appears as
							// literal text in one paragraph.
							par.Inlines.Add(new Run(news[0].xamlString));
							doc.Blocks.Add(par);
							news_text_1.Document = doc;
							if (news_body_1_border.Opacity == 0.0)
							{
								DoubleAnimation da = new DoubleAnimation();
								da.From = 0.0;
								da.To = 1.0;
								da.Duration = new Duration(TimeSpan.FromSeconds(1.5));
								news_body_1_border.BeginAnimation(UIElement.OpacityProperty, da);
								news_link_1_border.BeginAnimation(UIElement.OpacityProperty, da);
							}
						}
					}
					catch (Exception)
					{
					}
				});
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Cross-fades two stacked images: the one that is fully transparent gets the new bitmap
		/// and fades in while the other fades out, so they swap roles on each call.
		/// </summary>
		private void StartImageChangeEffect(BitmapImage bmp)
		{
			Duration duration = new Duration(TimeSpan.FromSeconds(1.5));
			DoubleAnimation showAnimation = new DoubleAnimation();
			DoubleAnimation hideAnimation = new DoubleAnimation();
			showAnimation.From = 0.0;
			showAnimation.To = 1.0;
			showAnimation.Duration = duration;
			hideAnimation.From = 1.0;
			hideAnimation.To = 0.0;
			hideAnimation.Duration = duration;
			if (bgImage.Opacity == 0.0)
			{
				bgImage.Source = bmp;
				bgImage.BeginAnimation(UIElement.OpacityProperty, showAnimation);
				bgImage2.BeginAnimation(UIElement.OpacityProperty, hideAnimation);
			}
			else
			{
				bgImage2.Source = bmp;
				bgImage2.BeginAnimation(UIElement.OpacityProperty, showAnimation);
				bgImage.BeginAnimation(UIElement.OpacityProperty, hideAnimation);
			}
		}

		/// <summary>
		/// Starts a new thread each time a language is chosen.
		/// </summary>
		private void UpdateNews()
		{
			Thread thread = new Thread(UpdateNewsThreadProc);
			thread.Start();
		}

		/// <summary>
		/// Downloads and parses the JSON server list from the skin's feed address. Any download or
		/// parse failure leaves the list null, and the panel keeps its previous contents.
		/// </summary>
		private void LoadServerDetails()
		{
			List<ServerInfo> filteredServerList = null;
			try
			{
				WebClient wc = new WebClient();
				string jsonServers = wc.DownloadString(skin.serverFeed);
				JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
				filteredServerList = jsonSerializer.Deserialize<List<ServerInfo>>(jsonServers);
			}
			catch
			{
			}
			if (filteredServerList == null)
			{
				return;
			}
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
			{
				ServerView.ItemsSource = filteredServerList;
			});
		}

		private void UpdateServersList(object state)
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				LoadServerDetails();
			});
		}

		/// <summary>
		/// Moves the window while the left button is held over the grid. The four handlers share
		/// isDown and position through the closure. Screen coordinates are used because the window
		/// moves under the pointer. Leaving the window ends the drag.
		/// </summary>
		private static void MakeDragging(Grid grid, Window window)
		{
			Console.WriteLine("Registering handlers for Window dragging");
			bool isDown = false;
			Point position = default(Point);
			grid.MouseDown += delegate(object sender, MouseButtonEventArgs eventArgs)
			{
				if (eventArgs.LeftButton == MouseButtonState.Pressed)
				{
					isDown = true;
					position = window.PointToScreen(eventArgs.GetPosition(window));
				}
			};
			grid.MouseUp += delegate(object sender, MouseButtonEventArgs eventArgs)
			{
				if (eventArgs.LeftButton == MouseButtonState.Released)
				{
					isDown = false;
				}
			};
			grid.MouseMove += delegate(object sender, MouseEventArgs eventArgs)
			{
				if (isDown)
				{
					Point current = window.PointToScreen(eventArgs.GetPosition(window));
					window.Left += current.X - position.X;
					window.Top += current.Y - position.Y;
					position = current;
				}
			};
			window.MouseLeave += delegate
			{
				isDown = false;
			};
		}

		/// <summary>
		/// Runs on the BackgroundWorker thread. With merging enabled or no skin, it loads both the
		/// local and remote image lists; otherwise it uses an empty set. The skin's own images are
		/// then added, and the first one is shown on the UI thread.
		/// </summary>
		public void LoadImageDoWork(object sender, DoWorkEventArgs arg)
		{
			Console.WriteLine("Loading images data");
			ImagesData localData = new ImagesData();
			ImagesData remoteData = new ImagesData();
			if (skin == null || skin.mergeCarousels)
			{
				XDocument localDoc;
				try
				{
					localDoc = XDocument.Load("../../updates/images.xml");
				}
				catch
				{
					Console.WriteLine("Local images data is not accessible");
					localDoc = null;
				}
				XDocument remoteDoc;
				try
				{
					remoteDoc = XDocument.Load("http://launcher-content.example/m/launcher/images.xml");
				}
				catch
				{
					Console.WriteLine("Remote images data is not accessible");
					remoteDoc = null;
				}
				bool localLoaded = localData.Load(localDoc);
				bool remoteLoaded = remoteData.Load(remoteDoc);
				// When both lists load, the newer one is used. If only one loads, that one is
				// used; if neither loads, the empty local set is kept.
				if (remoteLoaded && localLoaded)
				{
					dataToUse = (remoteData.Newer(localData) ? remoteData : localData);
				}
				else if (!remoteLoaded && localLoaded)
				{
					dataToUse = localData;
				}
				else if (remoteLoaded && !localLoaded)
				{
					dataToUse = remoteData;
				}
				else
				{
					dataToUse = localData;
				}
			}
			else
			{
				dataToUse = localData;
			}
			if (skin == null || dataToUse == null)
			{
				return;
			}
			foreach (string carouselImage in skin.carouselImages)
			{
				dataToUse.Add(null, carouselImage);
			}
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
			{
				// While minimized, the initial image is skipped; the carousel timer sets one
				// later.
				if (LauncherWindow.WindowState != WindowState.Minimized)
				{
					BitmapImage bmpInit = dataToUse.LoadOneLocalBitmap();
					if (bmpInit != null)
					{
						try
						{
							bgImage.Source = bmpInit;
							bgImage2.Source = bmpInit;
						}
						catch
						{
						}
					}
				}
			});
		}

		/// <summary>
		/// Runs on the UI thread after the worker finishes. With no images nothing happens. With
		/// one image it is shown once without a timer. With more than one, the carousel starts
		/// after 5 s and switches every 15 s; if the skin hides the default image, the first switch
		/// also runs immediately.
		/// </summary>
		public void LoadImageCompleted(object sender, RunWorkerCompletedEventArgs arg)
		{
			if (dataToUse == null)
			{
				return;
			}
			if (dataToUse.Count() == 0)
			{
				Console.WriteLine("No images for carousel");
				return;
			}
			if (dataToUse.Count() == 1)
			{
				BackgroundImageSwitcher(dataToUse);
				return;
			}
			if (skin != null && !skin.showDefaultImage)
			{
				BackgroundImageSwitcher(dataToUse);
			}
			TimerCallback bgImageCallback = BackgroundImageSwitcher;
			bgImageTimer = new Timer(bgImageCallback, dataToUse, 5000, 15000);
		}

		public void LoadBackgroundImage()
		{
			// The worker is created on the UI thread, so its completion handler runs there.
			BackgroundWorker bw = new BackgroundWorker();
			bw.WorkerReportsProgress = false;
			bw.WorkerSupportsCancellation = true;
			bw.DoWork += LoadImageDoWork;
			bw.RunWorkerCompleted += LoadImageCompleted;
			bw.RunWorkerAsync();
		}

		/// <summary>
		/// Timer callback. The bitmap is loaded and the fade started on the UI thread, and nothing
		/// happens while the window is minimized.
		/// </summary>
		private void BackgroundImageSwitcher(object state)
		{
			Console.WriteLine("Background Image Switcher");
			ImagesData dToUse = (ImagesData)state;
			if (dToUse == null)
			{
				return;
			}
			Console.WriteLine("Switching to UI thread to set background image");
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
			{
				if (LauncherWindow.WindowState != WindowState.Minimized)
				{
					dToUse.LoadBitmaps();
					BitmapImage bmp = dToUse.GetNextBitmap();
					if (bmp != null)
					{
						try
						{
							StartImageChangeEffect(bmp);
						}
						catch
						{
						}
					}
				}
			});
		}

		private void ProgressBar_Initialized(object sender, EventArgs e)
		{
			if (sender is ProgressBar progressBar)
			{
				progressBar.Minimum = 0.0;
				progressBar.Maximum = 100.0;
				progressBar.Value = 0.0;
			}
		}

		/// <summary>
		/// Settings are saved before the game process starts, so the game reads the new config.
		/// playClicked stops Exit from saving again, and Exit ends the launcher.
		/// </summary>
		private void StartButton_Click(object sender, RoutedEventArgs e)
		{
			Console.WriteLine("Start button click");
			gameProcess = new Process();
			gameProcess.StartInfo.FileName = Translate("game_executable", DefaultResources.game_executable);
			gameProcess.StartInfo.Arguments = "";
			SaveSettings();
			gameProcess.Start();
			playClicked = true;
			Exit();
			LauncherWindow.WindowState = WindowState.Minimized;
		}

		private void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			if (SettingsGrid.Visibility == Visibility.Hidden)
			{
				SettingsGrid.Visibility = Visibility.Visible;
			}
			else
			{
				SettingsGrid.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Shows the closing panel while ScheduleExit waits for the updater to stop.
		/// </summary>
		private void exit_button_Click(object sender, RoutedEventArgs e)
		{
			Console.WriteLine("Exit button clicked");
			ScheduleExit();
			close_panel.Visibility = Visibility.Visible;
		}

		private void minimize_button_Click(object sender, RoutedEventArgs e)
		{
			LauncherWindow.WindowState = WindowState.Minimized;
		}

		private void close_settings_Click(object sender, RoutedEventArgs e)
		{
			SettingsGrid.Visibility = Visibility.Hidden;
		}

		private void SiteButton_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_site", DefaultResources.link_site);
			OpenLinkInBrowser(link);
		}

		private void ForumButton_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_forum", DefaultResources.link_forum);
			OpenLinkInBrowser(link);
		}

		private void AgreementButton_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_agreement", DefaultResources.link_agreement);
			OpenLinkInBrowser(link);
		}

		private void SupportButton_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_support", DefaultResources.link_support);
			OpenLinkInBrowser(link);
		}

		/// <summary>
		/// Reads the news under the same lock the news thread writes with, and does nothing until
		/// at least two items exist.
		/// </summary>
		private void news_link_2_border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			lock (news_lock)
			{
				if (news == null || news.Length < 2)
				{
					return;
				}
				OpenLinkInBrowser(news[1].link);
			}
		}

		private void news_link_1_border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			lock (news_lock)
			{
				if (news == null || news.Length < 1)
				{
					return;
				}
				OpenLinkInBrowser(news[0].link);
			}
		}

		/// <summary>
		/// Each settings handler below only raises the changed flag; the values are read back from
		/// the controls when the settings are saved.
		/// </summary>
		private void setting_seed_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_fullscreen_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_mgpu_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_vr_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_autoscale_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_FourK_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_mods_Click(object sender, RoutedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void setting_graphics_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			isSettingChanged = true;
		}

		private void icon_vk_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_vkontakte", DefaultResources.link_vkontakte);
			OpenLinkInBrowser(link);
		}

		private void icon_twitter_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_twitter", DefaultResources.link_twitter);
			OpenLinkInBrowser(link);
		}

		private void icon_facebook_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_facebook", DefaultResources.link_facebook);
			OpenLinkInBrowser(link);
		}

		private void icon_youtube_Click(object sender, RoutedEventArgs e)
		{
			string link = Translate("link_youtube", DefaultResources.link_youtube);
			OpenLinkInBrowser(link);
		}

		/// <summary>
		/// Ignores an empty selection or an index past the registered locales.
		/// </summary>
		private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			int index = LanguageBox.SelectedIndex;
			if (index == -1 || index >= langs.Length)
			{
				return;
			}
			ChooseLanguage(langs[index]);
		}

		/// <summary>
		/// Toggles between normal and minimized. When minimizing, the taskbar button is hidden so
		/// only the tray icon remains.
		/// </summary>
		private void notifyIcon_Click(object sender, EventArgs e)
		{
			Console.WriteLine("NotifyIcon click");
			if (LauncherWindow.WindowState == WindowState.Minimized)
			{
				LauncherWindow.WindowState = WindowState.Normal;
				LauncherWindow.ShowInTaskbar = true;
			}
			else
			{
				LauncherWindow.WindowState = WindowState.Minimized;
				notifyIcon.Visible = true;
				LauncherWindow.ShowInTaskbar = false;
			}
		}

		private void il2logo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Ctrl with a click on the logo swaps the debug panel with the four news panels.
			if (controlPressed)
			{
				if (debug_panel.Visibility == Visibility.Hidden)
				{
					debug_panel.Visibility = Visibility.Visible;
					news_body_1_border.Visibility = Visibility.Hidden;
					news_body_2_border.Visibility = Visibility.Hidden;
					news_link_1_border.Visibility = Visibility.Hidden;
					news_link_2_border.Visibility = Visibility.Hidden;
				}
				else
				{
					debug_panel.Visibility = Visibility.Hidden;
					news_body_1_border.Visibility = Visibility.Visible;
					news_body_2_border.Visibility = Visibility.Visible;
					news_link_1_border.Visibility = Visibility.Visible;
					news_link_2_border.Visibility = Visibility.Visible;
				}
			}
		}

		private void il2logo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl)
			{
				controlPressed = true;
			}
		}

		private void il2logo_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl)
			{
				controlPressed = false;
			}
		}

		/// <summary>
		/// Switches the window to software-only rendering unless the config's hardware_rendering
		/// flag is 1. GetGameOptions sets that flag during Initialized, which runs before Loaded.
		/// </summary>
		private void LauncherWindow_Loaded(object sender, RoutedEventArgs e)
		{
			if (!launcherHardwareRendering)
			{
				PresentationSource presentationSource = PresentationSource.FromVisual(this);
				if (presentationSource?.CompositionTarget is HwndTarget hwndTarget)
				{
					Console.WriteLine("Setting software rendering mode.");
					hwndTarget.RenderMode = RenderMode.SoftwareOnly;
				}
			}
		}

		/// <summary>
		/// If the item style resource is missing, no resolutions are added, and GetGameOptions then
		/// finds nothing to select.
		/// </summary>
		private void FillResolutions()
		{
			Console.WriteLine("Adding resolutions");
			List<string> resolutions = ScreenInfo.GetResolutionStrings();
			if (!(this.Resources["ResolutionItemStyle"] is Style style))
			{
				return;
			}
			foreach (string resolution in resolutions)
			{
				ComboBoxItem comboBoxItem = new ComboBoxItem();
				comboBoxItem.Content = resolution;
				comboBoxItem.Style = style;
				setting_resolution.Items.Add(comboBoxItem);
				Console.WriteLine("Added resolution {0} to display settings", resolution);
			}
		}

		/// <summary>
		/// Turns every .xml file name in the updater data folder into a candidate code, loads each
		/// one and keeps only the locales that report ready. Each kept locale adds a LanguageBox
		/// item named by its "language" entry. Calling it again clears and rebuilds everything.
		/// </summary>
		private void LoadLocales()
		{
			LanguageBox.Items.Clear();
			locales.Clear();
			Console.WriteLine("Loading locales");
			string[] localeFiles = Directory.GetFiles("..\\..\\data\\updater\\", "*.xml");
			langs = new string[localeFiles.Length];
			int index = 0;
			foreach (string fileName in localeFiles)
			{
				string locName = fileName.Substring(fileName.LastIndexOf('\\') + 1);
				locName = locName.Substring(0, locName.LastIndexOf('.'));
				langs[index] = locName;
				index++;
			}
			for (int i = 0; i < langs.Length; i++)
			{
				if (langs[i] == null || langs[i].Length == 0)
				{
					continue;
				}
				string locale = "../../data/updater/" + langs[i] + ".xml";
				Console.WriteLine("Loading locale {0} from {1}", langs[i], locale);
				Locale loc = new Locale(locale);
				if (!loc.IsReady())
				{
					continue;
				}
				Console.WriteLine("Loading was completed, registering");
				locales.Add(langs[i], loc);
				ComboBoxItem item = new ComboBoxItem();
				item.Content = loc.Translate("language");
				item.Style = (Style)this.Resources["LanguageItemStyle"];
				LanguageBox.Items.Add(item);
				Console.WriteLine("Locale {0} was registered", langs[i]);
			}
			// Only the registered locales stay, so langs indices match the combo items.
			langs = langs.Where(locales.ContainsKey).ToArray();
		}

		/// <summary>
		/// When the locale has no "culture" entry, Translate returns the key itself, and the
		/// current culture is left unchanged. With no locale loaded, or a culture name that does
		/// not exist, en-US is used.
		/// </summary>
		private void SetCulture()
		{
			Console.WriteLine("Setting culture");
			string cultureString = null;
			if (currentLocale != null)
			{
				cultureString = currentLocale.Translate("culture");
				if (cultureString == "culture")
				{
					return;
				}
			}
			CultureInfo cultureInfo = null;
			if (cultureString != null)
			{
				Console.WriteLine("Trying culture {0}", cultureString);
				try
				{
					cultureInfo = CultureInfo.GetCultureInfo(cultureString);
				}
				catch (CultureNotFoundException)
				{
				}
			}
			if (cultureInfo == null)
			{
				cultureString = "en-US";
				cultureInfo = CultureInfo.GetCultureInfo(cultureString);
			}
			if (cultureInfo != null)
			{
				Console.WriteLine("Setting culture {0} / {1}", cultureInfo.DisplayName, cultureString);
				// Only the calling thread's culture changes, which is why the news thread calls
				// this for itself.
				Thread.CurrentThread.CurrentCulture = cultureInfo;
				Thread.CurrentThread.CurrentUICulture = cultureInfo;
			}
		}

		/// <summary>
		/// Relabels the controls from the current locale, with built-in defaults for missing text.
		/// Tooltips are set only when the locale has a hint entry, so a missing hint keeps the
		/// previous tooltip.
		/// </summary>
		private void Localize()
		{
			if (currentLocale == null)
			{
				return;
			}
			Console.WriteLine("Localizing GUI");
			AgreementButton.Content = currentLocale.Translate("agreement", DefaultResources.agreement);
			SupportButton.Content = currentLocale.Translate("support", DefaultResources.support);
			SiteButton.Content = currentLocale.Translate("site", DefaultResources.site);
			ForumButton.Content = currentLocale.Translate("forum", DefaultResources.forum);
			SettingsButton.Content = currentLocale.Translate("settings", DefaultResources.settings);
			setting_fullscreen.Content = currentLocale.Translate("setting_fullscreen", DefaultResources.setting_fullscreen);
			setting_mgpu.Content = currentLocale.Translate("setting_mgpu", DefaultResources.setting_mgpu);
			setting_FourK.Content = currentLocale.Translate("setting_FourK", DefaultResources.setting_FourK);
			setting_vr.Content = currentLocale.Translate("setting_vr", DefaultResources.setting_vr);
			setting_autoscale.Content = currentLocale.Translate("setting_autoscale", DefaultResources.setting_autoscale);
			setting_mods.Content = currentLocale.Translate("setting_mods", DefaultResources.setting_mods);
			stop_label.Content = currentLocale.Translate("stop_label", DefaultResources.stop_label);
			string text = currentLocale.Translate("setting_fullscreen_hint", null);
			if (text != null)
			{
				setting_fullscreen.SetValue(ToolTipProperty, text);
			}
			text = currentLocale.Translate("setting_mgpu_hint", null);
			if (text != null)
			{
				setting_mgpu.SetValue(ToolTipProperty, text);
			}
			text = currentLocale.Translate("setting_FourK_hint", null);
			if (text != null)
			{
				setting_FourK.SetValue(ToolTipProperty, text);
			}
			text = currentLocale.Translate("setting_vr_hint", null);
			if (text != null)
			{
				setting_vr.SetValue(ToolTipProperty, text);
			}
			text = currentLocale.Translate("setting_autoscale_hint", null);
			if (text != null)
			{
				setting_autoscale.SetValue(ToolTipProperty, text);
			}
			text = currentLocale.Translate("setting_mods_hint", null);
			if (text != null)
			{
				setting_mods.SetValue(ToolTipProperty, text);
			}
			resolution_label.Content = currentLocale.Translate("setting_resolution", DefaultResources.setting_resolution);
			base.Title = currentLocale.Translate("title", DefaultResources.title);
			StartButton.Content = currentLocale.Translate("play", DefaultResources.play);
			news_link1.Content = currentLocale.Translate("read_more", DefaultResources.read_more);
			news_link2.Content = news_link1.Content;
		}

		/// <summary>
		/// An unknown code leaves the current locale, culture and language unchanged. A known one
		/// switches all three and clears the label cache.
		/// </summary>
		private void SetLocale(string locName)
		{
			Console.WriteLine("Setting locale");
			if (locales.TryGetValue(locName, out var loc))
			{
				currentLocale = loc;
			}
			if (loc != null)
			{
				SetCulture();
				this.previousKey = null;
				this.language = locName;
			}
		}

		private void ChooseEnglish()
		{
			icon_vk.Visibility = Visibility.Hidden;
			icon_twitter.Visibility = Visibility.Visible;
		}

		private void ChooseRussian()
		{
			icon_vk.Visibility = Visibility.Visible;
			icon_twitter.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Selecting a different index raises LanguageBox_SelectionChanged, which calls
		/// ChooseLanguage with the same code. That pass selects the same index, so it raises no
		/// further event.
		/// </summary>
		private void UpdateLanguageBox(string language)
		{
			for (int i = 0; i < langs.Length; i++)
			{
				if (langs[i] == language)
				{
					LanguageBox.SelectedIndex = i;
					break;
				}
			}
		}

		private void UpdateIcons(string language)
		{
			// The "rus" code shows the VK icon in place of the Twitter icon; every other code
			// shows Twitter.
			if (language == "rus")
			{
				ChooseRussian();
			}
			else
			{
				ChooseEnglish();
			}
		}

		/// <summary>
		/// Skipped when the skin has hidden the logo. Otherwise it loads the locale's logo and sets
		/// it through the Dispatcher, and a load failure keeps the current logo.
		/// </summary>
		public void UpdateLogo(string language)
		{
			if (il2logo.Visibility == Visibility.Hidden)
			{
				return;
			}
			string logoSource = Translate("logo_source", DefaultResources.logo_source);
			Console.WriteLine("Updating logo from {0}", DefaultResources.logo_source);
			BitmapImage bmp;
			try
			{
				bmp = new BitmapImage();
				bmp.BeginInit();
				bmp.UriSource = new Uri(logoSource, UriKind.RelativeOrAbsolute);
				// OnLoad decodes the image during EndInit, so load errors surface in this try
				// block.
				bmp.CacheOption = BitmapCacheOption.OnLoad;
				bmp.EndInit();
			}
			catch
			{
				Console.WriteLine("Failed to update logo");
				return;
			}
			Console.WriteLine("Switching to UI thread for setting logo UI element");
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
			{
				try
				{
					il2logo.Source = bmp;
				}
				catch
				{
				}
			});
		}

		/// <summary>
		/// Applies a language end to end: locale and culture, icons, combo selection, logo and
		/// labels. It marks the settings changed so the choice is saved, and fetches news for the
		/// new locale unless the skin turns news off.
		/// </summary>
		private void ChooseLanguage(string language)
		{
			Console.WriteLine("Choosing language {0}", language);
			SetLocale(language);
			UpdateIcons(language);
			UpdateLanguageBox(language);
			UpdateLogo(language);
			Localize();
			isSettingChanged = true;
			if (skin == null || skin.showNews)
			{
				UpdateNews();
			}
		}
	}
}
