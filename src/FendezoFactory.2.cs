/*
 * Lists and builds the DMX interfaces of the "Fendezo" vendor. It offers one EASYVIEW entry while
 * that slot is free, plus one SIUDI entry per device that FendezoWrapper.GetInterfaceList reports.
 * CreateInterfaceInternal turns an entry back into a driver object by its model ID, and
 * OnInterfaceDisposing returns the EASYVIEW slot. initialize and Dispose bracket the native
 * library with its init and exit commands.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX
{
    public class FendezoFactory : AbstractDMXInterfaceFactory
    {
        private static readonly IntPtr NULL = IntPtr.Zero;

        private readonly ILumosLog log = LumosLogger.getInstance(typeof(FendezoFactory));

        #region private methods

        /// <summary>
        /// Builds SIUDI metadata with three simplex ports. The serial becomes the serial-number
        /// string that FendezoInterface later matches against the device list, and the handle is
        /// passed as the last argument.
        /// </summary>
        private DMXInterfaceMetadata GetSIUDIMetadata(int handle, int serial)
        {
            return new DMXInterfaceMetadata(
                VendorID, "SIUDI", serial.ToString(),
                VendorID, "SIUDI", string.Empty,
                new List<DMXPortMetadata>{
                    DMXPortMetadata.GetSimplexPort(0),
                    DMXPortMetadata.GetSimplexPort(1),
                    DMXPortMetadata.GetSimplexPort(2)
                }.AsReadOnly(),
                false, false,
                handle);
        }

        #endregion

        public override string VendorID
        {
            get { return "Fendezo"; }
        }

        public override IEnumerable<DMXInterfaceMetadata> Interfaces
        {
            get
            {
                // The EASYVIEW entry is listed only while _easyViewInstancesLeft is positive, so
                // it drops out of the list while its single instance is in use.
                if (_easyViewInstancesLeft > 0)
                {
                    yield return new DMXInterfaceMetadata(
                        VendorID, "EASYVIEW", "EASYVIEW",
                        VendorID, "Magic 3D Easy View", string.Empty,
                        new List<DMXPortMetadata>{
                            DMXPortMetadata.GetOutputPort(0),
                            DMXPortMetadata.GetOutputPort(1),
                            DMXPortMetadata.GetOutputPort(2),
                            DMXPortMetadata.GetOutputPort(3)
                        }.AsReadOnly(),
                        true, true);
                }

                // Each pair holds the instance index (Left) and serial (Right); only instances
                // that reported a positive serial are yielded.
                foreach (Pair<int, int> entry in FendezoWrapper.GetInterfaceList())
                { 
                    yield return GetSIUDIMetadata(entry.Left, entry.Right);
                }
            }
        }

        /// <summary>
        /// Starts at one, so at most one EASYVIEW instance exists at a time; decremented on
        /// creation, incremented on disposal.
        /// </summary>
        private int _easyViewInstancesLeft = 1;

        public override IEnumerable<DMXInterfaceMetadata> SupportedInterfaces
        {
            get
            {
                // Yields only the SIUDI model, with -1 as handle and serial; EASYVIEW is not
                // listed here.
                yield return GetSIUDIMetadata(-1, -1);
            }
        }

        protected override IDMXInterface CreateInterfaceInternal(DMXInterfaceMetadata meta)
        {
            switch (meta.ModelID)
            {
                case "EASYVIEW":
                    // A second request leaves the count at zero and gets null; the disposal handler
                    // restores one count per disposed instance.
                    if (_easyViewInstancesLeft > 0)
                    {
                        _easyViewInstancesLeft--;
                        return new SunliteMagic3DEasyView(meta);
                    }
                    break;

                case "SIUDI":
                    return new FendezoInterface(meta);
            }

            return null;
        }

        protected override void OnInterfaceDisposing(IDMXInterface sender)
        {
            switch (sender.Metadata.ModelID)
            {
                case "EASYVIEW":
                    _easyViewInstancesLeft++;
                    break;
            }
        }

        public override void initialize()
        {
            // A result below 1 counts as failure; it is only logged, not thrown.
            if (FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_INIT, 0, NULL) < 1)
                log.Error("Could not initialize DasHard2006.dll");
        }

        public override void Dispose()
        {
            // Sends the exit command, the counterpart of the init command in initialize, and
            // ignores its result.
            FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_EXIT, 0, NULL);
        }
    }
}
