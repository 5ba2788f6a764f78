/*
 * Checks that StringValue texts convert both ways for applet and card type values, that a text
 * without a member falls back to NOTSET_APPLET, and that both OTAppletInfo constructors refuse ids
 * outside the applet range.
 */
namespace OTSCardDLL.Tests
{
    using CMSSmartCardTypes;
    using HSUtils;
    using OTSCardApplets;
    using SmartCardInfo;
    using Xunit;

    /// <summary>
    /// Applet and card type texts as SetActiveApplet and GetActiveApplet use them, and the applet
    /// IDs that OTAppletInfo takes.
    /// </summary>
    public class AppletTests
    {
        [Theory]
        [InlineData(OTApplets.NOTSET_APPLET, "NOT SET")]
        [InlineData(OTApplets.COMPATIBILITY_APPLET, "COMPATIBILITY")]
        public void AppletTextsRoundTrip(OTApplets applet, string text)
        {
            Assert.Equal(text, applet.ToStringValue());
            Assert.Equal(applet, text.ToEnum<OTApplets>());
        }

        [Fact]
        public void CardTypeTextsRoundTripAndUnknownTextIsNoApplet()
        {
            Assert.Equal("OBERTHUR", CMSSCardTypes.OBERTHUR.ToStringValue());
            Assert.Equal(CMSSCardTypes.CALAISCSP, "CALAISCSP".ToEnum<CMSSCardTypes>());
            // No member has this text, so ToEnum answers default(T); this passes only while
            // NOTSET_APPLET is the zero value.
            Assert.Equal(OTApplets.NOTSET_APPLET, "UNKNOWN MODE".ToEnum<OTApplets>());
        }

        /// <summary>
        /// APPLET_MAX + 1 and NOTSET_APPLET - 1 are the first values past each end of the range.
        /// </summary>
        [Theory]
        [InlineData(OTApplets.APPLET_MAX + 1)]
        [InlineData(OTApplets.NOTSET_APPLET - 1)]
        public void AppletInfoRefusesAnIdOutsideTheApplets(OTApplets applet)
        {
            Assert.Equal(CommonReturnCode.Invalid, Assert.Throws<CommonException>(() => new OTAppletInfo(applet, KeySizes.AGILEKEYSIZE)).returnCode);
            Assert.Equal(CommonReturnCode.Invalid, Assert.Throws<CommonException>(() => new OTAppletInfo(applet, KeySizes.AGILEKEYSIZE, 4)).returnCode);
        }
    }
}
