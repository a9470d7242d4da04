// The part of the WinSCard reader layer that this library uses: the store of smart card
// entries (ATR entries) that initializeSmartCardRegistry seeds, and the reader attributes
// that name the card a reader identified. Reading cards from a reader (PC/SC) is not part
// of this library; the host hands each card in.
using System.Collections.Generic;
using SmartCardInfo;

namespace HSWinSCard
{
    /// <summary>
    /// Holds the smart card entries that the reader layer matches inserted cards against.
    /// </summary>
    public static class WinSCard
    {
        /// <summary>
        /// The smart card entries of the registry; set by initializeSmartCardRegistry, cleared by uninitializeSmartCardRegistry.
        /// </summary>
        public static List<ISCardInfo> ATREntries { get; set; }
    }

    /// <summary>
    /// The attributes of a reader that holds a card.
    /// </summary>
    public class SCardReaderAttribs
    {
        /// <summary>
        /// The registry entry of the card in the reader.
        /// </summary>
        public ISCardInfo CardInfo { get; set; }
    }
}
