// Stands in for Microsoft.Experimental.IO.LongPathFile (the BCL team's long path library) that part 007 calls;
// works over System.IO, which handles long paths itself here.
namespace Microsoft.Experimental.IO
{
    using System.IO;

    public static class LongPathFile
    {
        public static FileStream Open(string path, FileMode mode, FileAccess access) => new FileStream(path, mode, access);
    }
}
