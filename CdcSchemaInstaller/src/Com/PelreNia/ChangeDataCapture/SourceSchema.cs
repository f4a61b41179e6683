/*
 * Reads schema metadata from a source database, and optionally column ordinals from a store
 * database, and turns it into SourceTable objects made of SourceColumn entries. InitializeFactory
 * must run first: it caches every base table column, the text of capture triggers named with the
 * trigger prefix, and single-column primary and unique keys. CreateSourceTable then filters these
 * caches by schema and table name, marks columns listed in the trigger text as tracked, picks a
 * key column, and adds orphan entries for trigger columns the table no longer has. SourceColumn
 * holds per-column type data and tracking flags.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Com.PelreNia.ChangeDataCapture
{
    public class SourceSchemaFactory
    {
        /// <summary>
        /// Trigger names starting with this text mark a table as captured. Before use in a LIKE
        /// pattern its underscores are escaped, since an unescaped underscore would match any
        /// single character.
        /// </summary>
        private const string TRIGGER_PREFIX = "trCDC__";
        private const string PLACE_HOLDER_TRIGGER_PREFIX = "{triggerPrefix}";

        /// <summary>
        /// Uses the column ID when OBJECT_ID resolves, falling back to ORDINAL_POSITION otherwise.
        /// </summary>
        private const string SQL_SELECT_TABLE_SCHEMA = @"
            SELECT 
                T.TABLE_SCHEMA
                ,C.TABLE_NAME
                ,C.COLUMN_NAME
                ,ISNULL(COLUMNPROPERTY(OBJECT_ID(T.TABLE_SCHEMA + '.' + T.TABLE_NAME), C.COLUMN_NAME, 'ColumnID'), C.ORDINAL_POSITION) ORDINAL_POSITION
                ,C.DATA_TYPE
                ,C.CHARACTER_MAXIMUM_LENGTH
                ,C.NUMERIC_PRECISION
                ,C.NUMERIC_SCALE
            FROM 
                INFORMATION_SCHEMA.TABLES T 
                INNER JOIN INFORMATION_SCHEMA.COLUMNS C ON T.TABLE_SCHEMA=C.TABLE_SCHEMA AND T.TABLE_NAME=C.TABLE_NAME
            WHERE 
                T.TABLE_TYPE='BASE TABLE' AND C.TABLE_NAME NOT LIKE '#%'
            ORDER BY 
                T.TABLE_SCHEMA
                ,C.TABLE_NAME
                ,C.ORDINAL_POSITION";

        /// <summary>
        /// Reads trigger text from syscomments, which holds a long definition as several rows;
        /// ordering by colid lets CreateSourceTable append the rows in order to rebuild the full
        /// text.
        /// </summary>
        private const string SQL_SELECT_TRACKED_TABLES_V9 = @"
            SELECT 
                SYSS.name TABLE_SCHEMA,
                SYSO2.name TABLE_NAME,
                SYSC.text TRIGGER_TEXT
            FROM 
                sys.objects SYSO1 INNER JOIN syscomments SYSC ON SYSO1.object_id=SYSC.ID
                INNER JOIN sys.objects SYSO2 ON SYSO2.object_id=SYSO1.parent_object_id
                INNER JOIN sys.schemas SYSS ON SYSO2.schema_id = syss.schema_id
            WHERE 
                SYSO1.type='TR' and SYSO1.name like '{triggerPrefix}%' ESCAPE '\'
            ORDER BY 
                SYSS.name,
                SYSO2.name, 
                SYSC.colid";

        /// <summary>
        /// Variant for SQL Server 2000, which lacks sys.objects and sys.schemas. It returns the
        /// same three column names, taking the owner name from sysusers as the schema, so the rest
        /// of the code reads either result alike.
        /// </summary>
        private const string SQL_SELECT_TRACKED_TABLES_V8 = @"
            SELECT 
                SYSU.NAME TABLE_SCHEMA,
                SYSO2.name TABLE_NAME,
                SYSC.text TRIGGER_TEXT
            FROM 
                sysobjects SYSO1 INNER JOIN syscomments SYSC ON SYSO1.ID=SYSC.ID
                INNER JOIN sysobjects SYSO2 ON SYSO2.ID=SYSO1.parent_obj
                INNER JOIN sysusers SYSU ON SYSU.UID=SYSO2.UID
            WHERE 
                SYSO1.type='TR' and SYSO1.name like '{triggerPrefix}%' ESCAPE '\'
            ORDER BY
                SYSU.NAME,
                SYSO2.name, 
                SYSC.colid";


        /// <summary>
        /// The inner query keeps only constraints with exactly one column, so a composite key never
        /// appears. Ordering by constraint type puts a table's PRIMARY KEY row before its UNIQUE
        /// rows in the cached result.
        /// </summary>
        private const string SQL_SELECT_PRIMARY_UNIQUE_KEY = @"
            SELECT
                A.TABLE_SCHEMA
                ,A.TABLE_NAME
                ,B.COLUMN_NAME
                ,A.CONSTRAINT_TYPE
            FROM
                (SELECT 
                    T.TABLE_SCHEMA
                    ,T.TABLE_NAME
                    ,TC.CONSTRAINT_NAME
                    ,TC.CONSTRAINT_TYPE
                FROM 
                    INFORMATION_SCHEMA.TABLES T
                    INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS TC ON T.TABLE_SCHEMA=TC.TABLE_SCHEMA AND T.TABLE_NAME=TC.TABLE_NAME
                    INNER JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE CCU ON TC.TABLE_SCHEMA=CCU.TABLE_SCHEMA AND TC.CONSTRAINT_NAME=CCU.CONSTRAINT_NAME
                WHERE 
                    TC.CONSTRAINT_TYPE IN ('PRIMARY KEY','UNIQUE')
                    AND T.TABLE_TYPE='BASE TABLE'
                GROUP BY
                    T.TABLE_SCHEMA, T.TABLE_NAME, TC.CONSTRAINT_NAME, TC.CONSTRAINT_TYPE
                HAVING
                    COUNT(*) = 1
                ) A INNER JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE B ON A.TABLE_SCHEMA=B.TABLE_SCHEMA AND A.CONSTRAINT_NAME=B.CONSTRAINT_NAME
            ORDER BY 
                A.TABLE_NAME
                ,A.CONSTRAINT_TYPE";

        /// <summary>
        /// TABLE_IDENTIFIER is compared in CreateSourceTable with the schema and table name joined
        /// by a dollar sign, for example dbo$Orders.
        /// </summary>
        private const string SQL_SELECT_STORE_COLUMN_ORDINAL = @"
            SELECT
                ST.Name TABLE_IDENTIFIER, SC.Name COLUMN_NAME, SC.OrdinalPosition ORDINAL_POSITION
            FROM
                SourceTable ST INNER JOIN SourceColumn SC ON ST.ID=SC.SourceTableId
            ORDER BY
                ST.ID";

        private string _sourceDbConnString;
        private string _storeDbConnString;
        /// <summary>
        /// The cached result tables are filled by InitializeFactory and read by the Create methods.
        /// They are case-insensitive, so Select filters match names regardless of case.
        /// </summary>
        private DataTable _srcTableCol;
        private DataTable _srcTrackedTable;
        private DataTable _srcTablePrimKeyUniqueCol;
        /// <summary>
        /// Created only by the two-argument constructor and null otherwise; code that reads it
        /// first checks that a store connection string is present.
        /// </summary>
        private DataTable _storeTableColId;
        private bool _isInitialized;
        /// <summary>
        /// Set by InitializeFactory and used to pick the trigger query that matches the server's
        /// catalog.
        /// </summary>
        private SqlServerVersion _serverVersion;

        public bool IsInitialized
        {
            get { return _isInitialized; }
        }

        /// <summary>
        /// Without a store connection string, CreateSourceTable and CreateAllSourceTables accept
        /// only false for initStoreSrcColId.
        /// </summary>
        public SourceSchemaFactory(string sourceDbConnString)
        {
            InitPrivateMembers(sourceDbConnString);
        }

        public SourceSchemaFactory(string sourceDbConnString, string storeDbConnString)
        {
            // The store string is checked here, so a factory that has one always has a non-empty
            // value. InitializeFactory runs the store query only when that value is present.
            if (String.IsNullOrEmpty(storeDbConnString))
            {
                throw new ArgumentException("The storeDbConnString argument must not be empty or null.");
            }
            InitPrivateMembers(sourceDbConnString);
            _storeDbConnString = storeDbConnString;

            _storeTableColId = new DataTable("StoreTableColumnsId");
            _storeTableColId.CaseSensitive = false;
        }

        private void InitPrivateMembers(string sourceDbConnString)
        {
            if (String.IsNullOrEmpty(sourceDbConnString))
            {
                throw new ArgumentException("The sourceDbConnString argument must not be empty or null.");
            }
            _sourceDbConnString = sourceDbConnString;

            // Each table starts empty, with no columns; the first Fill adds the columns taken from
            // the query result.
            _srcTableCol = new DataTable("SourceTableColumn");
            _srcTableCol.CaseSensitive = false;

            _srcTrackedTable = new DataTable("SourceTrackedTable");
            _srcTrackedTable.CaseSensitive = false;

            _srcTablePrimKeyUniqueCol = new DataTable("SourceTablePrimKey");
            _srcTablePrimKeyUniqueCol.CaseSensitive = false;

            _isInitialized = false;
        }

        /// <summary>
        /// Runs the three source queries on one connection, changing the command text and filling a
        /// different table each time. It then runs the store query if a store string was given.
        /// </summary>
        public void InitializeFactory()
        {
            // The server version is read before the connection below is opened, because it decides
            // which trigger query text to use.
            _serverVersion = CommonHelper.GetServerVersion(_sourceDbConnString);

            using (SqlConnection connSrc = new SqlConnection(_sourceDbConnString))
            {
                using (SqlCommand cmd = new SqlCommand(SQL_SELECT_TABLE_SCHEMA, connSrc))
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        try
                        {
                            connSrc.Open();
                            adapter.Fill(_srcTableCol);
                            // The trigger-name prefix is substituted in before the query runs,
                            // because the LIKE pattern is held in the constant as a placeholder;
                            // its underscores are escaped, so they are no wildcards.
                            cmd.CommandText = (_serverVersion == SqlServerVersion.SqlServer2000 ? SQL_SELECT_TRACKED_TABLES_V8 : SQL_SELECT_TRACKED_TABLES_V9)
                                    .Replace(PLACE_HOLDER_TRIGGER_PREFIX, TRIGGER_PREFIX.Replace("_", "\\_"));
                            adapter.Fill(_srcTrackedTable);
                            cmd.CommandText = SQL_SELECT_PRIMARY_UNIQUE_KEY;
                            adapter.Fill(_srcTablePrimKeyUniqueCol);
                        }
                        catch (SqlException ex)
                        {
                            throw new CdcSchemaInstallerException("The sql error ocurred while retrieving schema information from the source database.", ex);
                        }
                    }
                }
            }

            if (!String.IsNullOrEmpty(_storeDbConnString))
            {
                using (SqlConnection connStore = new SqlConnection(_storeDbConnString))
                {
                    using (SqlCommand cmd = new SqlCommand(SQL_SELECT_STORE_COLUMN_ORDINAL, connStore))
                    {
                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {
                            try
                            {
                                connStore.Open();
                                adapter.Fill(_storeTableColId);
                            }
                            catch (SqlException ex)
                            {
                                throw new CdcSchemaInstallerException("The sql error ocurred while retrieving schema information from the store database.", ex);
                            }
                        }
                    }
                }
            }

            // The flag is set only after every query succeeded, so a thrown exception leaves the
            // factory uninitialized and the Create methods refuse to run.
            _isInitialized = true;
        }

        /// <summary>
        /// Builds one SourceTable from the cached data. It throws when the factory is not
        /// initialized, when either name is empty, or when the table has no columns in the cache.
        /// </summary>
        public SourceTable CreateSourceTable(string tableSchema, string tableName, bool initStoreSrcColId)
        {
            if (!_isInitialized)
            {
                throw new CdcSchemaInstallerException("The SourceSchemaFactory not initialized, call InitializeFactory method first.");
            }

            if (String.IsNullOrEmpty(tableSchema))
            {
                throw new ArgumentException("The tableSchema argument must not be empty or null.");
            }

            if (String.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException("The tableName argument must not be empty or null.");
            }

            // Single quotes are doubled for the DataTable expression syntax, so a table named
            // Cust'Notes becomes the literal 'Cust''Notes'. The same filter works on all three
            // source caches because each has TABLE_SCHEMA and TABLE_NAME columns.
            string filterExp = String.Format("TABLE_SCHEMA = '{0}' AND TABLE_NAME = '{1}'",
                tableSchema.Replace("'", "''"), tableName.Replace("'", "''"));

            Dictionary<string, int> columnOrdinalDict = null;
            bool bstoreSrcColOrd = false;
            if (initStoreSrcColId)
            {
                if (String.IsNullOrEmpty(_storeDbConnString))
                {
                    throw new InvalidOperationException("Object not constracted to support true value of initStoreColId method argument.");
                }
                // Store ordinals are looked up by the joined identifier; for example, schema Sales
                // and table Orders give TABLE_IDENTIFIER = 'Sales$Orders'.
                DataRow[] rowsColOrd = _storeTableColId.Select(String.Format("TABLE_IDENTIFIER = '{0}{1}{2}'", tableSchema.Replace("'", "''"), "$", tableName.Replace("'", "''")));
                columnOrdinalDict = new Dictionary<string, int>(rowsColOrd.Length);
                foreach (DataRow row in rowsColOrd)
                {
                    // The indexer assignment keeps the last ordinal when a column name repeats,
                    // instead of throwing.
                    columnOrdinalDict[(string)row["COLUMN_NAME"]] = Convert.ToInt32(row["ORDINAL_POSITION"]);
                }
                bstoreSrcColOrd = true;
            }

            // Returns one row per trigger text chunk. A non-empty result also means the table has
            // a capture trigger, which is passed to the SourceTable constructor below.
            DataRow[] rows = _srcTrackedTable.Select(filterExp);

            StringBuilder trigText = new StringBuilder();
            foreach (DataRow row in rows)
            {
                trigText.Append((string)row["TRIGGER_TEXT"]);
            }
            string trigDefinition = trigText.ToString();
            int idxOfTrigCols = trigDefinition.IndexOf("/*COLUMNLIST*/");
            int idxOfTrigColsEnd = trigDefinition.IndexOf("/*COLUMNLIST*/", idxOfTrigCols + 1);
            CaseInsensitiveList trigCols = new CaseInsensitiveList();
            if (idxOfTrigCols > 0 && idxOfTrigCols < idxOfTrigColsEnd)
            {
                int prevCommentTagLength = idxOfTrigCols + "/*COLUMNLIST*/".Length;
                int colsListLength = idxOfTrigColsEnd - prevCommentTagLength;
                string colsList = trigDefinition.Substring(prevCommentTagLength, colsListLength);
                trigCols.AddRange(colsList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                for (int i = 0; i < trigCols.Count; i++)
                {
                    // Each entry loses its first and last character. For example, the text
                    // [Id],[Name] between the markers splits into [Id] and [Name], which become Id
                    // and Name.
                    trigCols[i] = trigCols[i].Substring(1, trigCols[i].Length - 2);
                }
            }

            // A table counts as existing only when the column cache has rows for it. Only base
            // tables are cached, so a view name also throws here.
            DataRow[] srcTblCols = _srcTableCol.Select(filterExp);
            if (srcTblCols.Length == 0)
            {
                throw new CdcSchemaInstallerException("The tableName argument contains not existing database table.");
            }

            SourceTable srcTbl = new SourceTable(tableSchema, tableName, rows.Length > 0);
            string fieldName;
            SourceColumn srcCol;
            foreach (DataRow row in srcTblCols)
            {
                fieldName = (string)row["COLUMN_NAME"];
                srcCol = new SourceColumn(fieldName, (string)row["DATA_TYPE"], Convert.ToInt32(row["ORDINAL_POSITION"]));
                srcCol.IsTracked = trigCols.Contains(srcCol.ColumnName);

                // INFORMATION_SCHEMA reports -1 for max-length types and NULL for non-character
                // types, so both keep MaxLength at its default of 0.
                if (!row.IsNull("CHARACTER_MAXIMUM_LENGTH") && (int)row["CHARACTER_MAXIMUM_LENGTH"] > 0)
                {
                    srcCol.MaxLength = (int)row["CHARACTER_MAXIMUM_LENGTH"];
                }
                // Decimal and numeric columns keep their precision and scale.
                if ((srcCol.DataType.Equals("decimal", StringComparison.OrdinalIgnoreCase) || srcCol.DataType.Equals("numeric", StringComparison.OrdinalIgnoreCase))
                    && !row.IsNull("NUMERIC_PRECISION"))
                {
                    // NUMERIC_PRECISION is a tinyint, so Convert is used rather than an int cast,
                    // which would fail on the boxed byte.
                    srcCol.NumericPrecision = Convert.ToInt32(row["NUMERIC_PRECISION"]);
                    srcCol.NumericScale = Convert.ToInt32(row["NUMERIC_SCALE"]);
                }
                // When no store ordinal is found, the column keeps 0, and reading
                // StoreSourceColumnOrdinal then throws.
                if (bstoreSrcColOrd && columnOrdinalDict.ContainsKey(fieldName))
                {
                    srcCol.StoreSourceColumnOrdinal = columnOrdinalDict[fieldName];
                }
                srcTbl.AddColumn(srcCol);
            }

            // Match primary key or unique values
            DataRow[] rowsKeyType = _srcTablePrimKeyUniqueCol.Select(filterExp);
            // Key rows are tried in cached order. The first one whose column type is allowed
            // becomes the primary key and the loop stops; if no type qualifies, no key is set.
            foreach (DataRow row in rowsKeyType)
            {
                if (CommonHelper.AllowedPrimaryKeyTypes.Contains(srcTbl.Columns[(string)row["COLUMN_NAME"]].DataType))
                {
                    srcTbl.SetPrimaryKey((string)row["COLUMN_NAME"]);
                    break;
                }
            }

            // Actually duplicite, means that because of the changed source schema the trigger needs to be regenerated.
            foreach (string trigColName in trigCols)
            {
                if (!srcTbl.Columns.ContainsKey(trigColName))
                {
                    // For example, a trigger listing Id, Name and Note on a table that now has
                    // only Id and Name yields an orphan column Note.
                    srcTbl.AddOrphanColumn(trigColName);
                }
            }

            return srcTbl;
        }

        /// <summary>
        /// Returns one SourceTable per distinct schema and table in the column cache, in the
        /// cache's schema and table order, building each one through CreateSourceTable.
        /// </summary>
        public SourceTable[] CreateAllSourceTables(bool initStoreSrcColId)
        {
            if (!_isInitialized)
            {
                throw new CdcSchemaInstallerException("The SourceSchemaFactory not initialized, call InitializeFactory method first.");
            }

            // This is only the starting list capacity; for example, 80 cached column rows give 10,
            // and the lists grow past that as needed.
            int initCap = _srcTableCol.Rows.Count / 8; //Magic Number 8 is average count * fields
            List<string> tables = new List<string>(initCap);
            List<SourceTable> srcTables = new List<SourceTable>(initCap);
            string tableName, tableSchema, uqTableName;
            foreach (DataRow row in _srcTableCol.Rows)
            {
                tableName = (string)row["TABLE_NAME"];
                tableSchema = (string)row["TABLE_SCHEMA"];
                // The dollar sign joins schema and table into one key, so tables with the same
                // name in different schemas stay apart.
                uqTableName = tableSchema + "$" + tableName;

                // Every column row of a table passes through here, so this check builds each table
                // only once.
                if (!tables.Contains(uqTableName))
                {
                    tables.Add(uqTableName);
                    srcTables.Add(CreateSourceTable(tableSchema, tableName, initStoreSrcColId));
                }
            }

            return srcTables.ToArray();
        }

    }

    /// <summary>
    /// Represents a column of the source database table.
    /// </summary>
    public class SourceColumn
    {
        private string _columnName;
        private int _ordinalPosition;
        private string _dataType;
        private int _maxLength = 0;
        private bool _isTracked = false;
        private bool _activateTracking;
        /// <summary>
        /// Set only in the constructor, from the not-trackable type list, and never changed
        /// afterwards; it blocks turning on ActivateTracking.
        /// </summary>
        private bool _isDisabled;
        private bool _isPrimaryKey = false;
        /// <summary>
        /// Zero or less means no store ordinal has been assigned.
        /// </summary>
        private int _storeSrcColOrdinal;

        public SourceColumn(string columnName, string dataType, int ordinalPosition)
        {
            if (String.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("The columnName argument must not be empty or null.");
            }
            if (String.IsNullOrEmpty(dataType))
            {
                throw new ArgumentException("The dataType argument must not be empty or null.");
            }
            // Ordinals are 1-based, matching the column ID and ORDINAL_POSITION values the factory
            // passes in.
            if (ordinalPosition <= 0)
            {
                throw new ArgumentOutOfRangeException("The ordinalPosition argument must be grater then 0.");
            }

            _ordinalPosition = ordinalPosition;
            _dataType = dataType;

            // A column of a type that cannot be tracked stays disabled for its whole lifetime.
            if (CommonHelper.NotTrackableTypes.Contains(dataType))
            {
                _isDisabled = true;
            }

            _columnName = columnName;
        }

        public bool IsPrimaryKey
        {
            get { return _isPrimaryKey; }
            set { _isPrimaryKey = value; }
        }

        /// <summary>
        /// Gets the name of the column.
        /// </summary>
        public string ColumnName
        {
            get { return _columnName; }
        }

        /// <summary>
        /// Gets the ordinal position within table.
        /// </summary>
        public int OrdinalPosition
        {
            get { return _ordinalPosition; }
        }

        /// <summary>
        /// Gets the column data type.
        /// </summary>
        public string DataType
        {
            get { return _dataType; }
        }

        /// <summary>
        /// Gets or sets the maximum length.
        /// </summary>
        public int MaxLength
        {
            get { return _maxLength; }
            // Zero means no length; negative values are refused.
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("The maxlength must be grater then or equal 0.");
                }
                _maxLength = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SourceColumn"/> is tracked by capturing trigger.
        /// </summary>
        public bool IsTracked
        {
            get { return _isTracked; }
            // Setting IsTracked also copies the value into ActivateTracking, replacing any earlier
            // choice made through that property.
            set
            {
                _isTracked = value;
                _activateTracking = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [activate tracking].
        /// </summary>
        /// <remarks>Is set to the same value whenever IsTracked is set.</remarks>
        /// <exception cref="System.ArgumentException">Is thrown if trying to set value true, when the IsDisabled is true</exception>
        public bool ActivateTracking
        {
            get { return _activateTracking; }
            set
            {
                // Turning tracking off is always allowed; turning it on throws for a disabled
                // column.
                if (_isDisabled && value == true)
                {
                    throw new ArgumentException("The tracking activation can not be set for disabled column.");
                }
                _activateTracking = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SourceColumn"/> is tracking disabled.
        /// </summary>
        public bool IsDisabled
        {
            get { return _isDisabled; }
        }

        /// <summary>
        /// Gets or sets the precision of a decimal or numeric column; 0 for other types.
        /// </summary>
        public int NumericPrecision { get; set; }

        /// <summary>
        /// Gets or sets the scale of a decimal or numeric column.
        /// </summary>
        public int NumericScale { get; set; }

        public int StoreSourceColumnOrdinal
        {
            // The getter throws while the ordinal is 0 or negative. Callers must assign it before
            // reading, as CreateSourceTable does when the store has the column.
            get { if (_storeSrcColOrdinal <= 0) { throw new InvalidOperationException("The store database source column ordinal position not initialized."); } return _storeSrcColOrdinal; }
            set { _storeSrcColOrdinal = value; }
        }
    }
}
