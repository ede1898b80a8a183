/*
 * Drives one SIUDI device through the native DasUsbCommand call, addressing its instance by adding
 * 100 times the instance index to each command code. Enabling opens the device and starts a
 * background loop that sends each output port's 512-byte frame from unmanaged memory, reads each
 * input port, raises OnDMXInChanged for changed channels and pauses 25 ms. SendDMXInternal writes
 * into the frame that loop sends, and GetDMXInternal reads the managed copy of received input.
 * Disabling stops the loop before closing the device.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX
{
    public class FendezoInterface : AbstractDMXInterface
    {
        private readonly ILumosLog log = LumosLogger.getInstance(typeof(FendezoInterface));

        private readonly IntPtr NULL = IntPtr.Zero;

        private readonly BackgroundWorker _worker;

        /// <summary>
        /// _instc is the instance index found by serial in the constructor (0 if none matches);
        /// _instoffset is 100 times it, added to every per-device command code.
        /// </summary>
        private readonly int _instc;
        private readonly int _instoffset;
        private readonly int _portCount;
        
        /// <summary>
        /// Per port: _buffer is a 512-byte unmanaged block passed to the native send and receive
        /// calls, _mBuffer holds the last received input, and _mBufferRead holds the values already
        /// reported.
        /// </summary>
        private readonly IntPtr[] _buffer;
        private readonly byte[][] _mBuffer;
        private readonly byte[][] _mBufferRead;

        #region Constructors

        public FendezoInterface(DMXInterfaceMetadata metadata)
            : base(metadata)
        {
            _instc = 0;
            foreach (Pair<int, int> currentIface in FendezoWrapper.GetInterfaceList())
            {
                int serialno = currentIface.Right;
                // Compares the decimal serial string with SerialNr, e.g. serial 1234 matches
                // "1234"; the first match wins.
                if (serialno.ToString().Equals(metadata.SerialNr))
                {
                    _instc = currentIface.Left;
                    break;
                }
            }

            _instoffset = 100 * _instc;

            // The per-port command tables in FendezoWrapper hold three entries, so port indexes
            // must stay within 0 to 2.
            _portCount = metadata.PortMetadata.Count;

            _worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };
            _worker.DoWork += worker_DoWork;

            _buffer = new IntPtr[_portCount];
            _mBuffer = new byte[_portCount][];
            _mBufferRead = new byte[_portCount][];
            
            for (int i = 0; i < _portCount; i++)
            {
                _mBuffer[i] = new byte[512];
                _mBufferRead[i] = new byte[512];

                _buffer[i] = Marshal.AllocHGlobal(512);
                // Copies the zero-filled array into the new unmanaged block, so an output port
                // sends zeros until values are written.
                Marshal.Copy(_mBuffer[i], 0, _buffer[i], 512);
            }
        }

        #endregion

        #region IDispose

        public override void Dispose()
        {
            // Disabling first stops the worker, so the loop no longer touches the unmanaged
            // buffers when they are freed below.
            if (Enabled)
                Enabled = false;

            _worker.Dispose();

            for (int i = 0; i < _portCount; i++)
                Marshal.FreeHGlobal(_buffer[i]);

            base.Dispose();
        }

        #endregion

        #region Load/Save Settings

        protected override void OnEnable()
        {
            // If open fails, the worker is not started and no port data is exchanged until the
            // next enable.
            if (FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_OPEN + _instoffset, 0, NULL) != FendezoWrapper.DHE_OK)
            {
                logError("Could not open SIUDI Interface.");
                return;
            }

            _worker.RunWorkerAsync();
        }

        protected override void OnDisable()
        {
            if (_worker.IsBusy)
            {
                // Waits until the loop has exited, so no send or read is in flight when the close
                // command runs.
                _worker.CancelAsync();

                while (_worker.IsBusy)
                    Thread.Sleep(1);
            }

            if (FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_CLOSE + _instoffset, 0, NULL) == FendezoWrapper.DHE_ERROR_COMMAND)
            {
                logError("Could not close SIUDI Interface.");
            }
        }

        protected override void OnPortStateChanged(int port)
        {
            int returnValue = FendezoWrapper.DHE_OK;
            // Parameter 1 switches the port to output and 0 to input. If the port is neither,
            // nothing is sent and the result stays OK.
            if (GetOutputState(port)) //Disable Input
                returnValue = FendezoWrapper.DasUsbCommand(FendezoWrapper.DMXENABLE[port] + _instoffset, 1, NULL);

            else if (GetInputState(port)) //Enable Input
                returnValue = FendezoWrapper.DasUsbCommand(FendezoWrapper.DMXENABLE[port] + _instoffset, 0, NULL);

            switch (returnValue)
            {
                case FendezoWrapper.DHE_OK:
                    break;

                case FendezoWrapper.DHE_ERROR_NOTOPEN:
                    logError("Could not switch port direction, because interface is not open");
                    break;

                case FendezoWrapper.DHE_ERROR_COMMAND:
                    logError("Could not switch port direction, command error");
                    break;

                default:
                    logError(string.Format("Could not switch port direction, unknown error {0}", returnValue));
                    break;
            }
        }

        #endregion

        #region IDMXInterface implementation


        public override ESendMode SendMode
        {
            get { return ESendMode.SYNCHRONOUSE; }
        }

        public override EReceiveMode ReceiveMode
        {
            get { return EReceiveMode.COPY; }
        }        

        protected override void SendDMXInternal(int port, int address, byte[] values)
        {
            // Only writes into the unmanaged frame at the channel offset; the worker sends the
            // whole frame on its next pass. For example, address 10 with 3 values fills bytes 10
            // to 12.
            Marshal.Copy(values, 0, _buffer[port].Offset(address), values.Length);
        }

        protected override byte[] GetDMXInternal(int port, int address, int count)
        {
            byte[] buffer = new byte[count];
            // Only the worker's input branch updates _mBuffer, so this returns received input, or
            // zeros before anything arrived.
            Array.Copy(_mBuffer[port], address, buffer, 0, count);

            return buffer;
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!_worker.CancellationPending)
            {
                for (int port = 0; port < _portCount; port++)
                {
                    if (GetOutputState(port))
                    {
                        int nret = FendezoWrapper.DasUsbCommand(
                            FendezoWrapper.DMXOUT[port] + _instoffset, 512,
                            _buffer[port]);

                        if (nret == FendezoWrapper.DHE_ERROR_COMMAND)
                            log.Error("DMXOUT: -1, ID: {0}, Instance: {1}",
                                Metadata.InterfaceID,
                                _instc);
                    }

                    else if (GetInputState(port))
                    {
                        int nret = FendezoWrapper.DasUsbCommand(
                                FendezoWrapper.DMXIN[port] + _instoffset, 512,
                                _buffer[port]);

                        // The read result is taken as the received byte count and clamped to
                        // 0..512. An error such as -1 copies nothing, and a larger value cannot
                        // overrun the buffers.
                        nret = LumosTools.Limit(nret, 0, 512);
                        
                        Marshal.Copy(_buffer[port], _mBuffer[port], 0, nret);

                        // Raises OnDMXInChanged only where a channel differs from its last
                        // reported value, then records it, so each change is reported once.
                        for (int address = 0; address < nret; address++)
                        {
                            if (_mBuffer[port][address] != _mBufferRead[port][address])
                            {
                                _mBufferRead[port][address] = _mBuffer[port][address];
                                OnDMXInChanged(port, address, _mBuffer[port][address]);
                            }
                        }
                    }
                }

                // With the native call time added, each port is serviced at most about 40 times
                // per second.
                Thread.Sleep(25);
            }
        }

        private const string PARA_STARTBYTE = "Startbyte";
        private const string PARA_VERSION = "Version";
        private const string PARA_SERIAL = "Serial";

        protected override IEnumerable<DMXInterfaceParameter> ParametersInternal
        {
            get
            {
                yield return new DMXInterfaceParameter(PARA_STARTBYTE, typeof(byte),
                    EDMXInterfaceParameterType.SETTING);
                yield return new DMXInterfaceParameter(PARA_VERSION, typeof(int),
                    EDMXInterfaceParameterType.INFO);
                yield return new DMXInterfaceParameter(PARA_SERIAL, typeof(int),
                    EDMXInterfaceParameterType.INFO);
            }
        }

        private byte _startbyte = 0x00;

        protected override object GetParameterInternal(string parameter)
        {
            if (Object.Equals(parameter, PARA_STARTBYTE))
                return _startbyte;

            if (Object.Equals(parameter, PARA_VERSION))
                return FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_VERSION, 0, NULL);

            if (Object.Equals(parameter, PARA_SERIAL))
                return FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_SERIAL + _instoffset, 0, NULL);

            return null;
        }

        protected override bool SetParameterInternal(string parameter, object value)
        {
            if (Object.Equals(parameter, PARA_STARTBYTE))
            {
                // Convert.ToByte throws outside 0..255. The byte is sent as the command parameter,
                // and true is returned whatever the native call reports.
                this._startbyte = Convert.ToByte(value);
                FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_DMXSCODE + _instoffset, _startbyte, NULL);
                return true;
            }
            return false;
        }

        protected override bool TestParameterInternal(string parameter, object value)
        {
            if (Object.Equals(parameter, PARA_STARTBYTE))
            {
                int tmp = Convert.ToInt32(value);
                // Out-of-range values throw; false only means the parameter is not handled here.
                if (tmp < 0 || tmp > 255)
                    throw new ArgumentException("Valid range for parameter Startbyte is 0 - 255");
                return true;
            }
            return false;
        }

        #endregion

        #region privat methods
        private void logError(string error)
        {
            log.Error(error + " ID: {0}, Instance: {1}",
                Metadata.InterfaceID,
                _instc);
        }
        #endregion
    }
}
