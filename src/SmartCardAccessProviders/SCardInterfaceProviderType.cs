using System;

namespace SmartCardAccessProviders
{
    /// <summary>
    /// The kinds of provider (DLL entry) through which a smart card can be accessed.
    /// </summary>
    [Flags]
    public enum SCardInterfaceProviderType
    {
        UNKNOWN = 0,
        PROCESSOR = 0x01,
        PROXIMITY_PROCESSOR = 0x02,
        CERTCOMMONPIV = 0x04,
        PKCS11CIV_PROCESSOR = 0x08,
        PKCS11CSP_PROCESSOR = 0x10,
    }
}
