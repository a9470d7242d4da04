namespace HSUtils
{
    /// <summary>
    /// The return codes shared by the smart card libraries. The ERR_ codes are those of the platform
    /// and registry classes, the HS_ERROR_ codes those of the registry XML parser. OK and HS_ERROR_NONE
    /// are both zero so that either family can be compared against the other's success value.
    /// </summary>
    public enum CommonReturnCode
    {
        OK = 0,
        ERR_INVALID_PARAMETERS = 1,
        ERR_OPERATION_FAILED = 2,
        ERR_NOT_INITIALIZED = 3,
        ERR_REGISTRY_EMPTY = 4,
        ERR_INVALID_STATE = 5,
        ERR_NOT_FOUND = 6,

        HS_ERROR_NONE = 0,
        HS_ERROR_INVALID_INPUT = 100,
        HS_ERROR_ACTION_INCOMPLETE = 101,
        HS_ERROR_GENERAL_EXCEPTION = 102,
        HS_ERROR_XML_DATA_NOT_DEFINED = 103,
        HS_ERROR_XML_INVALID = 104,
        HS_ERROR_FILE_NOT_FOUND = 105,
        HS_ERROR_SMARTCARD_REGISTRY_ENTRY_DUPLICATE = 106,
    }
}
