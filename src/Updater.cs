/*
 * Keeps the launcher's native update library current and exposes it to the rest of the launcher.
 * Init runs first: it swaps in any pending library updates, then passes rofuplib64.dll to
 * rofupLib.Init, sets isValid, starts logging and loads the game config. StartUpdate reads master
 * and mirror addresses from that config and runs the library's full update on a background thread,
 * with the static downloading flag blocking a second start. Progress, sizes, stage, speed, peers
 * and the kill signal are all numbered values read or written through GetValue and SetValue, while
 * config options go straight through to the library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace bos_updater_ng
{
    public class Updater
    {
        public static string wantVersion;
        /// <summary>
        /// Static, so one flag is shared by every Updater instance; StartUpdate sets it, and it is
        /// cleared when UpdateThreadProc returns or Abort runs.
        /// </summary>
        public static bool downloading;

        /// <summary>
        /// Libraries that UpdateSpecial replaces from their ".update" copies, named relative to the
        /// current directory; rofuplib64.dll is among them, and Init swaps them before
        /// rofupLib.Init opens it.
        /// </summary>
        static string[] patchSpecial = new string[]
        {
            "rofuplib64.dll",
            "libcurl64.dll",
            "libeay64.dll",
            "ssleay64.dll"
        };

        /// <summary>
        /// Flag files, relative to the current directory two levels up; only whether they exist
        /// matters, since their content is never read.
        /// </summary>
        static string scheduleInUpdate = ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "updates" + Path.DirectorySeparatorChar + "launcher.update";
        static string scheduleInData = ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "data" + Path.DirectorySeparatorChar + "launcher.update";

        public bool initRecovery = false;
        public bool initAdmin = false;
        public bool allowElevate = false;
        public bool anyWork = false;
        public bool showInfo = false;
        public bool offlineMode = false;
        public bool oneStep = true;

        /// <summary>
        /// True if either flag file exists, checking the updates folder first.
        /// </summary>
        public bool NeedToUpdateRofup()
        {
            if (File.Exists(scheduleInUpdate))
            {
                Console.WriteLine("Found {0}", scheduleInUpdate);
                return true;
            }

            if (File.Exists(scheduleInData))
            {
                Console.WriteLine("Found {0}", scheduleInData);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs after every library has been tried, and CheckDll catches its own exceptions, so
        /// both flags are removed whether or not each swap succeeded.
        /// </summary>
        public void ClearNeedToUpdateFlag()
        {
            if (File.Exists(scheduleInUpdate))
            {
                Console.WriteLine("Deleting {0}", scheduleInUpdate);
                File.Delete(scheduleInUpdate);
            }
            if (File.Exists(scheduleInData))
            {
                Console.WriteLine("Deleting {0}", scheduleInData);
                File.Delete(scheduleInData);
            }
        }

        /// <summary>
        /// For "libcurl64.dll": with no libcurl64.dll.update it returns; with no libcurl64.dll the
        /// update is just copied in; otherwise the current file becomes libcurl64.dll.backup
        /// (replacing any older backup) and the update is copied over. The ".update" file is left
        /// in place, and the creation times are only logged, not compared. Exceptions are logged
        /// and swallowed, so one failing library does not stop the others.
        /// </summary>
        public void CheckDll(string fileName)
        {
            Console.WriteLine("Checking update for {0}", fileName);
            string updateName = fileName + ".update";
            string backupName = fileName + ".backup";

            try
            {
                if (!File.Exists(updateName))
                {
                    Console.WriteLine("No update {0} for {1}", updateName, fileName);
                    return;
                }

                if (!File.Exists(fileName))
                {
                    Console.WriteLine("Copying: {0} -> {1}", updateName, fileName);
                    File.Copy(updateName, fileName);
                    return;
                }

                DateTime uTime = File.GetCreationTimeUtc(updateName);
                DateTime oTime = File.GetCreationTimeUtc(fileName);
                Console.WriteLine("Update creation time: {0} comparing to original {1}", uTime.ToString(), oTime.ToString());

                if (File.Exists(backupName))
                {
                    Console.WriteLine("Removing old backup: {0}", backupName);
                    File.Delete(backupName);
                }
                
                Console.WriteLine("Backuping: {0} -> {1}", fileName, backupName);
                // Moving, not copying, frees the target name, since File.Copy without overwrite
                // fails when the destination exists.
                File.Move(fileName, backupName);
                
                Console.WriteLine("Updating: {0} -> {1}", updateName, fileName);
                try
                {
                    File.Copy(updateName, fileName);
                }
                catch
                {
                    // The previous library is put back, so the launcher can still load it.
                    File.Delete(fileName);
                    // Any partly written file is deleted first so the backup can take its name
                    // back; the rethrow ends up in the outer catch, which logs it.
                    File.Move(backupName, fileName);
                    throw;
                }
                // The copy gets a fresh creation time, so it is stamped with the update file's
                // time instead.
                File.SetCreationTimeUtc(fileName, uTime);
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Does nothing unless a flag file exists; each listed library is tried in order, then the
        /// flags are cleared.
        /// </summary>
        public void UpdateSpecial()
        {
            if (NeedToUpdateRofup())
            {
                Console.WriteLine("Processing update of launcher libraries");

                for (int i = 0; i < patchSpecial.Length; i++)
                {
                    CheckDll(patchSpecial[i]);
                }

                ClearNeedToUpdateFlag();
            }
        }

        public bool enableUDP = false;

        public RofupLibDynamic rofupLib = new RofupLibDynamic();
        public bool isValid = false;

        public bool preferWebDistribution = true;
        public ulong prevDownloaded = 0;
        public ulong diffSize = 0;
        public int ticks = 0;

        private Thread updaterThread;
        private Thread seedThread;

        public bool IsValid()
        {
            return isValid;
        }

        /// <summary>
        /// Returns false, leaving isValid false, when the library cannot be loaded; logging and
        /// config load only happen after a successful load.
        /// </summary>
        public bool Init()
        {
            UpdateSpecial();

            isValid = rofupLib.Init("rofuplib64.dll");
            if (!isValid)
                return false;

            rofupLib.LogInit();
            rofupLib.LoadGameConfig();

            return true;
        }

        /// <summary>
        /// Releases the log and then the library, and only when Init succeeded.
        /// </summary>
        ~Updater()
        {
            if (isValid)
            {
                rofupLib.LogDestroy();
                rofupLib.Destroy();
            }
        }

        /// <summary>
        /// Clears any earlier kill signal; otherwise a previous RequestAbort would stop the new run
        /// at once. The flag is set here, so a second call made before the thread runs returns.
        /// </summary>
        public void StartUpdate()
        {
            if (IsDownloading())
                return;
            downloading = true;

            SetValue(ValueCode.VC_KILL_SIGNAL, 0);

            // Options come from the "updater" section; when an option is unset the native call
            // yields a null pointer and the built-in default is used.
            string url_master = GetGameStringOption_Safe("updater", "master", DefaultResources.default_master);
            string url_mirror = GetGameStringOption_Safe("updater", "mirror", DefaultResources.default_mirror);

            // Clears earlier mirror entries before the master and one named mirror on port 80 are
            // registered.
            rofupLib.ResetMirrors();
            rofupLib.AddMaster_cstr(url_master);
            rofupLib.AddMirror_cstr(url_mirror, "BOS test server 1", 80);

            updaterThread = new Thread(UpdateThreadProc);
            updaterThread.Start();
        }

        public void StartSeed()
        {
        }

        /// <summary>
        /// Cooperative stop: only sets the kill value for the library to see; the thread and the
        /// downloading flag are left alone until UpdateToLatestVersion returns.
        /// </summary>
        public void RequestAbort()
        {
            SendKillerSignal();
        }

        /// <summary>
        /// Only threads whose state is exactly Running are aborted; downloading is cleared either
        /// way.
        /// </summary>
        public void Abort()
        {
            if (updaterThread != null && updaterThread.ThreadState == System.Threading.ThreadState.Running)
                updaterThread.Abort();

            if (seedThread != null && seedThread.ThreadState == System.Threading.ThreadState.Running)
                seedThread.Abort();

            downloading = false;
        }

        /// <summary>
        /// Blocks for the whole update, so the flag stays true until the library call returns.
        /// </summary>
        public void UpdateThreadProc()
        {
            downloading = true;

            rofupLib.UpdateToLatestVersion();

            downloading = false;
        }

        public void SeedThreadProc()
        {
            downloading = true;

            downloading = false;
        }

        public bool IsDownloading()
        {
            return downloading;
        }

        public bool ThreadsAreRunning()
        {
            if (updaterThread != null && updaterThread.ThreadState == System.Threading.ThreadState.Running)
                return true;

            if (seedThread != null && seedThread.ThreadState == System.Threading.ThreadState.Running)
                return true;

            return false;
        }

        /// <summary>
        /// Narrows the library's unsigned value to int.
        /// </summary>
        public int GetProgress()
        {
            return (int)GetValue(ValueCode.VC_PROGRESS);
        }

        public ulong GetEstimatedSize()
        {
            return GetValue(ValueCode.VC_ESTIMATED_SIZE);
        }

        public ulong GetDownloadedSize()
        {
            return GetValue(ValueCode.VC_DOWNLOADED_SIZE);
        }

        /// <summary>
        /// The raw number is cast to UpdateStage, so a value with no named member is still returned
        /// as is.
        /// </summary>
        public UpdateStage GetUpdateStage()
        {
            return (UpdateStage)GetValue(ValueCode.VC_UPDATE_STAGE);
        }

        public bool GetGameBoolOption(string section, string option)
        {
            return rofupLib.GetConfigBoolOption_cstr(section, option);
        }

        public int GetGameIntOption(string section, string option)
        {
            return rofupLib.GetConfigInt32Option_cstr(section, option);
        }

        /// <summary>
        /// Returns value when the option is missing.
        /// </summary>
        public int GetGameIntOption(string section, string option, int value)
        {
            return rofupLib.GetConfigInt32OptionOrDefault_cstr(section, option, value);
        }

        public void SetGameBoolOption(string section, string option, bool value)
        {
            rofupLib.SetConfigBoolOption_cstr(section, option, value);
        }

        public void SetGameIntOption(string section, string option, int value)
        {
            rofupLib.SetConfigInt32Option_cstr(section, option, value);
        }

        public void SetGameStringOption(string section, string option, string value)
        {
            rofupLib.SetConfigStringOption_cstr(section, option, value);
        }

        public void SaveGameConfig()
        {
            rofupLib.SaveGameConfig();
        }

        public void LoadGameConfig()
        {
            rofupLib.LoadGameConfig();
        }

        public int GetTorrentSpeed()
        {
            return (int)GetValue(ValueCode.VC_DOWNLOAD_SPEED);
        }

        public int GetTorrentPeersNumber()
        {
            return (int)GetValue(ValueCode.VC_PEER_NUMBER);
        }

        /// <summary>
        /// Reads the native ANSI string; a null pointer gives a null string and so the default,
        /// while an empty string is returned as it is.
        /// </summary>
        public string GetGameStringOption_Safe(string section, string option, string defaultValue)
        {
            IntPtr valuePtr = rofupLib.GetConfigStringOption_cstr(section, option);
            string value = Marshal.PtrToStringAnsi(valuePtr);
            if (value == null)
                return defaultValue;

            return value;
        }

        /// <summary>
        /// All runtime status goes through this one numeric-code channel.
        /// </summary>
        public ulong GetValue(ValueCode vc)
        {
            return rofupLib.GetValue((int)vc);
        }

        /// <summary>
        /// Failures are logged and returned, never thrown.
        /// </summary>
        public bool SetValue(ValueCode vc, ulong value)
        {
            bool result = rofupLib.SetValue((int)vc, value);
            if (!result)
                Console.WriteLine("Failed to set {0} for {1}", value, vc.ToString());

            return result;
        }

        public void SendKillerSignal()
        {
            SetValue(ValueCode.VC_KILL_SIGNAL, 1);
        }

        /// <summary>
        /// Only an exact value of 1 counts as a reload request.
        /// </summary>
        public bool NeedReloadStartupConfig()
        {
            return (GetValue(ValueCode.VC_NEED_RELOAD_CONFIG) == 1);
        }
    }
}
