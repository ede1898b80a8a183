// Stand-in for the host program's library (DMXLIB), which can't be had here: only what the
// plug-in calls, and the entry points through which a host drives it.
using System;
using System.Collections.Generic;

namespace DMXLIB
{
	/// <summary>
	/// base of a plug-in's factory, which the host loads
	/// </summary>
	public abstract class AbstractDMXInterfaceFactory : IDisposable
	{
		/// <summary>
		/// the logger
		/// </summary>
		protected Logger Logger { get; } = new Logger();

		public abstract string VendorID { get; }

		/// <summary>
		/// the interfaces that can be created now
		/// </summary>
		public abstract IEnumerable<DMXInterfaceMetadata> Interfaces { get; }

		/// <summary>
		/// the models that the factory supports
		/// </summary>
		public abstract IEnumerable<DMXInterfaceMetadata> SupportedInterfaces { get; }

		protected abstract IDMXInterface CreateInterfaceInternal(DMXInterfaceMetadata meta);

		/// <summary>
		/// called when an interface that this factory created is disposed
		/// </summary>
		/// <param name="sender"></param>
		protected virtual void OnInterfaceDisposing(IDMXInterface sender)
		{
		}

		/// <summary>
		/// creates an interface for the host; null when the factory gives none
		/// </summary>
		/// <param name="meta"></param>
		/// <returns></returns>
		public IDMXInterface CreateInterface(DMXInterfaceMetadata meta)
		{
			IDMXInterface created = CreateInterfaceInternal(meta);
			if (created is AbstractDMXInterface dmxInterface)
			{
				dmxInterface.Disposing += OnInterfaceDisposing;
			}
			return created;
		}

		public abstract void initialize();

		public virtual void Dispose()
		{
		}
	}
}
