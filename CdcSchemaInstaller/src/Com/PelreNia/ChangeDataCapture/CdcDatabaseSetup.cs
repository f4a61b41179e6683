/*
 * Creates the database objects that change data capture needs in one of three roles, chosen by the
 * value passed to Setup. Each role opens its own connection from the stored connection string and
 * runs a fixed sequence of SQL templates through ExecuteSqlScript, which splits each template into
 * batches and runs them on one shared command. Staging and storage setup run their sequence inside
 * a single transaction that is committed after the last script. Tracked setup runs its one script
 * without a transaction.
 */
using System.Data;
using System.Data.SqlClient;

namespace Com.PelreNia.ChangeDataCapture
{
    public class CdcDatabaseSetup
    {
        private string _connStr;

        public CdcDatabaseSetup(string connectionString)
        {
            _connStr = connectionString;
            // The template culture is a static setting, so every later read of SqlTemplates in the
            // process uses the invariant culture, not only the reads made by this instance.
            SqlTemplates.Culture = System.Globalization.CultureInfo.InvariantCulture;
        }

        public void Setup(CdcDatabaseType dbType)
        {
            // A value outside the three listed cases matches no branch, and nothing runs.
            switch (dbType)
            {
                case CdcDatabaseType.StagingDatabase:
                    ExecuteStagingSetup();
                    break;
                case CdcDatabaseType.StorageDatabase:
                    ExecuteStorageSetup();
                    break;
                case CdcDatabaseType.TrackedDatabase:
                    ExecuteTrackedSetup();
                    break;
            }
        }

        /// <summary>
        /// Only one script runs here, with no transaction, so each batch of that script takes
        /// effect on its own as it runs.
        /// </summary>
        private void ExecuteTrackedSetup()
        {
            using (SqlConnection conn = new SqlConnection(_connStr))
            using (SqlCommand cmd = new SqlCommand())
            {
                conn.Open();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                ExecuteSqlScript(SqlTemplates.CreateF_CdcIsUpdated, cmd);
            }
        }

        private void ExecuteStorageSetup()
        {
            using (SqlConnection conn = new SqlConnection(_connStr))
            using (SqlCommand cmd = new SqlCommand())
            {
                conn.Open();
                SqlTransaction t = conn.BeginTransaction();
                cmd.Connection = conn;
                cmd.Transaction = t;
                cmd.CommandType = CommandType.Text;

                // Table scripts run before the procedure and function scripts, and the constraint
                // script runs last, after all three table scripts. An exception before Commit
                // leaves the transaction uncommitted, and it is rolled back when the connection is
                // disposed.
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateT_ChangeTransaction, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateT_SourceColumn, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateT_SourceTable, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateP_SelectSourceTables, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateP_SelectSourceCoulumns, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateP_SelectChangeHistory, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateP_InsertTransactionRecord, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateP_InsertSourceTable, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateP_InsertSourceColumn, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_CreateF_GetCmdTypeOrder, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStore_AlterT_Constraints, cmd);
                t.Commit();
            }
        }

        private void ExecuteStagingSetup()
        {
            using (SqlConnection conn = new SqlConnection(_connStr))
            using (SqlCommand cmd = new SqlCommand())
            {
                conn.Open();
                SqlTransaction t = conn.BeginTransaction();
                cmd.Connection = conn;
                cmd.Transaction = t;
                cmd.CommandType = CommandType.Text;
                ExecuteSqlScript(SqlTemplates.CdcStage_CreateT_ChangeTransaction, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStage_CreateP_SelectChangeTransactions, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStage_CreateP_DeleteProcessedTransactions, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStage_CreateF_IsDifferent, cmd);
                ExecuteSqlScript(SqlTemplates.CdcStage_CreateF_GetChangeCommandType, cmd);
                t.Commit();
            }
        }

        private void ExecuteSqlScript(string script, SqlCommand sqlCmd)
        {
            // All batches run on the caller's command, so they share its connection, transaction
            // and CommandType.
            CommonHelper.ExecuteBatchArray(CommonHelper.SplitSqlBatches(script), sqlCmd);
        }
    }
}
