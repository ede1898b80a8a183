// Stand-in for the host program's library (DMXLIB), which can't be had here: only what the
// plug-in calls, and the entry points through which a host drives it.
using System;
using System.Runtime.InteropServices;

namespace DMXLIB
{
	public static class DMXTools
	{
		/// <summary>
		/// the pointer moved by offset bytes
		/// </summary>
		public static IntPtr Offset(this IntPtr pointer, int offset)
		{
			return pointer + offset;
		}
	}

	/// <summary>
	/// looks up the exports of a native library
	/// </summary>
	public static class WrapperHelper
	{
		/// <summary>
		/// loads a native library by the name and from the places that a DllImport uses
		/// </summary>
		/// <returns>the module, IntPtr.Zero when it can't be loaded</returns>
		public static IntPtr Load(string name)
		{
			NativeLibrary.TryLoad(name, typeof(WrapperHelper).Assembly, null, out IntPtr module);
			return module;
		}

		/// <returns>the export's address, IntPtr.Zero when the module lacks it</returns>
		public static IntPtr GetProcAddress(IntPtr module, string name)
		{
			NativeLibrary.TryGetExport(module, name, out IntPtr address);
			return address;
		}

		public static void FreeLibrary(IntPtr module)
		{
			NativeLibrary.Free(module);
		}
	}

	/// <summary>
	/// writes the messages of the plug-in to standard error
	/// </summary>
	public class Logger
	{
		public void Info(string format, params object[] args)
		{
			Write("INFO", format, args);
		}

		public void Debug(string format, params object[] args)
		{
			Write("DEBUG", format, args);
		}

		public void Error(string format, params object[] args)
		{
			Write("ERROR", format, args);
		}

		private static void Write(string level, string format, object[] args)
		{
			Console.Error.WriteLine(level + " " + string.Format(format, args));
		}
	}
}

namespace DMXLIB.I18N
{
	/// <summary>
	/// translations; none ship, so each text is given back as it is
	/// </summary>
	public static class T
	{
		public static string _(string text)
		{
			return text;
		}
	}
}

namespace DMXLIB.ValueTypes
{
	/// <summary>
	/// a parameter value that is a path
	/// </summary>
	public class PathValue
	{
		private readonly string _path;

		private PathValue(string path)
		{
			_path = path;
		}

		public static explicit operator PathValue(string path)
		{
			return new PathValue(path);
		}

		public static explicit operator string(PathValue value)
		{
			return value._path;
		}

		public override string ToString()
		{
			return _path;
		}
	}
}
