namespace App.TerminalLink
{
    /// <summary>
    /// Stand-in for the texts the code hides from a reader: every id gives a placeholder made
    /// from the id alone. No text is decoded here.
    /// </summary>
    internal static class StringTable
    {
        public static string Get(int id)
        {
            return "[" + id + "]";
        }

        public static string GetString(int id)
        {
            return Get(id);
        }
    }
}
