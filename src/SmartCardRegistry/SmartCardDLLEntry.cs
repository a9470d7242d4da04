using System.Collections.Generic;
using SmartCardAccessProviders;

namespace SmartCardPlatformConfig
{
    /// <summary>
    /// One provider DLL entry of a SmartCardDLLContainerEntry.
    /// </summary>
    public class SmartCardDLLEntry
    {
        /// <summary>
        /// The container entry that holds this entry.
        /// </summary>
        public SmartCardDLLContainerEntry ParentContainer { get; set; }

        /// <summary>
        /// The provider type the entry serves.
        /// </summary>
        public SCardInterfaceProviderType ProviderType { get; set; }

        /// <summary>
        /// The unique ID of the entry.
        /// </summary>
        public string UniqueID { get; set; }

        /// <summary>
        /// The path of the provider DLL.
        /// </summary>
        public string DLLPath { get; set; }

        /// <summary>
        /// The name of the provider class in the DLL.
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// The entry's settings by name; null when it has none.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; }
    }

    /// <summary>
    /// A named container of provider DLL entries; cards' associations point at it by its unique name.
    /// </summary>
    public class SmartCardDLLContainerEntry
    {
        /// <summary>
        /// The unique name of the container.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// The DLL entries of the container.
        /// </summary>
        public List<SmartCardDLLEntry> SmartCardDLLEntries { get; set; }
    }

    /// <summary>
    /// The DLL container entries of the registry.
    /// </summary>
    public class SmartCardDLLEntryRegistry : List<SmartCardDLLContainerEntry>
    {
    }
}
