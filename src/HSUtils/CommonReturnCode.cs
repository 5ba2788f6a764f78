namespace HSUtils
{
    /// <summary>
    /// Return codes shared by the smart card processors. OK is zero and every failure is a small
    /// positive number, so a failure can be carried negated and recovered with Math.Abs.
    /// </summary>
    public enum CommonReturnCode : int
    {
        OK = 0,
        /// <summary>
        /// Answer of a call that had nothing to do; it counts as OK.
        /// </summary>
        Default = OK,
        Failed = 1,
        Invalid = 2,
        E_INVALIDARG = 3,
        E_INVALIDHANDLE = 4,
        E_CMSDLLNOTINITIALIZED = 5,
        E_GEN_EXCEPTION = 6,
        NTE_NO_KEY = 7
    }
}
