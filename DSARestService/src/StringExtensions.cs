namespace DSARestService
{
    /// <summary>
    /// String helpers
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Formats a composite format string with the given arguments
        /// </summary>
        public static string FormatWith(this string format, params object[] args)
        {
            // Throws FormatException when a placeholder index is past the end of args.
            return string.Format(format, args);
        }
    }
}
