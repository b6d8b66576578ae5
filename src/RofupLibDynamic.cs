/*
 * Loads the native updater library by file name, looks up each export by its prefixed name and
 * exposes it as a delegate in a public field. Init must succeed before any of those fields is
 * called, because the fields stay null until then and after a failed lookup. Bind and Init share
 * the module handle and the bound flag. Bind clears the flag on any missing export but Init keeps
 * binding the rest, so every missing export is logged before Init returns false and frees the
 * module. Destroy releases the module and can be called at any time.
 */
using System;
using System.Runtime.InteropServices;

namespace bos_updater_ng
{
    /// <summary>
    /// The updater library loaded at run time by file name, so a library swapped in by
    /// Updater.UpdateSpecial is the one used. Each il2_ export is bound to the member of the same
    /// name without the prefix, marshalled as the declarations in RofupLib: ANSI strings and
    /// 4-byte BOOL.
    /// </summary>
    public class RofupLibDynamic
    {
        /// <summary>
        /// SetLastError lets Init read the load failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// GetProcAddress exists only in an ANSI form with no A or W suffix, so ExactSpelling stops
        /// the runtime from probing for suffixed names.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Winapi means stdcall on 32-bit Windows and the platform default calling convention on
        /// 64-bit.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate bool BoolFunc();

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate void VoidFunc();

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate void AddressFunc(String address);

        /// <summary>
        /// The port crosses the boundary as a signed 16-bit value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate void AddMirrorFunc(String address, String name, Int16 port);

        /// <summary>
        /// The result is kept as IntPtr, because a string return type would make the marshaller
        /// free the native buffer with CoTaskMemFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate IntPtr GetStringOptionFunc(String section, String option);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate bool GetBoolOptionFunc(String section, String option);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate int GetIntOptionFunc(String section, String option);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate int GetIntOptionOrDefaultFunc(String section, String option, int value);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate bool SetStringOptionFunc(String section, String option, String value);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate bool SetBoolOptionFunc(String section, String option, bool value);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate bool SetIntOptionFunc(String section, String option, int value);

        /// <summary>
        /// GetValue and SetValue select a 64-bit value by an integer code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate UInt64 GetValueFunc(int code);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        public delegate bool SetValueFunc(int code, UInt64 value);

        public BoolFunc UpdateToLatestVersion;
        public BoolFunc LogInit;
        public BoolFunc LogDestroy;
        public VoidFunc LoadGameConfig;
        public VoidFunc SaveGameConfig;
        public VoidFunc ResetMirrors;
        public AddressFunc AddMaster_cstr;
        public AddMirrorFunc AddMirror_cstr;
        public GetStringOptionFunc GetConfigStringOption_cstr;
        public GetBoolOptionFunc GetConfigBoolOption_cstr;
        public GetIntOptionFunc GetConfigInt32Option_cstr;
        public GetIntOptionOrDefaultFunc GetConfigInt32OptionOrDefault_cstr;
        public SetStringOptionFunc SetConfigStringOption_cstr;
        public SetBoolOptionFunc SetConfigBoolOption_cstr;
        public SetIntOptionFunc SetConfigInt32Option_cstr;
        public GetValueFunc GetValue;
        public SetValueFunc SetValue;

        /// <summary>
        /// IntPtr.Zero means that nothing is loaded. Init sets this handle, Bind reads it and
        /// Destroy clears it.
        /// </summary>
        private IntPtr module = IntPtr.Zero;
        /// <summary>
        /// Init sets this to true before binding, and Bind only ever sets it to false.
        /// </summary>
        private bool bound;

        private T Bind<T>(string name) where T : class
        {
            // For example, the name "GetValue" is looked up as "il2_GetValue".
            IntPtr proc = GetProcAddress(module, "il2_" + name);
            if (proc == IntPtr.Zero)
            {
                Console.WriteLine("Export il2_{0} is missing", name);
                bound = false;
                return null;
            }

            // GetDelegateForFunctionPointer returns a plain Delegate, so it is cast to the
            // requested delegate type.
            return Marshal.GetDelegateForFunctionPointer(proc, typeof(T)) as T;
        }

        /// <summary>
        /// False when the library or any export is missing; the library is then freed again.
        /// </summary>
        public bool Init(string dllName)
        {
            module = LoadLibrary(dllName);
            if (module == IntPtr.Zero)
            {
                Console.WriteLine("Failed to load {0}, error {1}", dllName, Marshal.GetLastWin32Error());
                return false;
            }

            // Setting the flag first means that a single missing export among the seventeen is
            // enough to make Init return false.
            bound = true;
            UpdateToLatestVersion = Bind<BoolFunc>("UpdateToLatestVersion");
            LogInit = Bind<BoolFunc>("LogInit");
            LogDestroy = Bind<BoolFunc>("LogDestroy");
            LoadGameConfig = Bind<VoidFunc>("LoadGameConfig");
            SaveGameConfig = Bind<VoidFunc>("SaveGameConfig");
            ResetMirrors = Bind<VoidFunc>("ResetMirrors");
            AddMaster_cstr = Bind<AddressFunc>("AddMaster_cstr");
            AddMirror_cstr = Bind<AddMirrorFunc>("AddMirror_cstr");
            GetConfigStringOption_cstr = Bind<GetStringOptionFunc>("GetConfigStringOption_cstr");
            GetConfigBoolOption_cstr = Bind<GetBoolOptionFunc>("GetConfigBoolOption_cstr");
            GetConfigInt32Option_cstr = Bind<GetIntOptionFunc>("GetConfigInt32Option_cstr");
            GetConfigInt32OptionOrDefault_cstr = Bind<GetIntOptionOrDefaultFunc>("GetConfigInt32OptionOrDefault_cstr");
            SetConfigStringOption_cstr = Bind<SetStringOptionFunc>("SetConfigStringOption_cstr");
            SetConfigBoolOption_cstr = Bind<SetBoolOptionFunc>("SetConfigBoolOption_cstr");
            SetConfigInt32Option_cstr = Bind<SetIntOptionFunc>("SetConfigInt32Option_cstr");
            GetValue = Bind<GetValueFunc>("GetValue");
            SetValue = Bind<SetValueFunc>("SetValue");

            // A partly bound library is released, so a failed Init leaves no module loaded.
            if (!bound)
                Destroy();

            return bound;
        }

        public void Destroy()
        {
            // The guard makes repeated calls, and calls before any successful load, do nothing.
            if (module == IntPtr.Zero)
                return;

            FreeLibrary(module);
            module = IntPtr.Zero;
        }
    }
}
