/*
 * Generates SQL scripts for change data capture by filling named placeholders in SQL templates,
 * then runs them against three databases: the monitored source, a stage database and a store
 * database. CdcSchemaInstaller builds each script with a Build… method. InstallTableTracking
 * builds every script first, then runs them in a fixed order inside one TransactionScope: store
 * dictionary rows and objects, then stage tables and procedure, then the capture trigger on the
 * monitored database. SourceTable holds the columns chosen for tracking. It supplies the column
 * names, SQL type strings, primary key and bitmask that the builders substitute. An optional
 * BackgroundWorker is polled for cancellation and given progress between steps.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Transactions;

namespace Com.PelreNia.ChangeDataCapture
{
    /// <summary>
    /// Creates scripts for CDC on a source database and executes it on cdc server
    /// </summary>
    public class CdcSchemaInstaller
    {
        //CDC placeholders
        private const string PLACE_HOLDER_DATABASE_NAME = "{dbName}";
        private const string PLACE_HOLDER_TABLE_IDENTIFIER = "{tableIdentifier}";
        private const string PLACE_HOLDER_TABLE_SCHEMA = "{tableSchema}";
        private const string PLACE_HOLDER_TABLE_NAME = "{tableName}";
        /// <summary>
        /// This one placeholder is filled with different text by different builders: a bracketed
        /// column list for the trigger, column definitions for the stage tables, and comparison and
        /// value columns for the IdentifyChanges procedure.
        /// </summary>
        private const string PLACE_HOLDER_CASE_RELEVANT_COLUMNS_LIST = "{columnsList}";
        private const string PLACE_HOLDER_TRIGGER_PREFIX = "{triggerPrefix}";
        private const string PLACE_HOLDER_COLUMNS_BITMASK = "{columnsBitMask}";
        private const string PLACE_HOLDER_SOURCE_ROW_ID = "{sourceRowId}";
        /// <summary>
        /// Only BuildInsertedOrDeletedStageTableSql fills this placeholder, with the guarded ALTER
        /// TABLE statements that add missing columns to an existing stage table.
        /// </summary>
        private const string PLACE_HOLDER_ADD_COLUMNS_LIST = "{addColumnsList}";

        /// <summary>
        /// The capture and drop scripts both receive this same prefix, so a drop template only
        /// finds a trigger whose name the capture template built the same way.
        /// </summary>
        private const string TRIGGER_PREFIX = "trCDC__";
        /// <summary>
        /// Used only to lay out the generated column lines so the emitted SQL is readable; it has
        /// no effect on how the SQL behaves.
        /// </summary>
        private const string INDENT = "    ";
        /// <summary>
        /// These three prefixes become the aliases of the columns produced by the IdentifyChanges
        /// script. Changing one renames those result columns in every procedure generated
        /// afterwards.
        /// </summary>
        private const string STATE_CHANGE_COL_PREFIX = "isChanged__";
        private const string STATE_CHANGE_COL_PREFIX_INS = "ins__";
        private const string STATE_CHANGE_COL_PREFIX_DEL = "del__";

        /// <summary>
        /// Each builder fills {dbName} from one of these. The capture trigger, stage tables and
        /// IdentifyChanges use the stage catalog. The changed-data table and InsertChangedData
        /// procedure use the store catalog. Only the monitored connection runs the trigger scripts.
        /// </summary>
        private readonly SqlConnectionStringBuilder _monitorDbConnStr;
        private readonly SqlConnectionStringBuilder _stageDbConnStr;
        private readonly SqlConnectionStringBuilder _storeDbConnStr;
        /// <summary>
        /// Stays null when the three-argument constructor is used. CheckCancel and UpdateProgress
        /// then do nothing, so installation cannot be cancelled and reports no progress.
        /// </summary>
        private readonly BackgroundWorker _backWorker;

        /// <summary>
        /// Initializes worker without cancel and progress notifications
        /// </summary>
        /// <param name="monitorDbConnStr">Monitored database connection string(trigger location)</param>
        /// <param name="stageDbConnStr">CDC stage database connection string(stage tables location)</param>
        /// <param name="storeDbConnStr">
        /// CDC database connection string(for CDC tables like sys_Table, Sys_Column and other objects like
        /// InsertedChangeData... )</param>
        public CdcSchemaInstaller(string monitorDbConnStr, string stageDbConnStr, string storeDbConnStr)
        {
            // SqlConnectionStringBuilder parses the strings here, so a malformed connection string
            // fails at construction, before any script is built or any connection opened.
            _monitorDbConnStr = new SqlConnectionStringBuilder(monitorDbConnStr);
            _stageDbConnStr = new SqlConnectionStringBuilder(stageDbConnStr);
            _storeDbConnStr = new SqlConnectionStringBuilder(storeDbConnStr);
        }

        /// <summary>
        /// Initializes worker with cancel and progress notifications
        /// </summary>
        /// <param name="monitorDbConnStr">Monitored database connection string(trigger location)</param>
        /// <param name="stageDbConnStr">CDC stage database connection string(stage tables location)</param>
        /// <param name="storeDbConnStr">
        /// CDC database connection string(for CDC tables like sys_Table, Sys_Column and other objects like
        /// InsertedChangeData... )</param>
        /// <param name="backWorker">A reference to back worker for progress notification and canceling</param>
        public CdcSchemaInstaller(string monitorDbConnStr, string stageDbConnStr, string storeDbConnStr, BackgroundWorker backWorker)
        {
            // The worker must have WorkerReportsProgress enabled, because UpdateProgress calls
            // ReportProgress on it, and BackgroundWorker throws InvalidOperationException
            // otherwise.
            _backWorker = backWorker;
            _monitorDbConnStr = new SqlConnectionStringBuilder(monitorDbConnStr);
            _stageDbConnStr = new SqlConnectionStringBuilder(stageDbConnStr);
            _storeDbConnStr = new SqlConnectionStringBuilder(storeDbConnStr);
        }

        /// <summary>
        /// Returns a script to drop capture trigger
        /// </summary>
        /// <param name="tableIdentifier">schemaName$tableName</param>
        /// <param name="tableSchema">Table schema</param>
        /// <param name="template">A template to US, see SqlTemplates class</param>
        /// <returns></returns>
        public string BuildDropTriggerSql(string tableSchema, string tableIdentifier, string template)
        {
            if (string.IsNullOrEmpty(tableSchema))
            {
                throw new ArgumentException("The tableSchema argument is null or empty.");
            }
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableIdentifier argument is null or empty.");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("The template argument is null or empty.");
            }
            
            // Values are inserted as given, with no quoting. For example, schema dbo and
            // identifier dbo$Orders turn a template text "{triggerPrefix}{tableIdentifier}" into
            // "trCDC__dbo$Orders".
            template = template.Replace(PLACE_HOLDER_TABLE_SCHEMA, tableSchema);
            template = template.Replace(PLACE_HOLDER_TRIGGER_PREFIX, TRIGGER_PREFIX);
            return template.Replace(PLACE_HOLDER_TABLE_IDENTIFIER, tableIdentifier);
        }

        /// <summary>
        /// Returns a script to drop capture trigger
        /// </summary>
        /// <param name="tableSchema">Table schema</param>
        /// <param name="tableIdentifier">Table identifier (schema$tableName)</param>
        /// <param name="templateFileStream">A stream containing a template</param>
        /// <returns></returns>
        public string BuildDropTriggerSql(string tableSchema, string tableIdentifier, StreamReader templateFileStream)
        {
            // The caller keeps ownership of the reader. It is read from its current position to
            // the end and is not closed here. The same holds for every StreamReader overload
            // below.
            return BuildDropTriggerSql(tableSchema, tableIdentifier, templateFileStream.ReadToEnd());
        }

        /// <summary>
        /// Returns a capture trigger script
        /// </summary>
        /// <param name="tableIdentifier">Table identifier in sys_TableChangeTracking(schemaName$tableName)</param>
        /// <param name="tableSchema">Table schema</param>
        /// <param name="tableName">Table name</param>
        /// <param name="columnNames">Columns names to set up tracking</param>
        /// <param name="columnsBitMask">Bitmask of columns to activate, calculated previously</param>
        /// <param name="template">A template to US, see SqlTemplates class</param>
        /// <returns></returns>
        public string BuildCaptureTriggerSql(string tableIdentifier, string tableSchema, string tableName, string[] columnNames, string columnsBitMask, string template)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            if (columnNames == null || columnNames.Length == 0)
            {
                throw new ArgumentException("The columnNames argument is null or empty.");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("The template argument is null or empty.");
            }

            // These sizes are only starting capacities, estimated at 20 characters per column
            // name. StringBuilder grows beyond them, so long names never fail.
            int capturedColumnsNamesLength = columnNames.Length * 20;
            StringBuilder builder = new StringBuilder(template, template.Length + capturedColumnsNamesLength * 4);
            StringBuilder capturedColumnsNames = new StringBuilder("/*COLUMNLIST*/", capturedColumnsNamesLength);

            //Build columns list

            foreach (string column in columnNames)
            {
                if (string.IsNullOrEmpty(column))
                {
                    throw new ArgumentException("One of the elements of columnNames argument is null or empty.");
                }
                capturedColumnsNames.Append(",[" + EscapeIdentifier(column) + "]");
            }
            capturedColumnsNames.Append("/*COLUMNLIST*/");


            // tableName, tableSchema and columnsBitMask are not checked. StringBuilder.Replace
            // with a null replacement removes the placeholder, so a null value leaves an empty
            // spot in the script rather than throwing.
            builder.Replace(PLACE_HOLDER_DATABASE_NAME, _stageDbConnStr.InitialCatalog);
            builder.Replace(PLACE_HOLDER_TABLE_IDENTIFIER, tableIdentifier);
            builder.Replace(PLACE_HOLDER_TABLE_NAME, tableName);
            builder.Replace(PLACE_HOLDER_TABLE_SCHEMA, tableSchema);
            builder.Replace(PLACE_HOLDER_CASE_RELEVANT_COLUMNS_LIST, capturedColumnsNames.ToString());
            builder.Replace(PLACE_HOLDER_TRIGGER_PREFIX, TRIGGER_PREFIX);
            builder.Replace(PLACE_HOLDER_COLUMNS_BITMASK, columnsBitMask);

            return builder.ToString();

        }

        /// <summary>
        /// Returns a capture trigger script
        /// </summary>
        /// <param name="tableIdentifier">Table identifier in sys_TableChangeTracking(schemaName$tableName)</param>
        /// <param name="tableSchema"></param>
        /// <param name="tableName">Table name</param>
        /// <param name="columnNames">Columns names to set up tracking</param>
        /// <param name="columnsBitMask">Bitmask of columns to activate, calculated previously</param>
        /// <param name="templateFileStream">A stream containing a template</param>
        /// <returns></returns>
        public string BuildCaptureTriggerSql(string tableIdentifier, string tableSchema, string tableName, string[] columnNames, string columnsBitMask, StreamReader templateFileStream)
        {
            return BuildCaptureTriggerSql(tableIdentifier, tableSchema, tableName, columnNames, columnsBitMask, templateFileStream.ReadToEnd());
        }

        /// <summary>
        /// Returns SQL for creation of changed data table
        /// </summary>
        /// <param name="tableIdentifier">Identifier in CDC database, schema$tableName</param>
        /// <param name="template">A template to US, see SqlTemplates class</param>
        /// <returns></returns>
        public string BuildChangedDataTableSql(string tableIdentifier, string template)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("The template argument is null or empty.");
            }

            // Capacity assumes the identifier appears up to about ten times in the template; more
            // occurrences only make the builder grow.
            StringBuilder builder = new StringBuilder(template, template.Length + tableIdentifier.Length * 10);

            builder.Replace(PLACE_HOLDER_DATABASE_NAME, _storeDbConnStr.InitialCatalog);
            builder.Replace(PLACE_HOLDER_TABLE_IDENTIFIER, tableIdentifier);

            return builder.ToString();
        }

        /// <summary>
        /// Returns SQL for creation of changed data table
        /// </summary>
        /// <param name="tableName">Name of the source table</param>
        /// <param name="templateFileStream">Stream containing template SQL</param>
        /// <returns></returns>
        public string BuildChangedDataTableSql(string tableName, StreamReader templateFileStream)
        {
            return BuildChangedDataTableSql(tableName, templateFileStream.ReadToEnd());
        }

        /// <summary>
        /// Returns SQL for creation of store procedure to export(send and receive) changed data
        /// </summary>
        /// <param name="tableIdentifier">Identifier in CDC database, schema$tableName</param>
        /// <param name="template">A template to US, see SqlTemplates class</param>
        /// <returns></returns>
        public string BuildInsertChangedDataSpSql(string tableIdentifier, string template)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("The template argument is null or empty.");
            }

            StringBuilder builder = new StringBuilder(template, template.Length + tableIdentifier.Length*10);

            // Like the changed-data table, this procedure is created in the store database, so
            // {dbName} gets the store catalog, not the stage catalog.
            builder.Replace(PLACE_HOLDER_DATABASE_NAME, _storeDbConnStr.InitialCatalog);
            builder.Replace(PLACE_HOLDER_TABLE_IDENTIFIER, tableIdentifier);

            return builder.ToString();
        }

        /// <summary>
        /// Returns SQL for creation of store procedure to export(send and receive) changed data
        /// </summary>
        /// <param name="tableName">Name of the source table</param>
        /// <param name="templateFileStream">Stream containing template SQL</param>
        /// <returns></returns>
        public string BuildInsertChangedDataSpSql(string tableName, StreamReader templateFileStream)
        {
            return BuildInsertChangedDataSpSql(tableName, templateFileStream.ReadToEnd());
        }

        /// <summary>
        /// Returns SQL for creation of changed data table
        /// </summary>
        /// <param name="tableIdentifier">schemaName$tableName</param>
        /// <param name="columnNames">Names of columns</param>
        /// <param name="columnTypes">Full type information like varchar(100), int, nvarchar(max)</param>
        /// <param name="template">A template to US, see SqlTemplates class</param>
        /// <returns></returns>
        public string BuildInsertedOrDeletedStageTableSql(string tableIdentifier, string[] columnNames, string[] columnTypes, string template)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            // Names and types are paired by index, so both arrays must be non-null and the same
            // non-zero length; GetToActivateColNames and GetToActivateColTypes produce them that
            // way.
            if (columnNames.Length != columnTypes.Length || columnNames.Length == 0)
            {
                throw new ArgumentException("The columnNames and columnTypes arguments have different number of elements or are empty.");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("The template argument is null or empty.");
            }

            int caseRelevantColumnsLength = columnNames.Length*30;
            // Unlike the other builders, this one fills two placeholders: the column definitions
            // for a new table and the add-column statements for an existing one.
            StringBuilder builder = new StringBuilder(template, template.Length + caseRelevantColumnsLength);
            StringBuilder caseRelevantColumns = new StringBuilder(caseRelevantColumnsLength);
            StringBuilder addColumns = new StringBuilder(caseRelevantColumnsLength * 6);

            //Build columns list
            for (int i = 0; i < columnNames.Length; i++)
            {
                if (string.IsNullOrEmpty(columnNames[i]) || string.IsNullOrEmpty(columnTypes[i]))
                {
                    throw new ArgumentException("One of the elements of columnNames or columnTypes arguments is null or empty.");
                }
                // Each definition line starts with a comma, so the template must supply a
                // preceding column. The type text is appended as given, for example "    ,[Price]
                // decimal(18,2)".
                caseRelevantColumns.AppendLine(INDENT + ",[" + EscapeIdentifier(columnNames[i]) + "] " + columnTypes[i]);
                // A table that already exists gets each column it lacks, nullable; the template
                // names the table in @stageTable, so the ALTER runs as dynamic SQL.
                addColumns.AppendLine("IF COLUMNPROPERTY(OBJECT_ID(@stageTable), N'" + columnNames[i].Replace("'", "''") + "', 'ColumnId') IS NULL");
                // The bracket escape runs before quote doubling because the name ends up inside an
                // N'...' literal that is executed as dynamic SQL. A column O'Name becomes
                // "[O''Name]" in the literal, which the EXEC turns back into [O'Name].
                addColumns.AppendLine(INDENT + "EXEC (N'ALTER TABLE ' + @stageTable + N' ADD [" + EscapeIdentifier(columnNames[i]).Replace("'", "''") + "] " + columnTypes[i] + " NULL')");
            }

            builder.Replace(PLACE_HOLDER_DATABASE_NAME, _stageDbConnStr.InitialCatalog);
            builder.Replace(PLACE_HOLDER_TABLE_IDENTIFIER, tableIdentifier);
            builder.Replace(PLACE_HOLDER_CASE_RELEVANT_COLUMNS_LIST, caseRelevantColumns.ToString());
            builder.Replace(PLACE_HOLDER_ADD_COLUMNS_LIST, addColumns.ToString());

            return builder.ToString();
        }

        /// <summary>
        /// Returns SQL for creation of inserted or deleted changed data table
        /// </summary>
        /// <param name="tableName">Name of the source table</param>
        /// <param name="columnNames">Names of columns</param>
        /// <param name="columnTypes">Full type information like varchar(100), int, nvarchar(max)</param>
        /// <param name="templateFileStream">Stream containing template SQL</param>
        /// <returns></returns>
        public string BuildInsertedOrDeletedStageTableSql(string tableName, string[] columnNames, string[] columnTypes, StreamReader templateFileStream)
        {
            return BuildInsertedOrDeletedStageTableSql(tableName, columnNames, columnTypes, templateFileStream.ReadToEnd());
        }

        /// <summary>
        /// Returns script to create IdentifyChange SP
        /// </summary>
        /// <param name="tableIdentifier"></param>
        /// <param name="columnNames"></param>
        /// <param name="template"></param>
        /// <param name="sourceRowId"></param>
        /// <returns></returns>
        public string BuildIdentifyChangesSpSql(string tableIdentifier, string[] columnNames, string template, string sourceRowId)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            if (columnNames == null || columnNames.Length == 0)
            {
                throw new ArgumentException("The columnNames argument is null or empty.");
            }
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("The template argument is null or empty.");
            }

            int caseRelevantColumnsLength = columnNames.Length*20;
            StringBuilder builder = new StringBuilder(template, template.Length + caseRelevantColumnsLength*8);
            StringBuilder caseRelevantColumns = new StringBuilder(caseRelevantColumnsLength * 4);
            StringBuilder delColumns = new StringBuilder(caseRelevantColumnsLength * 2);
            StringBuilder insColumns = new StringBuilder(caseRelevantColumnsLength * 2);

            foreach (string col in columnNames)
            {
                if (string.IsNullOrEmpty(col))
                {
                    throw new ArgumentException("One of the elements of columnNames argument is null or empty.");
                }
                // Escaped once and reused in all three lines, so a name like a]b appears as [a]]b]
                // in every reference and alias.
                string safeCol = EscapeIdentifier(col);
                caseRelevantColumns.AppendLine(INDENT + ",dbo.isDifferent(I.[" + safeCol + "] ,D.[" + safeCol + "]) [" + STATE_CHANGE_COL_PREFIX + safeCol + "]");
                delColumns.AppendLine(INDENT + ",D.[" + safeCol + "] [" + STATE_CHANGE_COL_PREFIX_DEL + safeCol + "]");
                insColumns.AppendLine(INDENT + ",I.[" + safeCol + "] [" + STATE_CHANGE_COL_PREFIX_INS + safeCol + "]"); 
            }

            // The blank line closes each group, because the three groups are joined into one
            // placeholder: all change flags first, then all deleted values, then all inserted
            // values.
            caseRelevantColumns.AppendLine();
            delColumns.AppendLine();
            insColumns.AppendLine();

            builder.Replace(PLACE_HOLDER_DATABASE_NAME, _stageDbConnStr.InitialCatalog);
            builder.Replace(PLACE_HOLDER_TABLE_IDENTIFIER, tableIdentifier);
            builder.Replace(PLACE_HOLDER_CASE_RELEVANT_COLUMNS_LIST, caseRelevantColumns.ToString() + delColumns.ToString() + insColumns.ToString());
            // sourceRowId is inserted as given. InstallTableTracking passes the primary key column
            // name; a null value simply removes the placeholder.
            builder.Replace(PLACE_HOLDER_SOURCE_ROW_ID, sourceRowId);

            return builder.ToString();
        }

        /// <summary>
        /// Returns script to create IdentifyChange SP
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnNames"></param>
        /// <param name="templateFileStream"></param>
        /// <param name="sourceRowId"></param>
        /// <returns></returns>
        public string BuildIdentifyChangesSpSql(string tableName, string[] columnNames, StreamReader templateFileStream, string sourceRowId)
        {
            return BuildIdentifyChangesSpSql(tableName, columnNames, templateFileStream.ReadToEnd(), sourceRowId);
        }

        /// <summary>
        /// Adds provided table to sys_Table and provided columns for the table to Sys_Column on the cdc database
        /// </summary>
        /// <param name="tableIdentifier">schemaName$tableName</param>
        /// <param name="columnNames">New columns to add</param>
        /// <param name="sqlCmd">sqlCommand to use</param>
        public void AddTableAndColumnsToDictionary(string tableIdentifier, string[] columnNames, SqlCommand sqlCmd)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            if (columnNames == null || columnNames.Length == 0)
            {
                throw new ArgumentException("The columnNames argument is null or empty.");
            }
            if (sqlCmd == null)
            {
                throw new ArgumentNullException("sqlCmd");
            }
            // All names are checked before anything runs, so an empty element fails before any
            // dictionary row is written.
            foreach (string column in columnNames)
            {
                if (string.IsNullOrEmpty(column))
                {
                    throw new ArgumentException("One of the elements of columnNames argument is null or empty.");
                }
            }

            //Add new table
            sqlCmd.CommandText = "InsertSourceTable";
            // The command's type and parameters are changed in place. Callers that reuse the
            // command for text scripts afterwards must reset both, as InstallTableTracking does.
            sqlCmd.CommandType = CommandType.StoredProcedure;
            // The command comes from the caller and may carry parameters from earlier use, which
            // would otherwise be sent to the procedure as well.
            sqlCmd.Parameters.Clear();
            sqlCmd.Parameters.Add(new SqlParameter("@TableName", tableIdentifier));
            sqlCmd.Parameters.Add(new SqlParameter("@TableId", SqlDbType.Int));
            sqlCmd.Parameters["@TableId"].Direction = ParameterDirection.Output;
            // InsertSourceTable must set the @TableId output. If it leaves it unset, the value is
            // DBNull and the int cast on the next line throws InvalidCastException.
            sqlCmd.ExecuteNonQuery();
            //Get table ID
            int tableId = (int)sqlCmd.Parameters["@TableId"].Value;

            //Add new columns
            sqlCmd.CommandText = "InsertSourceColumn";
            // The procedure name changes but CommandType stays StoredProcedure from above. The new
            // table id is bound once, and only @ColumnName changes per row.
            sqlCmd.Parameters.Clear();
            sqlCmd.Parameters.Add(new SqlParameter("@TableId", tableId));
            sqlCmd.Parameters.Add(new SqlParameter("@ColumnName", SqlDbType.VarChar));
            foreach (string column in columnNames)
            {
                // One call per column, in array order. Duplicate names are passed through, and
                // whatever the procedure does with them decides the outcome.
                sqlCmd.Parameters["@ColumnName"].Value = column;
                sqlCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds provided table to sys_Table and columns to Sys_Column
        /// </summary>
        /// <param name="tableName">schemaName$tableName</param>
        /// <param name="columnNames">Names of columns</param>
        public void AddTableAndColumnsToDictionary(string tableName, string[] columnNames)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("The tableName argument is null or empty.");
            }
            if (columnNames == null || columnNames.Length == 0)
            {
                throw new ArgumentException("The columnNames argument is null or empty.");
            }

            using (SqlConnection conn = new SqlConnection(_storeDbConnStr.ConnectionString))
            {
                conn.Open();
                // This overload owns its connection and a local transaction, so the table row and
                // all its column rows are written together or not at all.
                SqlTransaction transaction = conn.BeginTransaction();
                try
                {
                    SqlCommand sqlCmd = new SqlCommand();
                    sqlCmd.Connection = conn;
                    sqlCmd.Transaction = transaction;
                    AddTableAndColumnsToDictionary(tableName, columnNames, sqlCmd);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // Rollback can itself fail, for example if the connection broke. Both paths
                    // wrap the original error as the inner exception; only the message tells them
                    // apart.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                        throw new CdcSchemaInstallerException("The error occured while adding table " + tableName + " and its columns to database, and the transaction could not have been rolled back.", e);
                    }
                    throw new CdcSchemaInstallerException("The error occured while adding table " + tableName + " and its columns to database.", e);
                }
            }
        }

        /// <summary>
        /// Executes all scripts to enable CDC, also changes Sys_Table and Sys_Column on the CDC database
        /// </summary>
        /// <param name="sourceTable">Table used as source table for CDC</param>
        public void InstallTableTracking(SourceTable sourceTable)
        {
            // Nine increments of step follow, matching totalSteps. GetPercentProgress throws if
            // step exceeds total, so adding a reported step means raising totalSteps too.
            int step = 0;
            int totalSteps = 9; 

            if (sourceTable == null)
            {
                throw new ArgumentException("The sourceTable argument can not be null.");
            }
            if (sourceTable.PrimaryKey == null)
            {
                throw new CdcSchemaInstallerException("The sourceTable table argument, does not contain primary key.");
            }
            if (!sourceTable.PrimaryKey.ActivateTracking)
            {
                throw new CdcSchemaInstallerException("The Primary Key must be included into list of tracked columns.");
            }
            CheckCancel();
            UpdateProgress(step, "Building scripts.");
            // Every script is built before any connection opens. A bad template or argument, such
            // as all tracked columns being disabled, then throws with nothing written to any
            // database.
            string[] toActivateColNames = sourceTable.GetToActivateColNames();
            string[] toActivateColTypes = sourceTable.GetToActivateColTypes();
            string sqlInsertChangedDataSp = BuildInsertChangedDataSpSql(sourceTable.TableIdentifier, SqlTemplates.TemplateInsertChangeDataSp);
            string sqlChangedDataTable = BuildChangedDataTableSql(sourceTable.TableIdentifier, SqlTemplates.TemplateChangedDataTable);
            string sqlIdentifyChangedDataSp = BuildIdentifyChangesSpSql(sourceTable.TableIdentifier, toActivateColNames, SqlTemplates.TemplateIdentifyChangeSp, sourceTable.PrimaryKey.ColumnName);
            // The inserted and deleted stage tables share the same column names and types and
            // differ only by template.
            string sqlInsertedStageTable = BuildInsertedOrDeletedStageTableSql(sourceTable.TableIdentifier, toActivateColNames, toActivateColTypes, SqlTemplates.TemplateInsertedStageTable);
            string sqlDeletedStageTable = BuildInsertedOrDeletedStageTableSql(sourceTable.TableIdentifier, toActivateColNames, toActivateColTypes, SqlTemplates.TemplateDeletedStageTable);
            string sqlCaptureTrigger = BuildCaptureTriggerSql(sourceTable.TableIdentifier, sourceTable.TableSchema,
                                                              sourceTable.TableName, toActivateColNames,
                                                              sourceTable.GetToActivateBitmask(), SqlTemplates.TemplateCaptureTrigger);

            CheckCancel();

            UpdateProgress(GetPercentProgress(++step, totalSteps), "Executing scripts.");
            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.CommandType = CommandType.Text;
            // RequiresNew starts a transaction independent of any ambient one. Connections opened
            // inside enlist in it with default connection settings, and a second connection
            // promotes it to a distributed transaction.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                //Monitored database
                using (SqlConnection monitorConn = new SqlConnection(_monitorDbConnStr.ConnectionString))
                {
                    //Stage database
                    using (SqlConnection stageConn = new SqlConnection(_stageDbConnStr.ConnectionString))
                    {
                        //CDC database
                        using (SqlConnection storeConn = new SqlConnection(_storeDbConnStr.ConnectionString))
                        {
                            // Opened inside the scope so the connection enlists; the store work
                            // goes first because the dictionary rows and change-data objects come
                            // before the stage and trigger objects.
                            storeConn.Open();
                            sqlCmd.Connection = storeConn;

                            // This reuses the dictionary method with the shared command, so its
                            // rows join the scope transaction instead of a local one. It leaves
                            // the command set to StoredProcedure with parameters, hence the reset
                            // below.
                            AddTableAndColumnsToDictionary(sourceTable.TableIdentifier, toActivateColNames, sqlCmd);
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.Parameters.Clear();
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Creating change data table.");
                            sqlCmd.CommandText = sqlChangedDataTable;
                            sqlCmd.ExecuteNonQuery();
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Creating InsertChangedData SP.");
                            sqlCmd.CommandText = sqlInsertChangedDataSp;
                            sqlCmd.ExecuteNonQuery();

                            // The stage connection is opened only now, after the store work; the
                            // command is moved to it, so the three stage scripts run on the stage
                            // database.
                            stageConn.Open();
                            sqlCmd.Connection = stageConn;
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Creating InsertedStageTable.");
                            sqlCmd.CommandText = sqlInsertedStageTable;
                            sqlCmd.ExecuteNonQuery();
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Creating DeletedStageTable.");
                            sqlCmd.CommandText = sqlDeletedStageTable;
                            sqlCmd.ExecuteNonQuery();
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Creating IdentifyChanges SP.");
                            sqlCmd.CommandText = sqlIdentifyChangedDataSp;
                            sqlCmd.ExecuteNonQuery();
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Creating CaptureTrigger.");
                            // The trigger goes last, on the monitored database, so capture starts
                            // only after every object it depends on has been created in the same
                            // transaction.
                            monitorConn.Open();
                            sqlCmd.Connection = monitorConn;
                            sqlCmd.CommandText = sqlCaptureTrigger;
                            sqlCmd.ExecuteNonQuery();
                            // This is the last cancellation point. Cancelling throws
                            // CdcSchemaInstallerCancelException, so Complete is skipped and
                            // disposing the scope rolls back the work on all three databases.
                            CheckCancel();
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Committing transaction.");
                            // Complete only marks the scope; the commit happens when the scope is
                            // disposed at the end of the using blocks.
                            ts.Complete();
                            // With 100 / 9 = 11 in integer division, the percentages run 11, 22 …
                            // 99, so the final "Completed." report carries 99.
                            UpdateProgress(GetPercentProgress(++step, totalSteps), "Completed.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops capture trigger on source database
        /// </summary>
        /// <param name="tableSchema">Table schema</param>
        /// <param name="tableIdentifier">schemaName$tableName</param>
        public void UninstallTableTracking(string tableSchema, string tableIdentifier)
        {
            if (string.IsNullOrEmpty(tableIdentifier))
            {
                throw new ArgumentException("The tableIdentifier argument is null or empty.");
            }

            using (SqlConnection monitorConn = new SqlConnection(_monitorDbConnStr.ConnectionString))
            {
                // The script is built before the connection opens, so an empty schema or
                // identifier throws from BuildDropTriggerSql without touching the database. The
                // drop runs on its own, outside any transaction.
                SqlCommand sqlCmd = new SqlCommand(BuildDropTriggerSql(tableSchema, tableIdentifier, SqlTemplates.TemplateDropTrigger), monitorConn);
                monitorConn.Open();
                sqlCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Doubles closing brackets so a name can sit inside [ ] delimiters; for example a]b
        /// becomes a]]b, written as [a]]b]. It does not escape single quotes.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name.Replace("]", "]]");
        }

        /// <summary>
        /// Called between installation steps. With no worker, or none pending, it does nothing;
        /// otherwise it aborts by throwing.
        /// </summary>
        private void CheckCancel()
        {
            if (_backWorker != null && _backWorker.CancellationPending)
            {
                throw new CdcSchemaInstallerCancelException("Installation cancelled.");
            }
        }

        /// <summary>
        /// The range check runs before the worker null check, so an invalid percentage throws even
        /// when no worker is attached.
        /// </summary>
        private void UpdateProgress(int percentProgress, object userState)
        {
            if (percentProgress < 0 || percentProgress > 100)
            {
                throw new ArgumentOutOfRangeException("The percentProgress argument out of range.");
            }
            if (_backWorker != null)
            {
                if (userState != null)
                {
                    // Progress with a message is wrapped as user feedback; a null message sends
                    // the bare percentage.
                    _backWorker.ReportProgress(percentProgress, new AsyncWorkProgressState(AsyncWorkProgressType.UserFeedback, userState));
                }
                else
                {
                    _backWorker.ReportProgress(percentProgress);
                }
            }
        }

        /// <summary>
        /// Each step is worth 100 / total percent, truncated. With total 9, step 4 gives 4 × 11 =
        /// 44. The limit of 100 keeps that per-step share at least 1.
        /// </summary>
        private int GetPercentProgress(int current, int total)
        {
            if (total < 1 || total > 100)
            {
                throw new ArgumentOutOfRangeException("The total arument out of range.");
            }
            if (current < 0 || current > total)
            {
                throw new ArgumentOutOfRangeException("The current argument out of range.");
            }
            return current * (100 / total);
        }
    }

    /// <summary>
    /// Describes one source table as columns keyed by name without regard to case, plus names that
    /// are kept apart from the columns. It derives the column lists, SQL types and bitmasks used to
    /// build the tracking scripts.
    /// </summary>
    public class SourceTable
    {
        /// <summary>
        /// Types whose length is always given: a number, or -1 for max.
        /// </summary>
        private static readonly ICollection<string> VariableLengthTypes =
            new HashSet<string>(new[] { "varchar", "nvarchar", "varbinary" }, StringComparer.OrdinalIgnoreCase);

        private string _tableSchema;
        private string _tableName;
        private bool _isTracked;
        /// <summary>
        /// Keyed case-insensitively, so Price and PRICE count as the same column in AddColumn,
        /// SetPrimaryKey and AddOrphanColumn.
        /// </summary>
        private Dictionary<string, SourceColumn> _columns;
        /// <summary>
        /// Names recorded through AddOrphanColumn; AddOrphanColumn refuses a name already present
        /// in _columns.
        /// </summary>
        private CaseInsensitiveList _orphanTriggerCols;

        public string TableIdentifier
        {
            // Joins schema and name with a dollar sign, for example dbo and Orders give
            // "dbo$Orders". A null schema formats as empty, giving "$Orders".
            get { return string.Format("{0}{1}{2}", _tableSchema, "$", _tableName); }
        }
        public string TableSchema
        {
            get { return _tableSchema; }
        }
        public string TableName
        {
            get { return _tableName; }
        }
        public bool IsTracked
        {
            get { return _isTracked; }
        }
        public Dictionary<string, SourceColumn> Columns
        {
            get { return _columns; }
        }
        /// <summary>
        /// Returns true if the list of orphan trigger columns contains any elements
        /// </summary>
        public bool HasOrphanTriggerColumn
        {
            // Counts only names added through AddOrphanColumn.
            get { return _orphanTriggerCols.Count > 0; }
        }

        public SourceColumn PrimaryKey
        {
            get
            {
                // Returns the first column flagged IsPrimaryKey, or null when none is.
                // SetPrimaryKey refuses a second key, so through that method at most one is
                // flagged.
                foreach(SourceColumn col in _columns.Values)
                {
                    if(col.IsPrimaryKey)
                    {
                        return col;
                    }
                }
                return null;
            }
        }

        public SourceTable(string tableSchema, string tableName, bool isTracked)
        {
            // Only the name is required. The schema may be null or empty, which leaves
            // TableIdentifier starting with "$".
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("The tableName argument must not be empty or null.");
            }
            _tableName = tableName;
            _tableSchema = tableSchema;
            _isTracked = isTracked;
            _columns = new Dictionary<string, SourceColumn>(StringComparer.OrdinalIgnoreCase);
            _orphanTriggerCols = new CaseInsensitiveList();
        }

        public void AddColumn(SourceColumn newColumn)
        {
            if (newColumn == null)
            {
                throw new ArgumentNullException("newColumn");
            }
            if (_columns.ContainsKey(newColumn.ColumnName))
            {
                throw new CdcSchemaInstallerException("The table already contains column " + newColumn.ColumnName);
            }
            // Ordinal positions must be unique because the bitmask uses OrdinalPosition − 1 as the
            // bit index, and two columns would otherwise share a bit. The check is a linear scan
            // over the columns already added.
            foreach (SourceColumn existingColumn in _columns.Values)
            {
                if (existingColumn.OrdinalPosition == newColumn.OrdinalPosition)
                {
                    throw new CdcSchemaInstallerException("The newColumn must have unique ordinal position in the table.");
                }
            }
            _columns.Add(newColumn.ColumnName, newColumn);
        }

        public void AddOrphanColumn(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("The columnName argument must not be empty or null.");
            }
            if (_orphanTriggerCols.Contains(columnName))
            {
                throw new CdcSchemaInstallerException("The table already contains orphant column " + columnName);
            }
            // A name cannot be both an existing column and an orphan; the check looks at the
            // columns present at the time of this call.
            if (_columns.ContainsKey(columnName))
            {
                throw new CdcSchemaInstallerException("The table contains " + columnName + " column in the list of existing columns.");
            }
            _orphanTriggerCols.Add(columnName);
        }

        public void SetPrimaryKey(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("The columnName argument must not be empty or null.");
            }
            if (!_columns.ContainsKey(columnName))
            {
                throw new CdcSchemaInstallerException("The table does not contain column " + columnName);
            }
            foreach (SourceColumn existingColumn in _columns.Values)
            {
                // Setting the same column again is allowed, since the check skips the named
                // column. A different key already set throws, because nothing here clears the old
                // flag.
                if (existingColumn.IsPrimaryKey && !existingColumn.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CdcSchemaInstallerException("The table contains already definied primary key, only one allowed per table.");
                }
            }
            _columns[columnName].IsPrimaryKey = true;
        }

        public string GetToActivateBitmask()
        {
            if(!IsAnyToActivate())
            {
                throw new CdcSchemaInstallerException("No column set up for tracking activation.");
            }

            // Starts with one bit per column and grows when an ordinal is larger. For columns at
            // ordinals 1, 2 and 5 with 1 and 5 tracked, the length goes from 3 to 5 and bits 0 and
            // 4 are set.
            BitArray activate = new BitArray(_columns.Count);

            foreach(SourceColumn col in _columns.Values)
            {
                if(col.ActivateTracking)
                {
                    if (activate.Length < col.OrdinalPosition)
                    {
                        activate.Length = col.OrdinalPosition;
                    }
                    // Ordinals are expected to start at 1. An ordinal of 0 gives index −1, and
                    // BitArray.Set then throws ArgumentOutOfRangeException.
                    activate.Set(col.OrdinalPosition - 1, true);
                }
            }
            return CommonHelper.ConvertToHexadecimal(activate);
        }

        public string GetToActivateBitmaskStoreIds()
        {
            if (!IsAnyToActivate())
            {
                throw new CdcSchemaInstallerException("No column set up for tracking activation.");
            }

            // Same scheme as GetToActivateBitmask, but bit positions come from
            // StoreSourceColumnOrdinal instead of OrdinalPosition.
            BitArray activate = new BitArray(_columns.Count);

            foreach (SourceColumn col in _columns.Values)
            {
                if (col.ActivateTracking)
                {
                    if (activate.Length < col.StoreSourceColumnOrdinal)
                    {
                        activate.Length = col.StoreSourceColumnOrdinal;
                    }
                    activate.Set(col.StoreSourceColumnOrdinal - 1, true);
                }
            }
            return CommonHelper.ConvertToHexadecimal(activate);
        }

        public string[] GetToActivateColNames()
        {
            if (!IsAnyToActivate())
            {
                throw new CdcSchemaInstallerException("No column set up for tracking activation.");
            }

            // Walks the same dictionary with the same filter as GetToActivateColTypes. Callers
            // pair the two arrays by index, so no column may be added between the two calls.
            List<string> sourceColumns = new List<string>(_columns.Count);

            foreach(SourceColumn col in _columns.Values)
            {
                // Disabled columns are left out even when flagged. If every flagged column is
                // disabled, this returns an empty array, and the script builders then reject it.
                if(col.ActivateTracking && !col.IsDisabled)
                {
                    sourceColumns.Add(col.ColumnName);
                }
            }
            return sourceColumns.ToArray();
        }

        public string[] GetToActivateColTypes()
        {
            if (!IsAnyToActivate())
            {
                throw new CdcSchemaInstallerException("No column set up for tracking activation.");
            }

            List<string> sourceColumnTypes = new List<string>(_columns.Count);

            foreach (SourceColumn col in _columns.Values)
            {
                if (col.ActivateTracking && !col.IsDisabled)
                {
                    // A MaxLength of 0 gives the bare type name, but for the variable-length types,
                    // which always have a length, it stands for -1 (max), and decimal and numeric
                    // take their precision and scale.
                    if (col.MaxLength > 0)
                    {
                        // MaxLength is tested first, so a type with both a length and a precision
                        // gets only the length. For example varchar with 50 becomes "varchar(50)",
                        // and nvarchar with −1 becomes "nvarchar(max)".
                        sourceColumnTypes.Add(col.DataType+"("+col.MaxLength+")");
                    }
                    else if (VariableLengthTypes.Contains(col.DataType))
                    {
                        sourceColumnTypes.Add(col.DataType + "(max)");
                    }
                    else if (col.NumericPrecision > 0)
                    {
                        // For example decimal with precision 18, scale 2 and MaxLength 0 becomes
                        // "decimal(18,2)".
                        sourceColumnTypes.Add(col.DataType + "(" + col.NumericPrecision + "," + col.NumericScale + ")");
                    }
                    else
                    {
                        sourceColumnTypes.Add(col.DataType);
                    }
                }
            }
            return sourceColumnTypes.ToArray();
        }

        public void SetAllActivate(bool activate)
        {
            foreach(SourceColumn col in _columns.Values)
            {
                // Disabled columns keep whatever flag they already had, so SetAllActivate(true)
                // never turns tracking on for them.
                if(!col.IsDisabled)
                {
                    col.ActivateTracking = activate; 
                }
            }
        }

        public bool IsColumnOrphan(string columnName)
        {
            if(string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("The columnName argument must not be empty or null.");
            }

            // Looks only at the orphan names, not the column dictionary, and an empty name throws
            // instead of returning false.
            return _orphanTriggerCols.Contains(columnName);
        }

        public bool IsAnyToActivate()
        {
            bool retVal = false;
            foreach (SourceColumn col in _columns.Values)
            {
                // Looks only at ActivateTracking, so a flagged but disabled column still counts.
                // An empty column set returns false.
                if (col.ActivateTracking)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true if the table is already tracked but all columns have false in ActivateTraking
        /// </summary>
        /// <returns></returns>
        public bool IsDropTrackingRequested()
        {
            // A table not yet tracked never asks for a drop. A tracked table with no columns at
            // all counts as requesting one, because IsAnyToActivate returns false.
            if (!_isTracked)
            {
                return false;
            }
            return !IsAnyToActivate();
        }
    }
}
