namespace KSecure
{
    /// <summary>
    /// Key texts of the symmetric exchanges.
    /// </summary>
    public class Constants
    {
        public const string IOSEXCHANGE = "KSecure.IOSEXCHANGE";
        public const string OTHER = "KSecure.OTHER";
    }
}
