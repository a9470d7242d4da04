using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// The applet definitions a smart card offers and the one that is active.
    /// </summary>
    public class SCardFeatures
    {
        /// <summary>
        /// Every applet definition of the card.
        /// </summary>
        public List<ISupportedApplets> AvailableAppletDefinitions { get; set; }

        /// <summary>
        /// The applet definition in use, chosen by the parser.
        /// </summary>
        public ISupportedApplets ActiveAppletDefinition { get; set; }
    }
}
