using System.Collections.Generic;
using System.IO;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>Reads a host's files through its admin agent and shows them in the traces.</summary>
    public class AdxAdmFileHelper
    {
        private readonly IAdxAdmin _adxAdmin;
        private readonly MonitoredMemoryTrace _trace;

        public AdxAdmFileHelper(IAdxAdmin adxAdmin, MonitoredMemoryTrace trace)
        {
            _adxAdmin = adxAdmin;
            _trace = trace;
        }

        /// <summary>The file's text, empty when it cannot be read.</summary>
        public string GetFileContains(string path)
        {
            return _adxAdmin.AdxSadfsqCli.ReadFile(path, out string content) == AdxServer.CST_RESPONSE_OK ? content : string.Empty;
        }

        /// <summary>Traces each line of the file and returns its text.</summary>
        public string ShowFileContains(string path)
        {
            string res = _adxAdmin.AdxSadfsqCli.ReadFile(path, out string content);
            if (res != AdxServer.CST_RESPONSE_OK)
            {
                _trace.Warning("Cannot read file " + path + " on " + _adxAdmin.GetHostName() + " : " + res);
                return string.Empty;
            }
            foreach (string line in Lines(content))
                _trace.Info(line);
            return content;
        }

        /// <summary>
        /// Counts the lines that hold one of the words. When there are at least level of them,
        /// they are traced as warnings and their number is returned; otherwise 0.
        /// </summary>
        public int AnalyzeLogsShowWarning(string logFile, List<string> words, int level)
        {
            var found = new List<string>();
            foreach (string line in Lines(GetFileContains(logFile)))
            {
                if (words.Exists(w => line.Contains(w)))
                    found.Add(line);
            }
            if (found.Count < level)
                return 0;
            found.ForEach(_trace.Warning);
            return found.Count;
        }

        private static IEnumerable<string> Lines(string text)
        {
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }
    }
}
