/*
 * A provider's state, kept as text in one file between runs.
 */
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public class ProviderStateFile
    {
        private readonly string _path;

        public ProviderStateFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Returns the state text, or null while no state has been written.
        /// </summary>
        public string ReadFile() => File.Exists(_path) ? File.ReadAllText(_path) : null;

        public void WriteFile(string state) => File.WriteAllText(_path, state);
    }
}
