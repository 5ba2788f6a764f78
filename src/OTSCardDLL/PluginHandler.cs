namespace OTSCardDLL
{
    using HSSmartCardProcessor;
    using HSUtils;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Plugin entry points that create, hand out and release the single shared
    /// OTSCard smart card processor instance.
    /// </summary>
    public class PluginHandler
    {
        /// <summary>
        /// Setup the smart card processor object which will be passed to others by reference.
        /// The processor is created and initialized only once.
        /// </summary>
        /// <param name="initializeArguments">Initialization arguments for the plugin.</param>
        /// <param name="outFlags">Required flags for specification of plugins behaviour.</param>
        /// <returns>Zero for success and failure is positive.</returns>
        public static CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, out SCardProcessorPluginFlags outFlags)
        {
            // Starts as OK so that a second call, when an instance already exists, returns success
            // without touching the instance.
            CommonReturnCode returnCode = CommonReturnCode.OK;
            SCardProcessorPluginFlags pluginFlags = SCardProcessorPluginFlags.Default;
            string exceptionMessage = string.Empty;

            try
            {
                //Lock to ensure only one instance of the processor is created.
                lock (_singletonGuard)
                {
                    // Only the first successful call creates an instance; later calls leave the
                    // flags at Default, so the host sees no change.
                    if (_OTSCardInstance == null)
                    {
                        //Create OTSCard Instance object
                        OTSCard otsCard = new OTSCard();
                        // A processor that fails to initialize is never stored, so the next call
                        // tries again with a fresh object.
                        returnCode = otsCard.InitializeProcessor(initializeArguments);
                        if (CommonReturnCode.OK != returnCode)
                        {
                            throw new CommonException(OTSCardResources.OTINITFAILED, returnCode);
                        }
                        // The instance is published only after a successful initialize, so
                        // GetProcessorInstance never hands out a half-initialized processor.
                        _OTSCardInstance = otsCard;
                        pluginFlags = SCardProcessorPluginFlags.InstanceChanged; //indicates that an instance has been created or changed
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure reports Default flags, even if the instance field was already set,
                // so the host never picks up a changed instance on error.
                pluginFlags = SCardProcessorPluginFlags.Default;
                // Exact type match: a subclass of CommonException takes the generic branch and
                // loses its return code.
                if (ex.GetType() == typeof(CommonException))
                {
                    returnCode = (ex as CommonException).returnCode;
                    exceptionMessage = "Common Exception occurred: " + ex.Message;
                }
                else
                {
                    // Keeps a non-OK code returned by InitializeProcessor if an unrelated
                    // exception follows; otherwise maps the failure to Failed.
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.Failed;
                    }
                    exceptionMessage = "Exception occurred: " + ex.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(exceptionMessage);
            }
            finally
            {
                // Set in finally so the out parameter is always assigned, whichever path is taken.
                outFlags = pluginFlags;
            }
            return returnCode;
        }

        /// <summary>
        /// Returns the existing instance of the SCardProcessor object.
        /// The instantiation arguments are not used by OTSCard plugin.
        /// </summary>
        /// <param name="instanceArguments">Instantiation arguments for the plugin.</param>
        /// <param name="initObj">Object containing useful variables and settings for the plugin.</param>
        /// <returns>The processor instance, or null if none has been set up.</returns>
        public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj)
        {
            // Reads under the same lock as setup and teardown, so it sees either null or a fully
            // set-up instance.
            lock (_singletonGuard)
            {
                return _OTSCardInstance;
            }
        }

        /// <summary>
        /// Must be called once for each call to GetProcessorInstance.
        /// </summary>
        /// <param name="instance">Instance to be released.</param>
        /// <returns>The return code of the release.</returns>
        public static CommonReturnCode ReleaseProcessorInstance(ref object instance)
        {
            // Nothing is counted or freed here; the shared instance lives until TearDownProcessor.
            return CommonReturnCode.Default;
        }

        /// <summary>
        /// Unitialize the smart card processor.
        /// </summary>
        /// <returns>Zero for success and failure is positive.</returns>
        public static CommonReturnCode TearDownProcessor()
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                //Lock to guard access to the processor instance.
                lock (_singletonGuard)
                {
                    // Calling teardown with no instance is a no-op that returns OK.
                    if (_OTSCardInstance != null)
                    {
                        returnCode = _OTSCardInstance.UninitializeProcessor();
                        if (CommonReturnCode.OK != returnCode)
                        {
                            throw new CommonException(OTSCardResources.OTUNINITFAILED, returnCode);
                        }
                        // Cleared only after a successful uninitialize; on failure the instance
                        // stays set, so teardown can be retried and callers still get it.
                        _OTSCardInstance = null;
                    }
                }
            }
            catch (Exception ex)
            {
                string exceptionMessage = string.Empty;
                if (ex.GetType() == typeof(CommonException))
                {
                    returnCode = (ex as CommonException).returnCode;
                    exceptionMessage = "Common Exception occurred: " + ex.Message;
                }
                else
                {
                    // Keeps a non-OK code from UninitializeProcessor; any other exception becomes
                    // Failed.
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.Failed;
                    }
                    exceptionMessage = "Exception occurred: " + ex.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(exceptionMessage);
            }
            return returnCode;
        }

        private static object _singletonGuard = new object();
        private static OTSCard _OTSCardInstance = null;
    }
}
