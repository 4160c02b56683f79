namespace FileSystemHelper
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// File system helpers shared by the OEM generator and the database helper.
    /// </summary>
    public static class FileSystemHelper
    {
        /// <summary>
        /// Clears the read-only attribute of a file.
        /// </summary>
        public static void RemoveReadOnlyAttribute(string filePath)
        {
            FileAttributes attributes = File.GetAttributes(filePath);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Copies a file, overwriting the destination, and leaves the copy writeable.
        /// </summary>
        public static void CopyAsWriteableFile(string sourceFilePath, string destinationFilePath)
        {
            if (File.Exists(destinationFilePath))
            {
                RemoveReadOnlyAttribute(destinationFilePath);
            }

            File.Copy(sourceFilePath, destinationFilePath, overwrite: true);
            RemoveReadOnlyAttribute(destinationFilePath);
        }

        /// <summary>
        /// Replaces text in a file. With <paramref name="replaceWholeLine"/> each line holding the text is replaced
        /// by <paramref name="replaceText"/>; otherwise only the text itself is replaced.
        /// </summary>
        public static void FindAndReplace(string filePath, string findText, string replaceText, bool replaceWholeLine = true, bool ignoreCase = false)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            RegexOptions options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            string[] lines = File.ReadAllLines(filePath);
            string[] result = lines
                .Select(line => line.IndexOf(findText, comparison) < 0
                    ? line
                    : replaceWholeLine
                        ? replaceText
                        : Regex.Replace(line, Regex.Escape(findText), replaceText.Replace("$", "$$"), options))
                .ToArray();
            if (!lines.SequenceEqual(result))
            {
                RemoveReadOnlyAttribute(filePath);
                File.WriteAllLines(filePath, result);
            }
        }

        /// <summary>
        /// Gets the name of the last directory of a path ("C:\Data\Db1" gives "Db1").
        /// </summary>
        public static string GetLastDirectoryName(string path)
        {
            return path.TrimEnd('\\', '/').Split('\\', '/').Last();
        }
    }
}
