/*
 * Holds the applet list for one card configuration, identified by a unique ID that cannot be blank
 * and tagged with an ATR mode. The ID is fixed at construction, while the mode can change later.
 * Both are read and written under the _guard lock of the base class.
 */
using System.Collections.Generic;
using HSUtils;
using SmartCardPlatformConfig;
using SmartCardInfo;

namespace SmartCardAppletAssociations
{
    public class AssociatedSmartCardApplets : SCardAssociatedApplets
    {

        
        protected ATRMode _ATRMode;
        protected string _uniqueID;

        /// <summary>
        /// Null, empty or whitespace-only IDs throw ERR_INVALID_PARAMETERS; the mode starts as
        /// Unknown and the applet list starts empty.
        /// </summary>
        public AssociatedSmartCardApplets(string uniqueID)
        {
            if (string.IsNullOrWhiteSpace(uniqueID))
            {
                throw new CommonException("uniqueID string is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
            }
            _uniqueID = uniqueID;
            _ATRMode = ATRMode.Unknown;
            Applets = new List<IAppletInfo>();
        }

        /// <summary>
        /// Applies the same ID check, with the mode supplied up front.
        /// </summary>
        public AssociatedSmartCardApplets(string uniqueID, ATRMode ATRMode)
        {
            if (string.IsNullOrWhiteSpace(uniqueID))
            {
                throw new CommonException("uniqueID string is invalid", CommonReturnCode.ERR_INVALID_PARAMETERS);
            }
            _uniqueID = uniqueID;
            _ATRMode = ATRMode;
            Applets = new List<IAppletInfo>();

        }


        public string UniqueID
        {
            get
            {
                lock (_guard)
                {
                    return this._uniqueID;
                }
            }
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
