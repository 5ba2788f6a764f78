namespace OTSCardApplets
{
    using HSUtils;
    using SmartCardInfo;

    /// <summary>
    /// This class contains the information describing an applet of the card.
    /// </summary>
    public class OTAppletInfo : IAppletInfo
    {
        /// <summary>
        /// Constructor to initialize with minimum parameters.
        /// </summary>
        /// <param name="applet">Applet Identification.</param>
        /// <param name="keySizes">Supported key sizes.</param>
        public OTAppletInfo(OTApplets applet, KeySizes keySizes)
        {
            if (applet > OTApplets.APPLET_MAX || applet < OTApplets.NOTSET_APPLET)
            {
                throw new CommonException("Applet ID Invalid", CommonReturnCode.Invalid);
            }
            else
            {
                _applet = applet;
                // With no capacity given, a default capacity of 4 is used.
                _maxKeyContainers = 4;
                _keySizes = keySizes;
            }
        }

        /// <summary>
        /// Constructor to initialize with the key container capacity.
        /// </summary>
        /// <param name="applet">Applet Identification.</param>
        /// <param name="keySizes">Supported key sizes.</param>
        /// <param name="maxKeyContainers">Key container capacity available on card for applet.</param>
        public OTAppletInfo(OTApplets applet, KeySizes keySizes, int maxKeyContainers)
        {
            // Same bounds check as the two-argument constructor.
            if (applet > OTApplets.APPLET_MAX || applet < OTApplets.NOTSET_APPLET)
            {
                throw new CommonException("Applet ID Invalid", CommonReturnCode.Invalid);
            }
            else
            {
                _applet = applet;
                // The capacity is taken as given, with no check on its range, so zero or a
                // negative value is stored unchanged.
                _maxKeyContainers = maxKeyContainers;
                _keySizes = keySizes;
            }
        }

        /// <summary>
        /// Key Sizes supported by Applets
        /// </summary>
        public KeySizes SupportedKeySizes
        {
            get => _keySizes;
        }

        /// <summary>
        /// Applet ID, 0 (not set), 1 (Agile) or 2 (Compatibility).
        /// </summary>   
        public int ID
        {
            // Follows the enum values, so 0, 1 or 2 for the defined applets.
            get => (int)_applet;
        }

        /// <summary>
        /// Applet Name, value can be "NOT SET", "AGILE" or "COMPATIBILITY".
        /// </summary>
        public string Name
        {
            // Reads the StringValue attribute, so renaming an enum member does not change this
            // text.
            get => _applet.ToStringValue();
        }

        /// <summary>
        /// Capacity available on card for applet.
        /// </summary>
        public int MaxKeyContainers
        {
            get => _maxKeyContainers;
        }

        /// <summary>
        /// Key containers currently available for the applet.
        /// </summary>        
        public int AvailableKeyContainers
        {
            // Starts at 0 until a caller sets it, and is not checked against MaxKeyContainers.
            get => _availableKeyContainers;
            set => _availableKeyContainers = value;
        }

        private OTApplets _applet;
        private int _maxKeyContainers;
        private int _availableKeyContainers;
        private KeySizes _keySizes;
    }
}
