/*
 * Lists the resolutions of the primary display by asking EnumDisplaySettings for mode 0, 1, 2 and
 * so on until it returns false. It reduces each mode to a "width X height" string and keeps every
 * string only once, in the order it first appears. One DEVMODE buffer is reused for all calls.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace bos_updater_ng
{
    /// <summary>
    /// Display modes of the primary display, as the resolution list of the settings panel shows
    /// them.
    /// </summary>
    public static class ScreenInfo
    {
        /// <summary>
        /// The layout must match the ANSI DEVMODEA structure. The printer and display unions are
        /// flattened here to their display fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DEVMODE
        {
            /// <summary>
            /// These 32-character fixed buffers match the device-name and form-name sizes of the
            /// native structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        /// <summary>
        /// Each mode once, as "width X height", the text GetGameOptions matches the stored size
        /// against. A null device name stands for the primary display.
        /// </summary>
        public static List<string> GetResolutionStrings()
        {
            List<string> resolutions = new List<string>();
            DEVMODE mode = new DEVMODE();
            // dmSize tells the API which version of the structure it was given, and it must be set
            // before the first call.
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            // Enumeration stops at the first index the API rejects, which follows the last mode.
            for (int i = 0; EnumDisplaySettings(null, i, ref mode); i++)
            {
                // Modes that differ only in colour depth or refresh rate give the same text. For
                // example, 1920x1080 at 60 Hz and at 144 Hz both give "1920 X 1080", which is kept
                // once.
                string resolution = mode.dmPelsWidth + " X " + mode.dmPelsHeight;
                if (!resolutions.Contains(resolution))
                    resolutions.Add(resolution);
            }

            return resolutions;
        }
    }
}
