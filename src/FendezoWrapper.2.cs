using System;
using System.Collections.Generic;
using DMXLIB;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DMX
{
    public static class FendezoWrapper
    {
        #region Commands

        /// <summary>
        /// Instance offsets: command code plus n times 100 addresses box n, for n from 0 to 9.
        /// </summary>
        public const int DHC_SIUDI0 = 0 * 100;
        public const int DHC_SIUDI1 = 1 * 100;
        public const int DHC_SIUDI2 = 2 * 100;
        public const int DHC_SIUDI3 = 3 * 100;
        public const int DHC_SIUDI4 = 4 * 100;
        public const int DHC_SIUDI5 = 5 * 100;
        public const int DHC_SIUDI6 = 6 * 100;
        public const int DHC_SIUDI7 = 7 * 100;
        public const int DHC_SIUDI8 = 8 * 100;
        public const int DHC_SIUDI9 = 9 * 100;

        public const int DHC_OPEN = 1;		//	Open the SIUDI Device
        public const int DHC_CLOSE = 2;		//	Close the SIUDI Device
        public const int DHC_DMXOUTOFF = 3;    //	Read current output value of a DMX line
        public const int DHC_DMXOUT = 4;		//	Send DMX values on a line
        public const int DHC_PORTREAD = 5;		//	Read SIUDI Ports status
        public const int DHC_PORTCONFIG = 6;   //	Configure SIUDI Ports status
        public const int DHC_VERSION = 7;		//	Return Dll version
        public const int DHC_DMXIN = 8;		//	Return Input DMX
        public const int DHC_INIT = 9;		//	Initialization
        public const int DHC_EXIT = 0xA;		//	Termination
        public const int DHC_DMXSCODE = 0xB;	//	Modifies the start byte
        public const int DHC_DMX2ENABLE = 0xC; //	Return/Set Output DMX
        public const int DHC_DMX2OUT = 0xD;	//	Send DMX values on a line
        public const int DHC_SERIAL = 0xE;     //	Return the SIUDI serial number
        public const int DHC_TRANSPORT = 0xF;  //  Set the SIUDI transport layer
        public const int DHC_DMXENABLE = 0x10; //	Return/Set Output DMX
        public const int DHC_DMX3ENABLE = 0x11;//	(Re)Set Output DMX 3
        public const int DHC_DMX3OUT = 0x12;	//	Send DMX values on DMX line 3
        public const int DHC_DMX2IN = 0x13;	//	Return Input DMX
        public const int DHC_DMX3IN = 0x14;	//	Return Input DMX
        public const int DHC_WRITEMEMORY = 0x15;   //	Write a value to the SIUDI memory
        public const int DHC_READMEMORY = 0x16;	//	Read a value from the SIUDI memory
        public const int DHC_SIZEMOMORY = 0x17;	//	Return the SIUDI memory size

        #endregion

        #region Error codes

        public const int DHE_OK = 1;
        public const int DHE_NOTHINGTODO = 2;
        /// <summary>
        /// Negative values are errors; positive values such as OK or a serial are results.
        /// </summary>
        public const int DHE_ERROR_COMMAND = -1;
        public const int DHE_ERROR_NOTOPEN = -2;
        public const int DHE_ERROR_ALREADY_OPEN = -12;

        #endregion

        #region Imports

        /// <summary>
        /// Single native entry point; the command picks the action, param carries a length or
        /// value, and bloc points at a 512-byte buffer for data commands or is null.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("DasHard2006.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int DasUsbCommand(int command, int param, IntPtr bloc);

        #endregion

        private static readonly IntPtr NULL = IntPtr.Zero;

        /// <summary>
        /// Indexed by port number 0 to 2, so ports beyond the third would fall outside these
        /// tables.
        /// </summary>
        public static readonly int[] DMXENABLE = new int[] { DHC_DMXENABLE, DHC_DMX2ENABLE, DHC_DMX3ENABLE };
        public static readonly int[] DMXOUT = new int[] { DHC_DMXOUT, DHC_DMX2OUT, DHC_DMX3OUT };
        public static readonly int[] DMXIN = new int[] { DHC_DMXIN, DHC_DMX2IN, DHC_DMX3IN };

        #region Serial/Instance Number

        /// <summary>
        /// Yields (instance, serial) for every box answering among instances 0 to 9; each
        /// enumeration talks to the hardware again.
        /// </summary>
        public static IEnumerable<Pair<int, int>> GetInterfaceList()
        {
            for (int n = 0; n <= 9; n++)
            {
                int serial = DasUsbCommand(n * 100 + DHC_SERIAL, 0, NULL);
                // A closed box may report no serial, so it is opened briefly, queried and closed
                // again.
                if (serial <= 0)
                {
                    //Try to ping interface
                    if (DasUsbCommand(n * 100 + DHC_OPEN, 0, NULL) == DHE_OK)
                    {
                        // Closes right after reading, which also closes a box another caller had
                        // open if the first query failed.
                        serial = DasUsbCommand(n * 100 + DHC_SERIAL, 0, NULL);
                        DasUsbCommand(n * 100 + DHC_CLOSE, 0, NULL);
                    }
                }

                if (serial > 0)
                    yield return new Pair<int, int>(n, serial);
            }
        }
        #endregion
    }
}
