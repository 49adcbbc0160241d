// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers.
namespace GSF.Diagnostics
{
    /// <summary>
    /// Level of a status message or exception.
    /// </summary>
    public enum MessageLevel
    {
        /// <summary>
        /// Information.
        /// </summary>
        Info,

        /// <summary>
        /// A warning.
        /// </summary>
        Warning,

        /// <summary>
        /// An error.
        /// </summary>
        Error
    }
}
