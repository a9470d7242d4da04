namespace SCardCategories
{
    /// <summary>
    /// Whether a smart card is read through contacts or without them.
    /// </summary>
    public enum SCardCategory
    {
        CONTACT,
        CONTACTLESS,
    }
}
