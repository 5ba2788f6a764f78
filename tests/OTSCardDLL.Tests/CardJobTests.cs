/*
 * Runs each processor job through PluginHandler the way the host does, against a card.txt that the
 * jobs read and rewrite in the current folder. The constructor makes a fresh temporary folder
 * current, and Dispose restores the old folder and deletes the new one, so each test starts from
 * its own card file. WriteCard fills the file with the reader and PIN lines plus the test's lines,
 * and Run wraps a job in setup, instance, release and teardown. The Collection attribute keeps
 * these tests from running in parallel with each other, because the current folder and
 * PluginHandler's instance belong to the whole process.
 */
namespace OTSCardDLL.Tests
{
    using HSSmartCardProcessor;
    using HSUtils;
    using OTSCardApplets;
    using SCardMWInterface;
    using SmartCardCacheClearance;
    using SmartCardInfo;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;

    /// <summary>
    /// Each job through PluginHandler, as the host joins it, on a card file in the current folder
    /// that the stand-in in stubs/card reads.
    /// </summary>
    [Collection("card")]
    public class CardJobTests : IDisposable
    {
        private const string Reader = "Reader 0";
        private const string Pin = "1234";
        private static readonly string[] Containers = { "container=key container", "container=alice-auth" };

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own uniquely
        /// named folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("otscard").FullName;
        /// <summary>
        /// Read in a field initializer, which runs before the constructor body changes the folder.
        /// </summary>
        private readonly string _previousFolder = Directory.GetCurrentDirectory();

        public CardJobTests()
        {
            Directory.SetCurrentDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousFolder);
            // The old folder is restored first so that the folder being deleted, with its
            // contents, is no longer current.
            Directory.Delete(_folder, true);
        }

        private static void WriteCard(params string[] lines)
        {
            // The path is relative, so the file lands in the test's folder. WriteCard("pkcs11=0")
            // writes reader=Reader 0, pin=1234 and pkcs11=0 on three lines, and WriteCard() leaves
            // an empty line after the PIN.
            File.WriteAllText("card.txt", "reader=" + Reader + "\npin=" + Pin + "\n" + String.Join("\n", lines) + "\n");
        }

        /// <summary>
        /// Null arguments become an empty dictionary. The finally block releases and tears down
        /// even when the job or an assertion in it throws, so the next test starts without an
        /// instance.
        /// </summary>
        private static T Run<T>(Func<OTSCard, T> job, Dictionary<string, string> initializeArguments = null)
        {
            Assert.Equal(CommonReturnCode.OK, PluginHandler.SetupProcessor(initializeArguments ?? new Dictionary<string, string>(), out _));
            object instance = PluginHandler.GetProcessorInstance(null, null);
            try
            {
                // A direct cast, unlike the host's as, so a wrong instance type fails the test at
                // once.
                return job((OTSCard)instance);
            }
            finally
            {
                PluginHandler.ReleaseProcessorInstance(ref instance);
                PluginHandler.TearDownProcessor();
            }
        }

        [Fact]
        public void SetupCreatesOneInstanceAndTeardownClearsIt()
        {
            // The first setup creates the instance and reports InstanceChanged; a second setup
            // keeps the same instance and reports Default, which equals OK.
            Assert.Equal(CommonReturnCode.OK, PluginHandler.SetupProcessor(new Dictionary<string, string>(), out SCardProcessorPluginFlags first));
            Assert.Equal(SCardProcessorPluginFlags.InstanceChanged, first);
            object instance = PluginHandler.GetProcessorInstance(null, null);
            Assert.Equal(CommonReturnCode.OK, PluginHandler.SetupProcessor(new Dictionary<string, string>(), out SCardProcessorPluginFlags second));
            Assert.Equal(SCardProcessorPluginFlags.Default, second);
            Assert.Same(instance, PluginHandler.GetProcessorInstance(null, null));
            Assert.Equal(CommonReturnCode.Default, PluginHandler.ReleaseProcessorInstance(ref instance));

            Assert.Equal(CommonReturnCode.OK, PluginHandler.TearDownProcessor());
            // Teardown clears the instance, and a second teardown with nothing left still answers
            // OK.
            Assert.Null(PluginHandler.GetProcessorInstance(null, null));
            Assert.Equal(CommonReturnCode.OK, PluginHandler.TearDownProcessor());
        }

        [Fact]
        public void InitializeWithoutItsLibraryFails()
        {
            // InitializeProcessor cannot load the library and answers Failed, and a job after that
            // answers E_CMSDLLNOTINITIALIZED.
            MissingLibraryCard card = new MissingLibraryCard();
            Assert.Equal(CommonReturnCode.Failed, card.InitializeProcessor(new Dictionary<string, string>()));
            Assert.Equal(CommonReturnCode.E_CMSDLLNOTINITIALIZED, card.SetActiveApplet(new OTAppletInfo(OTApplets.AGILE_APPLET, KeySizes.AGILEKEYSIZE)));
        }

        [Fact]
        public void IdentifiesTheCard()
        {
            // No card file is written, so these properties answer without a card.txt.
            Run(card =>
            {
                Assert.Equal(2u, card.GetCardType);
                Assert.Equal("OBERTHUR", card.GetCardTypeString);
                Assert.True(card.SupportMask.HasFlag(SCardDLLSupportsMask.SUPPORT_PKCS11MODE | SCardDLLSupportsMask.SUPPORT_LEGACYMINIDRIVERLOG));
                Assert.Equal(new[] { "AGILE", "COMPATIBILITY" }, card.SupportedApplets.ConvertAll(applet => applet.Name));
                return 0;
            });
        }

        [Theory]
        [InlineData(OTApplets.AGILE_APPLET, KeySizes.AGILEKEYSIZE)]
        [InlineData(OTApplets.COMPATIBILITY_APPLET, KeySizes.COMPATIBLEKEYSIZE)]
        public void SetsThenGetsTheActiveApplet(OTApplets applet, KeySizes keySizes)
        {
            WriteCard();
            Run(card =>
            {
                // With no mode line in the file, GetActiveApplet answers OK with a null applet.
                Assert.Equal(CommonReturnCode.OK, card.GetActiveApplet(out IAppletInfo none));
                Assert.Null(none);
                Assert.Equal(CommonReturnCode.OK, card.SetActiveApplet(new OTAppletInfo(applet, keySizes)));
                Assert.Equal(CommonReturnCode.OK, card.GetActiveApplet(out IAppletInfo active));
                // The ID read back is the integer value of the applet that was set.
                Assert.Equal((int)applet, active.ID);
                Assert.Equal(keySizes, active.SupportedKeySizes);
                return 0;
            });
        }

        [Fact]
        public void SetActiveAppletRefusesAnAppletWithoutAName()
        {
            WriteCard();
            // The refusal comes before anything is written, since the file gains no mode= line.
            Assert.Equal(CommonReturnCode.E_INVALIDARG, Run(card => card.SetActiveApplet(new UnnamedApplet())));
            Assert.DoesNotContain("mode=", File.ReadAllText("card.txt"));
        }

        [Fact]
        public void SetsThenGetsThePkcs11Mode()
        {
            WriteCard("pkcs11=0");
            Run(card =>
            {
                Assert.Equal(CMSSCardDLLP11Mode.OFF, card.GetP11Mode());
                Assert.Equal(CommonReturnCode.OK, card.SetP11Mode(true));
                Assert.Equal(CMSSCardDLLP11Mode.ON, card.GetP11Mode());
                return 0;
            });
            // A new OTSCard that was never set up refuses the call.
            Assert.Equal(CommonReturnCode.E_CMSDLLNOTINITIALIZED, new OTSCard().SetP11Mode(true));
        }

        /// <summary>
        /// Only PKCS#11 mode on together with the COMPATIBILITY applet narrows the list to the
        /// second container; AGILE, no mode line or mode off list both. The name is the text after
        /// container=, with its space kept.
        /// </summary>
        [Theory]
        [InlineData("pkcs11=1", "mode=COMPATIBILITY", "alice-auth")]
        [InlineData("pkcs11=1", "mode=AGILE", "key container,alice-auth")]
        [InlineData("pkcs11=1", "", "key container,alice-auth")]
        [InlineData("pkcs11=0", "mode=COMPATIBILITY", "key container,alice-auth")]
        public void ListsTheKeyContainers(string pkcs11, string mode, string expected)
        {
            WriteCard(pkcs11, mode, Containers[0], Containers[1]);
            List<string> keyContainers = null;
            // The lambda assigns the captured local through out, so the list is checked after Run
            // has torn the processor down.
            Assert.Equal(CommonReturnCode.OK, Run(card => card.EnumerateKeyContainers(Reader, out keyContainers)));
            Assert.Equal(expected.Split(','), keyContainers);
        }

        [Fact]
        public void ListingAnEmptyCardAnswersNoKey()
        {
            WriteCard("pkcs11=0");
            List<string> keyContainers = null;
            // A null reader on a card without containers answers NTE_NO_KEY with an empty list,
            // not null.
            Assert.Equal(CommonReturnCode.NTE_NO_KEY, Run(card => card.EnumerateKeyContainers(null, out keyContainers)));
            Assert.Empty(keyContainers);
        }

        [Fact]
        public void ClearsTheMinidriverCache()
        {
            WriteCard("cache=stale");
            // Each Run sets the processor up afresh while card.txt persists, so the wrong PIN 0000
            // must leave the cache stale before the right PIN cleans it.
            Assert.Equal(SCardCacheClearResult.CACHE_CLEAR_WAS_UNSUCCESSFUL, Run(card => card.ClearMinidriverCache(Reader, "0000", null)));
            Assert.Contains("cache=stale", File.ReadAllText("card.txt"));
            Assert.Equal(SCardCacheClearResult.CACHE_CLEAR_WAS_SUCCESSFUL, Run(card => card.ClearMinidriverCache(Reader, Pin, null)));
            Assert.Contains("cache=clean", File.ReadAllText("card.txt"));
        }

        [Fact]
        public void ChecksTheCardAndClearsAStaleCache()
        {
            WriteCard("cache=stale");
            // The same PIN rule holds for CheckSmartCardContentAndCacheClear.
            Assert.Equal(SCardCacheClearResult.CACHE_CLEAR_WAS_UNSUCCESSFUL, Run(card => card.CheckSmartCardContentAndCacheClear(Reader, "0000", null)));
            Assert.Contains("cache=stale", File.ReadAllText("card.txt"));
            Assert.Equal(SCardCacheClearResult.CACHE_CLEAR_WAS_SUCCESSFUL, Run(card => card.CheckSmartCardContentAndCacheClear(Reader, Pin, null)));
            Assert.Contains("cache=clean", File.ReadAllText("card.txt"));
        }

        [Fact]
        public void WipesTheCard()
        {
            WriteCard(Containers);
            // An empty PIN is refused and the containers stay on the card.
            Assert.Equal(CommonReturnCode.E_INVALIDARG, Run(card => card.DeleteAllSmartCardContentFromAllApplets(Reader, "", null)));
            Assert.Contains(Containers[1], File.ReadAllText("card.txt"));
            Assert.Equal(CommonReturnCode.OK, Run(card => card.DeleteAllSmartCardContentFromAllApplets(Reader, Pin, null)));
            Assert.DoesNotContain("container=", File.ReadAllText("card.txt"));
        }

        [Fact]
        public void LegacyLogPathOverridesTheCallsLogPath()
        {
            WriteCard("pkcs11=0");
            string legacyLog = Path.Combine(_folder, "legacy.log");
            string callLog = Path.Combine(_folder, "call.log");
            // The legacy path is given at setup and the call passes its own log path;
            // InitializeProcessor keeps the legacy path because the card has
            // SUPPORT_LEGACYMINIDRIVERLOG.
            Run(card => card.SetP11Mode(true, callLog), new Dictionary<string, string> { ["LegacyLogFilePath"] = legacyLog });
            // Only the legacy log gets the line, and the call's log is never created.
            Assert.Equal("OTSCard_SetPKCS11Mode 0\n", File.ReadAllText(legacyLog));
            Assert.False(File.Exists(callLog));
        }

        /// <summary>
        /// An OTSCard that names a library no machine has.
        /// </summary>
        private class MissingLibraryCard : OTSCard
        {
            public MissingLibraryCard()
            {
                // Both names are set because OnMapDLLMethods picks one by
                // Environment.Is64BitProcess, so the load fails in either kind of process.
                _DLLName32Bit = _DLLName64Bit = "MissingLibrary.dll";
            }
        }

        /// <summary>
        /// An applet whose ID has no name.
        /// </summary>
        private class UnnamedApplet : IAppletInfo
        {
            public KeySizes SupportedKeySizes => KeySizes.AGILEKEYSIZE;
            public int ID => -1;
            public string Name => null;
            public int MaxKeyContainers => 0;
            public int AvailableKeyContainers { get; set; }
        }
    }
}
