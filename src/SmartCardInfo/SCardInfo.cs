using System.Collections.Generic;
using SCardCategories;
using SmartCardAccessProviders;
using SmartCardDLLAssociations;

namespace SmartCardInfo
{
    /// <summary>
    /// The read-only view of a smart card entry of the smart card registry.
    /// </summary>
    public interface ISCardInfo
    {
        /// <summary>
        /// Contact or contactless card.
        /// </summary>
        SCardCategory Category { get; }

        /// <summary>
        /// The unique ID of the card entry.
        /// </summary>
        string UniqueId { get; }

        /// <summary>
        /// The DLL associations of the card; null when the card has none.
        /// </summary>
        List<IDllAssociation> Associations { get; }

        /// <summary>
        /// The provider type the card prefers.
        /// </summary>
        SCardInterfaceProviderType PreferredProviderType { get; }

        /// <summary>
        /// The card's interfaces (ATRs); null when the card has none.
        /// </summary>
        ICardInterfaces CardInterfaces { get; }

        /// <summary>
        /// The card's manufacturer.
        /// </summary>
        string Manfacturer { get; }

        /// <summary>
        /// The card series.
        /// </summary>
        string CardSeriesString { get; }

        /// <summary>
        /// The description of the card series.
        /// </summary>
        string CardSeriesDesc { get; }

        /// <summary>
        /// The card's applet definitions.
        /// </summary>
        SCardFeatures CardFeatures { get; }

        /// <summary>
        /// The start of the card's serial range.
        /// </summary>
        string SerialStart { get; }

        /// <summary>
        /// The end of the card's serial range.
        /// </summary>
        string SerialEnd { get; }

        /// <summary>
        /// The inner XML of the card's CustomInformation element.
        /// </summary>
        string CustomInformation { get; }

        /// <summary>
        /// Whether the card has a CustomInformation element.
        /// </summary>
        bool HasCustomInformation { get; }
    }

    /// <summary>
    /// The values a <see cref="SCardInfo"/> is built from, as the registry XML parser sets them.
    /// </summary>
    public class SCardInfoInitializer
    {
        public SCardCategory Category { get; set; }
        public string UniqueId { get; set; }
        public List<IDllAssociation> Associations { get; set; }
        public SCardInterfaceProviderType PreferredProviderType { get; set; }
        public ICardInterfaces CardInterfaces { get; set; }
        public string Manfacturer { get; set; }
        public string CardSeriesString { get; set; }
        public string CardSeriesDesc { get; set; }
        public SCardFeatures CardFeatures { get; set; }
        public string SerialStart { get; set; }
        public string SerialEnd { get; set; }
        public string CustomInformation { get; set; }
        public bool HasCustomInformation { get; set; }
    }

    /// <summary>
    /// A smart card entry of the smart card registry.
    /// </summary>
    public class SCardInfo : ISCardInfo
    {
        /// <summary>
        /// Creates the card entry from the values of <paramref name="init"/>.
        /// </summary>
        /// <param name="init"></param>
        public SCardInfo(SCardInfoInitializer init)
        {
            Category = init.Category;
            UniqueId = init.UniqueId;
            Associations = init.Associations;
            PreferredProviderType = init.PreferredProviderType;
            CardInterfaces = init.CardInterfaces;
            Manfacturer = init.Manfacturer;
            CardSeriesString = init.CardSeriesString;
            CardSeriesDesc = init.CardSeriesDesc;
            CardFeatures = init.CardFeatures;
            SerialStart = init.SerialStart;
            SerialEnd = init.SerialEnd;
            CustomInformation = init.CustomInformation;
            HasCustomInformation = init.HasCustomInformation;
        }

        public SCardCategory Category { get; }
        public string UniqueId { get; }
        public List<IDllAssociation> Associations { get; }
        public SCardInterfaceProviderType PreferredProviderType { get; }
        public ICardInterfaces CardInterfaces { get; }
        public string Manfacturer { get; }
        public string CardSeriesString { get; }
        public string CardSeriesDesc { get; }
        public SCardFeatures CardFeatures { get; }
        public string SerialStart { get; }
        public string SerialEnd { get; }
        public string CustomInformation { get; }
        public bool HasCustomInformation { get; }
    }
}
