namespace SCardMWInterface
{
    using HSUtils;
    using SmartCardCacheClearance;
    using SmartCardInfo;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Base of the smart card processors that drive a card maker's native library.
    /// </summary>
    public abstract class CMSSCardDLL
    {
        /// <summary>
        /// Function pointer type for freeing string data allocated by the native library
        /// </summary>
        /// <param name="stringData"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate Int32 FreeStringDataFuncPtr(ref IntPtr stringData);

        /// <summary>
        /// Get the CMS card type as unsigned int value
        /// </summary>
        public abstract uint GetCardType { get; }

        /// <summary>
        /// Get the CMS card type as display string
        /// </summary>
        public abstract String GetCardTypeString { get; }

        /// <summary>
        /// Get the feature that this implementation of CMS DLL supports
        /// </summary>
        public abstract SCardDLLSupportsMask SupportMask { get; }

        /// <summary>
        /// Applets the card supports
        /// </summary>
        public List<IAppletInfo> SupportedApplets => _applets;

        /// <summary>
        /// API to set active applet
        /// </summary>
        /// <param name="appletInfo"></param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public abstract CommonReturnCode SetActiveApplet(IAppletInfo appletInfo, string logFilePath = null);

        /// <summary>
        /// API to get active applet
        /// </summary>
        /// <param name="appletInfo">applet info</param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public abstract CommonReturnCode GetActiveApplet(out IAppletInfo appletInfo, string logFilePath = null);

        /// <summary>
        /// API to get PKCS mode - ON / OFF
        /// </summary>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>The mode, or ERROR</returns>
        public abstract CMSSCardDLLP11Mode GetP11Mode(string logFilePath = null);

        /// <summary>
        /// API to set PKCS11 mode - ON / OFF
        /// </summary>
        /// <param name="onOff">ON - true; OFF - false</param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public abstract CommonReturnCode SetP11Mode(Boolean onOff, string logFilePath = null);

        /// <summary>
        /// Process the minidriver cache
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public abstract SCardCacheClearResult ClearMinidriverCache(String readerName, String userPin, String logFilePath);

        /// <summary>
        /// Initialize the processor: keep the legacy log file path and map the native library.
        /// </summary>
        /// <param name="initializeArguments">Initialization arguments for the plugin.</param>
        /// <returns>OK if successful</returns>
        public CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments)
        {
            CommonReturnCode rc = CommonReturnCode.OK;

            try
            {
                String legacyLogFilePath = null;
                if (SupportMask.HasFlag(SCardDLLSupportsMask.SUPPORT_LEGACYMINIDRIVERLOG)
                    && initializeArguments != null && initializeArguments.TryGetValue(LEGACYLOGFILEPATH, out legacyLogFilePath))
                {
                    _legacyLogFilePath = legacyLogFilePath;
                }

                rc = OnMapDLLMethods();
                if (rc != CommonReturnCode.OK)
                {
                    throw new CommonException("Failed to map the DLL methods.", rc);
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = "Common Exception occurred: " + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = "Exception occurred: " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return rc;
        }

        /// <summary>
        /// Uninitialize the processor: unmap the native library.
        /// </summary>
        /// <returns>OK if successful</returns>
        public CommonReturnCode UninitializeProcessor()
        {
            return OnUnMapDLLMethods();
        }

        /// <summary>
        /// API to load the native library, the 64-bit one in a 64-bit process
        /// </summary>
        /// <returns>OK if successful</returns>
        public virtual CommonReturnCode OnMapDLLMethods()
        {
            CommonReturnCode rc = CommonReturnCode.OK;

            lock (_guard)
            {
                try
                {
                    String dllName = Environment.Is64BitProcess ? _DLLName64Bit : _DLLName32Bit;

                    // Looked for beside the plug-in assembly first, then where the system looks.
                    if (!NativeLibrary.TryLoad(dllName, GetType().Assembly, null, out _hModule))
                    {
                        throw new CommonException("Failed to load the native library " + dllName + ".", CommonReturnCode.Failed);
                    }

                    _libraryLoaded = true;
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        logMessage = "Common Exception occurred: " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                        logMessage = "Exception occurred: " + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            return rc;
        }

        /// <summary>
        /// API to free the native library
        /// </summary>
        /// <returns>OK if successful</returns>
        public virtual CommonReturnCode OnUnMapDLLMethods()
        {
            CommonReturnCode rc = CommonReturnCode.OK;

            lock (_guard)
            {
                try
                {
                    if (_hModule != IntPtr.Zero)
                    {
                        NativeLibrary.Free(_hModule);
                    }

                    _hModule = IntPtr.Zero;
                    _libraryLoaded = false;
                    _FreeStringDataDelegate = null;
                }
                catch (Exception ex)
                {
                    rc = CommonReturnCode.E_GEN_EXCEPTION;
                    NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occurred: " + ex.Message + ".");
                }
            }

            return rc;
        }

        /// <summary>
        /// API to enumerate the key containers present in a smart card, through the platform smart
        /// card crypto provider
        /// </summary>
        /// <param name="readerName"> optional SmartCardReader name</param>
        /// <param name="keyContainers"> Output - Key container names</param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful, NTE_NO_KEY when the card has no key container</returns>
        public virtual CommonReturnCode EnumerateKeyContainers(String readerName, out List<string> keyContainers, string logFilePath = null)
        {
            CommonReturnCode rc = CommonReturnCode.OK;
            IntPtr hProv = IntPtr.Zero;
            keyContainers = new List<string>();

            try
            {
                String container = String.IsNullOrWhiteSpace(readerName) ? null : @"\\.\" + readerName + @"\";
                if (!CryptAcquireContext(out hProv, container, SMARTCARDPROVIDER, PROV_RSA_FULL, CRYPT_VERIFYCONTEXT | CRYPT_SILENT))
                {
                    throw new CommonException("Failed to acquire a context of the smart card crypto provider.", CommonReturnCode.Failed);
                }

                Byte[] name = new Byte[MAXCONTAINERNAME];
                UInt32 nameSize = (UInt32)name.Length;
                UInt32 flags = CRYPT_FIRST;
                while (CryptGetProvParam(hProv, PP_ENUMCONTAINERS, name, ref nameSize, flags))
                {
                    keyContainers.Add(Encoding.ASCII.GetString(name, 0, (int)nameSize).TrimEnd('\0'));
                    nameSize = (UInt32)name.Length;
                    flags = CRYPT_NEXT;
                }

                if (keyContainers.Count == 0)
                {
                    rc = CommonReturnCode.NTE_NO_KEY;
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                keyContainers = null;

                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = "Common Exception occurred: " + ex.Message;
                }
                else
                {
                    rc = CommonReturnCode.E_GEN_EXCEPTION;
                    logMessage = "Exception occurred: " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    CryptReleaseContext(hProv, 0);
                }
            }

            return rc;
        }

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi)]
        private static extern Boolean CryptAcquireContext(out IntPtr hProv, String container, String provider, UInt32 provType, UInt32 flags);

        [DllImport("advapi32.dll")]
        private static extern Boolean CryptGetProvParam(IntPtr hProv, UInt32 param, Byte[] data, ref UInt32 dataLen, UInt32 flags);

        [DllImport("advapi32.dll")]
        private static extern Boolean CryptReleaseContext(IntPtr hProv, UInt32 flags);

        private const String LEGACYLOGFILEPATH = "LegacyLogFilePath";
        private const String SMARTCARDPROVIDER = "Microsoft Base Smart Card Crypto Provider";
        private const UInt32 PROV_RSA_FULL = 1;
        private const UInt32 CRYPT_VERIFYCONTEXT = 0xF0000000;
        private const UInt32 CRYPT_SILENT = 0x00000040;
        private const UInt32 PP_ENUMCONTAINERS = 2;
        private const UInt32 CRYPT_FIRST = 1;
        private const UInt32 CRYPT_NEXT = 2;
        private const Int32 MAXCONTAINERNAME = 1024;

        protected String _DLLName32Bit = null;
        protected String _DLLName64Bit = null;
        protected String _legacyLogFilePath = null;
        protected IntPtr _hModule = IntPtr.Zero;
        protected Boolean _libraryLoaded = false;
        protected readonly object _guard = new object();
        protected List<IAppletInfo> _applets = new List<IAppletInfo>();
        protected FreeStringDataFuncPtr _FreeStringDataDelegate = null;
    }
}
