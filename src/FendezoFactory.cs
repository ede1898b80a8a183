using System;
using System.Collections.Generic;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX
{
	/// <summary>
	/// Fendezo DMX interface factory
	/// </summary>
	public class FendezoFactory : AbstractDMXInterfaceFactory
	{
		/// <summary>
		/// IntPtr.Zero
		/// </summary>
		private static readonly IntPtr NULL = IntPtr.Zero;
		/// <summary>
		/// instances of the easy view left to create
		/// </summary>
		private int _easyViewInstancesLeft = 1;

		/// <summary>
		/// metadata of a Fendezo SIUDI interface
		/// </summary>
		/// <param name="handle">the instance handle</param>
		/// <param name="serial">serial nr</param>
		/// <param name="numberOfPorts">number of DMX ports</param>
		private DMXInterfaceMetadata GetSIUDIMetadata(int handle, int serial, int numberOfPorts)
		{
			List<DMXPortMetadata> portMeta = new List<DMXPortMetadata>();
			for (int i = 0; i < numberOfPorts; i++)
			{
				portMeta.Add(DMXPortMetadata.GetSimplexPort(i));
			}
			return new DMXInterfaceMetadata(VendorID, "SIUDI", serial.ToString(), VendorID, "SIUDI", String.Empty, portMeta.AsReadOnly(), false, false, handle);
		}

		/// <summary>
		/// gets the vendor id
		/// </summary>
		public override string VendorID
		{
			get
			{
				return "Fendezo";
			}
		}

		/// <summary>
		/// gets all available interfaces
		/// </summary>
		public override IEnumerable<DMXInterfaceMetadata> Interfaces
		{
			get
			{
				// Only one Easy View may exist. The counter falls on create and rises on dispose,
				// so the entry is listed only while no Easy View is open.
				if (_easyViewInstancesLeft > 0)
				{
					yield return new DMXInterfaceMetadata(VendorID, "EASYVIEW", "EASYVIEW", VendorID, "Magic 3D Easy View", String.Empty,
						new List<DMXPortMetadata>() { DMXPortMetadata.GetOutputPort(0), DMXPortMetadata.GetOutputPort(1), DMXPortMetadata.GetOutputPort(2), DMXPortMetadata.GetOutputPort(3) }.AsReadOnly(), true, true);
				}

				// Each enumeration queries the DLL again, and that can briefly open and close
				// devices that are not yet open.
				foreach (Tuple<int, int, int> items in FendezoWrapper.GetInterfaceList())
				{
					yield return GetSIUDIMetadata(items.Item1, items.Item2, items.Item3);
				}
			}
		}

		public override IEnumerable<DMXInterfaceMetadata> SupportedInterfaces
		{
			get
			{
				// Template entry with handle and serial -1 and three ports. It stands for the
				// model, not for a connected device.
				yield return GetSIUDIMetadata(-1, -1, 3);
			}
		}

		/// <summary>
		/// attempts to create a dmx interface
		/// </summary>
		/// <param name="meta"></param>
		/// <returns></returns>
		protected override IDMXInterface CreateInterfaceInternal(DMXInterfaceMetadata meta)
		{
			switch (meta.ModelID)
			{
				case "EASYVIEW":
					// When the only Easy View is already created, this falls through to return
					// null.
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

		/// <summary>
		/// we track here which easy view is disposed
		/// </summary>
		/// <param name="sender"></param>
		protected override void OnInterfaceDisposing(IDMXInterface sender)
		{
			switch (sender.Metadata.ModelID)
			{
				case "EASYVIEW":
					// Gives back the slot taken in CreateInterfaceInternal so the Easy View is
					// listed and can be created again.
					_easyViewInstancesLeft++;
					break;
			}
		}

		/// <summary>
		/// initializes the DLL
		/// </summary>
		public override void initialize()
		{
			// An init result below 1 is only logged, and the factory carries on.
			if (FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_INIT, 0, NULL) < 1)
			{
				Logger.Error("Could not initialize DasHard2006.dll");
			}
		}

		public override void Dispose()
		{
			FendezoWrapper.DasUsbCommand(FendezoWrapper.DHC_EXIT, 0, NULL);
		}
	}
}
