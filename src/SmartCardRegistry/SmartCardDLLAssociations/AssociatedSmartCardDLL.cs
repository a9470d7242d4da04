/*
 * Adds an ATR mode to a DLL association, so FilterAssociationsToOne can match a DLL against the
 * active ATR mode; the mode is read and written under the base class lock.
 */
using HSUtils;
using SmartCardInfo;
using SmartCardAccessProviders;
using SmartCardPlatformConfig;


namespace SmartCardDLLAssociations
{
    public class AssociatedSmartCardDLL : DllAssociation
    {
        protected ATRMode _ATRMode;

        /// <summary>
        /// The mode defaults to Unknown, which can never be chosen by the built-in filter, because
        /// that filter rejects an Unknown active mode before it compares any entries.
        /// </summary>
        public AssociatedSmartCardDLL(SCardInterfaceProviderType inProviderType, string inAssociationID) : base(inProviderType, inAssociationID)
        {
            ATRMode = ATRMode.Unknown;
            ProviderType = inProviderType;
        }

        public AssociatedSmartCardDLL(ATRMode inATRMode, SCardInterfaceProviderType inProviderType, string inAssociationID) :
            base(inProviderType, inAssociationID)
        {
            ATRMode = inATRMode;
            ProviderType = inProviderType;
        }
        public ATRMode ATRMode
        {
            get
            {
                lock (_guard)
                {
                    return this._ATRMode;
                }
            }
            set
            {
                lock (_guard)
                {
                    this._ATRMode = value;
                }

            }
        }
    }

}
