namespace BeldeLix.Console.Comm
{
    /// <summary>The Visual Basic string functions that the configurator uses; null reads as empty.</summary>
    public static class Strings
    {
        public static string UCase(string s)
        {
            return (s ?? string.Empty).ToUpper();
        }

        public static string Left(string s, int length)
        {
            s = s ?? string.Empty;
            return s.Length <= length ? s : s.Substring(0, length);
        }
    }

    public static class CommCST
    {
        /// <summary>Start of every error answer of the admin agent.</summary>
        public const string CST_ERR_MESSAGE_PREFIX = "ERR_";
    }
}
