using SmartCardAccessProviders;

namespace SmartCardDLLAssociations
{
    /// <summary>
    /// An association of a smart card with a DLL container entry of the registry, by provider type.
    /// </summary>
    public interface IDllAssociation
    {
        /// <summary>
        /// The provider type the association serves.
        /// </summary>
        SCardInterfaceProviderType ProviderType { get; }

        /// <summary>
        /// The uniqueName of the SmartCardDLLContainerEntry that the association points at.
        /// </summary>
        string AssociationID { get; }
    }

    /// <summary>
    /// The base of a smart card's DLL association.
    /// </summary>
    public class DllAssociation : IDllAssociation
    {
        /// <summary>
        /// lock guard for each data thats protected
        /// </summary>
        protected readonly object _guard = new object();

        protected SCardInterfaceProviderType _providerType;

        protected readonly string _associationID;

        /// <summary>
        /// Creates the association of <paramref name="providerType"/> with the container named <paramref name="associationID"/>.
        /// </summary>
        /// <param name="providerType"></param>
        /// <param name="associationID"></param>
        public DllAssociation(SCardInterfaceProviderType providerType, string associationID)
        {
            _providerType = providerType;
            _associationID = associationID;
        }

        /// <summary>
        /// The provider type the association serves.
        /// </summary>
        public SCardInterfaceProviderType ProviderType
        {
            get
            {
                lock (_guard)
                {
                    return this._providerType;
                }
            }
            protected set
            {
                lock (_guard)
                {
                    this._providerType = value;
                }
            }
        }

        /// <summary>
        /// The uniqueName of the SmartCardDLLContainerEntry that the association points at.
        /// </summary>
        public string AssociationID
        {
            get
            {
                return this._associationID;
            }
        }
    }
}
