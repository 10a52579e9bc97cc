namespace FluentRequest.Internal
{
    /// <summary>
    /// The library's string table, read by number. Its texts are not kept in this source; a
    /// lookup gives the number itself as text.
    /// </summary>
    internal static class StringTable
    {
        internal static string Get(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
