namespace SmartCardInfo
{
    /// <summary>
    /// Key sizes supported by an applet.
    /// </summary>
    public enum KeySizes
    {
        AGILEKEYSIZE,
        COMPATIBLEKEYSIZE
    }
}
