/*
 * A one-call wrapper over File.Exists.
 */
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class FileSystemUtils
    {
        public static bool FileExist(string path) => File.Exists(path);
    }
}
