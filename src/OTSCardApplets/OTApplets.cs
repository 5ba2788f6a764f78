/*
 * Numbers the applets whose IDs OTAppletInfo bounds-checks and whose names it reads from
 * StringValue.
 */
namespace OTSCardApplets
{
    using HSUtils;

    public enum OTApplets
    {
        [StringValue("NOT SET")]
        NOTSET_APPLET = 0,
        [StringValue("AGILE")]
        AGILE_APPLET = 1,
        [StringValue("COMPATIBILITY")]
        COMPATIBILITY_APPLET = 2,
        /// <summary>
        /// Upper bound for that check, equal to COMPATIBILITY_APPLET (2), so it must move if a
        /// later applet is added.
        /// </summary>
        APPLET_MAX = COMPATIBILITY_APPLET
    }
}
