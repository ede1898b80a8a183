// Stand-in for the host program's library (DMXLIB), which can't be had here: only what the
// plug-in calls, and the entry points through which a host drives it.
using System;
using System.Collections.Generic;

namespace DMXLIB
{
	/// <summary>
	/// a DMX interface as the host holds it
	/// </summary>
	public interface IDMXInterface : IDisposable
	{
		DMXInterfaceMetadata Metadata { get; }
	}

	/// <summary>
	/// base of a plug-in's DMX interfaces
	/// </summary>
	public abstract class AbstractDMXInterface : IDMXInterface
	{
		private bool _enabled;
		private readonly bool[] _outputState;
		private readonly bool[] _inputState;

		/// <summary>
		/// tells the factory that created the interface of its disposal
		/// </summary>
		internal event Action<IDMXInterface> Disposing;

		/// <summary>
		/// raised for each DMX-in channel that changed: port, address, value
		/// </summary>
		public event Action<int, int, byte> DMXInChanged;

		/// <param name="metadata"></param>
		/// <param name="flag">taken as the host takes it; the stand-in has no use for it</param>
		protected AbstractDMXInterface(DMXInterfaceMetadata metadata, bool flag)
		{
			Metadata = metadata;
			_outputState = new bool[metadata.PortMetadata.Count];
			_inputState = new bool[metadata.PortMetadata.Count];
		}

		public DMXInterfaceMetadata Metadata { get; }

		protected Logger Logger { get; } = new Logger();

		/// <summary>
		/// Marked enabled before OnEnable runs; when OnEnable throws, the interface stays disabled.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				if (value == _enabled)
				{
					return;
				}
				_enabled = value;
				if (value)
				{
					try
					{
						OnEnable();
					}
					catch
					{
						_enabled = false;
						throw;
					}
				}
				else
				{
					OnDisable();
				}
				OnEnabledChanged(value);
			}
		}

		protected virtual void OnEnable()
		{
		}

		protected virtual void OnDisable()
		{
		}

		protected virtual void OnEnabledChanged(bool enabled)
		{
		}

		public bool GetOutputState(int port)
		{
			return _outputState[port];
		}

		public bool GetInputState(int port)
		{
			return _inputState[port];
		}

		public void SetOutputState(int port, bool state)
		{
			_outputState[port] = state;
			OnPortStateChanged(port);
		}

		public void SetInputState(int port, bool state)
		{
			_inputState[port] = state;
			OnPortStateChanged(port);
		}

		protected virtual void OnPortStateChanged(int port)
		{
		}

		public abstract ESendMode SendMode { get; }

		public virtual EReceiveMode ReceiveMode
		{
			get
			{
				return default(EReceiveMode);
			}
		}

		public virtual EInterfaceOptions Options
		{
			get
			{
				return default(EInterfaceOptions);
			}
		}

		protected abstract void SendDMXInternal(int port, int address, byte[] values);

		protected virtual byte[] GetDMXInternal(int port, int address, int count)
		{
			return new byte[count];
		}

		public void SendDMX(int port, int address, byte[] values)
		{
			SendDMXInternal(port, address, values);
		}

		public byte[] GetDMX(int port, int address, int count)
		{
			return GetDMXInternal(port, address, count);
		}

		protected void OnDMXInChanged(int port, int address, byte value)
		{
			DMXInChanged?.Invoke(port, address, value);
		}

		protected abstract IEnumerable<DMXInterfaceParameter> ParametersInternal { get; }

		protected abstract object GetParameterInternal(string parameter);

		protected abstract bool SetParameterInternal(string parameter, object value);

		protected abstract bool TestParameterInternal(string parameter, object value);

		public IEnumerable<DMXInterfaceParameter> Parameters
		{
			get
			{
				return ParametersInternal;
			}
		}

		public object GetParameter(string parameter)
		{
			return GetParameterInternal(parameter);
		}

		/// <summary>
		/// sets a parameter when its test passes
		/// </summary>
		/// <returns>false when the value is refused</returns>
		public bool SetParameter(string parameter, object value)
		{
			return TestParameterInternal(parameter, value) && SetParameterInternal(parameter, value);
		}

		public bool TestParameter(string parameter, object value)
		{
			return TestParameterInternal(parameter, value);
		}

		protected virtual byte[] ProcessClientChallenge(byte[] challenge)
		{
			return null;
		}

		protected virtual byte[] ProcessInterfaceChallenge(byte[] challenge)
		{
			return null;
		}

		public byte[] AnswerClientChallenge(byte[] challenge)
		{
			return ProcessClientChallenge(challenge);
		}

		public byte[] AnswerInterfaceChallenge(byte[] challenge)
		{
			return ProcessInterfaceChallenge(challenge);
		}

		protected abstract void DisposeHook();

		/// <summary>
		/// disables an enabled interface, frees it and tells the factory
		/// </summary>
		public void Dispose()
		{
			Enabled = false;
			DisposeHook();
			Disposing?.Invoke(this);
		}
	}
}
