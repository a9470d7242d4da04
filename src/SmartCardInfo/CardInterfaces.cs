using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// One interface of a smart card: the ATR it answers with and its details.
    /// </summary>
    public interface ICardInterface
    {
        /// <summary>
        /// The ATR of the interface.
        /// </summary>
        string ATR { get; }

        /// <summary>
        /// The description of the interface.
        /// </summary>
        string InterfaceDetails { get; }
    }

    /// <summary>
    /// One interface of a smart card as the registry XML gives it.
    /// </summary>
    public class SCardInterface : ICardInterface
    {
        /// <summary>
        /// Creates the interface from its ATR and details.
        /// </summary>
        /// <param name="atr"></param>
        /// <param name="interfaceDetails"></param>
        public SCardInterface(string atr, string interfaceDetails)
        {
            ATR = atr;
            InterfaceDetails = interfaceDetails;
        }

        public string ATR { get; }
        public string InterfaceDetails { get; }
    }

    /// <summary>
    /// The interfaces of a smart card.
    /// </summary>
    public interface ICardInterfaces
    {
        /// <summary>
        /// The list of interfaces.
        /// </summary>
        List<ICardInterface> Interfaces { get; }
    }

    /// <summary>
    /// The interfaces of a smart card as the registry XML gives them.
    /// </summary>
    public class SCardInterfaces : ICardInterfaces
    {
        public List<ICardInterface> Interfaces { get; set; }
    }
}
