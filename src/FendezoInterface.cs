/*
 * Drives one SIUDI device through the DasUsbCommand entry point, adding the device's instance
 * offset to each command that targets it. The constructor finds the instance by serial number and
 * allocates one 512-byte unmanaged buffer per port. OnEnable opens the device, with retries, then
 * sets each port's direction and starts a background worker. The worker repeatedly sends output
 * buffers and reads input buffers, sleeping 25 ms after each pass. SendDMXInternal writes into the
 * unmanaged buffer that the worker sends, and GetDMXInternal reads the managed copy that the
 * worker fills from input. OnDisable stops the worker before closing the device, and DisposeHook
 * frees the buffers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DMXLIB;
using DMXLIB.I18N;

namespace org.symefen.lumos.Kernel.DMX
{
	/// <summary>
	/// Fendezo SIUDI interface
	/// </summary>
	public class FendezoInterface : AbstractDMXInterface
	{
		/// <summary>
		/// Parameter names are translated strings, and the parameter methods compare the incoming
		/// name against these values with Object.Equals.
		/// </summary>
		private static readonly string PARA_STARTBYTE = T._("Startbyte");
		private static readonly string PARA_VERSION = T._("Version");
		private static readonly string PARA_SERIAL = T._("Serial");

		/// <summary>
		/// the worker instance
		/// </summary>
		private readonly BackgroundWorker _worker;
		/// <summary>
		/// IntPtr.Zero
		/// </summary>
		private readonly IntPtr NULL = IntPtr.Zero;

		/// <summary>
		/// the SIUDI instance
		/// </summary>
		private readonly int _instc;
		/// <summary>
		/// the instance offset to use
		/// </summary>
		private readonly int _instoffset;
		/// <summary>
		/// port count
		/// </summary>
		private readonly int _portCount;

		/// <summary>
		/// unmanaged DMX buffers
		/// </summary>
		private readonly IntPtr[] _buffer;
		/// <summary>
		/// buffer to read from
		/// </summary>
		private readonly byte[][] _mBuffer;
		/// <summary>
		/// read buffer
		/// </summary>
		private readonly byte[][] _mBufferRead;

		/// <summary>
		/// stores the startbyte
		/// </summary>
		private byte _startbyte = 0;

		public FendezoInterface(DMXInterfaceMetadata metadata)
			: base(metadata, false)
		{
			// If no listed device has a serial matching metadata.SerialNr, instance 0 is used.
			_instc = 0;
			foreach (Tuple<int, int, int> items in FendezoWrapper.GetInterfaceList())
			{
				if (items.Item2.ToString().Equals(metadata.SerialNr))
				{
					_instc = items.Item1;
					break;
				}
			}
			// For example, a match on the tuple (2, 12345, 3) gives instance 2 and offset 200, so
			// DHC_OPEN is sent as 201.
			_instoffset = FendezoWrapper.DHC_SIUDI1 * _instc;
			_portCount = metadata.PortMetadata.Count;
			_worker = new BackgroundWorker()
			{
				WorkerSupportsCancellation = true
			};
			_worker.DoWork += worker_DoWork;
			_buffer = new IntPtr[_portCount];
			_mBuffer = new byte[_portCount][];
			_mBufferRead = new byte[_portCount][];
			for (int i = 0; i < _portCount; i++)
			{
				// 512 bytes per port is one full DMX universe; the 512 passed to every DMXOUT and
				// DMXIN call relies on this size.
				_mBuffer[i] = new byte[512];
				_mBufferRead[i] = new byte[512];
				_buffer[i] = Marshal.AllocHGlobal(512);
				// Copying the zeroed managed array clears the unmanaged memory, which AllocHGlobal
				// leaves uninitialized.
				Marshal.Copy(_mBuffer[i], 0, _buffer[i], 512);

			}
		}

		protected override void DisposeHook()
		{
			_worker.Dispose();
			for (int i = 0; i < _portCount; i++)
			{
				Marshal.FreeHGlobal(_buffer[i]);
			}
		}

		protected override void OnEnable()
		{
			Logger.Info("Opening interface {0}, this may take a moment...", Metadata.InterfaceID);

			int retCode = FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_OPEN + _instoffset, 0, NULL);
			// Only error -3 is retried: up to 10 more attempts, one second apart, stopping early
			// at DHE_OK. Enabling can therefore block for about ten seconds.
			if (retCode == -3)
			{
				for (int i = 0; i < 10; i++)
				{
					Logger.Debug("Could not open SIUDI Interface on try {0}. Error {1} ID: {2}, Instance: {3}", i + 1, retCode, Metadata.InterfaceID, _instc);
					Thread.Sleep(1000);
					retCode = FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_OPEN + _instoffset, 0, NULL);
					if (retCode == FendezoWrapper.DHE_OK)
					{
						break;
					}
				}
			}

			if (retCode != FendezoWrapper.DHE_OK)
			{
				throw new EnableException("Could not open SIUDI Interface. Error " + retCode, EnableException.EReason.GENERIC);
			}

			// Applies each port's configured direction to the opened device before the worker
			// starts using the ports.
			for (int port = 0; port < _portCount; port++)
			{
				OnPortStateChanged(port);
			}

			_worker.RunWorkerAsync();
		}

		protected override void OnDisable()
		{
			if (_worker.IsBusy)
			{
				_worker.CancelAsync();

				// Busy-waits until the worker loop sees the cancellation, so that no DMXOUT or
				// DMXIN call overlaps the DHC_CLOSE below.
				while (_worker.IsBusy)
				{
					Thread.Sleep(1);
				}
			}

			int retCode = FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_CLOSE + _instoffset, 0, NULL);
			if (retCode != FendezoWrapper.DHE_OK)
			{
				logError("Could not close SIUDI Interface. Error " + retCode);
			}
		}

		protected override void OnPortStateChanged(int port)
		{
			if (!Enabled)
				return;
			int retCode = FendezoWrapper.DHE_OK;
			// Output takes precedence over input. A port in neither state sends no command, and
			// retCode stays DHE_OK, so nothing is logged.
			if (GetOutputState(port))
			{
				retCode = FendezoWrapper.DasUsbCommand(FendezoWrapper.DMXENABLE[port] + _instoffset, 1, NULL);
			}
			else if (GetInputState(port))
			{
				retCode = FendezoWrapper.DasUsbCommand(FendezoWrapper.DMXENABLE[port] + _instoffset, 0, NULL);
			}

			if (retCode == FendezoWrapper.DHE_ERROR_NOTOPEN)
			{
				logError("Could not switch port direction, interface was not open");
			}
			else if (retCode == FendezoWrapper.DHE_ERROR_COMMAND)
			{
				logError("Could not switch port direction, command error");
			}
			else if (retCode != FendezoWrapper.DHE_OK)
			{
				logError(string.Format("Could not switch port direction, unknown error {0}", retCode));
			}
		}

		public override ESendMode SendMode
		{
			get
			{
				return ESendMode.CONTINUOUS;
			}
		}

		public override EReceiveMode ReceiveMode
		{
			get
			{
				return EReceiveMode.CONTINOUS;
			}
		}

		protected override void SendDMXInternal(int port, int address, byte[] values)
		{
			// Writes straight into the port's unmanaged buffer starting at address; the worker
			// sends the whole buffer on its next pass.
			Marshal.Copy(values, 0, DMXTools.Offset(_buffer[port], address), values.Length);
		}

		protected override byte[] GetDMXInternal(int port, int address, int count)
		{
			byte[] buffer = new byte[count];
			// Reads the managed copy, which the worker fills only for ports in input state.
			Array.Copy(_mBuffer[port], address, buffer, 0, count);
			return buffer;
		}

		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			while (!_worker.CancellationPending)
			{
				for (int i = 0; i < _portCount; i++)
				{
					if (GetOutputState(i))
					{
						int ret = FendezoWrapper.DasUsbCommand(FendezoWrapper.DMXOUT[i] + _instoffset, 512, _buffer[i]);
						// Only DHE_ERROR_COMMAND is logged; other return codes are ignored.
						if (ret == FendezoWrapper.DHE_ERROR_COMMAND)
						{
							Logger.Error("DMXOUT: " + ret + ", ID: {0}, Instance: {1}", Metadata.InterfaceID, _instc);
						}
					}
					else if (GetInputState(i))
					{
						int ret = FendezoWrapper.DasUsbCommand(FendezoWrapper.DMXIN[i] + _instoffset, 512, _buffer[i]);
						// Clamps the received count: a negative error code becomes 0, so nothing
						// is copied, and anything above 512 is capped. For example,
						// DHE_ERROR_NOTOPEN (-2) becomes 0.
						ret = Math.Max(0, Math.Min(ret, 512));
						Marshal.Copy(_buffer[i], _mBuffer[i], 0, ret);
						// _mBufferRead holds the last reported value of each channel and starts at
						// zero. Because only changes raise OnDMXInChanged, the first frame reports
						// every non-zero channel.
						for (int chan = 0; chan < ret; chan++)
						{
							if (_mBuffer[i][chan] != _mBufferRead[i][chan])
							{
								_mBufferRead[i][chan] = _mBuffer[i][chan];
								OnDMXInChanged(i, chan, _mBuffer[i][chan]);
							}
						}
					}
				}
				Thread.Sleep(25);
			}
		}

		protected override IEnumerable<DMXInterfaceParameter> ParametersInternal
		{
			get
			{
				yield return new DMXInterfaceParameter(PARA_STARTBYTE, typeof(byte), EDMXInterfaceParameterType.INPUT);
				yield return new DMXInterfaceParameter(PARA_VERSION, typeof(int), EDMXInterfaceParameterType.READONLY);
				yield return new DMXInterfaceParameter(PARA_SERIAL, typeof(int), EDMXInterfaceParameterType.READONLY);
			}
		}

		protected override object GetParameterInternal(string parameter)
		{
			if (Object.Equals(parameter, PARA_STARTBYTE))
			{
				return _startbyte;
			}
			else if (Object.Equals(parameter, PARA_VERSION))
			{
				// Version is sent without the instance offset.
				return FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_VERSION, 0, NULL);
			}
			else if (Object.Equals(parameter, PARA_SERIAL))
			{
				// Unlike the version query, the serial query carries the instance offset, so it
				// reads the serial of this device.
				return FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_SERIAL + _instoffset, 0, NULL);
			}
			return null;
		}

		protected override bool SetParameterInternal(string parameter, object value)
		{
			if (Object.Equals(parameter, PARA_STARTBYTE))
			{
				// The value is expected to have passed TestParameterInternal already. The
				// DasUsbCommand result is ignored, and true is returned regardless.
				_startbyte = Convert.ToByte(value);
				FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_DMXSCODE + _instoffset, _startbyte, NULL);
				return true;
			}
			else
			{
				return false;
			}
		}

		protected override bool TestParameterInternal(string parameter, object value)
		{
			if (Object.Equals(parameter, PARA_STARTBYTE))
			{
				int val = Convert.ToInt32(value);
				// For example, 256 or -1 throws an ArgumentException; any other parameter name
				// returns false.
				if (val < 0 || val > 255)
				{
					throw new ArgumentException("Valid range for parameter Startbyte is 0 - 255");
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// logs an error
		/// </summary>
		/// <param name="error"></param>
		private void logError(string error)
		{
			// Appends the interface ID and instance number, so log lines from several SIUDI
			// devices can be told apart.
			Logger.Error(error + " ID: {0}, Instance: {1}", Metadata.InterfaceID, _instc);
		}
	}
}
