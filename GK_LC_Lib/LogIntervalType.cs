namespace GK_LC_Lib
{
    /// <summary>
    /// In CSF files, represents how a device was configured to log data.
    /// </summary>
    public enum LogIntervalType
    {
        /// <summary>
        /// The numeric values are fixed so stored files keep meaning the same type.
        /// </summary>
        Single = 0,

        Table = 1
    }
}
