/*
 * Declares the cdecl entry points of MEVP.dll together with its constants, and lazily finds out
 * which optional exports the loaded library provides. SupportsDasMevClose and
 * SupportsDasMevIsOpened each run Initialize, which probes the library once and caches both
 * answers in static fields. Callers check these flags before calling DasMevClose or
 * DasMevIsOpened.
 */
using System;
using System.Runtime.InteropServices;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX {
    /// <summary>
    /// P/Invoke wrapper for native Sunlite EasyView library 
    /// </summary>
    public class SunliteMagic3DEasyViewWrapper
    {
        public const int MEVP_VERSION = 12;
        public const int MEVP_NB_UNIVERSES = 4;
        public const int MEVP_MAX_FIXTURES = 1000;
        public const int MEVP_DMX_MAX_CHANNEL = 512;
        /// <summary>
        /// 2048 bytes: 512 channels for each of the 4 universes.
        /// </summary>
        public const int MEVP_DMX_ARRAY_SIZE = MEVP_DMX_MAX_CHANNEL*MEVP_NB_UNIVERSES;
        public const int MEVP_MAX_STR_LEN = 300;
        /// <summary>
        /// Command types passed as iType to DasMevCommand.
        /// </summary>
        public const int MEVP_CLOSE_VISUALIZER = 0;
        public const int MEVP_SET_LANGUAGE = 1;
        public const int MEVP_READ_PATCH = 2;
        public const int MEVP_CREATE_SHARED_MEM = 0;
        public const int MEVP_FREE_SHARED_MEM = 1;
        public const int MEVP_WRITE_PATCH = 2;
        public const int MEVP_LANG_EN = 0;
        public const int MEVP_LANG_DE = 3;

        [DllImport("MEVP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevStart([MarshalAs(UnmanagedType.LPStr)] string sController, [MarshalAs(UnmanagedType.LPStr)] string sPassword);

        [DllImport("MEVP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevCommand(int iType, int iParam);

        [DllImport("MEVP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevWriteDmx(int iUniverse, IntPtr bDmxArray);

        [DllImport("MEVP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevGetVersion();

        /// <summary>
        /// The Boolean return is marshaled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("MEVP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean DasMevClose();

        /// <summary>
        /// Maps the int returned by DasMevIsOpened. Error is a separate state, so callers comparing
        /// against Running or Closed treat it as neither.
        /// </summary>
        public enum EIsOpen {
            Running = 1,
            Closed = 0,
            Error = -1
        }

        [DllImport("MEVP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern EIsOpen DasMevIsOpened();

        private static bool _initialized;
        private static Boolean _supportsDasMevClose;
        private static Boolean _supportsDasMevIsOpened;

        private static void Initialize()
        {
            if(_initialized) return;

		    // Calling an export first makes the runtime load MEVP.dll, so a missing library throws
		    // here, before the module lookup.
		    DasMevGetVersion();

            var module = WrapperHelper.Load("MEVP.dll");
            
            // When the module cannot be obtained, _initialized and both flags stay false, and the
            // probe runs again on the next property access.
            if(module == IntPtr.Zero) return;

            _supportsDasMevClose = WrapperHelper.GetProcAddress(module, "DasMevClose") != IntPtr.Zero;
            _supportsDasMevIsOpened = WrapperHelper.GetProcAddress(module, "DasMevIsOpened") != IntPtr.Zero;
            // The handle from Load is released only after both export lookups are done.
            WrapperHelper.FreeLibrary(module);


            _initialized = true;
        }

        public static bool SupportsDasMevClose {
            get {
                Initialize();
                return _supportsDasMevClose;
            }
        }

        public static bool SupportsDasMevIsOpened {
            get {
                Initialize();
                return _supportsDasMevIsOpened;
            }
        }
    }
}
