namespace SmartCardCacheClearance
{
    /// <summary>
    /// Result of clearing the minidriver cache of a smart card.
    /// </summary>
    public enum SCardCacheClearResult
    {
        PIN_VERIFICATION_REQUIRED,
        CACHE_CLEAR_WAS_SUCCESSFUL,
        CACHE_CLEAR_WAS_UNSUCCESSFUL
    }
}
