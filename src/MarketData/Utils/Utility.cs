using System.IO;

namespace MarketData.Utils
{
    public static class Utility
    {
        /// <summary>
        /// The folder that holds the given file.
        /// </summary>
        public static string GetPath(string file)
        {
            return Path.GetDirectoryName(file);
        }
    }
}
