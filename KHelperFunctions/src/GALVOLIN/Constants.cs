namespace GALVOLIN
{
    /// <summary>
    /// Version texts of the secured-file format (.gxk) and the fixed header that starts every file.
    /// </summary>
    public class Constants
    {
        #region Versions
        public const string GXK_VERSION = "1.0";
        public const string GXK_VERSION2 = "2.0";
        public const string GXK_VERSION2_1 = "2.1";
        public const string GXK_VERSION2_2 = "2.2";
        public const string GXK_VERSION2_3 = "2.3";
        public const string GXK_VERSION2_4 = "2.4";
        public const string GXK_VERSION2_5 = "2.5";

        /// <summary>
        /// The version new files are written with: the newest one GxkFileExtension accepts.
        /// </summary>
        internal const string GXK_CURRENT_VERSION = GXK_VERSION2_5;
        #endregion

        #region Header
        /// <summary>
        /// Bytes 0-4 of every file (5 ASCII characters).
        /// </summary>
        internal const string GXK_HEADER = "QGXKF";
        #endregion
    }
}
