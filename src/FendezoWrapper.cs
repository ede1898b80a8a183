using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace org.symefen.lumos.Kernel.DMX
{
	/// <summary>
	/// Device commands are the base command plus 100 times the instance number, for instances 0 to
	/// 9.
	/// </summary>
	public static class FendezoWrapper
	{
		public const int DHC_SIUDI0 = 0; // Instance zero
		public const int DHC_SIUDI1 = 100; // Instance one
		public const int DHC_SIUDI2 = 200; // Instance two
		public const int DHC_SIUDI3 = 300; // Instance three
		public const int DHC_SIUDI4 = 400; // Instance four
		public const int DHC_SIUDI5 = 500; // Instance five
		public const int DHC_SIUDI6 = 600; // Instance six
		public const int DHC_SIUDI7 = 700; // Instance seven
		public const int DHC_SIUDI8 = 800; // Instance eight
		public const int DHC_SIUDI9 = 900; // Instance nine
		public const int DHC_OPEN = 1;			 // Open device
		public const int DHC_CLOSE = 2;			 // Close device
		public const int DHC_DMXOUTOFF = 3;		 // Free all the memory allocated by DMXOUT and shut down the communication
		public const int DHC_DMXOUT = 4;		 // Send DMX data
		public const int DHC_PORTREAD = 5;		 // Port one type of use: 0 -1: input 0: receives data,-1:not receives data
		public const int DHC_PORTCONFIG = 6;	 // Port two type of use: 0 -1: input 0: receives data,-1:not receives data
		public const int DHC_VERSION = 7;		 // Card version number (00000000) Low Hight
		public const int DHC_DMXIN = 8;			 // Port one data reception
		public const int DHC_INIT = 9;			 // Initialize the DLL (always call when program is initialized)
		public const int DHC_EXIT = 10;			 // Release the DLL (always call when program exits)
		public const int DHC_DMXSCODE = 11;		 // Starting DMX data
		public const int DHC_DMX2ENABLE = 12;	 // Port two type of use: 0 for input, 1 for output
		public const int DHC_DMX2OUT = 13;		 // Port two data sending
		public const int DHC_SERIAL = 14;		 // Serial number of the hardware
		public const int DHC_TRANSPORT = 15;	 // USB transport system
		public const int DHC_DMXENABLE = 16;	 // Port one type of use: 0 for input, 1 for output
		public const int DHC_DMX3ENABLE = 17;	 // Port three type of use: 0 for input, 1 for output
		public const int DHC_DMX3OUT = 18;		 // Port three of data sending
		public const int DHC_DMX2IN = 19;		 // Port two data reception
		public const int DHC_DMX3IN = 20;		 // Port three data reception
		public const int DHC_WRITEMEMORY = 21;	 // Write on SIUDI non-volatile
		public const int DHC_READMEMORY = 22;	 // Read memory SIUDI non-volatile
		public const int DHC_SIZEMOMORY = 23;	 // Size of memory of SIUDI non-volatile

		/// <summary>
		/// Indexed by port 0 to 2. A higher port index throws IndexOutOfRangeException.
		/// </summary>
		public static readonly int[] DMXENABLE = { DHC_DMXENABLE, DHC_DMX2ENABLE, DHC_DMX3ENABLE };
		public static readonly int[] DMXOUT = { DHC_DMXOUT, DHC_DMX2OUT, DHC_DMX3OUT };
		public static readonly int[] DMXIN = { DHC_DMXIN, DHC_DMX2IN, DHC_DMX3IN };

		// Errors
		public const int DHE_OK = 1; // Command ok
		public const int DHE_NOTHINGTODO = 2; // No action required
		public const int DHE_ERROR_COMMAND = -1; // Command error
		public const int DHE_ERROR_NOTOPEN = -2; // Error external unit not open (external device that requires you to specify its number of instance)
		public const int DHE_ERROR_ALREADY_OPEN = -12; // error already open

		/// <summary>
		/// IntPtr.Zero
		/// </summary>
		private static readonly IntPtr NULL = IntPtr.Zero;

		/// <summary>
		/// Function return type: int, 1 if no error otherwise an error. Parameters: command, param and bloc
		/// </summary>
		/// <param name="command"></param>
		/// <param name="param"></param>
		/// <param name="bloc"></param>
		/// <returns></returns>
		[DllImport("DasHard2006.dll", EntryPoint = "DasUsbCommand", CallingConvention = CallingConvention.Cdecl)]
		public static extern int DasUsbCommand(int command, int param, IntPtr bloc);

		/// <summary>
		/// gets all possible interfaces
		/// </summary>
		/// <returns>sequence of items, first is the instance number of the SIUDI interface, second is the serial nr, third the number of free ports</returns>
		public static IEnumerable<Tuple<int, int, int>> GetInterfaceList()
		{
			// The bound DHC_EXIT is 10, which covers instances 0 to 9. Instance 3, for example,
			// reads its serial with 300 + 14 = 314.
			for (int inst = DHC_SIUDI0; inst < DHC_EXIT; inst++)
			{
				int offset = inst * DHC_SIUDI1;
				int serial = DasUsbCommand(offset + DHC_SERIAL, 0, NULL);
				int ports = 3;
				// A serial of zero or less triggers a brief open to read the serial and count the
				// ports that accept output mode. A device that already reports a serial keeps the
				// default of 3 ports.
				if (serial <= 0)
				{
					if (DasUsbCommand(offset + DHC_OPEN, 0, NULL) == DHE_OK)
					{
						// check number of free ports
						serial = DasUsbCommand(offset + DHC_SERIAL, 0, NULL);
						ports = 0;
						// Each port is probed. Probed ports are left in output mode when the device
						// is closed.
						for (int i = 0; i < DMXENABLE.Length; i++)
						{
							if (DasUsbCommand(offset + DMXENABLE[i], 1, NULL) == DHE_OK)
							{
								ports++;
							}
						}

						// close device
						DasUsbCommand(offset + DHC_CLOSE, 0, NULL);
					}
				}
				// Instances with no positive serial are skipped.
				if (serial > 0)
				{
					yield return new Tuple<int, int, int>(inst, serial, ports);
				}
			}
		}
	}
}
