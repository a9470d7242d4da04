namespace SmartCardPlatformConfig
{
    /// <summary>
    /// The ATR modes a smart card can be set to answer in.
    /// </summary>
    public enum ATRMode
    {
        Unknown = 0,
        DEFAULT,
        XPA60,
        XPA81,
        XPA82,
    }
}
