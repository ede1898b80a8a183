/*
 * Runs the plug-in through the host's calls on a fresh factory for each test. The constructor
 * initializes that factory, and Dispose ends it and deletes every folder Folder made. Create looks
 * up an interface's metadata by serial and builds it through CreateInterface, so the factory gets
 * hooked to its disposal. The tests cover the listing, the single EasyView instance, the DMX round
 * trip between ports, enable failure, parameter checks and both challenges.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DMXLIB;
using DMXLIB.ValueTypes;
using Xunit;

namespace org.symefen.lumos.Kernel.DMX.Tests
{
	/// <summary>
	/// Drives the plug-in as the host does, on the native stand-ins with the boxes 1111 and 2222
	/// (tests.runsettings). The tests of one class run one at a time.
	/// </summary>
	public class FendezoFactoryTests : IDisposable
	{
		private readonly FendezoFactory _factory = new FendezoFactory();
		private readonly List<string> _folders = new List<string>();

		public FendezoFactoryTests()
		{
			_factory.initialize();
		}

		public void Dispose()
		{
			_factory.Dispose();
			_folders.ForEach(folder => Directory.Delete(folder, true));
		}

		private AbstractDMXInterface Create(string serial)
		{
			// First throws InvalidOperationException when no serial matches.
			return (AbstractDMXInterface)_factory.CreateInterface(_factory.Interfaces.First(meta => meta.SerialNr == serial));
		}

		private string Folder(params string[] files)
		{
			// Each call makes a new unique folder, recorded so that Dispose can delete it
			// recursively.
			string folder = Directory.CreateTempSubdirectory().FullName;
			_folders.Add(folder);
			foreach (string file in files)
			{
				File.WriteAllText(Path.Combine(folder, file), "");
			}
			return folder;
		}

		[Fact]
		public void Listing_GivesTheEasyViewAndEachBox_TheTemplate_AndNoBoxOnceTheFactoryEnds()
		{
			// The order matters: later tests take First() as the EasyView entry.
			Assert.Equal(new[] { "EASYVIEW", "1111", "2222" }, _factory.Interfaces.Select(meta => meta.SerialNr));
			DMXInterfaceMetadata template = Assert.Single(_factory.SupportedInterfaces);
			Assert.Equal("-1", template.SerialNr);
			Assert.Equal(3, template.PortMetadata.Count);

			// Once the factory ends, the boxes leave the listing but the EasyView entry stays.
			_factory.Dispose();
			Assert.Equal(new[] { "EASYVIEW" }, _factory.Interfaces.Select(meta => meta.SerialNr));
		}

		[Fact]
		public void EasyView_OnlyOneAtATime_TheEntryComesBackOnDispose()
		{
			DMXInterfaceMetadata easyView = _factory.Interfaces.First();
			AbstractDMXInterface first = Create("EASYVIEW");
			Assert.IsType<SunliteMagic3DEasyView>(first);
			// While one EasyView lives, a second create gives null and the entry leaves
			// Interfaces.
			Assert.Null(_factory.CreateInterface(easyView));
			Assert.DoesNotContain(_factory.Interfaces, meta => meta.ModelID == "EASYVIEW");

			first.Dispose();
			Assert.Contains(_factory.Interfaces, meta => meta.ModelID == "EASYVIEW");
		}

		[Fact]
		public void Siudi_SendsOnAnOutputLine_AndReadsItBackOnAnInputLine()
		{
			using AbstractDMXInterface box = Create("2222");
			ConcurrentQueue<(int, int, byte)> received = new ConcurrentQueue<(int, int, byte)>();
			box.DMXInChanged += (port, address, value) => received.Enqueue((port, address, value));
			// Port 0 sends and port 1 receives. Three values written at address 10 must come back
			// as events at addresses 10, 11 and 12 on port 1.
			box.SetOutputState(0, true);
			box.SetInputState(1, true);
			box.Enabled = true;

			box.SendDMX(0, 10, new byte[] { 1, 2, 3 });
			// Events may be raised on another thread, hence the concurrent queue and a wait of up
			// to 5000 ms.
			Assert.True(SpinWait.SpinUntil(() => received.Count >= 3, 5000));
			Assert.Equal(new[] { (1, 10, (byte)1), (1, 11, (byte)2), (1, 12, (byte)3) }, received);
			Assert.Equal(new byte[] { 1, 2, 3 }, box.GetDMX(1, 10, 3));
		}

		[Fact]
		public void Siudi_EnablingABoxThatIsAlreadyOpen_ThrowsAndStaysDisabled()
		{
			using AbstractDMXInterface first = Create("1111");
			first.Enabled = true;
			using AbstractDMXInterface second = Create("1111");

			// The Enabled setter clears the flag again when OnEnable throws, so only the second
			// interface ends disabled.
			Assert.Throws<EnableException>(() => second.Enabled = true);
			Assert.False(second.Enabled);
			Assert.True(first.Enabled);
		}

		[Fact]
		public void Siudi_Parameters_StartbyteRange_AndEachBoxsOwnSerial()
		{
			using AbstractDMXInterface first = Create("1111");
			using AbstractDMXInterface second = Create("2222");

			// An out-of-range value is expected to throw, not to return false. A value in range is
			// stored as a byte.
			Assert.Throws<ArgumentException>(() => first.SetParameter("Startbyte", 300));
			Assert.True(first.SetParameter("Startbyte", 5));
			Assert.Equal((byte)5, first.GetParameter("Startbyte"));

			second.Enabled = true;
			Assert.Equal(2222, second.GetParameter("Serial"));
		}

		[Fact]
		public void EasyView_StartsFromItsPath_TakesLanguageAndDmx_AndCloses()
		{
			string folder = Folder("EasyView.exe");
			using AbstractDMXInterface easyView = Create("EASYVIEW");
			easyView.Enabled = true;
			// Enabling alone leaves the program closed; setting Path starts it.
			Assert.Equal(SunliteMagic3DEasyViewWrapper.EIsOpen.Closed, SunliteMagic3DEasyViewWrapper.DasMevIsOpened());

			Assert.True(easyView.SetParameter("Path", folder));
			Assert.Equal(SunliteMagic3DEasyViewWrapper.EIsOpen.Running, SunliteMagic3DEasyViewWrapper.DasMevIsOpened());
			Assert.True(easyView.SetParameter("Language", "German"));
			easyView.SendDMX(2, 0, new byte[] { 9, 8 });
			easyView.Enabled = false;

			Assert.Equal(SunliteMagic3DEasyViewWrapper.EIsOpen.Closed, SunliteMagic3DEasyViewWrapper.DasMevIsOpened());
			// The log must hold these lines in this order: the start, two language lines, the two
			// values sent on universe 2, then the close caused by disabling.
			Assert.Equal(new[] { "started by DMXControl 3", "language 0", "language 3", "universe 2: 0=9 1=8", "closed" },
				File.ReadAllLines(Path.Combine(folder, "EasyView.log")));
		}

		[Fact]
		public void EasyView_RefusesALanguageThatItLacks()
		{
			using AbstractDMXInterface easyView = Create("EASYVIEW");

			// A refused language returns false and leaves the earlier value in place.
			Assert.False(easyView.SetParameter("Language", "French"));
			Assert.Equal("English", easyView.GetParameter("Language"));
		}

		[Fact]
		public void EasyView_TakesItsPathFromVisdirInTheWorkingFolder()
		{
			string folder = Folder("EasyView.exe");
			string work = Folder();
			File.WriteAllText(Path.Combine(work, "visdir.dat"), folder);
			string cwd = Environment.CurrentDirectory;
			// The working folder is process-wide, so it is restored in finally.
			Environment.CurrentDirectory = work;
			try
			{
				using AbstractDMXInterface easyView = Create("EASYVIEW");
				// Path comes back as a PathValue, turned into a string by its explicit conversion.
				Assert.Equal(folder, (string)(PathValue)easyView.GetParameter("Path"));
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
			}
		}

		[Fact]
		public void EasyView_AnswersBothChallengesWithAesKeyedByTheExchangeGuid()
		{
			using AbstractDMXInterface easyView = Create("EASYVIEW");
			// Twenty bytes isn't a whole AES block, so with the default PKCS7 padding each answer
			// is 32 bytes.
			byte[] challenge = RandomNumberGenerator.GetBytes(20);
			byte[] key = new Guid("00000000-0000-0000-0000-000000000000").ToByteArray();
			using Aes aes = Aes.Create();
			aes.Key = key;

			// The same bytes serve as key and IV, and each answer must decrypt back to the
			// challenge.
			Assert.Equal(challenge, aes.DecryptCbc(easyView.AnswerClientChallenge(challenge), key));
			Assert.Equal(challenge, aes.DecryptCbc(easyView.AnswerInterfaceChallenge(challenge), key));
		}
	}
}
