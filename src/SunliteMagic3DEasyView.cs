/*
 * Drives the Sunlite Magic 3D EasyView visualizer as a multi-universe DMX output through the
 * native calls in SunliteMagic3DEasyViewWrapper. The constructor allocates one unmanaged 512-byte
 * buffer per universe and looks for an install directory. SendDMXInternal patches bytes into a
 * universe buffer and pushes the whole buffer to the visualizer. OnEnabledChanged starts or closes
 * the visualizer, and the path and language parameters feed into it. Challenges from either side
 * are answered by the same AES encryption, and DisposeHook frees the buffers.
 */
using System;
using System.Collections.Generic;
using DMXLIB;
using DMXLIB.I18N;
using DMXLIB.ValueTypes;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;

namespace org.symefen.lumos.Kernel.DMX {
    /// <summary>
    /// DMXInterface for Sunlite Magic 3D EasyView
    /// </summary>
    public class SunliteMagic3DEasyView : AbstractDMXInterface {

        #region Constants

        private static readonly String EXECUTABLE_NAME = "EasyView.exe";
        private static readonly String INSTALL_PATH_FILENAME = "visdir.dat";
        private static readonly String DEFAULT_PATH = @"C:\SLMEV";

        private static readonly String PARA_PATH = T._("Path");
        private static readonly String PARA_LANGUAGE = T._("Language");

        /// <summary>
        /// Names and codes are parallel arrays: the name at index i maps to the code at index i, so
        /// both must keep the same order and length.
        /// </summary>
        private readonly String[] PARA_LANGUAGE_NAMES = { "English", "German" };

        private readonly int[] PARA_LANGUAGE_CODES = { SunliteMagic3DEasyViewWrapper.MEVP_LANG_EN, SunliteMagic3DEasyViewWrapper.MEVP_LANG_DE };

        /// <summary>
        /// Used as both the AES key and the IV in ProcessChallenge; its 16 bytes give AES-128.
        /// </summary>
        private static readonly Guid EXCHANGE_GUID = new Guid(@"{00000000-0000-0000-0000-000000000000}");

        #endregion

        #region Variables

        /// <summary>
        /// Holds a MEVP_LANG_* code, not an index. It starts at 0, which matches MEVP_LANG_EN, so
        /// GetParameterInternal reports English before any language is set.
        /// </summary>
        private int _language;

        private String _path = String.Empty;

        /// <summary>
        /// One unmanaged block per universe, each MEVP_DMX_MAX_CHANNEL bytes long. The blocks are
        /// kept across sends, so earlier channel values persist when only part of a universe is
        /// written.
        /// </summary>
        private readonly IntPtr[] _buffer = new IntPtr[SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES];

        #endregion

        #region Constructor

        public SunliteMagic3DEasyView(DMXInterfaceMetadata metadata) : base(metadata, false) {
            for(var i = 0; i < SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES; i++) {
                _buffer[i] = Marshal.AllocHGlobal(SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL);
            }
            // _path is still empty here, so TryGetPath skips its first check and searches the
            // other locations; the result may be null.
            _path = TryGetPath();
        }

        #endregion

        #region AbstractDMXInterface Overrides

        public override EInterfaceOptions Options {
            get { return EInterfaceOptions.MultiUniverse; }
        }

        #region Security

        public override DMXLIB.ESendMode SendMode {
            get { return DMXLIB.ESendMode.RAWMessage; }
        }

	    protected override byte[] ProcessClientChallenge(byte[] challenge)
	    {
		    return ProcessChallenge(challenge);
	    }

        /// <summary>
        /// Both challenge directions share ProcessChallenge, so client and interface answers are
        /// identical for the same input.
        /// </summary>
        protected override byte[] ProcessInterfaceChallenge(byte[] challenge) {
            return ProcessClientChallenge(challenge);
        }

        #endregion

        protected override void SendDMXInternal(int port, int address, byte[] values) {
            // Copies values into the universe buffer at the pointer Offset returns for address,
            // then sends every channel of that universe, not just the changed range; port selects
            // both the buffer and the native universe.
            Marshal.Copy(values, 0, _buffer[port].Offset(address), values.Length);
            SunliteMagic3DEasyViewWrapper.DasMevWriteDmx(port, _buffer[port]);
        }

        protected override void OnEnabledChanged(bool enabled)
        {
            // Every enable or disable zeroes all universe buffers, so stale channel values are not
            // replayed after a restart.
            byte[] empty = new byte[SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL];
            Array.Clear(empty, 0, SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL);

            for (int i = 0; i < SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES; i++)
            {
                Marshal.Copy(empty, 0, _buffer[i], SunliteMagic3DEasyViewWrapper.MEVP_DMX_MAX_CHANNEL);
            }

            if (enabled) {
                // When the library can report its state and the visualizer already runs, starting
                // it again is skipped.
                if (SunliteMagic3DEasyViewWrapper.SupportsDasMevIsOpened && SunliteMagic3DEasyViewWrapper.DasMevIsOpened() == SunliteMagic3DEasyViewWrapper.EIsOpen.Running) {
                    return;
                }
                // A null or empty _path covers the case where TryGetPath found no install
                // location.
                if(String.IsNullOrEmpty(_path)) {
                    Logger.Error("Could not start visualizer: Directory {0} does not exist, ID: {1}", _path, Metadata.InterfaceID);
                    return;
                }
                if (!validExecutablePath(_path) ) {
					Logger.Error("Could not start visualizer: Path not valid: {0}", _path);
                    return;
                }
                // The working directory is saved and then restored after the start attempt,
                // whether the start succeeds or not.
                String cwd = Environment.CurrentDirectory;
                // Call to DasMevStart loads other .DLL files that we must make sure we can find
				Environment.CurrentDirectory = _path;
	            // DasMevStart reports success as 1; any other value is logged as a failure, and
	            // the language is then not sent.
	            if (SunliteMagic3DEasyViewWrapper.DasMevStart("DMXControl 3", "<password>") != 1) {
					Logger.Error("Could not start visualizer, ID: {0}", Metadata.InterfaceID);
	            } else {
                    // Set language in case user already changed it
                    setLanguage(_language);
                }
				Environment.CurrentDirectory = cwd;
            } else {
                // Closing is skipped when the visualizer reports Closed. The exported DasMevClose
                // is preferred; if the loaded library lacks it, the generic close command is sent
                // instead.
                if (SunliteMagic3DEasyViewWrapper.SupportsDasMevIsOpened && SunliteMagic3DEasyViewWrapper.DasMevIsOpened() == SunliteMagic3DEasyViewWrapper.EIsOpen.Closed)  {
                    return;
                }
                if (SunliteMagic3DEasyViewWrapper.SupportsDasMevClose) {
                    if (!SunliteMagic3DEasyViewWrapper.DasMevClose()) {
                        Logger.Error("Could not close visualizer (DasMevClose), ID: {0}", Metadata.InterfaceID);
                    }
                } else if (SunliteMagic3DEasyViewWrapper.DasMevCommand(SunliteMagic3DEasyViewWrapper.MEVP_CLOSE_VISUALIZER, 0) != 1) {
                    Logger.Error("Could not close visualizer (DasMevCommand), ID: {0}", Metadata.InterfaceID);
                }
            }
        }

        protected override IEnumerable<DMXInterfaceParameter> ParametersInternal {
            get {
                yield return new DMXInterfaceParameter(PARA_PATH, typeof(PathValue), EDMXInterfaceParameterType.Enabled, null );
                yield return new DMXInterfaceParameter(PARA_LANGUAGE, typeof(string), EDMXInterfaceParameterType.Enabled, PARA_LANGUAGE_NAMES );
            }
        }

        protected override object GetParameterInternal(string parameter) {
            if (Equals(parameter, PARA_PATH)) {
                return (PathValue)_path;
            }
            if (Equals(parameter, PARA_LANGUAGE)) {
                // Maps the stored code back to its display name through the parallel arrays, e.g.
                // code 3 (MEVP_LANG_DE) is at index 1, giving German.
                return PARA_LANGUAGE_NAMES[Array.IndexOf(PARA_LANGUAGE_CODES, _language)];
            }
            return null;
        }

        protected override bool SetParameterInternal(string parameter, object value) {
            if (Equals(parameter, PARA_PATH)) {
                // A path change while enabled turns the interface off and back on around the
                // assignment, so a running visualizer is closed before the new directory is used.
                bool isEnabled = Enabled;
                if (isEnabled) {
                    Enabled = false;
                }
                // Accepts either a PathValue or a plain string, matching what
                // TestParameterInternal allows.
                _path = value is PathValue ? (string) (PathValue) value : (string) value;
                if (isEnabled) {
                    Enabled = true;
                }
                return true;
            }
            if (Equals(parameter, PARA_LANGUAGE)) {
                // The name becomes a code by index, e.g. German gives index 1 and then code 3; the
                // value is expected to have passed TestParameterInternal.
                return setLanguage(PARA_LANGUAGE_CODES[Array.IndexOf(PARA_LANGUAGE_NAMES, (string)value)]);
            }
            return false;
        }

        protected override bool TestParameterInternal(string parameter, object value) {
            if (Equals(parameter, PARA_PATH)) {
                return value is String || value is PathValue;
            }
            if (Equals(parameter, PARA_LANGUAGE)) {
                if (!(value is String)) {
                    return false;
                }
                var index = Array.IndexOf(PARA_LANGUAGE_NAMES, (string)value);
                // IndexOf gives -1 for an unknown name; the upper bound guards against the name
                // array being longer than the code array.
                if (index < 0 || index >= PARA_LANGUAGE_CODES.Length) {
                    return false;
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Helpers
        private bool setLanguage(int language) {
            // The code is stored before the native call, so it survives a failure and is sent
            // again by OnEnabledChanged after the next successful start.
            _language = language;
            var res = SunliteMagic3DEasyViewWrapper.DasMevCommand(SunliteMagic3DEasyViewWrapper.MEVP_SET_LANGUAGE, language) == 1;
            if(!res) {
                Logger.Error("Unable to set visualizer language to {0}, ID: {1}", _language, Metadata.InterfaceID);
            }
            return res;
        }

        private Boolean validFilePath(String path, String file) {
            // Null or empty paths fail before any file system access; the file must sit directly
            // inside path.
            return !String.IsNullOrEmpty(path) && Directory.Exists(path) && File.Exists(Path.Combine(path, file));
        }

        private Boolean validExecutablePath(String path) {
            return validFilePath(path, EXECUTABLE_NAME);
        }

        /// <summary>
        /// Tries these locations in order: the current _path, a directory read from visdir.dat in
        /// the working directory, the Program Files folder, then DEFAULT_PATH. Each candidate must
        /// contain EasyView.exe, and null is returned when none does.
        /// </summary>
        private String TryGetPath() {
            if (validExecutablePath(_path)) {
                return _path;
            }
            String installPath = null;
            if (validFilePath(Environment.CurrentDirectory, INSTALL_PATH_FILENAME)) {
                installPath = File.ReadAllText(Path.Combine(Environment.CurrentDirectory, INSTALL_PATH_FILENAME));
            }
            if (validExecutablePath(installPath)) {
                return installPath;
            }
            String progPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (validExecutablePath(progPath)) {
                return progPath;
            }
            return validExecutablePath(DEFAULT_PATH) ? DEFAULT_PATH : null;
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Frees each universe buffer allocated in the constructor; SendDMXInternal and
        /// OnEnabledChanged must not touch the buffers afterwards.
        /// </summary>
        protected override void DisposeHook() {
            for (int i = 0; i < SunliteMagic3DEasyViewWrapper.MEVP_NB_UNIVERSES; i++)
            {
                Marshal.FreeHGlobal(_buffer[i]);
            }
        }

        #endregion

		#region Challenge/Response handling

		/// <summary>
		/// Encrypts the challenge with AES, using EXCHANGE_GUID bytes as both key and IV, under the
		/// platform defaults of CBC mode and PKCS7 padding. A 16-byte challenge thus yields 32
		/// bytes, because the padding adds a full block.
		/// </summary>
		private byte[] ProcessChallenge(byte[] challenge) {
			using (Aes aes = Aes.Create())
			using (ICryptoTransform encryptor = aes.CreateEncryptor(EXCHANGE_GUID.ToByteArray(), EXCHANGE_GUID.ToByteArray())) {
				var stream = new MemoryStream();
				using (var cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write)) // use CryptoStream.Write instead of CryptoStream.Read!
				{
					cryptoStream.Write(challenge, 0, challenge.Length); // use CryptoStream.Write instead of CryptoStream.Read!
				}
				// Read only after the CryptoStream is disposed, which writes the final padded
				// block; MemoryStream.ToArray still works on the closed stream.
				return stream.ToArray();
			}
		}

		#endregion
	}
}
