namespace OleDbHelper
{
    using System.Data;

    /// <summary>
    /// A caller's database updater plug-in, which Migrate loads from an assembly by this interface's name
    /// and creates with a (bool detailedLogging) constructor.
    /// </summary>
    public interface IDatabaseUpdater
    {
        void BeforeUpdate(OleDbHelper source);

        /// <summary>
        /// Receives the source and destination helpers, the destination schema, and the data set to
        /// write.
        /// </summary>
        void UpdateAndCommitData(OleDbHelper source, OleDbHelper destination, DataSet destinationSchema, DataSet dataSet);

        void BeforeApplyConstraints(OleDbHelper destination);

        void OnUpdated(OleDbHelper db);

        /// <summary>
        /// Each CanSkip check is asked per database.
        /// </summary>
        bool CanSkipDataMigration(OleDbHelper db);

        bool CanSkipStoredProcedureUpdate(OleDbHelper db);
    }
}
