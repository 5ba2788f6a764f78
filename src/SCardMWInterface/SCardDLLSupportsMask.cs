namespace SCardMWInterface
{
    using System;

    /// <summary>
    /// Features that an implementation of a CMS smart card DLL supports.
    /// </summary>
    [Flags]
    public enum SCardDLLSupportsMask
    {
        SUPPORT_PKCS11MODE = 0x00000001,
        SUPPORT_CMSMODE = 0x00000002,
        SUPPORT_LEGACYMINIDRIVERLOG = 0x00000004
    }
}
