/*
 * Describes one SQL Server database file and renders it as a file clause for a CREATE DATABASE
 * statement. Maximum size and growth are held in 8 KB pages, converted to bytes, then formatted by
 * FileSizeFormatProvider with the "fs0" format.
 */
#region

using System;

#endregion

namespace OleDbHelper
{
    public class DatabaseFile
    {
        #region Ole properties

        public int Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string PathFileName { get; set; }
        public int MaxSizeIn8KbPages { get; set; }
        public bool IsPercentGrowth { get; set; }
        public int Growth { get; set; }

        #endregion

        #region Extension methods

        private string FileGrowth 
        {
            get
            {
                // Percent growth uses Growth as is, such as "10%"; otherwise 128 pages becomes 128
                // * 8 * 1024 = 1048576 bytes before formatting.
                return this.IsPercentGrowth ? $"{this.Growth}%" : string.Format(new FileSizeFormatProvider(), "{0:fs0}", this.Growth * 8.0 * 1024); // page=8Kb -> bytes
            }
        }

        public string GetSqlCreate()
        {
            string maxSize;
            switch (Type)
            {
                // D = Primary data
                // L = Log
                case "D":
                case "L":
                    var fileSize = MaxSizeIn8KbPages * 8.0 * 1024; // page=8Kb -> bytes
                    // A value of -1 pages means no limit, so it is written as UNLIMITED instead of
                    // a size.
                    maxSize = MaxSizeIn8KbPages == -1 ? "UNLIMITED" : string.Format(new FileSizeFormatProvider(), "{0:fs0}", fileSize);
                    break;
                // https://docs.microsoft.com/en-us/sql/t-sql/statements/create-database-transact-sql-file-options
                // https://docs.microsoft.com/en-us/sql/relational-databases/blob/create-a-filestream-enabled-database 
                case "S":
                    // Filestream files return early, without MAXSIZE or FILEGROWTH.
                    return $"FILEGROUP FileStreamGroup CONTAINS FILESTREAM(NAME = N'{this.Name}', FILENAME = N'{this.PathFileName}')";
                default:
                    throw new NotSupportedException($"Database file type: {Type}");
            }
            // Only log files get the LOG ON prefix.
            return $"{(this.Type == "D" ? string.Empty : "LOG ON ")}(NAME = N'{Name}', FILENAME = N'{PathFileName}', MAXSIZE={maxSize}, FILEGROWTH={FileGrowth})";
        }

        #endregion
    }
}
