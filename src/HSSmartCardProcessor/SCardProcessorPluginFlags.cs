namespace HSSmartCardProcessor
{
    using System;

    /// <summary>
    /// Flags a smart card processor plugin hands back to the host.
    /// </summary>
    [Flags]
    public enum SCardProcessorPluginFlags
    {
        Default = 0,
        /// <summary>
        /// An instance has been created or changed.
        /// </summary>
        InstanceChanged = 1
    }
}
