/*
 * Declares static P/Invoke entry points into the native rofuplib.dll, so managed code calls its
 * update, logging, configuration, mirror and torrent functions as plain static methods. Every
 * declaration uses ANSI marshalling, so string arguments reach native code as single-byte,
 * null-terminated strings. The class holds no state of its own, and each call goes straight
 * through to the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace bos_updater_ng
{
    public class RofupLib
    {
        /// <summary>
        /// A bool return with no MarshalAs attribute is marshalled as a 4-byte Win32 BOOL, where
        /// any nonzero value becomes true. The same applies to every bool declared here.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_UpdateToLatestVersion();

        /// <summary>
        /// The 64-bit unsigned value comes back unchanged, with no scaling on the managed side.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern UInt64 il2_GetEstimatedSize();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern UInt64 il2_GetDownloadedSize();

        /// <summary>
        /// The enum comes back as its underlying integer, so a native value outside the defined
        /// members still arrives as that raw number.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern UpdateStage il2_GetUpdateStage();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_LogInit();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_LogDestroy();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_KillUpdateThreads();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_LoadGameConfig();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_SaveGameConfig();

        /// <summary>
        /// This returns a raw native pointer, not a managed string. The caller must read it, for
        /// example with Marshal.PtrToStringAnsi, and the marshaller does not free it.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr il2_GetConfigStringOption_cstr(String section, String option);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_GetConfigBoolOption_cstr(String section, String option);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern int il2_GetConfigInt32Option_cstr(String section, String option);

        /// <summary>
        /// The third argument is passed through as the fallback value.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern int il2_GetConfigInt32OptionOrDefault_cstr(String section, String option, int value);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_SetConfigStringOption_cstr(String section, String option, String value);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_SetConfigBoolOption_cstr(String section, String option, bool value);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern bool il2_SetConfigInt32Option_cstr(String section, String option, int value);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern int il2_GetProgress();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_SetForcedVersion(String section);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_AddMaster_cstr(String address);

        /// <summary>
        /// The port crosses as a signed 16-bit Int16, not an int.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_AddMirror_cstr(String address, String name, Int16 port);

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_ResetMirrors();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_StartSeeding();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern int il2_GetTorrentSpeed();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern int il2_GetTorrentPeersNumber();

        /// <summary>
        /// This is another raw pointer. The layout of the data it points to is defined only by the
        /// native library.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr il2_GetPeersInfo();

        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_PeersInfoUnlock();
        
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_SetTorrentPort(int port);

        /// <summary>
        /// Both flags are marshalled as separate 4-byte BOOL arguments.
        /// </summary>
        [DllImport("rofuplib.dll", CharSet = CharSet.Ansi)]
        public static extern void il2_SetTorrentMode(bool enableTorrent, bool enableUDP);
    }
}
