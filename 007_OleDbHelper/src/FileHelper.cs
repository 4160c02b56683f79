/*
 * Resolves a file name to a path that exists. It uses the name as given if that file exists, and
 * otherwise tries the name joined to the executing assembly's directory. The checks use
 * ZetaLongPaths helpers. An OleDbHelperException is thrown if that directory can't be found or if
 * the second path is missing too.
 */
namespace OleDbHelper
{
    using System.IO;
    using System.Reflection;
    using ZetaLongPaths;

    internal class FileHelper
    {
        public static string FindFile(string fileName)
        {
            var foundFileName = fileName;
            if (!ZlpIOHelper.FileExists(fileName))
            {
                // file does not exist, check if it exists in application folder
                var currentAssemblyLocation = Assembly.GetExecutingAssembly().Location;
                var directoryName = ZlpPathHelper.GetDirectoryPathNameFromFilePath(currentAssemblyLocation);
                if (directoryName == null)
                {
                    throw new OleDbHelperException("Failed to get directory name");
                }
                // A relative name such as scripts\a.sql then resolves next to the assembly instead
                // of the working directory.
                foundFileName = ZlpPathHelper.Combine(directoryName, fileName);
            }

            if (!ZlpIOHelper.FileExists(foundFileName))
            {
                throw new OleDbHelperException("File not found: " + foundFileName);
            }

            return foundFileName;
        }
    }
}
