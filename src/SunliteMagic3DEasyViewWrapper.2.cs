/*
 * Declares the native entry points of MEVP.dll that the visualizer interface calls, together with
 * its size limits, command codes and language codes. Initialize checks once whether the optional
 * DasMevClose and DasMevIsOpened exports exist by loading the library and looking them up. The two
 * Supports properties run that check lazily and return the cached result, so callers consult them
 * before invoking those optional functions.
 */
using System;
using System.Runtime.InteropServices;
using DMXLIB;

#pragma warning disable 1591

namespace org.symefen.lumos.Kernel.DMX
{
    public class SunliteMagic3DEasyViewWrapper
    {
        public const int MEVP_VERSION = 12;
        public const int MEVP_NB_UNIVERSES = 4;
        public const int MEVP_MAX_FIXTURES = 1000;
        public const int MEVP_DMX_MAX_CHANNEL = 512;
        /// <summary>
        /// Four universes of 512 channels each, giving 2048 bytes.
        /// </summary>
        public const int MEVP_DMX_ARRAY_SIZE = (MEVP_DMX_MAX_CHANNEL * MEVP_NB_UNIVERSES);
        public const int MEVP_MAX_STR_LEN = 300;

        /// <summary>
        /// Values for the iType argument of DasMevCommand.
        /// </summary>
        public const int MEVP_CLOSE_VISUALIZER = 0;
        public const int MEVP_SET_LANGUAGE = 1;
        public const int MEVP_READ_PATCH = 2;

        /// <summary>
        /// A second code set that reuses 0 to 2, so these must not be mixed with the command codes
        /// above.
        /// </summary>
        public const int MEVP_CREATE_SHARED_MEM = 0;
        public const int MEVP_FREE_SHARED_MEM = 1;
        public const int MEVP_WRITE_PATCH = 2;

        /// <summary>
        /// Passed as iParam with MEVP_SET_LANGUAGE. The codes are not consecutive (0 and 3).
        /// </summary>
        public const int MEVP_LANG_EN = 0;
        public const int MEVP_LANG_DE = 3;

        /// <summary>
        /// Both strings are marshalled as ANSI, and the interface treats a return of 1 as a
        /// successful start.
        /// </summary>
        [DllImport("MEVP.dll", EntryPoint = "DasMevStart", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevStart([MarshalAs(UnmanagedType.LPStr)] string sController, [MarshalAs(UnmanagedType.LPStr)] string sPassword);

        [DllImport("MEVP.dll", EntryPoint = "DasMevCommand", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevCommand(int iType, int iParam);

        /// <summary>
        /// bDmxArray must point to at least MEVP_DMX_MAX_CHANNEL bytes; the interface passes its
        /// per-universe buffer.
        /// </summary>
        [DllImport("MEVP.dll", EntryPoint = "DasMevWriteDmx", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevWriteDmx(int iUniverse, IntPtr bDmxArray);

        [DllImport("MEVP.dll", EntryPoint = "DasMevGetVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DasMevGetVersion();

        [DllImport("MEVP.dll", EntryPoint = "DasMevClose", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DasMevClose();

        /// <summary>
        /// The interface starts the visualizer unless this is Running and closes it unless it is
        /// Closed, so Error leads to either action.
        /// </summary>
        public enum EIsOpen
        {
            Running = 1,
            Closed = 0,
            Error = -1
        }
        [DllImport("MEVP.dll", EntryPoint = "DasMevIsOpened", CallingConvention = CallingConvention.Cdecl)]
        public static extern EIsOpen DasMevIsOpened();

        private static bool _initialized;
        private static bool _supportsDasMevClose;
        private static bool _supportsDasMevIsOpened;

        private static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Need to call method to correctly initialize library
            DasMevGetVersion();
            // If loading fails, _initialized and both flags stay false, so the check repeats on
            // every property access.
            var handle = WrapperHelper.Load("MEVP.dll");

            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Presence is tested with GetProcAddress because a DllImport of a missing export fails
            // only when it is called.
            _supportsDasMevClose = WrapperHelper.GetProcAddress(handle, "DasMevClose") != IntPtr.Zero;
            _supportsDasMevIsOpened = WrapperHelper.GetProcAddress(handle, "DasMevIsOpened") != IntPtr.Zero;

            // Only the handle taken for this check is released here.
            WrapperHelper.FreeLibrary(handle);

            _initialized = true;
        }

        /// <summary>
        /// Callers must check this before calling DasMevClose, and likewise SupportsDasMevIsOpened
        /// before DasMevIsOpened.
        /// </summary>
        public static bool SupportsDasMevClose
        {
            get
            {
                Initialize();
                return _supportsDasMevClose;
            }
        }

        public static bool SupportsDasMevIsOpened
        {
            get
            {
                Initialize();
                return _supportsDasMevIsOpened;
            }
        }
    }
}
#pragma warning restore 1591
