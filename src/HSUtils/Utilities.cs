namespace HSUtils
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Helpers for the native libraries of the smart card processors.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Sets a delegate to an export of a loaded native library.
        /// </summary>
        /// <typeparam name="T">Delegate type of the export.</typeparam>
        /// <param name="hModule">Handle of the loaded library.</param>
        /// <param name="exportName">Name of the export.</param>
        /// <param name="funcPtr">Delegate to set.</param>
        /// <returns>OK if successful</returns>
        public static CommonReturnCode mapDLLFuncPtrToDelegate<T>(IntPtr hModule, String exportName, ref T funcPtr) where T : Delegate
        {
            CommonReturnCode rc = CommonReturnCode.OK;

            try
            {
                if (hModule == IntPtr.Zero)
                {
                    throw new CommonException("The native library is not loaded.", CommonReturnCode.E_INVALIDHANDLE);
                }

                if (!NativeLibrary.TryGetExport(hModule, exportName, out IntPtr address))
                {
                    throw new CommonException("The native library has no export " + exportName + ".", CommonReturnCode.Failed);
                }

                funcPtr = Marshal.GetDelegateForFunctionPointer<T>(address);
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

            return rc;
        }
    }
}
