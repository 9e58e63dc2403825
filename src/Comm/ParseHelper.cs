using System;
using System.IO;

namespace BeldeLix.Console.Comm
{
    public static class ParseHelper
    {
        /// <summary>
        /// The text of a resource embedded in the assembly of assemblyType. With unixLineEnds, CR LF
        /// line ends become LF, as a shell script needs.
        /// </summary>
        public static string ReadResource(Type assemblyType, string resourceName, bool unixLineEnds = false)
        {
            using (Stream stream = assemblyType.Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Resource not found: " + resourceName);
                using (var reader = new StreamReader(stream))
                {
                    string text = reader.ReadToEnd();
                    return unixLineEnds ? text.Replace("\r\n", "\n") : text;
                }
            }
        }
    }
}
