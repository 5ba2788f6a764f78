/*
 * Runs one smart card job from the command line. Main turns an optional leading --legacy-log PATH
 * pair into initialization arguments, sets the processor up through PluginHandler and hands its
 * instance, the command and the remaining arguments to RunJob. It then releases the instance and
 * tears the processor down, in that order. RunJob prints what the card answers and folds the
 * answer into one return code; Report does this for cache results. The exit code is 2 for a usage
 * error, 1 for a failed setup or job, and 0 otherwise.
 */
namespace OTSCardHost
{
    using HSSmartCardProcessor;
    using HSUtils;
    using NLog;
    using OTSCardApplets;
    using OTSCardDLL;
    using SmartCardInfo;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Does the host program's part: sets the processor up, runs one job, prints its result,
    /// releases and tears the processor down.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point: [--legacy-log PATH] COMMAND [ARGUMENTS]
        /// </summary>
        /// <param name="args">Command line.</param>
        /// <returns>0 when the job answered OK.</returns>
        public static int Main(string[] args)
        {
            // Sends every logger to the console, so errors that the processor's catch blocks log
            // through NLog appear beside the printed results.
            NLog.LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());

            // The key is the one CMSSCardDLL.InitializeProcessor looks up, and it is kept there
            // only when the card's SupportMask has SUPPORT_LEGACYMINIDRIVERLOG.
            Dictionary<string, string> initializeArguments = new Dictionary<string, string>();
            int first = 0;
            // The option is recognized only as the first argument and only with a value after it.
            // For example, "--legacy-log log.txt info" gives first = 2 and the command info, while
            // "--legacy-log" alone becomes the command and ends as an unknown command.
            if (args.Length >= 2 && args[0] == "--legacy-log")
            {
                initializeArguments["LegacyLogFilePath"] = args[1];
                first = 2;
            }
            if (args.Length <= first)
            {
                Console.Error.WriteLine("usage: OTSCardHost [--legacy-log PATH] info | applet-set AGILE|COMPATIBILITY|NOTSET | applet-get | "
                    + "p11-set on|off | p11-get | containers [READER] | cache-clear READER PIN | cache-check READER PIN | delete-all READER PIN");
                return 2;
            }

            // Setup must answer OK before an instance is requested; on failure the process exits
            // without a teardown.
            CommonReturnCode rc = PluginHandler.SetupProcessor(initializeArguments, out SCardProcessorPluginFlags flags);
            Console.WriteLine("setup: " + rc + ", " + flags);
            if (rc != CommonReturnCode.OK)
            {
                return 1;
            }

            object instance = PluginHandler.GetProcessorInstance(new Dictionary<string, string>(), null);
            // The range takes everything after the command, or an empty array when the command is
            // last; "cache-clear R 1234" gives R and 1234. The as cast yields null for an instance
            // that is not an OTSCard.
            Boolean ok = RunJob(instance as OTSCard, args[first], args[(first + 1)..]);
            // These steps run whatever RunJob answered, so a failed job still leaves the processor
            // torn down.
            PluginHandler.ReleaseProcessorInstance(ref instance);
            PluginHandler.TearDownProcessor();
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Runs one job on the processor and prints its result.
        /// </summary>
        /// <returns>True when the job answered OK.</returns>
        private static Boolean RunJob(OTSCard card, String command, String[] arguments)
        {
            // A missing argument reads as null rather than throwing, so containers with no reader
            // passes null, which EnumerateKeyContainers treats like a blank reader name.
            String Argument(int index) => index < arguments.Length ? arguments[index] : null;
            // Starts at OK so that info, which only reads properties, counts as success.
            CommonReturnCode rc = CommonReturnCode.OK;
            switch (command)
            {
                case "info":
                    Console.WriteLine("card type: " + card.GetCardType + " " + card.GetCardTypeString);
                    Console.WriteLine("support mask: " + card.SupportMask);
                    foreach (IAppletInfo applet in card.SupportedApplets)
                    {
                        Console.WriteLine("applet: " + applet.ID + " " + applet.Name + ", " + applet.SupportedKeySizes + ", capacity " + applet.MaxKeyContainers);
                    }
                    break;
                case "applet-set":
                    // NOTSET, like any text without an applet, gives NOTSET_APPLET.
                    OTApplets id = Argument(0).ToEnum<OTApplets>();
                    // Only COMPATIBILITY_APPLET gets COMPATIBLEKEYSIZE; every other id,
                    // NOTSET_APPLET included, gets AGILEKEYSIZE.
                    KeySizes keySizes = id == OTApplets.COMPATIBILITY_APPLET ? KeySizes.COMPATIBLEKEYSIZE : KeySizes.AGILEKEYSIZE;
                    rc = card.SetActiveApplet(new OTAppletInfo(id, keySizes));
                    Console.WriteLine("set applet: " + rc);
                    break;
                case "applet-get":
                    rc = card.GetActiveApplet(out IAppletInfo active);
                    // GetActiveApplet can answer OK with a null applet when none is set, and that
                    // prints as none.
                    Console.WriteLine("active applet: " + rc + (active == null ? ", none" : ", " + active.ID + " " + active.Name + ", " + active.SupportedKeySizes));
                    break;
                case "p11-set":
                    // Only the exact text on turns the mode on; ON, off or a missing argument turn
                    // it off.
                    rc = card.SetP11Mode(Argument(0) == "on");
                    Console.WriteLine("set PKCS#11 mode: " + rc);
                    break;
                case "p11-get":
                    SCardMWInterface.CMSSCardDLLP11Mode mode = card.GetP11Mode();
                    Console.WriteLine("PKCS#11 mode: " + mode);
                    // GetP11Mode answers a mode, not a code, so ERROR maps to Failed and OFF or ON
                    // maps to OK.
                    rc = mode == SCardMWInterface.CMSSCardDLLP11Mode.ERROR ? CommonReturnCode.Failed : CommonReturnCode.OK;
                    break;
                case "containers":
                    rc = card.EnumerateKeyContainers(Argument(0), out List<string> keyContainers);
                    // The list is null only after an exception. An empty card prints NTE_NO_KEY
                    // with [], and the job fails because rc is not OK.
                    Console.WriteLine("key containers: " + rc + (keyContainers == null ? String.Empty : ", [" + String.Join(", ", keyContainers) + "]"));
                    break;
                case "cache-clear":
                    // PIN_VERIFICATION_REQUIRED fails the job just as CACHE_CLEAR_WAS_UNSUCCESSFUL
                    // does.
                    Console.WriteLine("cache clear: " + Report(card.ClearMinidriverCache(Argument(0), Argument(1), null), ref rc));
                    break;
                case "cache-check":
                    Console.WriteLine("cache check: " + Report(card.CheckSmartCardContentAndCacheClear(Argument(0), Argument(1), null), ref rc));
                    break;
                case "delete-all":
                    rc = card.DeleteAllSmartCardContentFromAllApplets(Argument(0), Argument(1), null);
                    Console.WriteLine("delete all: " + rc);
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    // Returns false directly and skips the rc check; Main still releases the
                    // instance and tears down.
                    return false;
            }
            return rc == CommonReturnCode.OK;
        }

        /// <summary>
        /// Sets rc to Failed unless the cache clear was successful, and hands the result back.
        /// </summary>
        private static SmartCardCacheClearance.SCardCacheClearResult Report(SmartCardCacheClearance.SCardCacheClearResult result, ref CommonReturnCode rc)
        {
            // rc is never set back to OK here, so Report can only turn an answer into a failure.
            if (result != SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEAR_WAS_SUCCESSFUL)
            {
                rc = CommonReturnCode.Failed;
            }
            return result;
        }
    }
}
