namespace SmartCardInfo
{
    /// <summary>
    /// Describes an applet of a smart card.
    /// </summary>
    public interface IAppletInfo
    {
        /// <summary>
        /// Key sizes supported by the applet.
        /// </summary>
        KeySizes SupportedKeySizes { get; }

        /// <summary>
        /// Applet ID.
        /// </summary>
        int ID { get; }

        /// <summary>
        /// Applet name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Capacity available on card for the applet.
        /// </summary>
        int MaxKeyContainers { get; }

        /// <summary>
        /// Key containers currently available for the applet.
        /// </summary>
        int AvailableKeyContainers { get; set; }
    }
}
