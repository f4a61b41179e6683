namespace Com.PelreNia.ChangeDataCapture {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;

    /// <summary>
    /// A helper class which will provide the Change Tracking meta data
    /// </summary>
    internal class SourceRecordHistoryProvider {
        #region Constants
        /// <summary>
        /// The query to retrieve the tracked tables.
        /// </summary>
        private const string SQL_SELECT_TABLES = @"
            SELECT 
                [ID],
                [Name]
            FROM
                [SourceTable]";

        /// <summary>
        /// The query to retrieve the columns names for the tracked tables.
        /// </summary>
        private const string SQL_SELECT_TABLE_COLUMNS = @"
            SELECT 
                [ID],
                [Name],
                [OrdinalPosition]
            FROM
                [SourceColumn]
            WHERE
                [SourceTableId] = @TableId";

        /// <summary>
        /// Initial capacity of the name-to-id map; more tables still fit, since the map grows.
        /// </summary>
        private const int INIT_TABLES_CAPACITY = 100;
        #endregion

        #region Fields
        /// <summary>
        /// The connection string to the database which store the change tracking meta data.
        /// </summary>
        private readonly string _storeDbConnString;

        /// <summary>
        /// Holds the Id of all the tacked tables.
        /// The key is the table name and the value is the table Id in the metadata database.
        /// </summary>
        private readonly Dictionary<string, int> _tableNameToId;

        /// <summary>
        /// Holds the columns name of every table.
        /// The key is the table Id in the metadata database and  the values are the list of columns (as DataTable).
        /// </summary>
        private readonly Dictionary<int, DataTable> _tableIdToColumns;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SourceRecordHistoryProvider"/> class.
        /// </summary>
        /// <param name="storeConnString">The store connection string.</param>
        public SourceRecordHistoryProvider(string storeConnString) {
            if (string.IsNullOrEmpty(storeConnString)) {
                throw new ArgumentException("The storeConnString connot be null or empty");
            }

            this._storeDbConnString = storeConnString;
            this._tableIdToColumns = new Dictionary<int, DataTable>();
            // Name lookups ignore case, so two tracked tables whose names differ only in case make
            // LoadTables throw on Add.
            this._tableNameToId = new Dictionary<string, int>(INIT_TABLES_CAPACITY, StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Retrieves all historical data for the given <see cref="SourceRecord"/>
        /// </summary>
        /// <param name="srcRecord">The source record.</param>
        /// <returns>
        /// The the record history.
        /// </returns>
        /// <exception cref="ArgumentNullException">The srcRecord parameter cannot be null.</exception>
        /// <exception cref="ArgumentException">The table in the srcRecord parameter is not tracked.</exception>
        public DataTable GetSrcRecordHistory(SourceRecord srcRecord) {
            if (srcRecord == null) {
                throw new ArgumentNullException("srcRecord");
            }

            // Table ids come from the cache, so it must be filled before the tracked check.
            this.LoadTables();

            // A null SourceTableName makes this lookup throw ArgumentNullException rather than the
            // ArgumentException below.
            if (!this._tableNameToId.ContainsKey(srcRecord.SourceTableName)) {
                throw new ArgumentException("The property SourceTableName of srcRecord argument  contains not tracked table.");
            }

            DataTable historyTable = new DataTable();

            // Each call opens its own connection; nothing is kept open between calls.
            using (SqlConnection conn = new SqlConnection(this._storeDbConnString)) {
                using(SqlCommand cmd = new SqlCommand("SelectChangeHistory", conn)) {
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        conn.Open();
                        // These names must match the parameters of the SelectChangeHistory stored
                        // procedure.
                        cmd.Parameters.Add(new SqlParameter("@SourceTableId", this._tableNameToId[srcRecord.SourceTableName]));
                        cmd.Parameters.Add(new SqlParameter("@SourceRowID", srcRecord.SourceRowId));
                        // Fill builds the columns from whatever result set the procedure returns;
                        // a row with no history yields a table with no rows.
                        da.Fill(historyTable);
                    }
                }
            }

            return historyTable;
        }
        
        /// <summary>
        /// Loads the columns for table with the given name. 
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <exception cref="ArgumentException">The tableName argument cannot be null or empty.</exception>
        /// <exception cref="CdcViewerException">The table name:{tableName} doesn't exist in the list of tracked tables.</exception>
        public DataTable GetTableColumns(string tableName) {
            if (string.IsNullOrEmpty(tableName)) {
                throw new ArgumentException("The tableName argument cannot be null or empty.");
            }

            this.LoadTables();

            if (!this._tableNameToId.ContainsKey(tableName)) {
                throw new CdcViewerException("The table name: " + tableName + " doesn't exist in the list of tracked tables.");
            }
            // Columns are loaded at most once per table; later calls return the same cached
            // DataTable instance, so changes made to it persist.
            this.LoadColumns(this._tableNameToId[tableName]);
            return this._tableIdToColumns[this._tableNameToId[tableName]];
        }

        /// <summary>
        /// Gets the tracked tables.
        /// </summary>
        /// <returns>The tracked tables keyed by name, with their Id as value.</returns>
        public Dictionary<string, int> GetTables() {
            this.LoadTables();
            // Returns the cached dictionary itself, not a copy; changes made by the caller affect
            // later lookups.
            return this._tableNameToId;
        }

        /// <summary>
        /// Loads the tables from the tracking meta data database.
        /// </summary>
        private void LoadTables() {
            // A non-empty map counts as loaded; if the metadata holds no tables, the query runs
            // again on every call.
            if (this._tableNameToId.Count > 0) {
                return;
            }

            using (SqlConnection conn = new SqlConnection(this._storeDbConnString)) {
                using (SqlCommand cmd = new SqlCommand(SQL_SELECT_TABLES, conn)) {
                    conn.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader()) {
                        int idIndex = dr.GetOrdinal("ID");
                        int nameIndex = dr.GetOrdinal("Name");
                        while (dr.Read()) {
                            this._tableNameToId.Add(dr.GetString(nameIndex), dr.GetInt32(idIndex));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the columns for table with the given Id.
        /// </summary>
        /// <param name="forTableId">The table unique identifier.</param>
        /// <exception cref="ArgumentOutOfRangeException">The forTableId argument must be greater than 0.</exception>
        private void LoadColumns(int forTableId) {
            // Metadata ids are expected to be positive; a table stored with id 0 or below cannot
            // have its columns loaded.
            if (forTableId <= 0) {
                throw new ArgumentOutOfRangeException("The forTableId argument must be greater than 0.");
            }

            if (this._tableIdToColumns.ContainsKey(forTableId)) {
                // Colums already loaded.
                return;
            }

            using (SqlConnection conn = new SqlConnection(this._storeDbConnString)) {
                using (SqlCommand cmd = new SqlCommand(SQL_SELECT_TABLE_COLUMNS, conn)) {
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd)) {
                        cmd.Parameters.Add(new SqlParameter("@tableId", forTableId));
                        conn.Open();
                        DataTable dtCols = new DataTable();
                        da.Fill(dtCols);

                        // Cached even when empty, so a table with no columns is not queried again.
                        this._tableIdToColumns.Add(forTableId, dtCols);
                    }
                }
            }
        }
        #endregion
    }
}
