/*
 * Connects the lighting kernel to an external 3D visualizer through the wrapper's native calls.
 * The constructor allocates one unmanaged buffer of MEVP_DMX_MAX_CHANNEL (512) bytes per universe
 * and searches for an install directory. OnEnabledChanged zeroes those buffers and then starts or
 * closes the visualizer. SendDMXInternal copies each incoming slice into its universe's buffer and
 * passes that whole buffer on. Path and language are exposed as parameters, and both challenge
 * overrides return their input AES-encrypted with a fixed key and IV; disposing disables before
 * freeing the buffers.
 */
using DMXLIB;
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace org.symefen.lumos.Kernel.DMX
{
    public class SunliteMagic3DEasyView : AbstractDMXInterface
    {
        private const string PARA_PATH = "Path";
        private const string PARA_LANGUAGE = "Language";

        private static readonly string EXECUTABLE_NAME = "EasyView.exe";
        private static readonly string INSTALL_PATH_FILENAME = "visdir.dat";
        private static readonly string DEFAULT_PATH = @"C:\SLMEV";

        /// <summary>
        /// Its 16-byte form serves as both the AES key and the IV in ProcessChallenge, so changing
        /// it changes every challenge response.
        /// </summary>
        private static readonly Guid EXCHANGE_GUID = new Guid("{00000000-0000-0000-0000-000000000000}");

        private readonly ILumosLog log = LumosLogger.getInstance(typeof(SunliteMagic3DEasyView));

        /// <summary>
        /// Holds a wrapper language code, not an index into the name list; the int default of 0
        /// equals MEVP_LANG_EN.
        /// </summary>
        private int _language;
        /// <summary>
        /// This array and PARA_LANGUAGE_CODES are parallel: a name and its code share an index,
        /// looked up with Array.IndexOf, so both must keep the same order. For example, "German" is
        /// at index 1, which gives code MEVP_LANG_DE (3).
        /// </summary>
        private readonly string[] PARA_LANGUAGE_NAMES = { "English", "German" };
        private readonly int[] PARA_LANGUAGE_CODES = { SunliteMagic3DEasyViewWrapper.MEVP_LANG_EN, SunliteMagic3DEasyViewWrapper.MEVP_LANG_DE };
        /// <summary>
        /// Stays empty until the constructor's TryGetPath call, which may set it to null when no
        /// install is found.
        /// </summary>
        private string _path = string.Empty;
        /// <summary>
        /// One unmanaged block per universe, owned by this instance and freed in OnDisposing.
        /// Contents persist between sends, so a partial update leaves the other channels as they
        /// were.
        /// </summary>
        private readonly IntPtr[] _buffer = new IntPtr[SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES];

        public SunliteMagic3DEasyView(DMXInterfaceMetadata metadata) : base(metadata)
        {
            for (int i = 0; i < SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES; i++)
            {
                // AllocHGlobal memory is not initialised here; OnEnabledChanged fills it with
                // zeros.
                _buffer[i] = Marshal.AllocHGlobal(SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL);
            }

            // _path is still empty at this point, so TryGetPath skips its first check and searches
            // the other locations.
            _path = TryGetPath();
        }

        public override EInterfaceOptions Options => EInterfaceOptions.TakesOverDMXRendering;

        public override ESendMode SendMode => ESendMode.EVENT_BASED;

        protected override byte[] ProcessClientChallenge(byte[] challenge)
        {
            return ProcessChallenge(challenge);
        }

        protected override byte[] ProcessInterfaceChallenge(byte[] challenge)
        {
            return ProcessClientChallenge(challenge);
        }

        protected override void SendDMXInternal(int port, int address, byte[] values)
        {
            // port selects the buffer and address is the byte offset inside it. For example, port
            // 1, address 10 and 5 values overwrite bytes 10 to 14 of universe 1. Callers must keep
            // port below MEVP_NB_UNIVERSES (4) and address + values.Length at most 512.
            Marshal.Copy(values, 0, LumosTools.Offset(_buffer[port], address), values.Length);
            // The whole 512-byte universe is handed over, not just the changed slice.
            SunliteMagic3DEasyViewWrapper.DasMevWriteDmx(port, _buffer[port]);
        }

        protected override void OnEnabledChanged(bool enabled)
        {
            // Zeroing runs on both enable and disable, so a newly started visualizer begins from
            // blackout instead of stale values.
            var data = new byte[SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL];
            Array.Clear(data, 0, SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL);
            for (var i = 0; i < SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES; i++)
            {
                Marshal.Copy(data, 0, _buffer[i], SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL);
            }

            if (enabled)
            {
                // Without the DasMevIsOpened export the state is unknown, so a start is attempted.
                // Otherwise a start happens only when the state is Closed or Error.
                if (!SunliteMagic3DEasyViewWrapper.SupportsDasMevIsOpened || SunliteMagic3DEasyViewWrapper.DasMevIsOpened() != SunliteMagic3DEasyViewWrapper.EIsOpen.Running)
                {
                    if (!string.IsNullOrEmpty(_path))
                    {
                        if (!validExecutablePath(_path))
                        {
                            log.Error("Could not start visualizer: Path not valid: {0}", _path);
                            return;
                        }

                        // The process-wide current directory points at the install folder only for
                        // the DasMevStart call. It is then restored whether or not the start
                        // succeeded.
                        var originalPath = Environment.CurrentDirectory;

                        Environment.CurrentDirectory = _path;

                        // A return of 1 means the visualizer started, and the stored language is
                        // then sent to it.
                        if (SunliteMagic3DEasyViewWrapper.DasMevStart("DMXControl 3", "YOUR_MEVP_PASSWORD") != 1)
                        {
                            log.Error("Could not start visualizer, ID: {0}", Metadata.InterfaceID);
                        }
                        else
                        {
                            setLanguage(_language);
                        }

                        Environment.CurrentDirectory = originalPath;
                    }
                    else
                    {
                        // Reached when _path is null or empty, for example when TryGetPath found
                        // no install.
                        log.Error("Could not start visualizer: Directory {0} does not exist, ID: {1}", _path, Metadata.InterfaceID);
                    }
                }
            }
            else
            {
                // Without DasMevIsOpened a close is attempted every time. Otherwise it is
                // attempted only when the state is not Closed, so Error also leads to a close.
                if (!SunliteMagic3DEasyViewWrapper.SupportsDasMevIsOpened || SunliteMagic3DEasyViewWrapper.DasMevIsOpened() != SunliteMagic3DEasyViewWrapper.EIsOpen.Closed)
                {
                    // Uses the dedicated close export when the DLL has it and falls back to the
                    // generic command with MEVP_CLOSE_VISUALIZER when it does not.
                    if (SunliteMagic3DEasyViewWrapper.SupportsDasMevClose)
                    {
                        if (!SunliteMagic3DEasyViewWrapper.DasMevClose())
                        {
                            log.Error("Could not close visualizer (DasMevClose), ID: {0}",
                                Metadata.InterfaceID);
                        }
                    }
                    else
                    {
                        if (SunliteMagic3DEasyViewWrapper.DasMevCommand(SunliteMagic3DEasyViewWrapper.MEVP_CLOSE_VISUALIZER, 0) != 1)
                        {
                            log.Error("Could not close visualizer (DasMevCommand), ID: {0}",
                                Metadata.InterfaceID);
                        }
                    }
                }
            }
        }

        protected override IEnumerable<DMXInterfaceParameter> ParametersInternal
        {
            get
            {
                // The path's choice list holds only the current path.
                yield return new DMXInterfaceParameter(PARA_PATH, typeof(PathValue), EDMXInterfaceParameterType.DynamicChoices, new[] { _path });
                yield return new DMXInterfaceParameter(PARA_LANGUAGE, typeof(string), EDMXInterfaceParameterType.DynamicChoices, PARA_LANGUAGE_NAMES);
            }
        }

        protected override object GetParameterInternal(string parameter)
        {
            if (Equals(parameter, PARA_PATH))
            {
                return _path;
            }

            if (Equals(parameter, PARA_LANGUAGE))
            {
                // Maps the stored code back to its display name through the parallel arrays.
                return PARA_LANGUAGE_NAMES[Array.IndexOf(PARA_LANGUAGE_CODES, _language)];
            }

            return null;
        }

        protected override bool SetParameterInternal(string parameter, object value)
        {
            if (Equals(parameter, PARA_PATH))
            {
                // When enabled, disabling and then re-enabling closes the visualizer and starts it
                // again from the new directory. When disabled, the path is only stored for the
                // next enable. The value is not checked for EasyView.exe here.
                var enabled = Enabled;

                if (enabled)
                {
                    Enabled = false;
                }

                _path = (string)value;

                if (enabled)
                {
                    Enabled = true;
                }

                return true;
            }

            if (Equals(parameter, PARA_LANGUAGE))
            {
                // Relies on the name being one of PARA_LANGUAGE_NAMES, as TestParameterInternal
                // checks. The matching code is sent at once through setLanguage.
                return setLanguage(PARA_LANGUAGE_CODES[Array.IndexOf(PARA_LANGUAGE_NAMES, (string)value)]);
            }

            return false;
        }

        protected override bool TestParameterInternal(string parameter, object value)
        {
            if (Equals(parameter, PARA_PATH))
            {
                return value is string;
            }

            if (Equals(parameter, PARA_LANGUAGE))
            {
                if (!(value is string))
                {
                    return false;
                }

                var valueIndex = Array.IndexOf(PARA_LANGUAGE_NAMES, (string)value);
                // The upper bound guards against the name list being longer than the code list.
                if (valueIndex < 0 || valueIndex >= PARA_LANGUAGE_CODES.Length)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        private bool setLanguage(int language)
        {
            // The code is stored before the command is sent, so it is kept on failure and
            // reapplied after the next successful start.
            _language = language;
            // DasMevCommand reports success as 1.
            var success = SunliteMagic3DEasyViewWrapper.DasMevCommand(SunliteMagic3DEasyViewWrapper.MEVP_SET_LANGUAGE, language) == 1;
            if (!success)
            {
                log.Error("Unable to set visualizer language to {0}, ID: {1}", _language, Metadata.InterfaceID);
            }
            return success;
        }

        private bool validFilePath(string path, string file)
        {
            // Requires the directory to exist and the named file to sit directly inside it.
            return !string.IsNullOrEmpty(path) && Directory.Exists(path) && File.Exists(Path.Combine(path, file));
        }

        private bool validExecutablePath(string path)
        {
            return validFilePath(path, EXECUTABLE_NAME);
        }

        /// <summary>
        /// Checks candidates in order: the current _path, a directory read from visdir.dat in the
        /// working directory, the Program Files folder, then DEFAULT_PATH. A candidate is accepted
        /// only if it contains EasyView.exe, and null means none matched.
        /// </summary>
        private string TryGetPath()
        {
            if (validExecutablePath(_path))
            {
                return _path;
            }

            string path;

            var currentPath = Environment.CurrentDirectory;
            if (validFilePath(currentPath, INSTALL_PATH_FILENAME))
            {
                // The file's whole text, untrimmed, is taken as the directory.
                path = File.ReadAllText(Path.Combine(currentPath, INSTALL_PATH_FILENAME));

                if (validExecutablePath(path))
                {
                    return path;
                }
            }

            // The Program Files folder itself is checked, not a subfolder of it.
            path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (validExecutablePath(path))
            {
                return path;
            }

            if (validExecutablePath(DEFAULT_PATH))
            {
                return DEFAULT_PATH;
            }

            return null;
        }

        protected override void OnDisposing()
        {
            // Disabling first closes the visualizer while the buffers still exist.
            if (Enabled)
            {
                Enabled = false;
            }

            for (var i = 0; i < SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES; i++)
            {
                // The buffers are freed only after disabling, because its zeroing step writes to
                // them.
                Marshal.FreeHGlobal(_buffer[i]);
            }

            base.OnDisposing();
        }

        private byte[] ProcessChallenge(byte[] challenge)
        {
            // Aes.Create defaults to CBC with PKCS7 padding, so a 16-byte challenge yields 32
            // bytes of output, and an empty challenge yields one 16-byte padding block.
            using (var aes = Aes.Create())
            using (var transform = aes.CreateEncryptor(EXCHANGE_GUID.ToByteArray(), EXCHANGE_GUID.ToByteArray()))
            {
                var memoryStream = new MemoryStream();
                // Disposing the CryptoStream flushes the final padded block into memoryStream, so
                // ToArray must run after this block ends.
                using (Stream stream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                {
                    stream.Write(challenge, 0, challenge.Length);
                }

                return memoryStream.ToArray();
            }
        }
    }
}
