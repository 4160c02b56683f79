// Stands in for the ZetaLongPaths library (ZlpIOHelper, ZlpPathHelper) that part 007 calls;
// works over System.IO, which handles long paths itself here.
namespace ZetaLongPaths
{
    using System.IO;

    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath) => File.Exists(filePath);
    }

    public static class ZlpPathHelper
    {
        public static string GetDirectoryPathNameFromFilePath(string filePath) => Path.GetDirectoryName(filePath);

        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
    }
}
