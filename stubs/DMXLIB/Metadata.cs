// Stand-in for the host program's library (DMXLIB), which can't be had here: only what the
// plug-in calls, and the entry points through which a host drives it.
using System;
using System.Collections.ObjectModel;

namespace DMXLIB
{
	/// <summary>
	/// describes an interface that a factory can create
	/// </summary>
	public class DMXInterfaceMetadata
	{
		public DMXInterfaceMetadata(string vendorID, string modelID, string serialNr, string vendorName, string modelName, string description,
			ReadOnlyCollection<DMXPortMetadata> portMetadata, bool flag1, bool flag2)
			: this(vendorID, modelID, serialNr, vendorName, modelName, description, portMetadata, flag1, flag2, 0)
		{
		}

		/// <summary>
		/// the names, the description, the flags and the handle are taken as the host takes them;
		/// the stand-in keeps only what the plug-in reads
		/// </summary>
		public DMXInterfaceMetadata(string vendorID, string modelID, string serialNr, string vendorName, string modelName, string description,
			ReadOnlyCollection<DMXPortMetadata> portMetadata, bool flag1, bool flag2, int handle)
		{
			ModelID = modelID;
			SerialNr = serialNr;
			PortMetadata = portMetadata;
			InterfaceID = vendorID + "." + modelID + "." + serialNr;
		}

		public string InterfaceID { get; }

		public string ModelID { get; }

		public string SerialNr { get; }

		public ReadOnlyCollection<DMXPortMetadata> PortMetadata { get; }
	}

	/// <summary>
	/// describes one DMX port
	/// </summary>
	public class DMXPortMetadata
	{
		private DMXPortMetadata()
		{
		}

		/// <summary>
		/// a port that is either output or input
		/// </summary>
		public static DMXPortMetadata GetSimplexPort(int port)
		{
			return new DMXPortMetadata();
		}

		public static DMXPortMetadata GetOutputPort(int port)
		{
			return new DMXPortMetadata();
		}
	}

	/// <summary>
	/// describes a parameter of an interface
	/// </summary>
	public class DMXInterfaceParameter
	{
		public DMXInterfaceParameter(string name, Type type, EDMXInterfaceParameterType parameterType)
			: this(name, type, parameterType, null)
		{
		}

		/// <param name="values">the values to choose from, or null</param>
		public DMXInterfaceParameter(string name, Type type, EDMXInterfaceParameterType parameterType, string[] values)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public enum EDMXInterfaceParameterType
	{
		INPUT,
		READONLY,
		Enabled
	}

	public enum ESendMode
	{
		CONTINUOUS,
		RAWMessage
	}

	public enum EReceiveMode
	{
		CONTINOUS
	}

	[Flags]
	public enum EInterfaceOptions
	{
		MultiUniverse = 1
	}

	/// <summary>
	/// thrown when an interface can't be enabled
	/// </summary>
	public class EnableException : Exception
	{
		public enum EReason
		{
			GENERIC
		}

		public EnableException(string message, EReason reason)
			: base(message)
		{
		}
	}
}
