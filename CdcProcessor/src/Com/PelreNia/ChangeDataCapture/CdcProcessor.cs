using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Transactions;

using IsolationLevel = System.Transactions.IsolationLevel;

namespace Com.PelreNia.ChangeDataCapture {
	#region class CdcProcessor
	/// <summary>
	/// This component is intended to pull recorded changes from Change Data Capture   Database -> Stage and transfer it further to Change Data Capture Database ->   Store.
	/// API allows the client to perform FullProcess and Process the changes. The   client also allows control about transactions number processed per call.
	/// <para>FullProcess process method context in a loop of Process method calls   while changes are found in Stage data base</para>
	/// The client must have required rights to perform its operations.
	/// </summary>
	public class CdcProcessor {
		#region CONSTANT FIELDS
		/// <summary>
		/// Default number of Change Transactions to be processed during a   single call to Process methods.
		/// </summary>
		private const int DEF_TRANS_PER_CALL = 20;
		/// <summary>
		/// Initial capacity for Monitored tables container.
		/// </summary>
		private const int TBL_LIST_INIT_CAPACITY = 10;
		/// <summary>
		/// Initial capacity for Monitored columns container in single   table.
		/// </summary>
		private const int COL_LIST_INIT_CAPACITY = 500;
		/// <summary>
		/// Specifies prefix of stored procedures which select the change state   data for concrete table applying identify used defined function to the   change data.
		/// </summary>
		private const string STATE_CHANGE_SP_PREFIX = "IdentifyChangedData__";
		/// <summary>
		/// Table source column name constant prefix for actually changed column   values.
		/// </summary>
		private const string STATE_CHANGE_COL_PREFIX = "isChanged__";
		/// <summary>
		/// Table column name constant prefix for inserted column values.
		/// </summary>
		private const string STATE_CHANGE_COL_PREFIX_INS = "ins__";
		/// <summary>
		/// Table column name constant prefix for deleted column values.
		/// </summary>
		private const string STATE_CHANGE_COL_PREFIX_DEL = "del__";
		#endregion
		#region NON-CONSTANT FIELDS
		/// <summary>
		/// Includes the names and configurations of the tracked tables. The key   is the tracked table name.
		/// </summary>
		private IDictionary<string, int> _monitoredTables;
		/// <summary>
		/// Includes the names and configurations of the tracked columns. The key   of first   dictionary is ID of tracked table. The key of his internal dictionary is   the name of a tracked column for   the table specified in the key of first   dictionary.
		/// </summary>
		private Dictionary<int, Dictionary<string, int>> _monitoredColumns;
		/// <summary>
		/// This dictionary identifies source table columns structure: index in a   columns data reader, the database column name and alias used in state   change scripts and the client site applications. 
		/// <para>Dictionary key is a source table name. Dictionary value contains   another dictionary which provides dependence of columns   index on his name + alias.
		/// </para>
		/// </summary>
		private Dictionary<string, Dictionary<int, string>> _sourceTableColPos;

		/// <summary>
		/// Includes the connection string to the staging database.
		/// </summary>
		private string _sqlConnStrCDCstage;
		/// <summary>
		/// Includes the connection string to the storage database.
		/// </summary>
		private string _sqlConnStrCDCstore;
		/// <summary>
		/// Includes the connection string to the tracked database.
		/// </summary>
		private string _sqlConnStrCDCtrack;
		/// <summary>
		/// Max amount of processed and transferred change transactions for   single call to Process method.
		/// </summary>
		private int _changeTransPerSqlTran;
		/// <summary>
		/// Indicates whether the current instance is initialized.
		/// </summary>
		private bool _isInitialized;
		/// <summary>
		/// Dictionary container for table and bit mask description. Used for   identification of table tracking state.
		/// </summary>
		private Dictionary<string, string> _tableTrackingBitMask;
		/// <summary>
		/// Dictionary container for tracked tables info which are binded to   storage store. The key is table name.
		/// </summary>
		private Dictionary<string, SourceTable> _sourceTableInfo;
		#endregion
		#region CONSTRUCTORS
		/// <summary>
		/// Creates new instance of CdcProcessor class.
		/// </summary>
		/// <param name="sqlConnStrCDCstage">Connection string for stage database.</param>
		/// <param name="sqlConnStrCDCstore">Connection string for store database.</param>
		/// <param name="sqlConnStrCDCtrack">Connection string for tracked   database.</param>
		/// <exception cref="ArgumentException">When any of passed arguments is   null or empty.</exception>
		public CdcProcessor(string sqlConnStrCDCstage, string sqlConnStrCDCstore, string sqlConnStrCDCtrack) {
			// All three connection strings are checked up front because each one is first used at
			// a different stage of Process, and a bad one would otherwise surface halfway through
			// a batch.
			if(String.IsNullOrEmpty(sqlConnStrCDCstage)) {
				throw new ArgumentException("The sqlConnStrCDCstage argument cannot be null or empty.");
			}
			if(String.IsNullOrEmpty(sqlConnStrCDCstore)) {
				throw new ArgumentException("The sqlConnStrCDCstore argument cannot be null or empty.");
			}
			if(String.IsNullOrEmpty(sqlConnStrCDCtrack)) {
				throw new ArgumentException("The sqlConnStrCDCtrack argument cannot be null or empty.");
			}

			// Table names from stage, store and the state procedures may differ in case, so
			// lookups ignore case.
			_monitoredTables = new Dictionary<string, int>(TBL_LIST_INIT_CAPACITY,StringComparer.OrdinalIgnoreCase);
			_monitoredColumns = new Dictionary<int, Dictionary<string, int>>(TBL_LIST_INIT_CAPACITY);
			_changeTransPerSqlTran = DEF_TRANS_PER_CALL;

			_sqlConnStrCDCstage = sqlConnStrCDCstage;
			_sqlConnStrCDCstore = sqlConnStrCDCstore;
			_sqlConnStrCDCtrack = sqlConnStrCDCtrack;
			// Metadata is loaded lazily on the first Process call, so building an instance never
			// touches a database.
			_isInitialized = false;
		}
		#endregion

		#region INSTANCE PROPERTIES
		/// <summary>
		/// Max amount of processed and transferred change transactions for   single call to Process method. Default value is 20. Values outside   the range 1 to 99 reset it to the default.
		/// </summary>
		public int ChangeTransPerSqlTran {
			get { return _changeTransPerSqlTran; }
			set {
				// Values of 0, 100 or more, and negatives, fall back to 20 rather than throwing;
				// for example, 150 gives 20 and 99 stays 99.
				_changeTransPerSqlTran = (value > 0 && value < 100)
					? value : DEF_TRANS_PER_CALL;
			}
		}
		#endregion

		#region INSTANCE METHODS
		#region PRIVATE

		/// <summary>
		/// Perorms initial data loading for tables/columns to be monitored. 
		/// <para>Must be called before first call of Process method.</para>
		/// </summary>
		private void Initialize() {
			// Tables must be loaded before columns because columns are keyed by table ID. A retry
			// after a failed load starts from an empty table dictionary.
			_monitoredTables.Clear();
			LoadMonitoredTables();
			LoadMonitoredColumns();

			// Set only after both loads succeed, so a failed load is retried on the next Process
			// call.
			_isInitialized = true;
		}

		#endregion

		#region PUBLIC
		/// <summary>
		/// Process changed transactions available in Change Data Capture Database     -> Stage.
		/// <para>Context all available changes in a loop of Process call.</para>
		/// </summary>
		/// <returns>Total amount of change transactions processed.</returns>
		/// <see cref="Process"/>
		public int FullProcess() {
			int transProcessed = 0, lastProcessedTransCount = 0;
			// Loops until a batch finds no rows; each call removes its batch from stage, so the
			// loop ends once stage is drained, and it may run longer while new changes keep
			// arriving.
			while((lastProcessedTransCount = Process()) > 0) {
				transProcessed += lastProcessedTransCount;
			}

			return transProcessed;
		}

		/// <summary>
		/// Process and transfer the changed data available in Change Data Capture   Database -> Stage to the Change Data Capture Database -> Store.
		/// </summary>
		/// <returns>The amount of change transactions available to be processed.</returns>
		/// <exception cref="MissingInformationException">When used storage data   base is missing the information about tracked tables or columns.</exception>
		public int Process() {
			if(!_isInitialized) Initialize();

			Dictionary<string, DataTable> changedDataColl = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
			DataTable changeTranTable = new DataTable();
			// Start at the extremes so the first row read sets both ends of the range.
			long fromTranId = long.MaxValue, toTranId = long.MinValue;
			CaseInsensitiveList tablesCollection = new CaseInsensitiveList();
			IDictionary<long, string> tranCmdType = new Dictionary<long, string>();

			using(SqlCommand sqlCmd = new SqlCommand()) {
				using(SqlConnection sqlConnStage = new SqlConnection(_sqlConnStrCDCstage)) {
					SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
					
					sqlCmd.CommandType = CommandType.StoredProcedure;
					sqlCmd.Connection = sqlConnStage;
					// This value is in seconds, not milliseconds.
					sqlCmd.CommandTimeout = 60;
					sqlCmd.CommandText = "SelectChangeTransactions";
					sqlCmd.Parameters.Clear();
					sqlCmd.Parameters.Add(new SqlParameter("@tranCount", _changeTransPerSqlTran));

					try {
						sqlConnStage.Open();
						sqlAdapter.Fill(changeTranTable);
					}
					catch(SqlException ex) {
						throw new CdcProcessorException("Database error occurred while selecting the change transactions from stage database. The time out might occure when changed data of source table are not commited for longer than 60 seconds.",
							ex);
					}

					// check if there is no changes
					if(changeTranTable.Rows.Count == 0) return 0;

					// Process change transactions to find transactions id range
					using(DataTableReader tranReader = changeTranTable.CreateDataReader()) {
						int idIndex = tranReader.GetOrdinal("ID"), tableNameIndex = tranReader.GetOrdinal("tableName");
						while(tranReader.Read()) {
							fromTranId = Math.Min(fromTranId, tranReader.GetInt64(idIndex));
							toTranId = Math.Max(toTranId, tranReader.GetInt64(idIndex));

							// we collect tables to be processed to optimize procedure calls later
							if(!tablesCollection.Contains(tranReader.GetString(tableNameIndex))) {
								tablesCollection.Add(tranReader.GetString(tableNameIndex));
							}
						}
					}

					// Process changes tables
					sqlCmd.Parameters.Clear();
					// The same from/to parameters serve every per-table state procedure below, so
					// they are set once outside the loop.
					sqlCmd.Parameters.Add(new SqlParameter("@fromTranId", fromTranId));
					sqlCmd.Parameters.Add(new SqlParameter("@toTranId", toTranId));

					foreach(string tableName in tablesCollection) {
						// The procedure name is built from the table name, so each tracked table
						// needs its own IdentifyChangedData__ procedure in stage.
						sqlCmd.CommandText = STATE_CHANGE_SP_PREFIX + tableName;
						DataTable tableChangeState = new DataTable();
						try {
							sqlAdapter.Fill(tableChangeState);
						}
						catch(SqlException ex) {
							throw new CdcProcessorException(
								"Database error occurred while selecting the identified changed data of "
								+ tableName + " table from stage database. Timeout: "
								+ sqlCmd.CommandTimeout, ex);
						}

						// This check runs after the state query, so an untracked table still costs
						// one round trip before the batch is rejected.
						if(!_monitoredTables.ContainsKey(tableName)) {
							throw new MissingInformationException(
								"Transaction being processed involves table which is not specified in SourceTable table of storage database. Add table name to SourceTable and containing columns to SourceColumn table. Missing table name: " + tableName);
						}

						// Add throws on a repeat name, which cannot happen because
						// tablesCollection already holds each name once.
						changedDataColl.Add(tableName, GetChangeDataTable(tableName));
						ProcessChangeStateTable(tableChangeState,
							changedDataColl[tableName],
							_monitoredTables[tableName], tranCmdType);
					}
				}
			}

			// Persisting runs after the stage connection is closed, so reading and writing never
			// share one connection.
			PersistProcessingResult(changeTranTable, changedDataColl,tranCmdType, fromTranId, toTranId);

			// Returns the count of transactions in this batch, not the number of changed values
			// written.
			return changeTranTable.Rows.Count;
		}

		#region LOADING FUNCS
		/// <summary>
		/// Load the storage database the SourceTable state to load the initial   state of local tables.
		/// </summary>
		/// <exception cref="CdcProcessorException">When exceptions ocurred during   table list initialization.</exception>
		private void LoadMonitoredTables() {
			using(var sqlConnCdcStore = new SqlConnection(_sqlConnStrCDCstore)) {
				IDbCommand sqlCommand = sqlConnCdcStore.CreateCommand();
				sqlCommand.CommandText = "SelectSourceTables";
				sqlCommand.CommandType = CommandType.StoredProcedure;

				try {
					sqlConnCdcStore.Open();
					IDataReader reader = sqlCommand.ExecuteReader();
					int nameIdx = reader.GetOrdinal("Name");
					int idIdx = reader.GetOrdinal("ID");
					while(reader.Read()) {
						// Add throws on a duplicate table name, and the error is wrapped as an
						// initialization failure.
						_monitoredTables.Add(reader.GetString(nameIdx), reader.GetInt32(idIdx));
					}
				}
				catch(SqlException ex) {
					throw new CdcProcessorException("Database error occured during tables list initialization.", ex);
				}
				catch(Exception ex) {
					throw new CdcProcessorException("Error occured during tables list initialization.", ex);
				}
			}
		}

		/// <summary>
		/// Load the storage database the SourceColumn state to load the initial   state of local tables.
		/// </summary>
		/// <exception cref="CdcProcessorException">When exceptions ocurred during   columns list initialization.</exception>
		private void LoadMonitoredColumns() {

			using(var sqlConnCdcStore = new SqlConnection(_sqlConnStrCDCstore)) {
				IDbCommand sqlCommand = sqlConnCdcStore.CreateCommand();
				sqlCommand.CommandText = "SelectSourceCoulumns";
				sqlCommand.CommandType = CommandType.StoredProcedure;
				try {
					sqlConnCdcStore.Open();
					IDataReader reader = sqlCommand.ExecuteReader();
					int nameIdx = reader.GetOrdinal("Name");
					int colIdIdx = reader.GetOrdinal("ID");
					int tableIdIdx = reader.GetOrdinal("SourceTableId");
					while(reader.Read()) {
						int tableId = reader.GetInt32(tableIdIdx);
						if(!_monitoredColumns.ContainsKey(tableId)) {
							_monitoredColumns[tableId] = new Dictionary<string, int>(COL_LIST_INIT_CAPACITY,StringComparer.OrdinalIgnoreCase);
						}
						// Indexer assignment lets a repeated column name overwrite the earlier ID
						// instead of throwing.
						_monitoredColumns[tableId][reader.GetString(nameIdx)] = reader.GetInt32(colIdIdx);
					}
				}
				catch(SqlException ex) {
					throw new CdcProcessorException("Database error occured during columns list initialization.", ex);
				}
				catch(Exception ex) {
					throw new CdcProcessorException("Error occured during columns list initialization.", ex);
				}
			}
		}
		#endregion

		/// <summary>
		/// Creates a new class instance of recorded change data structure for   particular table and returns it.
		/// </summary>
		/// <param name="tableName">Name of the table to get the data structure   for.</param>
		/// <returns>Empty structure of data for particular table for recorded   changes ready to be filled with actual data.</returns>
		/// <exception cref="ArgumentException">When tableName is null or empty.</exception>
		private DataTable GetChangeDataTable(string tableName) {
			if(string.IsNullOrEmpty(tableName)) {
				throw new ArgumentException("The tableName argument cannot be null or empty.");
			}

			DataTable changeData = new DataTable(tableName);
			changeData.Columns.Add("ChangeTransactionId", typeof(Int64));
			changeData.Columns.Add("SourceRowId", typeof(Int64));
			changeData.Columns.Add("SourceColumnId", typeof(Int32));
			changeData.Columns.Add("SourceFieldValue", typeof(Object));
			// The unique constraint over transaction, row and column rejects a second value for
			// the same cell inside one batch.
			changeData.Constraints.Add("UniqueTranRowCol", 
				new DataColumn[] {
					changeData.Columns["ChangeTransactionId"],
					changeData.Columns["SourceRowId"],
					changeData.Columns["SourceColumnId"]
				},true);


			return changeData;
		}

		/// <summary>
		/// Performs persist of the migrated transactions to the storage database   and deletion of processed transactions from staging database.
		/// </summary>
		/// <param name="changeTranTable">A data table which contains metadata   about data changes.</param>
		/// <param name="changedDataColl">Data changes collection representing   contents of the changed data.</param>
		/// <param name="tranCmdType">Command type of each processed transaction.</param>
		/// <param name="fromTranId">Processed transaction Id range start.</param>
		/// <param name="toTranId">Processed transaction Id range end.</param>
		/// <exception cref="ArgumentNullException">When changeTranTable argument is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">When fromTranId argument is   lesser than 0 or greater than toTranId</exception>
		/// <exception cref="CdcProcessorException">When error occurred during data   persist for relatd objects.</exception>
		private void PersistProcessingResult(DataTable changeTranTable,
			IDictionary<string, DataTable> changedDataColl, IDictionary<long, string> tranCmdType, long fromTranId, long toTranId) {
			if(changeTranTable == null) {
				throw new ArgumentNullException("changeTranTable");
			}
			// A negative start or reversed range is rejected before any write, so no transaction
			// scope is opened for it.
			if(fromTranId < 0 || fromTranId > toTranId) {
				throw new ArgumentOutOfRangeException("The fromTranId argument must be grater or equal 0 and lesser or equal toTranId argument.");
			}

			TransactionOptions txOptions = new TransactionOptions();
			txOptions.IsolationLevel = IsolationLevel.ReadCommitted;

			// RequiresNew gives a transaction of its own, so writes to store and the stage delete
			// commit or roll back together; the connections to two databases will escalate it to a
			// distributed transaction.
			using(TransactionScope tx = new TransactionScope(TransactionScopeOption.RequiresNew,txOptions)) {
				PersistCdcStoreDbChangeTran(changeTranTable, tranCmdType);

				foreach(DataTable changedData in changedDataColl.Values) {
					PersistCdcStoreDbChangedData(changedData);
				}

				// The stage delete comes last so that stage rows are removed only when every store
				// insert has already run in the same scope.
				PersistCdcStageDbChanges(changeTranTable, fromTranId, toTranId);

				// Without Complete, disposing the scope rolls back everything, including the store
				// inserts.
				tx.Complete();
			}
		}

		/// <summary>
		/// Persist the processed change transactions to the storage database.
		/// </summary>
		/// <param name="changeTranTable">A data table which contains metadata   about data changes.</param>
		/// <param name="tranCmdType">Command type of each processed transaction.</param>
		/// <exception cref="ArgumentNullException">When changeTranTable argument is   null.</exception>
		/// <exception cref="CdcProcessorException">When error occurred during   transactions persisting.</exception>
		private void PersistCdcStoreDbChangeTran(DataTable changeTranTable, 
			IDictionary<long,string> tranCmdType) {
			if(changeTranTable == null) {
				throw new ArgumentNullException("changeTranTable");
			}

			using(SqlConnection sqlConnCdcStore = new SqlConnection(_sqlConnStrCDCstore)) {
				SqlCommand changeTranInsertCommand = new SqlCommand("InsertTransactionRecord",sqlConnCdcStore);
				changeTranInsertCommand.CommandType = CommandType.StoredProcedure;
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.BigInt));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@SourceTableId", SqlDbType.Int));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@TrackingMask", SqlDbType.VarChar));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@UserName", SqlDbType.VarChar));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@HostName", SqlDbType.VarChar));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@AppName", SqlDbType.VarChar));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@ChangeDate", SqlDbType.DateTime));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@Spid", SqlDbType.Int));
				changeTranInsertCommand.Parameters.Add(new SqlParameter("@CmdType", SqlDbType.VarChar));

				IAsyncResult inProgress = null;
				try {
					sqlConnCdcStore.Open();
					foreach(DataRow changeTran in changeTranTable.Rows) {
						changeTranInsertCommand.Parameters["@ID"].Value = changeTran["ID"];
						changeTranInsertCommand.Parameters["@SourceTableId"].Value = 
							_monitoredTables[(string)changeTran["TableName"]];
						changeTranInsertCommand.Parameters["@TrackingMask"].Value =
							GetTrackingBitMask((string)changeTran["TableName"]);
						changeTranInsertCommand.Parameters["@UserName"].Value = changeTran["UserName"];
						changeTranInsertCommand.Parameters["@HostName"].Value = changeTran["HostName"];
						changeTranInsertCommand.Parameters["@AppName"].Value = changeTran["AppName"];
						changeTranInsertCommand.Parameters["@ChangeDate"].Value = changeTran["ChangeDate"];
						changeTranInsertCommand.Parameters["@Spid"].Value = changeTran["Spid"];
						// Every transaction must have a command type, which
						// ProcessChangeStateTable fills from the state rows; a transaction with no
						// state row throws here.
						changeTranInsertCommand.Parameters["@CmdType"].Value = tranCmdType[(long)changeTran["ID"]];

						// Only one insert is in flight at a time: the previous one is awaited
						// before the same command is started again with new values.
						if (inProgress != null){
							changeTranInsertCommand.EndExecuteNonQuery(inProgress);
						}
						inProgress = changeTranInsertCommand.BeginExecuteNonQuery();
					}
					// This final wait has no null check, so it relies on at least one row, which
					// Process guarantees.
					changeTranInsertCommand.EndExecuteNonQuery(inProgress);
				}
				catch(SqlException ex) {
					throw new CdcProcessorException("The database error occurred while inserting processed transactions to the store database." + ex.StackTrace, ex);
				}
				catch(Exception ex) {
					throw new CdcProcessorException("The error occurred while inserting processed transactions to the store database." + ex.StackTrace, ex);
				}
			}
		}

		/// <summary>
		/// Persist the processed changed data to the storage database.
		/// </summary>
		/// <param name="changedData">Data changes collection representing contents   of the changed data.</param>
		/// <exception cref="ArgumentNullException">When any of args is null.</exception>
		/// <exception cref="CdcProcessorException">When error occurred during   changed data persisting.</exception>
		private void PersistCdcStoreDbChangedData(DataTable changedData) {
			if(changedData == null) {
				throw new ArgumentNullException("changedData");
			}

			using(SqlConnection sqlConnCdcStore = new SqlConnection(_sqlConnStrCDCstore)) {
				SqlCommand changedDataInsertCommand = new SqlCommand();
				changedDataInsertCommand.CommandType = CommandType.StoredProcedure;
				changedDataInsertCommand.Connection = sqlConnCdcStore;
				changedDataInsertCommand.CommandText = "InsertChangeDataRecord__" + changedData.TableName;

				changedDataInsertCommand.Parameters.Add(new SqlParameter("@ChangeTransactionId", SqlDbType.BigInt));
				changedDataInsertCommand.Parameters.Add(new SqlParameter("@SourceRowId", SqlDbType.BigInt));
				changedDataInsertCommand.Parameters.Add(new SqlParameter("@SourceColumnId", SqlDbType.Int));
				changedDataInsertCommand.Parameters.Add(new SqlParameter("@SourceFieldValue", SqlDbType.Variant));
				try {
					sqlConnCdcStore.Open();
					IAsyncResult inProgress = null;
					foreach(DataRow changeDataRow in changedData.Rows) {
						changedDataInsertCommand.Parameters["@ChangeTransactionId"].Value = changeDataRow["ChangeTransactionId"];
						changedDataInsertCommand.Parameters["@SourceRowId"].Value = changeDataRow["SourceRowId"];
						changedDataInsertCommand.Parameters["@SourceColumnId"].Value = changeDataRow["SourceColumnId"];
						changedDataInsertCommand.Parameters["@SourceFieldValue"].Value = changeDataRow["SourceFieldValue"];
						if(inProgress != null) {
							changedDataInsertCommand.EndExecuteNonQuery(inProgress);
						}
						inProgress = changedDataInsertCommand.BeginExecuteNonQuery();
					}
					// Unlike the transaction insert, an empty table is allowed here, since a table
					// may have no changed column in the batch.
					if(inProgress != null) {
						changedDataInsertCommand.EndExecuteNonQuery(inProgress);
					}
				}
				catch(SqlException ex) {
					throw new CdcProcessorException("The database error occurred while inserting processed changed data to the store database." + ex.StackTrace, ex);
				}
				catch(Exception ex) {
					throw new CdcProcessorException("The error occurred while inserting processed changed data to the store database." + ex.StackTrace, ex);
				}
			}
		}

		/// <summary>
		/// Deletes the processed change transactions from the Stage database.
		/// </summary>
		/// <param name="changeTranTable">A data table which contains metadata   about data changes.</param>
		/// <param name="fromTranId">Processed transaction Id range start.</param>
		/// <param name="toTranId">Processed transaction Id range end.</param>
		/// <exception cref="ArgumentNullException">When changeTranTable argument is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">When fromTranId argument is   lesser than 0 or greater than toTranId</exception>
		/// <exception cref="CdcProcessorException">When error occurred during   processed changes persisting.</exception>
		private void PersistCdcStageDbChanges(DataTable changeTranTable, long fromTranId, long toTranId) {
			if(changeTranTable == null) {
				throw new ArgumentNullException("changeTranTable");
			}
			if(fromTranId < 0 || fromTranId > toTranId) {
				throw new ArgumentOutOfRangeException("The fromTranId argument must be grater or equal 0 and lesser or equal toTranId argument.");
			}

			// The command is created before the connection and attached after Open, so the same
			// command can carry the parameters below.
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandType = CommandType.StoredProcedure;
			
			using(SqlConnection sqlConnCdcStage = new SqlConnection(_sqlConnStrCDCstage)) {
				try {
					sqlConnCdcStage.Open();
					sqlCommand.Connection = sqlConnCdcStage;
					sqlCommand.CommandText = "DeleteProcessedTransactions";
					sqlCommand.Parameters.Clear();
					sqlCommand.Parameters.Add(new SqlParameter("@fromTranId", fromTranId));
					sqlCommand.Parameters.Add(new SqlParameter("@toTranId", toTranId));
					sqlCommand.ExecuteNonQuery();
				}
				catch(SqlException ex) {
					throw new CdcProcessorException(
						"The database error occurred while deleting processed change  transactions from the stage database.", ex);
				}
				catch(Exception ex) {
					throw new CdcProcessorException(
						"The error occurred while deleting processed change  transactions from the stage database.", ex);
				}
			}
		}

		/// <summary>
		/// Process change transaction rows with change data states   for particular table. For each change transactions for each affected row there   is a list of booleans indicating   the state of change for particular column. This method performs transform of   this state to the list of changed rows being inserted to the Store database   only data which changes requires storing.
		/// </summary>
		/// <param name="changeState">General collection of change   transactions.</param>
		/// <param name="processedState">Processed rows collection which are   transferred directly for the storing in Store database.</param>
		/// <param name="tableId">Table ID to be used to determine columns.</param>
		/// <param name="tranCmdType">Collection receiving the command type of each change transaction.</param>
		/// <exception cref="ArgumentNullException">When any of args is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">When tableId argument is   lesser than 1.</exception>
		/// <exception cref="MissingInformationException">When used storage data   base is missing the information about tracked columns.</exception>
		private void ProcessChangeStateTable(DataTable changeState,
			DataTable processedState, int tableId,
			IDictionary<long,string> tranCmdType)
		{
			if(changeState == null) {
				throw new ArgumentNullException("changeState");
			}
			if(processedState == null) {
				throw new ArgumentNullException("processedState");
			}
			if(tranCmdType == null) {
				throw new ArgumentNullException("tranCmdType");
			}
			if(tableId < 1) {
				throw new ArgumentOutOfRangeException("The tableId argument must be grater than 0");
			}

			List<ColumnMeta> ListOfColumnMeta = new List<ColumnMeta>();

			using(DataTableReader changeStateReader = changeState.CreateDataReader()) {
				// populate column indexes collection
				int sourceRowIdIndex = changeStateReader.GetOrdinal("SourceRowId"),
					transIdIndex = changeStateReader.GetOrdinal("TransactionId"),
					cmdTypeIndex = changeStateReader.GetOrdinal("CmdType");

				foreach(DataColumn dataColumn in changeState.Columns) {
					// Only isChanged__ columns define the tracked set; their del__ and ins__
					// partners must exist, or GetOrdinal throws.
					if(dataColumn.ColumnName.StartsWith(STATE_CHANGE_COL_PREFIX)) {
						// The name is lowered, so the del__ and ins__ lookups below use the
						// lowered name, which DataTableReader.GetOrdinal matches
						// case-insensitively.
						string colName = dataColumn.ColumnName.Substring(STATE_CHANGE_COL_PREFIX.Length).ToLower();

						if(!_monitoredColumns[tableId].ContainsKey(colName)) {
							throw new MissingInformationException("Transaction being processed involves column which is not specified in tbMonitoredCoulumn table of storage database. Add related table name to tbMonitoredTable if needed, and missing column name to tbMonitoredColumn table. Missing column name: " + colName);
						}
						ListOfColumnMeta.Add(
							new ColumnMeta(
								changeStateReader.GetOrdinal(STATE_CHANGE_COL_PREFIX + colName),
								changeStateReader.GetOrdinal(STATE_CHANGE_COL_PREFIX_DEL + colName),
								changeStateReader.GetOrdinal(STATE_CHANGE_COL_PREFIX_INS + colName),
								colName));
					}
				}

				// populate change state data processed table
				while(changeStateReader.Read()) {
					Int64 tranId = changeStateReader.GetInt64(transIdIndex);
					// The last state row read for a transaction sets its command type, which
					// PersistCdcStoreDbChangeTran later reads.
					tranCmdType[tranId] = changeStateReader.GetString(cmdTypeIndex);
					foreach(ColumnMeta columnMeta in ListOfColumnMeta) {
						// Only columns flagged as changed produce a row, so unchanged values are
						// never stored.
						if(changeStateReader.GetBoolean(columnMeta.diffColIdx)) {
							DataRow newRow = processedState.NewRow();
							newRow["ChangeTransactionId"] = tranId;
							newRow["SourceRowId"] = Convert.ToInt64(changeStateReader[sourceRowIdIndex]);
							newRow["SourceColumnId"] = _monitoredColumns[tableId][columnMeta.colName];
							// A delete has only the old value, so it takes del__; every other
							// command type takes the new value from ins__.
							if(tranCmdType[tranId] == "DELETE") {
								newRow["SourceFieldValue"] = changeStateReader.GetValue(columnMeta.delColIdx);
							} else {
								newRow["SourceFieldValue"] = changeStateReader.GetValue(columnMeta.insColIdx);
							}
							processedState.Rows.Add(newRow);
						}
					}
				}
			}
		}
		#endregion
		#region HELPERS
		/// <summary>
		/// Retrieve the bitmask specifying the current state of changes tracking   for the table.
		/// </summary>
		/// <param name="tableName">A table name.</param>
		/// <returns>Bitmask string to be used in query.</returns>
		private string GetTrackingBitMask(string tableName) {
			// Loads containers if they are not loaded
			if(_tableTrackingBitMask == null) {
				LoadSourceTablesInfo();
				// Created only once the source info is loaded, so a failed load is done again on
				// the next call.
				_tableTrackingBitMask = new Dictionary<string, string>(_sourceTableInfo.Count, StringComparer.OrdinalIgnoreCase);
			}

			if(_tableTrackingBitMask.ContainsKey(tableName)) {
				return _tableTrackingBitMask[tableName];
			}

			if(_sourceTableInfo.ContainsKey(tableName)) {
				_tableTrackingBitMask[tableName] 
					= _sourceTableInfo[tableName].GetToActivateBitmaskStoreIds();
			} else {
				// Tables not tracked get a fixed mask that is stored too, so the source schema is
				// not queried again for them.
				_tableTrackingBitMask[tableName] = "0x00";
			}

			return _tableTrackingBitMask[tableName];
		}

		private void LoadSourceTablesInfo() {
			SourceSchemaFactory sourceFactory = new SourceSchemaFactory(
				_sqlConnStrCDCtrack, _sqlConnStrCDCstore);
			sourceFactory.InitializeFactory();
			_sourceTableInfo = new Dictionary<string, SourceTable>(TBL_LIST_INIT_CAPACITY, StringComparer.OrdinalIgnoreCase);
			foreach(SourceTable table in sourceFactory.CreateAllSourceTables(true)) {
				// Only tracked tables are cached, which sends untracked ones to the fixed mask
				// above.
				if(table.IsTracked) {
					_sourceTableInfo[table.TableIdentifier] = table;
				}
			}
		}
		#endregion
		#endregion
	}
	#endregion
}
