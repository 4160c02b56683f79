/*
 * Finds unused file or folder names for database files and retries database actions that fail with
 * OleDb or SQL Server errors. MakeUniqueDatabaseFile checks whether the path in a DatabaseFile is
 * already taken. If it is, it appends an increasing number until a free path is found and updates
 * the DatabaseFile in place. CreateDatabaseFilestream builds a filestream entry and passes it
 * through that check. RetryAction runs an action in a bounded retry loop; when the attempts run
 * out, it can ask the user through a dialog whether to start another round.
 */
namespace OleDbHelper;

using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using FileSystemHelper;
using ZetaLongPaths;
using ProcessHelper;
using Microsoft.Extensions.Logging;

public partial class OleDbHelper : MarshalByRefObject
{
    private static readonly List<string> AssemblyPaths = new();

    /// <summary>
    /// Makes a unique database file name.
    /// </summary>
    /// <param name="databaseFile">The database file.</param>
    private void MakeUniqueDatabaseFile(DatabaseFile databaseFile)
    {
        bool isFileAlreadyInUse;
        // Type "S" marks a filestream entry, whose path is a folder, so either a folder or a file
        // of that name counts as taken; other types check only for a file.
        if (databaseFile.Type == "S")
        {
            isFileAlreadyInUse = DatabaseFolderExists(databaseFile.PathFileName) || DatabaseFileExists(databaseFile.PathFileName);
            LogInfo($"Database Filestream '{databaseFile.PathFileName}' exists: {isFileAlreadyInUse}");
        }
        else
        {
            isFileAlreadyInUse = DatabaseFileExists(databaseFile.PathFileName);
            LogInfo($"Database File '{databaseFile.PathFileName}' exists: {isFileAlreadyInUse}");
        }

        if (!isFileAlreadyInUse)
        {
            return;
        }

        // add a number as postfix on the filename
        var n = 0;
        // Numbering starts at 0. For files it goes before the extension, so data.mdf becomes
        // data0.mdf, then data1.mdf.
        while (true)
        {
            if (databaseFile.PathFileName == null)
            {
                throw new OleDbHelperException("PathFileName cannot be null");
            }

            string directoryName;
            if (databaseFile.Type == "S")
            {
                directoryName = databaseFile.PathFileName;
            }
            else
            {
                directoryName = Path.GetDirectoryName(databaseFile.PathFileName);
            }

            if (directoryName == null)
            {
                throw new OleDbHelperException("Failed to get directory name");
            }

            string databasePathFileName;
            // For a filestream the whole path is the base, and the number is appended to the
            // folder name itself: X_Filestream becomes X_Filestream0.
            if (databaseFile.Type == "S")
            {
                databasePathFileName = $"{directoryName}{n}";
                isFileAlreadyInUse = DatabaseFolderExists(databasePathFileName) || DatabaseFileExists(databasePathFileName);
                LogInfo($"Database Folder '{databasePathFileName}' exists: {isFileAlreadyInUse}");
            }
            else
            {
                databasePathFileName = Path.Combine(directoryName, $"{Path.GetFileNameWithoutExtension(databaseFile.PathFileName)}{n}{Path.GetExtension(databaseFile.PathFileName)}");
                isFileAlreadyInUse = DatabaseFileExists(databasePathFileName);
                LogInfo($"Database File '{databasePathFileName}' exists: {isFileAlreadyInUse}");
            }

            if (!isFileAlreadyInUse)
            {
                // Only a filestream's logical Name is changed to match the renamed folder; other
                // types keep their Name and get only the new path.
                if (databaseFile.Type == "S")
                {
                    databaseFile.Name = FileSystemHelper.GetLastDirectoryName(databasePathFileName);
                }

                databaseFile.PathFileName = databasePathFileName;
                break;
            }

            n++;
        }
    }

    /// <summary>
    /// Creates a database filestream.
    /// </summary>
    /// <param name="databasePath">The database path.</param>
    /// <param name="uniqueDatabaseName">Unique name of the database.</param>
    private DatabaseFile CreateDatabaseFilestream(string databasePath, string uniqueDatabaseName)
    {
        // get filename        
        var databaseFile = new DatabaseFile
        {
            Type = "S",
            Name = $"{DatabaseName}_Filestream",
            PathFileName = Path.Combine(databasePath, uniqueDatabaseName + "_Filestream"),
        };

        LogInfo($"{databaseFile.Name} {databaseFile.PathFileName}");
        // The renaming step can change both fields. The Name, first built from DatabaseName, is
        // then replaced by the numbered folder name derived from uniqueDatabaseName.
        MakeUniqueDatabaseFile(databaseFile);

        return databaseFile;
    }

    /// <summary>
    ///     If exceptions are thrown, this will display a dialog with the choice to Retry or Cancel.
    ///     When Retry is selected, the action passed in as the parameter will be invoked again.
    /// </summary>
    /// <param name="action">The action to try.</param>
    /// <param name="numberOfRetries">The number of retries.</param>
    /// <param name="waitRetriesInSeconds">The wait time retries in seconds.</param>
    /// <param name="retryDialogCaption">The retry dialog caption.</param>
    /// <param name="retryDialogMessage">The retry dialog message.</param>
    /// <exception cref="System.ArgumentNullException">action</exception>
    public void RetryAction(Action action, int numberOfRetries, int waitRetriesInSeconds,
        string? retryDialogCaption, string retryDialogMessage)
    {
        if (action == null)
        {
            throw new ArgumentNullException("action");
        }

        // A count of 0 still gives one attempt.
        if (numberOfRetries == 0)
        {
            numberOfRetries = 1;
        }

        while (true)
        {
            try
            {
                for (var i = 1; i <= numberOfRetries; i++)
                {
                    try
                    {
                        action();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Only OleDbException and SqlException are retried, with
                        // waitRetriesInSeconds between attempts; any other exception is rethrown
                        // at once. With 3 retries and 5 seconds, a failing action runs three times
                        // with two 5-second waits. The third failure is then wrapped with the
                        // message "... thrown after 3 attempt(s)."
                        if (ex is OleDbException || ex is SqlException)
                        {
                            var message = ex.GetType() + " thrown after " + i + " attempt(s).";
                            if (i >= numberOfRetries)
                            {
                                // The wrapping gives the exception an InnerException, which the
                                // outer handler checks before offering a retry dialog.
                                throw new Exception(message, ex);
                            }

                            LogInfo(message + Environment.NewLine + ex + Environment.NewLine + "Waiting " +
                                    waitRetriesInSeconds + " seconds before trying again...");
                            Thread.Sleep(waitRetriesInSeconds * 1000);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogError(e.ToString());
                // An exception with no inner exception is rethrown unchanged. Anything that has
                // one, including the wrapped retry failure, goes on to the dialog step.
                if (e.InnerException == null)
                    throw;

                // Without dialogs, the failure is wrapped in the caller's message and thrown.
                if (!DisplayRetryDialogs)
                {
                    throw new Exception(retryDialogMessage, e);
                }

                var message = $"{retryDialogMessage}\r\n{e.Message}\r\n{e.InnerException.Message}";
                var dialogResult = DisplayRetryMessageBox(retryDialogCaption, message);
                // Choosing Retry restarts the outer loop with a new full set of attempts; any
                // other choice rethrows the caught exception.
                if (dialogResult != System.Windows.Forms.DialogResult.Retry)
                {
                    throw;
                }
            }
        }
    }
}
