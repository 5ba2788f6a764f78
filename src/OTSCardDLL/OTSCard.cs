/*
 * Drives a card's native support library through function pointers. OnMapDLLMethods binds each
 * named export from the loaded module into a delegate field, the onCPP wrappers check that the
 * module is loaded and the delegate is bound before calling it, and the public methods validate
 * arguments, call a wrapper and turn its code into a result. Calls therefore only work between a
 * successful map and an unmap; outside that window the wrappers answer E_CMSDLLNOTINITIALIZED or
 * E_INVALIDHANDLE. Mapping, unmapping and most wrappers hold the shared _guard lock, so delegates
 * are not replaced while another thread is inside one of those locked calls. Failures travel as
 * CommonException inside each method and are logged through NLog, then returned as codes rather
 * than rethrown. The PKCS11-mode and content-check calls treat a negative native result as
 * failure, while the enrollment, cache-clear and delete calls accept only OK, and a non-blank
 * _legacyLogFilePath replaces any log path a caller passes.
 */
using CMSSmartCardTypes;
using HSUtils;
using SmartCardInfo;
using SCardMWInterface;
using SmartCardCacheClearance;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OTSCardDLL
{
    /// <summary>
    /// Card-specific layer over CMSSCardDLL. The module handle, load flag, lock, applet list,
    /// legacy log path and free-string delegate all come from the base class. This class adds the
    /// enrollment-mode, PKCS11-mode, cache and delete exports and registers two applets.
    /// </summary>
    public class OTSCard : CMSSCardDLL
    {
        #region SmartCard specific module and functional function pointer declarations
        /// <summary>
        /// Function pointer type for Switching Enroll Mode
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 SwitchEnrollmentModeFuncPtr(String mode, String logFilePath);

        /// <summary>
        /// Function pointer type for Getting Enroll Mode
        /// </summary>
        /// <param name="enrollPtr"></param>
        /// <param name="enrollSz"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 GetEnrollmentModeFuncPtr(ref IntPtr enrollPtr, ref UInt32 enrollSz, String logFilePath);

        /// <summary>
        /// Function pointer type for Setting PKCS11
        /// </summary>
        /// <param name="enableDisable"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 SetPKCS11ModeFuncPtr(Boolean enableDisable, String logFilePath);

        /// <summary>
        /// Function pointer type for Getting PKCS11
        /// </summary>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 GetPKCS11ModeFuncPtr(String logFilePath);

        /// <summary>
        /// Function pointer type for Deleting All Content from applets
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 DeleteAllSmartCardContentFromAllAppletsFuncPtr(String readerName, String userPin, String logFilePath);

        /// <summary>
        /// Function pointer type for checking smart card consistency and applying cache clear if needed
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 CheckSmartCardContentAndCacheClearFuncPtr(String readerName, String userPin, String logFilePath);

        /// <summary>
        /// Function pointer type for clearing the CMS minidriver cache
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 ClearMinidriverCacheFuncPtr(String readerName, String userPin, String logFilePath);
        #endregion

        #region SmartCard specific module and functional function pointer variables
        /// <summary>
        /// Function pointer values of type SwitchEnrollmentModeFuncPtr
        /// </summary>
        private SwitchEnrollmentModeFuncPtr _SwitchEnrollmentModeDelegate = null;

        /// <summary>
        /// Function pointer values of type GetEnrollmentModeFuncPtr
        /// </summary>
        private GetEnrollmentModeFuncPtr _GetEnrollmentModeDelegate = null;

        /// <summary>
        /// Function pointer values of type SetPKCS11ModeFuncPtr
        /// </summary>
        private SetPKCS11ModeFuncPtr _SetPKCS11ModeDelegate = null;

        /// <summary>
        /// Function pointer values of type GetPKCS11ModeFuncPtr
        /// </summary>
        private GetPKCS11ModeFuncPtr _GetPKCS11ModeDelegate = null;

        /// <summary>
        /// Function pointer values of type DeleteAllSmartCardContentFromAllAppletsFuncPtr
        /// </summary>
        private DeleteAllSmartCardContentFromAllAppletsFuncPtr _DeleteAllSmartCardContentFromAllAppletsDelegate = null;

        /// <summary>
        /// Function pointer values of type CheckSmartCardContentAndCacheClearFuncPtr
        /// </summary>
        private CheckSmartCardContentAndCacheClearFuncPtr _CheckSmartCardContentAndCacheClearDelegate = null;

        /// <summary>
        /// Function pointer values of type ClearMinidriverCacheFuncPtr
        /// </summary>
        private ClearMinidriverCacheFuncPtr _ClearMinidriverCacheDelegate = null;
        #endregion

        /// <summary>
        /// CMS SCard type
        /// </summary>
        private CMSSCardTypes _cardType = CMSSCardTypes.OBERTHUR;

        /// <summary>
        /// SCard DLL support mask implemented by an instance of the SCard minidriver DLL
        /// </summary>
        private SCardDLLSupportsMask _supportMask =
            SCardDLLSupportsMask.SUPPORT_PKCS11MODE | SCardDLLSupportsMask.SUPPORT_CMSMODE | SCardDLLSupportsMask.SUPPORT_LEGACYMINIDRIVERLOG;

        /// <summary>
        /// Constructor
        /// </summary>
        public OTSCard() : base()
        {
            // The constructor only records the 32-bit and 64-bit module names and the applet list.
            // It neither loads the module nor binds a delegate, and every delegate field starts
            // null, so each onCPP wrapper fails with E_INVALIDHANDLE or E_CMSDLLNOTINITIALIZED
            // until OnMapDLLMethods has run.
            _DLLName32Bit = OTSCardResources.OTSCARD32DLL;
            _DLLName64Bit = OTSCardResources.OTSCARD64DLL;

            /// Add supported applets
            _applets.Add(new OTSCardApplets.OTAppletInfo(OTSCardApplets.OTApplets.AGILE_APPLET, KeySizes.AGILEKEYSIZE));

            // Each applet is paired with its key size here. GetActiveApplet pairs the same IDs
            // with the same sizes when it rebuilds an IAppletInfo from the native mode text, so a
            // change to a key size has to be made in both places.
            _applets.Add(new OTSCardApplets.OTAppletInfo(OTSCardApplets.OTApplets.COMPATIBILITY_APPLET, KeySizes.COMPATIBLEKEYSIZE));
        }

        /// <summary>
        /// Get the CMS card type as unsigned int value
        /// </summary>
        public override uint GetCardType => (UInt32)_cardType;

        /// <summary>
        /// Get the CMS card type as display string
        /// </summary>
        public override String GetCardTypeString => _cardType.ToStringValue();

        /// <summary>
        /// Get the feature that this implementation of CMS DLL supports
        /// </summary>
        public override SCardDLLSupportsMask SupportMask => _supportMask;

        #region Smart Card Specific Functional APIs
        /// <summary>
        /// API to set active applet - Agile / Compatible
        /// </summary>
        /// <param name="appletInfo"></param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public override CommonReturnCode SetActiveApplet(IAppletInfo appletInfo, string logFilePath = null)
        {
            // rc is replaced only by the wrapper's code or by the catch, so a switch that the
            // native side accepts returns OK.
            CommonReturnCode rc = CommonReturnCode.OK;

            // One try covers validation, the wrapper call and its result. Bad arguments, wrapper
            // failures and unexpected exceptions therefore all end in the same catch and leave as
            // a return code.
            try
            {
                // The applet's ID is reinterpreted as the enum without any range check on the cast
                // itself. A null appletInfo throws NullReferenceException here, and because rc is
                // still OK at that moment the catch turns it into E_GEN_EXCEPTION.
                OTSCardApplets.OTApplets value = (OTSCardApplets.OTApplets)appletInfo.ID;
                // Any ID that sorts above COMPATIBILITY_APPLET in enum order is rejected with
                // E_INVALIDARG before the native library is touched.
                if (value > OTSCardApplets.OTApplets.COMPATIBILITY_APPLET)
                {
                    throw new CommonException(OTSCardResources.APPLETIDISINVALID, CommonReturnCode.E_INVALIDARG);
                }

                // A non-blank _legacyLogFilePath wins over the caller's path. The wrapper applies
                // the same override again, so the native call sees the legacy path whenever one is
                // set, whatever the caller passed.
                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // The native side receives the ToStringValue text of the enum, not its number.
                // GetActiveApplet parses that kind of text back with ToEnum, so the set and get
                // paths rely on the strings matching in both directions.
                rc = onCPPSwitchEnrollmentMode(value.ToStringValue(), logFilePath);
                if (rc != CommonReturnCode.OK)
                {
                    // The wrapper has already logged its own failure. Rethrowing here adds a
                    // second log line at this level and carries the wrapper's code into the catch
                    // unchanged.
                    throw new CommonException(OTSCardResources.ONCPPSWITCHENROLLMENTMODEFAILED, rc);
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                // The test is for the exact type. An exception of a class derived from
                // CommonException takes the generic branch, where its carried code is not read.
                if (ex.GetType() == typeof(CommonException))
                {
                    // The code carried by the exception replaces rc, so an E_INVALIDARG thrown
                    // before any native call is what the caller receives.
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    // A non-OK rc is kept so that an earlier native code survives if something
                    // unexpected is thrown later in the try. Only when nothing has failed yet does
                    // the generic E_GEN_EXCEPTION apply.
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    // Only the generic branch appends a period. Both messages use ex.Message, so
                    // for a CommonException the OTSCardResources text chosen at the throw site is
                    // what ends up in the log.
                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                // Logging goes through the NLog class logger. The logFilePath argument is not used
                // for this log; it is only handed on to the native library.
                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            // Possible results are OK, E_INVALIDARG for an out-of-range ID, the wrapper's failure
            // code, or E_GEN_EXCEPTION.
            return rc;
        }

        /// <summary>
        /// API to get active applet
        /// </summary>
        /// <param name="appletInfo">applet info</param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public override CommonReturnCode GetActiveApplet(out IAppletInfo appletInfo, string logFilePath = null)
        {
            CommonReturnCode rc = CommonReturnCode.OK;
            // appletInfo is cleared first so the out parameter is assigned on every path and is
            // null after any failure.
            appletInfo = null;
            OTSCardApplets.OTApplets activeApplet = OTSCardApplets.OTApplets.NOTSET_APPLET;

            try
            {
                string enrollmentMode = String.Empty;
                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // The wrapper returns either the native text or an empty string on failure. In
                // both cases it has already released the native buffer before returning, so only a
                // managed copy reaches this method.
                rc = onCPPGetEnrollmentMode(out enrollmentMode, logFilePath);

                if (rc != CommonReturnCode.OK)
                {
                    throw new CommonException(OTSCardResources.ONCPPGETENROLLMENTMODEFAILED, rc);
                }

                // ToEnum turns the native text into an applet value. What it yields for text that
                // matches no member is decided by that helper, not here.
                activeApplet = enrollmentMode.ToEnum<OTSCardApplets.OTApplets>();
                // Only the two known applets produce an appletInfo. Any other parsed value,
                // NOTSET_APPLET included, leaves it null while rc stays OK, so callers must test
                // appletInfo as well as rc, as EnumerateKeyContainers does.
                if (activeApplet == OTSCardApplets.OTApplets.AGILE_APPLET)
                {
                    appletInfo = new OTSCardApplets.OTAppletInfo(activeApplet, KeySizes.AGILEKEYSIZE);
                }
                else if (activeApplet == OTSCardApplets.OTApplets.COMPATIBILITY_APPLET)
                {
                    appletInfo = new OTSCardApplets.OTAppletInfo(activeApplet, KeySizes.COMPATIBLEKEYSIZE);
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return rc;
        }

        /// <summary>
        /// API to get PKCS mode - ON / OFF
        /// </summary>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public override CMSSCardDLLP11Mode GetP11Mode(string logFilePath = null)
        {
            // p11Mode starts as ERROR and the catch sets ERROR again, so every failure yields
            // ERROR. The failure code itself only reaches the log, never the caller.
            CommonReturnCode rc = CommonReturnCode.OK;
            CMSSCardDLLP11Mode p11Mode = CMSSCardDLLP11Mode.ERROR;

            try
            {
                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // onCPPGetPKCS11Mode returns the mode as a non-negative number on success and a
                // negative code on failure, including for its own not-initialized and
                // missing-delegate checks.
                rc = onCPPGetPKCS11Mode(logFilePath);
                // Example: a native result of -5 arrives here as rc -5. Math.Abs makes it 5 for
                // the exception and the log message, while the caller only sees ERROR.
                if (rc < 0)
                {
                    throw new CommonException(OTSCardResources.ONCPPGETPKCS11MODEFAILED, (CommonReturnCode)Math.Abs((int)rc));
                }
                else
                {
                    // A non-negative rc is cast straight to CMSSCardDLLP11Mode, so the native
                    // numbers have to line up with that enum's values. The cast does not check
                    // that the number names a defined member.
                    p11Mode = (CMSSCardDLLP11Mode)rc;
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                p11Mode = CMSSCardDLLP11Mode.ERROR;
                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return p11Mode;
        }

        /// <summary>
        /// API to set PKCS11 mode - ON / OFF
        /// </summary>
        /// <param name="onOff">ON - true; OFF - false</param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public override CommonReturnCode SetP11Mode(Boolean onOff, string logFilePath = null)
        {
            // Unlike GetP11Mode, this method returns the failure code itself, so callers can tell
            // an uninitialized module from a native refusal.
            CommonReturnCode rc = CommonReturnCode.OK;

            try
            {
                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // onCPPSetPKCS11Mode already folds every non-negative native result into OK and
                // returns failures as positive codes, so a plain non-OK test is enough here.
                rc = onCPPSetPKCS11Mode(onOff, logFilePath);
                if (rc != CommonReturnCode.OK)
                {
                    throw new CommonException(OTSCardResources.ONCPPSETPKCS11MODEFAILED, rc);
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            // Returns OK, the wrapper's positive failure code, or E_GEN_EXCEPTION.
            return rc;
        }

        /// <summary>
        /// Process the minidriver cache
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public override SCardCacheClearResult ClearMinidriverCache(String readerName, String userPin, String logFilePath)
        {
            CommonReturnCode rc = CommonReturnCode.OK;
            // The result is set explicitly on both exits: CACHE_CLEAR_WAS_SUCCESSFUL at the end of
            // the try, or CACHE_CLEAR_WAS_UNSUCCESSFUL in the catch.
            SCardCacheClearResult cacheClearResult = SCardCacheClearResult.PIN_VERIFICATION_REQUIRED;

            try
            {
                // Blank reader names and PINs are rejected with IsNullOrWhiteSpace, a stricter
                // test than the wrapper's IsNullOrEmpty, so whitespace-only values never reach
                // native code through this method.
                if (String.IsNullOrWhiteSpace(readerName))
                {
                    throw new CommonException(OTSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.E_INVALIDARG);
                }
                if (String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException(OTSCardResources.USERPININVALID, CommonReturnCode.E_INVALIDARG);
                }

                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // The wrapper returns OK or a failure code made positive, since it applies
                // Math.Abs to any non-OK native result.
                rc = onCPPClearMinidriverCache(readerName, userPin, logFilePath);

                if (rc != CommonReturnCode.OK)
                {
                    throw new CommonException(OTSCardResources.ONCPPCLEARMINIDRIVERCACHE, rc);
                }

                // Reached only when the wrapper reported OK. Every exception path sets
                // CACHE_CLEAR_WAS_UNSUCCESSFUL instead.
                cacheClearResult = SCardCacheClearResult.CACHE_CLEAR_WAS_SUCCESSFUL;
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                // Argument errors and native failures both collapse to
                // CACHE_CLEAR_WAS_UNSUCCESSFUL. rc is not consulted here, so the specific code is
                // returned to no one, and only the exception message is logged.
                cacheClearResult = SCardCacheClearResult.CACHE_CLEAR_WAS_UNSUCCESSFUL;

                if (ex.GetType() == typeof(CommonException))
                {
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return cacheClearResult;
        }

        /// <summary>
        /// Check the smart card content and clear the minidriver cache where needed
        /// </summary>
        /// <param name="readerName">Smart Card Reader name</param>
        /// <param name="userPin">User PIN</param>
        /// <param name="logFilePath">Runtime log file path</param>
        /// <returns>CACHE_CLEAR_WAS_SUCCESSFUL if successful</returns>
        public virtual SCardCacheClearResult CheckSmartCardContentAndCacheClear(String readerName, String userPin, String logFilePath)
        {
            // This method and DeleteAllSmartCardContentFromAllApplets are virtual members
            // introduced by this class rather than overrides. Derived card classes can replace
            // them, but base-class callers do not reach them.
            CommonReturnCode rc = CommonReturnCode.OK;
            SCardCacheClearResult cacheClearResult = SCardCacheClearResult.PIN_VERIFICATION_REQUIRED;

            try
            {
                if (String.IsNullOrWhiteSpace(readerName))
                {
                    throw new CommonException(OTSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.E_INVALIDARG);
                }
                if (String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException(OTSCardResources.USERPININVALID, CommonReturnCode.E_INVALIDARG);
                }

                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // The wrapper answers a failure negated; zero or more means the card was checked.
                rc = onCPPCheckSmartCardContentAndCacheClear(readerName, userPin, logFilePath);

                // Only a negative rc fails, and any positive value from the native check counts as
                // success. For example, -7 becomes 7 in the exception while
                // CACHE_CLEAR_WAS_UNSUCCESSFUL is returned, whereas 2 yields
                // CACHE_CLEAR_WAS_SUCCESSFUL.
                if (rc < CommonReturnCode.OK)
                {
                    throw new CommonException(OTSCardResources.ONCPPCHECKSMARTCARDCONTENTANDCACHECLEAR, (CommonReturnCode)Math.Abs((int)rc));
                }

                cacheClearResult = SCardCacheClearResult.CACHE_CLEAR_WAS_SUCCESSFUL;
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                // As in ClearMinidriverCache, the numeric code is dropped: the caller learns only
                // that the check failed, and the log holds the message text.
                cacheClearResult = SCardCacheClearResult.CACHE_CLEAR_WAS_UNSUCCESSFUL;

                if (ex.GetType() == typeof(CommonException))
                {
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return cacheClearResult;
        }

        /// <summary>
        /// API to delete all content from all applets
        /// </summary>
        /// <param name="readerName">Smart Card Reader name</param>
        /// <param name="userPin">User PIN</param>
        /// <param name="logFilePath">Runtime log file path</param>
        /// <returns>OK if successful</returns>
        public virtual CommonReturnCode DeleteAllSmartCardContentFromAllApplets(String readerName, String userPin, String logFilePath)
        {
            CommonReturnCode rc = CommonReturnCode.OK;

            try
            {
                // These whitespace checks match the cache methods and keep blank values away from
                // the wrapper, which only tests IsNullOrEmpty.
                if (String.IsNullOrWhiteSpace(readerName))
                {
                    throw new CommonException(OTSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.E_INVALIDARG);
                }
                if (String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException(OTSCardResources.USERPININVALID, CommonReturnCode.E_INVALIDARG);
                }

                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // The wrapper passes a native failure code through without Math.Abs, so a negative
                // native code reaches this method, and its caller, still negative.
                rc = onCPPDeleteAllSmartCardContentFromAllApplets(readerName, userPin, logFilePath);
                if (rc != CommonReturnCode.OK)
                {
                    throw new CommonException(OTSCardResources.ONCPPDELETEALLKEYCONTAINERSFROMALLAPPLETS, rc);
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                if (ex.GetType() == typeof(CommonException))
                {
                    // Because rc takes the exception's code, a wrapper failure is returned with
                    // the same value the wrapper produced, not re-wrapped as a generic error.
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            // Returns OK, E_INVALIDARG for a blank reader or PIN, the wrapper's code, or
            // E_GEN_EXCEPTION.
            return rc;
        }

        /// <summary>
        /// API to enumerate the key containers present in a smart card
        /// </summary>
        /// <param name="readerName"> optional SmartCardReader name</param>
        /// <param name="keyContainers"> Output - Key container names</param>
        /// <param name="logFilePath">optional log file path</param>
        /// <returns>OK if successful</returns>
        public override CommonReturnCode EnumerateKeyContainers(String readerName, out List<string> keyContainers, string logFilePath = null)
        {
            CommonReturnCode rc = CommonReturnCode.OK;
            List<string> keyContainerNames = null;
            IAppletInfo appletInfo = null;
            // keyContainers is assigned only at the very end of the try. A failure at any step
            // therefore leaves the out parameter null rather than holding a partly filtered list.
            keyContainers = null;

            try
            {
                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // The base enumeration produces the raw container list. Its result code decides
                // whether the method fails at once or goes on to filtering.
                rc = base.EnumerateKeyContainers(readerName, out keyContainerNames, logFilePath);

                // NTE_NO_KEY is accepted as a non-failure. If the list is then null, empty or not
                // filtered, rc stays NTE_NO_KEY and is returned; a non-empty list in PKCS11 mode
                // has rc overwritten by GetActiveApplet's OK.
                if (rc != CommonReturnCode.OK && rc != CommonReturnCode.NTE_NO_KEY)
                {
                    throw new CommonException(OTSCardResources.ENUMKEYCONTSFAILED, rc);
                }

                /// If we are in PKCS11 mode on the compatibility applet, filter-out the default key container
                if (keyContainerNames != null && keyContainerNames.Count > 0)
                {

                    // GetP11Mode returns ERROR instead of failing, so a mode query that goes wrong
                    // simply skips the filter, and only ON triggers it. GetP11Mode and
                    // GetActiveApplet each take _guard separately; the lock is not held across
                    // both calls.
                    if (GetP11Mode(logFilePath) == CMSSCardDLLP11Mode.ON)
                    {
                        // A failure to read the active applet aborts the whole enumeration with
                        // GETACTIVEAPPLETFAILED, even though the containers were already listed.
                        rc = GetActiveApplet(out appletInfo, logFilePath);
                        if (rc != CommonReturnCode.OK)
                        {
                            throw new CommonException(OTSCardResources.GETACTIVEAPPLETFAILED, rc);
                        }

                        // appletInfo is null when the active applet is neither known value; the list
                        // then stays whole.
                        if (appletInfo != null && appletInfo.ID == (int)OTSCardApplets.OTApplets.COMPATIBILITY_APPLET)
                        {
                            // List.Remove drops only the first entry equal to DEFAULTKEYCONT and
                            // does nothing if no such entry exists. For example, [DEFAULTKEYCONT,
                            // A, B] becomes [A, B], and [A, B] stays as it is.
                            keyContainerNames.Remove(OTSCardResources.DEFAULTKEYCONT);
                        }
                    }
                }

                // The caller receives the same list object the base produced, possibly with one
                // entry removed.
                keyContainers = keyContainerNames;
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                keyContainers = null;

                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return rc;
        }
        #endregion

        #region DLL API to CMS DLL API Wrappers
        /// <summary>
        /// Wrapper for DLL API :: SwitchEnrollmentMode
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="logFilePath"></param>
        /// <returns>OK if successful</returns>
        protected CommonReturnCode onCPPSwitchEnrollmentMode(String mode, string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            try
            {
                // IsNullOrEmpty lets a whitespace-only mode through to the native call. Within
                // this class the only caller passes the ToStringValue text of an enum it has
                // already range-checked.
                if (String.IsNullOrEmpty(mode))
                {
                    throw new CommonException(OTSCardResources.ENROLLMODEINVALID, CommonReturnCode.E_INVALIDARG);
                }

                // Both the handle and the loaded flag must be set. This test comes before the
                // delegate test, so an unloaded module reports E_CMSDLLNOTINITIALIZED even if a
                // delegate is still assigned.
                if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                {
                    throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.E_CMSDLLNOTINITIALIZED);
                }

                // The delegate is null until OnMapDLLMethods binds it and again after
                // OnUnMapDLLMethods resets it. Calls made in either of those windows get
                // E_INVALIDHANDLE.
                if (_SwitchEnrollmentModeDelegate == null)
                {
                    throw new CommonException(
                        String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_SWITCHENROLLMENTMODE), CommonReturnCode.E_INVALIDHANDLE);
                }

                if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                /// Invoke the function pointer
                rc = (CommonReturnCode)_SwitchEnrollmentModeDelegate(mode, logFilePath);
                // Any native result other than OK, whatever its sign, is passed on unchanged as
                // the failure code.
                if (rc != CommonReturnCode.OK)
                {
                    throw new CommonException(
                        String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_SWITCHENROLLMENTMODE), rc);
                }
            }
            catch (Exception ex)
            {
                String logMessage = String.Empty;
                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                }
                else
                {
                    if (rc == CommonReturnCode.OK)
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                    }

                    logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
            }

            return rc;
        }

        /// <summary>
        /// Wrapper for DLL API :: GetEnrollmentMode
        /// </summary>
        /// <param name="enrollmentMode">out parameter</param>
        /// <param name="logFilePath"></param>
        /// <returns>OK if successful</returns>
        protected CommonReturnCode onCPPGetEnrollmentMode(out String enrollmentMode, string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;
            // The out value is set to empty before anything else, so it is assigned on every path,
            // as the language requires, and callers see empty text on failure.
            enrollmentMode = String.Empty;
            IntPtr outPtr = IntPtr.Zero;
            UInt32 outSz = 0;
            String outString = String.Empty;

            /// serialize wrt library variable access
            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                    {
                        throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.E_CMSDLLNOTINITIALIZED);
                    }

                    if (_GetEnrollmentModeDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_GETENROLLMENTMODE), CommonReturnCode.E_INVALIDHANDLE);
                    }

                    // The free function is checked before the native call because the finally
                    // block releases the returned buffer through it. Finding it missing only after
                    // the call would leave that buffer without a way to release it.
                    if (_FreeStringDataDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_FREESTRINGDATA), CommonReturnCode.E_INVALIDHANDLE);
                    }

                    if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    /// Invoke the function pointer
                    rc = (CommonReturnCode)_GetEnrollmentModeDelegate(ref outPtr, ref outSz, logFilePath);
                    // Only OK counts as success here. Any other native code, positive or negative,
                    // is raised unchanged before the pointer is read.
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_GETENROLLMENTMODE), rc);
                    }

                    // PtrToStringAnsi copies the bytes up to the terminating null into a managed
                    // string and returns null for a zero pointer, which is mapped to empty text
                    // below. The copy stays valid after the native buffer is freed in the finally
                    // block.
                    outString = Marshal.PtrToStringAnsi(outPtr);

                    if (outString == null)
                        outString = String.Empty;

                    /// Update out param
                    enrollmentMode = outString;
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    // The output is cleared again on failure so that no partial text is ever
                    // handed back alongside an error code.
                    enrollmentMode = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        if (rc == CommonReturnCode.OK)
                        {
                            rc = CommonReturnCode.E_GEN_EXCEPTION;
                        }

                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
                finally
                {
                    // The finally block runs on success and failure alike while _guard is still
                    // held, so a buffer the native call handed back is released even when the
                    // result was an error. A zero pointer means nothing was handed back and there
                    // is nothing to free.
                    if (_FreeStringDataDelegate != null && outPtr != IntPtr.Zero)
                    {
                        /// Call to free the string data
                        _FreeStringDataDelegate(ref outPtr);
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// Sets PKCS11 mode
        /// </summary>
        /// <param name="enableDisable"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        protected CommonReturnCode onCPPSetPKCS11Mode(Boolean enableDisable, string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                try
                {
                    // As in every locked wrapper, the module test runs inside the lock, so an
                    // unmap on another thread cannot clear the delegate between this check and the
                    // call.
                    if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                    {
                        throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.E_CMSDLLNOTINITIALIZED);
                    }

                    if (_SetPKCS11ModeDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_SETPKCS11MODE), CommonReturnCode.E_INVALIDHANDLE);
                    }

                    if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    /// Invoke the function pointer
                    rc = (CommonReturnCode)_SetPKCS11ModeDelegate(enableDisable, logFilePath);
                    // Negative native results are failures and are made positive with Math.Abs;
                    // for example, -3 becomes 3. SetP11Mode relies on receiving this positive
                    // form.
                    if (rc < CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_SETPKCS11MODE), (CommonReturnCode)Math.Abs((int)rc));
                    }

                    /// Any non-negative result, also an unchanged mode, counts as success
                    rc = CommonReturnCode.OK;
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        // Codes from the checks above, E_CMSDLLNOTINITIALIZED and E_INVALIDHANDLE,
                        // are stored positive here, consistent with the Math.Abs applied to native
                        // failures.
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        if (rc == CommonReturnCode.OK)
                        {
                            rc = CommonReturnCode.E_GEN_EXCEPTION;
                        }
                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            return rc;
        }

        /// <summary>
        /// Returns the native PKCS11 mode as a non-negative CommonReturnCode value, or a negative
        /// code on failure. GetP11Mode depends on this sign split to tell a mode from an error.
        /// </summary>
        protected CommonReturnCode onCPPGetPKCS11Mode(string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                    {
                        // The wrapper's own checks negate their codes because GetP11Mode treats
                        // any non-negative value as a mode; this way they look like native
                        // failures to the caller.
                        throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, (CommonReturnCode)(-(int)CommonReturnCode.E_CMSDLLNOTINITIALIZED));
                    }

                    if (_GetPKCS11ModeDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_GETPKCS11MODE), (CommonReturnCode)(-(int)CommonReturnCode.E_INVALIDHANDLE));
                    }

                    if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    /// Invoke the function pointer
                    rc = (CommonReturnCode)_GetPKCS11ModeDelegate(logFilePath);
                    // A negative native result is kept negative in the exception, unlike
                    // onCPPSetPKCS11Mode, which makes it positive. For example, -5 stays -5 here,
                    // and GetP11Mode applies Math.Abs later.
                    if (rc < CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_GETPKCS11MODE), rc);
                    }
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        // The negative codes set above are copied into rc as they are, so the sign
                        // survives to the return.
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        if (rc == CommonReturnCode.OK)
                        {
                            rc = CommonReturnCode.E_GEN_EXCEPTION;
                        }
                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            // On success rc still holds the raw native value, which is the mode number itself, not
            // OK.
            return rc;
        }

        /// <summary>
        /// Get the smart card content and clear card cache
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        protected CommonReturnCode onCPPCheckSmartCardContentAndCacheClear(String readerName, String userPin, string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                try
                {
                    // These IsNullOrEmpty checks also guard calls that reach this protected
                    // wrapper directly. A failure here leaves as -E_INVALIDARG, because the catch
                    // negates it.
                    if (String.IsNullOrEmpty(readerName))
                    {
                        throw new CommonException(
                            OTSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.E_INVALIDARG);
                    }

                    if (String.IsNullOrEmpty(userPin))
                    {
                        throw new CommonException(
                            OTSCardResources.USERPININVALID, CommonReturnCode.E_INVALIDARG);
                    }

                    if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                    {
                        throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.E_CMSDLLNOTINITIALIZED);
                    }

                    if (_CheckSmartCardContentAndCacheClearDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_CHECKSMARTCARDCONTENTANDCACHECLEAR), CommonReturnCode.E_INVALIDHANDLE);
                    }

                    if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    /// Invoke the function pointer
                    rc = (CommonReturnCode)_CheckSmartCardContentAndCacheClearDelegate(readerName, userPin, logFilePath);

                    // A negative native code is made positive here and then negated again in the
                    // catch, so the method returns failures as negative values. For example,
                    // native -7 becomes 7 in the exception and -7 on return.
                    if (rc < CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_CHECKSMARTCARDCONTENTANDCACHECLEAR), (CommonReturnCode)Math.Abs((int)rc));
                    }
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        // Every CommonException code, argument and handle failures included,
                        // leaves negated. This is what the public caller's rc < OK test and its
                        // Math.Abs expect.
                        rc = (CommonReturnCode)(-(int)(ex as CommonException).returnCode);
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            // Non-negative values from the native check come back unchanged, and the public caller
            // treats all of them as success.
            return rc;
        }

        /// <summary>
        /// Returns OK or a failure code made positive: any non-OK native result goes through
        /// Math.Abs, so -4 and 4 both come back as 4.
        /// </summary>
        protected CommonReturnCode onCPPClearMinidriverCache(String readerName, String userPin, string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                try
                {
                    // Argument failures here come back as positive E_INVALIDARG, unlike the
                    // content-check wrapper, which negates the same failure.
                    if (String.IsNullOrEmpty(readerName))
                    {
                        throw new CommonException(OTSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.E_INVALIDARG);
                    }

                    if (String.IsNullOrEmpty(userPin))
                    {
                        throw new CommonException(OTSCardResources.USERPININVALID, CommonReturnCode.E_INVALIDARG);
                    }

                    if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                    {
                        throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.E_CMSDLLNOTINITIALIZED);
                    }

                    if (_ClearMinidriverCacheDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_CLEARMINIDRIVERCACHE), CommonReturnCode.E_INVALIDHANDLE);
                    }

                    if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    /// Invoke the function pointer
                    rc = (CommonReturnCode)_ClearMinidriverCacheDelegate(readerName, userPin, logFilePath);

                    // Only exactly OK is success for the cache clear. A positive native value is a
                    // failure here, although the content-check wrapper would accept it.
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_CLEARMINIDRIVERCACHE), (CommonReturnCode)Math.Abs((int)rc));
                    }
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        // The exception's code, already positive, becomes the return value, so
                        // ClearMinidriverCache can test it against OK alone.
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.E_GEN_EXCEPTION;
                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            return rc;
        }
        /// <summary>
        /// Wrapper for DLL API :: DeleteAllSmartCardContentFromAllApplets
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="userPin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        protected CommonReturnCode onCPPDeleteAllSmartCardContentFromAllApplets(String readerName, String userPin, string logFilePath)
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrEmpty(readerName))
                    {
                        throw new CommonException(
                            OTSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.E_INVALIDARG);
                    }

                    if (String.IsNullOrEmpty(userPin))
                    {
                        throw new CommonException(
                            OTSCardResources.USERPININVALID, CommonReturnCode.E_INVALIDARG);
                    }

                    // Reader and PIN are checked before the module state, so a blank argument
                    // reports E_INVALIDARG even when nothing is loaded.
                    if (_hModule == IntPtr.Zero || _libraryLoaded == false)
                    {
                        throw new CommonException(OTSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.E_CMSDLLNOTINITIALIZED);
                    }

                    if (_DeleteAllSmartCardContentFromAllAppletsDelegate == null)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DELEGATETOCPPFUNCINVALID, OTSCardResources.DLLEXPORT_DELETEALLSMARTCARDCONTENTFROMALLAPPLETS), CommonReturnCode.E_INVALIDHANDLE);
                    }

                    if (!String.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    /// Invoke the function pointer
                    rc = (CommonReturnCode)_DeleteAllSmartCardContentFromAllAppletsDelegate(readerName, userPin, logFilePath);

                    // The native code is passed on as it is, sign included, unlike the cache-clear
                    // wrapper's Math.Abs.
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.DLLMETHODFAILED, OTSCardResources.DLLEXPORT_DELETEALLSMARTCARDCONTENTFROMALLAPPLETS), rc);
                    }
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        // The returned code is the one from the failing check or the native call,
                        // unchanged, which DeleteAllSmartCardContentFromAllApplets then hands to
                        // its own caller.
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        if (rc == CommonReturnCode.OK)
                        {
                            rc = CommonReturnCode.E_GEN_EXCEPTION;
                        }

                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            return rc;
        }
        #endregion

        #region Map/UnMap Functions
        /// <summary>
        /// API to map OTSCard DLL Methods
        /// </summary>
        /// <returns>OK if successful</returns>
        public override CommonReturnCode OnMapDLLMethods()
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                // _guard is held for the whole mapping, so no wrapper that locks _guard runs
                // against a partly bound set of delegates.
                try
                {
                    // The base mapping runs first. If it fails, no card-specific delegate is
                    // touched and the base's code is returned.
                    rc = base.OnMapDLLMethods();

                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(OTSCardResources.BASEONMAPDLLMETHODSFAILED, rc);
                    }

                    /// SmartCard specific module - function pointers

                    /// Map DLL Function pointer SwitchEnrollmentMode
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_SWITCHENROLLMENTMODE, ref _SwitchEnrollmentModeDelegate);
                    // Each export is bound by its name from OTSCardResources. Mapping stops at the
                    // first failure: delegates bound so far stay in place and the rest are left
                    // unchanged, so the wrappers for exports that are still unbound answer
                    // E_INVALIDHANDLE.
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_SWITCHENROLLMENTMODE), rc);
                    }

                    /// Map DLL Function pointer GetEnrollmentMode
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_GETENROLLMENTMODE, ref _GetEnrollmentModeDelegate);
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_GETENROLLMENTMODE), rc);
                    }

                    /// Map DLL Function pointer SetPKCS11Mode
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_SETPKCS11MODE, ref _SetPKCS11ModeDelegate);
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_SETPKCS11MODE), rc);
                    }

                    /// Map DLL Function pointer GetPKCS11Mode
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_GETPKCS11MODE, ref _GetPKCS11ModeDelegate);
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_GETPKCS11MODE), rc);
                    }

                    /// Map DLL Function pointer DeleteAllSmartCardContentFromAllApplets
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_DELETEALLSMARTCARDCONTENTFROMALLAPPLETS, ref _DeleteAllSmartCardContentFromAllAppletsDelegate);
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_DELETEALLSMARTCARDCONTENTFROMALLAPPLETS), rc);
                    }

                    /// Map DLL Function pointer CheckSmartCardContentAndCacheClear
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_CHECKSMARTCARDCONTENTANDCACHECLEAR, ref _CheckSmartCardContentAndCacheClearDelegate);
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_CHECKSMARTCARDCONTENTANDCACHECLEAR), rc);
                    }

                    /// Map DLL Function pointer ClearMinidriverCache
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_CLEARMINIDRIVERCACHE, ref _ClearMinidriverCacheDelegate);
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_CLEARMINIDRIVERCACHE), rc);
                    }

                    /// Map DLL Function pointer FreeStringData
                    rc = Utilities.mapDLLFuncPtrToDelegate(_hModule, OTSCardResources.DLLEXPORT_FREESTRINGDATA, ref _FreeStringDataDelegate);
                    // FreeStringData is bound last. onCPPGetEnrollmentMode refuses to run without
                    // it, because it releases the native enrollment string through this delegate.
                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(
                            String.Format(OTSCardResources.FAILEDTOMAPDELEGATE, OTSCardResources.DLLEXPORT_FREESTRINGDATA), rc);
                    }
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        if (rc == CommonReturnCode.OK)
                        {
                            rc = CommonReturnCode.E_GEN_EXCEPTION;
                        }
                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            // Returns OK only if the base mapping and all eight bindings succeeded; otherwise it
            // returns the code of the first step that failed.
            return rc;
        }

        /// <summary>
        /// API to un-map OTSCard DLL Methods
        /// </summary>
        /// <returns>OK if successful</returns>
        public override CommonReturnCode OnUnMapDLLMethods()
        {
            /// Scope Guard
            CommonReturnCode rc = CommonReturnCode.OK;

            /// serialize wrt library variable access
            lock (_guard)
            {
                // Resets happen under the same lock the wrappers take, so a wrapper already inside
                // its locked section finishes with the old delegate before the reset.
                try
                {
                    // Base unmapping comes first. If it fails, the exception skips the resets
                    // below, and this class's delegates stay assigned.
                    rc = base.OnUnMapDLLMethods();

                    if (rc != CommonReturnCode.OK)
                    {
                        throw new CommonException(OTSCardResources.BASEONUNMAPDLLMETHODSFAILED, rc);
                    }

                    /// SmartCard specific module - function pointers

                    /// Reset delegate - SwitchEnrollmentMode 
                    _SwitchEnrollmentModeDelegate = null;

                    /// Reset delegate - GetEnrollmentMode 
                    _GetEnrollmentModeDelegate = null;

                    /// Reset delegate - SetPKCS11Mode 
                    _SetPKCS11ModeDelegate = null;

                    /// Reset delegate - GetPKCS11Mode 
                    _GetPKCS11ModeDelegate = null;

                    /// Reset delegate - DeleteAllSmartCardContentFromAllApplets 
                    _DeleteAllSmartCardContentFromAllAppletsDelegate = null;

                    /// Reset delegate - CheckSmartCardContentAndCacheClear 
                    _CheckSmartCardContentAndCacheClearDelegate = null;

                    /// Reset delegate - ClearMinidriverCache 
                    _ClearMinidriverCacheDelegate = null;
                }
                catch (Exception ex)
                {
                    String logMessage = String.Empty;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        logMessage = OTSCardResources.COMMON_EXCEPTION_OCCURRED + ex.Message;
                    }
                    else
                    {
                        if (rc == CommonReturnCode.OK)
                        {
                            rc = CommonReturnCode.E_GEN_EXCEPTION;
                        }

                        logMessage = OTSCardResources.EXCEPTION_OCCURRED + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(logMessage);
                }
            }

            // After a successful unmap the seven card-specific delegates are null, and their
            // wrappers fail at the module check or the delegate check, whichever fails first.
            return rc;
        }
        #endregion
    }
}
