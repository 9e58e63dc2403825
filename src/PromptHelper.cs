namespace BeldeLix.Console
{
    /// <summary>Shows a message to the user of the command line.</summary>
    public static class PromptHelper
    {
        public static void ShowPromptError(string message)
        {
            System.Console.Error.WriteLine("ERROR: " + message);
        }

        public static void ShowPromptWarning(string message)
        {
            System.Console.Error.WriteLine("WARNING: " + message);
        }
    }
}
