/*
 * These are integration tests that run the change-capture library against a live SQL Server. Each
 * test instance creates three fresh databases: a tracked one holding Customer, a staging one and a
 * storage one, each set up for its role. The helpers install tracking on chosen Customer columns,
 * run the processor, and read stored history as rows of "column command value". A typical test
 * writes to the tracked database, checks what was staged in the staging database's
 * ChangeTransaction, and then checks what processing moved into storage.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using Com.PelreNia.ChangeDataCapture;
using Xunit;

namespace CdcTests
{
    /// <summary>
    /// The database jobs against the SQL Server stand-in (started by .ci/run; its address, login and
    /// password come from CDC_TEST_SERVER, CDC_TEST_LOGIN and CDC_TEST_PASSWORD), with
    /// the coordinator's and the service host's stand-ins (stubs/System.Transactions, stubs/System.ServiceProcess) on MONO_PATH.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// All three names share one random suffix. xUnit builds a new instance for every test, so
        /// each test works on its own three databases.
        /// </summary>
        private readonly string _shop, _stage, _store;

        public DatabaseTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the first 8 make names that
            // need no quoting in CREATE DATABASE.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            _shop = "Shop" + suffix;
            _stage = "Stage" + suffix;
            _store = "Store" + suffix;
            // The statements go through master because the new databases do not exist yet.
            foreach (string db in new[] { _shop, _stage, _store }) Sql("master", "CREATE DATABASE " + db);
            Sql(_shop, "CREATE TABLE Customer (ID bigint NOT NULL PRIMARY KEY, Name nvarchar(50), City nvarchar(50), Note decimal(10,2))");
            new CdcDatabaseSetup(Cs(_shop)).Setup(CdcDatabaseType.TrackedDatabase);
            new CdcDatabaseSetup(Cs(_stage)).Setup(CdcDatabaseType.StagingDatabase);
            new CdcDatabaseSetup(Cs(_store)).Setup(CdcDatabaseType.StorageDatabase);
        }

        private static string Cs(string db)
        {
            // SqlClient reads "host,port" in Data Source as a port number. The server and login
            // fall back to these defaults when the variables are unset.
            return "Data Source=" + (Environment.GetEnvironmentVariable("CDC_TEST_SERVER") ?? "127.0.0.1,14330") + ";Initial Catalog=" + db +
                ";User ID=" + (Environment.GetEnvironmentVariable("CDC_TEST_LOGIN") ?? "sa") +
                ";Password=" + Environment.GetEnvironmentVariable("CDC_TEST_PASSWORD");
        }

        private static object Sql(string db, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(Cs(db)))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // Values bind by position to @p0, @p1 and so on, as in the OBJECT_ID(@p0) check.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                // ExecuteScalar returns only the first column of the first row. Statements that
                // return no rows give null, which callers ignore.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Installs tracking of the given Customer columns, as the Manager's Install step does.</summary>
        private SourceTable Install(params string[] columns)
        {
            // The table is read fresh, its chosen columns are flagged, and it is installed. It is
            // then read again so the result shows the installed state, such as IsTracked and the
            // trigger's columns.
            SourceTable table = Customer();
            foreach (string column in columns) table.Columns[column].ActivateTracking = true;
            new CdcSchemaInstaller(Cs(_shop), Cs(_stage), Cs(_store)).InstallTableTracking(table);
            return Customer();
        }

        private SourceTable Customer()
        {
            SourceSchemaFactory factory = new SourceSchemaFactory(Cs(_shop));
            factory.InitializeFactory();
            // Single throws unless exactly one table is named Customer, with the name compared
            // case-insensitively.
            return factory.CreateAllSourceTables(false).Single(t => t.TableName.Equals("Customer", StringComparison.OrdinalIgnoreCase));
        }

        private int Process()
        {
            // The result counts staged change transactions, not rows. In the first test, three
            // statements (one single insert, one four-row insert, one update) give 3.
            return new CdcProcessor(Cs(_stage), Cs(_store), Cs(_shop)).FullProcess();
        }

        /// <summary>Column name, command type and value of each stored value of a row, as the Viewer reads them.</summary>
        private string[] History(long rowId)
        {
            SourceRecordHistoryProvider provider = new SourceRecordHistoryProvider(Cs(_store));
            // Storage holds only Customer in these tests, so Keys.Single finds its key and throws
            // if there is none or more than one.
            string table = provider.GetTables().Keys.Single();
            DataTable columns = provider.GetTableColumns(table);
            return provider.GetSrcRecordHistory(new SourceRecord(table, rowId)).Rows.Cast<DataRow>()
                .Select(r => columns.Select("ID = " + r["SourceColumnId"])[0]["Name"] + " " + r["CmdType"] + " " + r["SourceFieldValue"]).ToArray();
        }

        [Fact]
        public void ChangesOfATrackedTable_MoveFromStageToStore_AndMakeTheRowsHistory()
        {
            SourceTable table = Install("ID", "Name", "City");
            Assert.True(table.IsTracked);
            // The names come back in lower case, as the history entries do.
            Assert.Equal(new[] { "id", "name", "city" }, table.GetToActivateColNames());

            Sql(_shop, "INSERT INTO Customer VALUES (1, 'Ann', 'Oslo', 1)");
            // One statement inserts four rows. The last ID, 3000000000, is beyond the int range,
            // so it exercises the bigint key.
            Sql(_shop, "INSERT INTO Customer SELECT 2, 'Bob', 'Rome', 2 UNION ALL SELECT 3, 'Cid', 'Bern', 3 UNION ALL SELECT 3000000000, 'Zoe', 'Lima', 4");
            Sql(_shop, "UPDATE Customer SET City = 'Paris' WHERE ID IN (2, 3)");
            // Three statements stage three transactions, because the four-row insert counts as
            // one.
            Assert.Equal(3L, Sql(_stage, "SELECT COUNT(*) FROM ChangeTransaction"));
            // The table's name in stage may differ in case from its identifier: its mask is the same.
            Sql(_stage, "UPDATE ChangeTransaction SET TableName = UPPER(TableName)");

            Assert.Equal(3, Process());
            Assert.Equal(0L, Sql(_stage, "SELECT COUNT(*) FROM ChangeTransaction"));
            // The update changed only City, so row 2 gets a single extra entry for city.
            Assert.Equal(new[] { "id INSERT 2", "name INSERT Bob", "city INSERT Rome", "city UPDATE Paris" }, History(2));
            Assert.Equal(new[] { "id INSERT 1", "name INSERT Ann", "city INSERT Oslo" }, History(1));
            Assert.Equal(new[] { "id INSERT 3000000000", "name INSERT Zoe", "city INSERT Lima" }, History(3000000000));
            // A row that never existed has an empty history.
            Assert.Empty(History(42));
            // Ordinals 1, 2 and 3 (ID, Name, City) set bits 0, 1 and 2 of the first byte, giving
            // 0x07.
            Assert.Equal("0x07", Sql(_store, "SELECT MAX(TrackingMask) FROM ChangeTransaction"));
            // Stage was emptied by the first run, so a second run finds nothing.
            Assert.Equal(0, Process());
        }

        [Fact]
        public void ADelete_StoresTheOldValues_AndAnUpdateOfUntrackedColumnsStoresNone()
        {
            Install("ID", "Name");
            Sql(_shop, "INSERT INTO Customer VALUES (7, 'Eve', 'Kyiv', 1)");
            // This update touches only the untracked Note and City. It is still staged and stored
            // as a transaction (the count of 3 below), but it stores no values.
            Sql(_shop, "UPDATE Customer SET Note = 2, City = 'Lviv' WHERE ID = 7");
            Sql(_shop, "DELETE FROM Customer WHERE ID = 7");
            Assert.Equal(3, Process());
            // The delete stores the old values of the tracked columns under DELETE.
            Assert.Equal(new[] { "id INSERT 7", "name INSERT Eve", "id DELETE 7", "name DELETE Eve" }, History(7));
            Assert.Equal(3L, Sql(_store, "SELECT COUNT(*) FROM ChangeTransaction"));
        }

        [Fact]
        public void InstallingATrackedTableAgain_KeepsItsStoreRows_AndTracksTheNewColumns()
        {
            Install("ID", "Name");
            // A change still staged when the table is installed again is kept, and processed after it.
            Sql(_shop, "INSERT INTO Customer VALUES (4, 'Cy', 'Oslo', 1)");
            // Row 4, staged above, is still waiting when the table is installed again with all
            // four columns.
            SourceTable table = Install("ID", "Name", "City", "Note");
            Assert.Equal(new[] { "id", "name", "city", "note" }, table.GetToActivateColNames());
            // Storage still has one SourceTable row, so the table's record is reused rather than
            // added again.
            Assert.Equal(1L, Sql(_store, "SELECT COUNT(*) FROM SourceTable"));
            // This reads the storage column names at ordinals 2 and 3 and expects name followed by
            // the newly tracked city.
            Assert.Equal("name,city", Sql(_store, "SELECT MAX(CASE OrdinalPosition WHEN 2 THEN Name END) + ',' + MAX(CASE OrdinalPosition WHEN 3 THEN Name END) FROM SourceColumn"));

            Sql(_shop, "INSERT INTO Customer VALUES (5, 'Dan', 'Riga', 12.34)");
            // Processing counts both the insert staged before the reinstall and the new one.
            Assert.Equal(2, Process());
            // Row 4 was captured by the old trigger, so only id and name are stored for it.
            Assert.Equal(new[] { "id INSERT 4", "name INSERT Cy" }, History(4));
            Assert.Contains("city INSERT Riga", History(5));
            Assert.Contains("note INSERT 12.34", History(5));
        }

        [Fact]
        public void AnInstallFailingAtItsLastScript_LeavesNoneOfItsObjectsInTheThreeDatabases()
        {
            SourceTable table = Customer();
            table.Columns["ID"].ActivateTracking = true;
            // The table's schema was read before Customer is dropped, so the install fails at its
            // final script, the trigger on the missing table. That leaves only the storage and
            // staging objects created before it to be undone.
            Sql(_shop, "DROP TABLE Customer");
            Assert.ThrowsAny<SqlException>(() => new CdcSchemaInstaller(Cs(_shop), Cs(_stage), Cs(_store)).InstallTableTracking(table));

            Assert.Equal(0L, Sql(_store, "SELECT COUNT(*) FROM SourceTable"));
            foreach (string[] dbObject in new[] { new[] { _store, "ChangedData__" }, new[] { _store, "InsertChangeDataRecord__" },
                new[] { _stage, "ins__" }, new[] { _stage, "del__" }, new[] { _stage, "IdentifyChangedData__" }, new[] { _shop, "trCDC__" } })
            {
                // Each object's name is a prefix followed by the table identifier, as in
                // "trCDC__dbo$Customer". OBJECT_ID gives SQL NULL, read here as DBNull, when the
                // object is absent.
                Assert.Equal(DBNull.Value, Sql(dbObject[0], "SELECT OBJECT_ID(@p0)", dbObject[1] + table.TableIdentifier));
            }
        }

        [Fact]
        public void AFailedLoadOfTheStoreColumns_IsDoneAgainByTheNextProcess()
        {
            Install("ID", "Name");
            Sql(_shop, "INSERT INTO Customer VALUES (4, 'Al', 'Oslo', 1)");
            // The procedure's text is saved so it can be created again after the failure.
            string selectColumns = (string)Sql(_store, "SELECT text FROM syscomments WHERE id = OBJECT_ID('SelectSourceCoulumns')");
            Sql(_store, "DROP PROCEDURE SelectSourceCoulumns");
            CdcProcessor processor = new CdcProcessor(Cs(_stage), Cs(_store), Cs(_shop));
            // Without the procedure, loading the storage columns fails, and Process throws
            // CdcProcessorException.
            Assert.Throws<CdcProcessorException>(() => processor.Process());

            Sql(_store, selectColumns);
            // The same processor succeeds once the procedure is back, so the failed load is tried
            // again rather than kept. The staged row is then processed as 1.
            Assert.Equal(1, processor.Process());
            Assert.Equal(new[] { "id INSERT 4", "name INSERT Al" }, History(4));
        }

        /// <summary>The agent, paused and stopped as its service host does it.</summary>
        private class Agent : CdcProcessorService
        {
            public void Pause() { OnPause(); }
            public new void Stop() { OnStop(); }
            /// <summary>
            /// The field is read from CdcProcessorService by name, so it must match the base
            /// class's private field exactly.
            /// </summary>
            public object Field(string name) { return typeof(CdcProcessorService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
            public void Field(string name, object value) { typeof(CdcProcessorService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, value); }
        }

        [Fact]
        public void ATimerRunQueuedBehindAPauseOrAStop_ProcessesNothing_AndEndsWithoutError()
        {
            Install("ID", "Name");
            Sql(_shop, "INSERT INTO Customer VALUES (6, 'Flo', 'Oslo', 1)");
            Agent agent = new Agent();
            // A real worker is injected, and a timer whose callback does nothing, so the test
            // calls ExecuteProcessing itself.
            agent.Field("_cdcWorker", new CdcProcessor(Cs(_stage), Cs(_store), Cs(_shop)));
            agent.Field("_cdcWorkerTimer", new Timer(state => { }));
            MethodInfo timerCallback = typeof(CdcProcessorService).GetMethod("ExecuteProcessing", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Action control in new Action[] { agent.Pause, agent.Stop })
            {
                Exception error = null;
                // The timer callback runs with null state on its own thread. Any exception,
                // including one wrapped by reflection, is kept and checked after the join.
                Thread run = new Thread(() => { try { timerCallback.Invoke(agent, new object[] { null }); } catch (Exception ex) { error = ex; } });
                // The test holds the service's lock while the run starts and blocks on it, which
                // shows as WaitSleepJoin, and then pauses or stops. When the lock is released, the
                // run must see the new state and process nothing.
                lock (agent.Field("_lockObject"))
                {
                    run.Start();
                    while (run.ThreadState != ThreadState.WaitSleepJoin) Thread.Sleep(10);
                    control();
                }
                run.Join();
                Assert.Null(error);
                // The one staged insert is still there after both the pause and the stop.
                Assert.Equal(1L, Sql(_stage, "SELECT COUNT(*) FROM ChangeTransaction"));
            }
        }

        [Fact]
        public void UninstallingTracking_DropsTheTrigger_SoChangesAreNoLongerCaptured()
        {
            SourceTable table = Install("ID", "Name");
            // Uninstalling drops the trigger, so the following insert is never staged and Process
            // returns 0.
            new CdcSchemaInstaller(Cs(_shop), Cs(_stage), Cs(_store)).UninstallTableTracking(table.TableSchema, table.TableIdentifier);
            Assert.False(Customer().IsTracked);
            Sql(_shop, "INSERT INTO Customer VALUES (9, 'Ivy', 'Oslo', 1)");
            Assert.Equal(0, Process());
        }

        [Fact]
        public void EachDatabaseIsRecognisedByItsSetup_AndAPlainOneByNone()
        {
            Assert.Equal(CdcDatabaseType.TrackedDatabase, CommonHelper.IdentifyDatabaseType(Cs(_shop)));
            Assert.Equal(CdcDatabaseType.StagingDatabase, CommonHelper.IdentifyDatabaseType(Cs(_stage)));
            Assert.Equal(CdcDatabaseType.StorageDatabase, CommonHelper.IdentifyDatabaseType(Cs(_store)));
            // master has had none of the setups, so it is recognised as None.
            Assert.Equal(CdcDatabaseType.None, CommonHelper.IdentifyDatabaseType(Cs("master")));
            // A second setup of an already set-up storage database fails with a SqlException.
            Assert.Throws<SqlException>(() => new CdcDatabaseSetup(Cs(_store)).Setup(CdcDatabaseType.StorageDatabase));
        }

        [Fact]
        public void AChangeOfATableMissingFromTheStore_StopsProcessing_AndStaysStaged()
        {
            Install("ID", "Name");
            // With the table's record removed from storage, the staged change points to an unknown
            // table. Processing throws MissingInformationException and leaves the change staged.
            Sql(_store, "DELETE FROM SourceColumn");
            Sql(_store, "DELETE FROM SourceTable");
            Sql(_shop, "INSERT INTO Customer VALUES (4, 'Al', 'Oslo', 1)");
            Assert.Throws<MissingInformationException>(() => Process());
            Assert.Equal(1L, Sql(_stage, "SELECT COUNT(*) FROM ChangeTransaction"));
        }
    }
}
