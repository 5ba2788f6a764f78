/*
 * Lists the smart card applet types as unsigned codes, with zero meaning unknown and each member
 * tagged with a StringValue text.
 */
namespace CMSSmartCardTypes
{
    using HSUtils;

    /// <summary>
    /// Smart card types of applets
    /// </summary>
    public enum CMSSCardTypes : uint
    {
        [StringValue("UNKNOWN")]
        UNKNOWN = 0x00000000,
        [StringValue("GEMALTO")]
        GEMALTO = 0x00000001,
        [StringValue("OBERTHUR")]
        OBERTHUR = 0x00000002,
        [StringValue("CALAISCSP")]
        CALAISCSP = 0x00000003
    }
}
