namespace SCardMWInterface
{
    /// <summary>
    /// PKCS#11 mode of a smart card; OFF and ON are the native library's own values.
    /// </summary>
    public enum CMSSCardDLLP11Mode
    {
        ERROR = -1,
        OFF = 0,
        ON = 1
    }
}
