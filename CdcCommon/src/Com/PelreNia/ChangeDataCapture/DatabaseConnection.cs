using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace Com.PelreNia.ChangeDataCapture
{
  public partial class DatabaseConnection : Form
  {
      /// <summary>
      /// The root registry key where CDC Manager settings are stored
      /// </summary>
      private static string CDC_MANAGER_REG_KEY = "CdcManager";
      private Dictionary<string, string> _dbServerHistory;

      private Thread _sqlConnTesterThread;
      private delegate void TestFinalizerInvoker(int reqId, object result);   // background tester thread finishes the test on UI thread through this delegate

      private const string SQL_SELECT_DATABASES = "select name from master.dbo.sysdatabases";

      /// <summary>
      /// EnableDisableUIControls sets the controls only for NotTested, Testing and Tested.
      /// </summary>
      private enum UiContextState { NotTested = 0, Testing = 1, Tested = 2, Connected = 3, Closed = 4 };
      private UiContextState _contextStatus;

      private SqlConnectionStringBuilder _connectionBuilder;

      public SqlConnectionStringBuilder TestedConnection
      {
          get { return _connectionBuilder; }
      }

      private int _sqlTestRequestId = 0;
      private readonly object _sqlTestRequestLock = new object();

      public DatabaseConnection()
      {
          InitializeComponent();

          _contextStatus = UiContextState.NotTested;
          _dbServerHistory = new Dictionary<string, string>();
          // Callers see Cancel unless uxConnect_Click sets OK.
          DialogResult = System.Windows.Forms.DialogResult.Cancel;
          uxAuthentication.SelectedIndex = 0;     // windows authentication used by default

          FillDbServersHistory();
          EnableDisableUIControls();
      }



      /// <summary>
      /// Loads user database server history form the registry.
      /// </summary>
      private void FillDbServersHistory()
      {
          RegistryKey subkey = CommonHelper.GetRegUserKey(CDC_MANAGER_REG_KEY + "\\DbServersHistory", false);

          if (subkey != null)
          {
              foreach (string server in subkey.GetValueNames())
              {
                  _dbServerHistory.Add(server, (string) subkey.GetValue(server));
                  uxServerName.Items.Add(server);
              }

              subkey.Close();
          }

      }


      /// <summary>
      /// Called every time when the user interface changes which invalidates previous test results.
      /// The user must test the new settings again.
      /// </summary>
      private void FormDataChanged()
      {
          _contextStatus = UiContextState.NotTested;
          uxDatabaseName.SelectedIndex = -1;
          EnableDisableUIControls();
      }



      /// <summary>
      /// Method creates sql connection string builder instance and initializes it with settings taken
      /// from the user interface controls. No database connection is openned i.e. no testing is done.
      /// </summary>
      private SqlConnectionStringBuilder BuildConnection()
      {
          SqlConnectionStringBuilder cb = new SqlConnectionStringBuilder();
          // Seconds. This bounds how long the background thread waits in Open.
          cb.ConnectTimeout = 5;
          cb.DataSource = uxServerName.Text;
          cb.InitialCatalog = uxDatabaseName.Text;

          if (uxAuthentication.SelectedIndex == 0)
          {
              cb.IntegratedSecurity = true;
          }
          else
          {
              cb.IntegratedSecurity = false;
              cb.UserID = uxLogin.Text;
              cb.Password = uxPassword.Text;
          }

          return cb;
      }


      /// <summary>
      /// Starts asychronous testing of sql database. Background tester thread takes over the _connection object and
      /// calls FinishAsyncSqlConnTest method on user-interface thread when it finishes the testing.
      /// All controls in the user interface are disabled during the test. The user interface can not request
      /// another asynchronous test while "testing" is in progress.
      /// </summary>
      private void PerformAsyncSqlConnTest()
      {
          _contextStatus = UiContextState.Testing;
          // Clearing the items also clears the database selection, so BuildConnection runs with an
          // empty database name and the test connects without an initial catalog.
          uxDatabaseName.Items.Clear();
          EnableDisableUIControls();

          _sqlConnTesterThread = new Thread(new ParameterizedThreadStart(TestSqlConnection));
          // The background thread gets the builder as its argument, so a Cancel that clears
          // _connectionBuilder does not reach it.
          _connectionBuilder = BuildConnection();
          _sqlConnTesterThread.Start(_connectionBuilder);
      }



      /// <summary>
      /// Runs on the background thread and tries to open a connection with the settings in the connection builder,
      /// which tells us if the connection to the sql database server can be established.
      /// Any exception thrown while opening the connection becomes the test result and is reported
      /// on UI thread by method FinishAsyncSqlConnTest.
      /// </summary>
      private void TestSqlConnection(object connectionBuilder)
      {
          int reqId;

          // Each test takes the next request number. A result is applied only while its number is
          // still the latest, so a Cancel that bumps the counter makes a running test's result be
          // dropped. For example, the test takes 1, Cancel sets 2, and the result tagged 1 is
          // ignored.
          lock (_sqlTestRequestLock)
          {
              reqId = _sqlTestRequestId + 1;
              _sqlTestRequestId = reqId;
          }

          // The result is either this builder on success or the exception on failure.
          // FinishAsyncSqlConnTest tells them apart by type.
          object testResult = connectionBuilder;
          SqlConnection connection = new SqlConnection(((SqlConnectionStringBuilder) testResult).ConnectionString);

          try
          {
              connection.Open();
          }
          catch (Exception ex)
          {
              testResult = ex;      // result is indication of connection fail (this case is not handled here)
          }
          finally
          {
              // Runs whether or not Open succeeded. The test only proves a connection can be
              // opened and keeps nothing open.
              connection.Close();
          }

          // if connection is still in testing state then finish it
          if (_contextStatus == UiContextState.Testing)
          {
              BeginInvoke(new TestFinalizerInvoker(FinishAsyncSqlConnTest), reqId, testResult);
          }
      }

      /// <summary>
      /// Performed on the foreground thread. Saves values from the connection object to UI controls.
      /// Called by the background thread which does the testing of the connection.
      /// Finishes testing with final or intermediate (because of fail) outcome.
      /// </summary>
      private void FinishAsyncSqlConnTest(int reqId, object result)
      {
          lock (_sqlTestRequestLock)
          {
              // A stale result from a cancelled or superseded test is discarded without touching
              // the state or the controls.
              if (reqId != _sqlTestRequestId)
              {
                  return;
              }

              if (result is SqlConnectionStringBuilder)
              {
                  // This must be set before PopulateDatabaseList, because selecting the default
                  // database fires uxDatabaseName_SelectedIndexChanged, which writes
                  // InitialCatalog into this builder.
                  _connectionBuilder = (SqlConnectionStringBuilder)result;
                  try
                  {
                      PopulateDatabaseList();
                      _contextStatus = UiContextState.Tested;   // final state enables Connect button
                  }
                  catch (SqlException ex)   // the databases could not be listed: the test failed
                  {
                      result = ex;
                      _connectionBuilder = null;
                      _contextStatus = UiContextState.NotTested;
                  }
              }
              else
              {
                  _connectionBuilder = null;
                  _contextStatus = UiContextState.NotTested;
              }
          }

          // This runs after the lock is released, so the lock is not held while the modal message
          // box waits.
          if (_connectionBuilder == null)  // no connection was established, tell the user why
          {
              MessageBox.Show("Connaction failed." + Environment.NewLine + Environment.NewLine + ((Exception)result).Message,
                              "Connection failed.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
          }

          EnableDisableUIControls();        // refresh user controls enabled/disabled state
      }

      /// <summary>
      /// Connection to an available database has been established, list all available databases
      /// and select the database last used on the server as default selection.
      /// </summary>
      private void PopulateDatabaseList()
      {
          string defaultDb = "";

          // Lookup uses the server text exactly as typed, and the default Dictionary comparer is
          // case-sensitive.
          if (_dbServerHistory.ContainsKey(_connectionBuilder.DataSource))
          {
              defaultDb = _dbServerHistory[_connectionBuilder.DataSource];
          }

          // A second connection is opened on the UI thread with the builder that was just tested,
          // so the same 5 second timeout applies.
          using (SqlConnection conn = new SqlConnection(_connectionBuilder.ConnectionString))
          {
              SqlCommand cmd = new SqlCommand(SQL_SELECT_DATABASES, conn);
              conn.Open();
              SqlDataReader reader = cmd.ExecuteReader();

              while (reader.Read())
              {
                  string dbName = reader.GetString(0);
                  uxDatabaseName.Items.Add(dbName);

                  if (dbName == defaultDb)
                  {
                      // If a name matches the history, this sets InitialCatalog through the
                      // SelectedIndexChanged handler and enables Connect.
                      uxDatabaseName.SelectedIndex =  uxDatabaseName.Items.Count - 1;
                  }
              }
          }

      }

      
      /// <summary>
      /// Called on UI thread every time an event related to user interface state occurs.
      /// Provides a better control over of user interface state.
      /// Default state disables all controls except for the Test button and Cancel button.
      /// When the connection seems to be valid the list of databases plus the Connect button
      /// are enabled.
      /// </summary>
      private void EnableDisableUIControls()
      {
          // Connected and Closed are not handled here, so in those states the controls keep their
          // last settings.
          if (_contextStatus == UiContextState.Tested)    // connection appears to work
          {
              uxServerName.Enabled = true;
              uxAuthentication.Enabled = true;

              if (uxAuthentication.SelectedIndex == 0)    // Windows authentication mode has none inputs
              {
                  uxLogin.Enabled = false;
                  uxPassword.Enabled = false;
              }
              else
              {
                  uxLogin.Enabled = true;
                  uxPassword.Enabled = true;
              }

              uxDatabaseName.Enabled = true;

              if (uxDatabaseName.SelectedIndex > -1)
              {
                  uxConnect.Enabled = true;
              }
              else
              {
                  uxConnect.Enabled = false;
              }

              uxCancel.Enabled = true;
              uxTestConnection.Enabled = false;         // already tested
          }

          if (_contextStatus == UiContextState.NotTested) // not tested or tests failed
          {
              uxServerName.Enabled = true;
              uxAuthentication.Enabled = true;

              if (uxAuthentication.SelectedIndex == 0)  // Windows authentication mode has none inputs
              {
                  uxLogin.Enabled = false;
                  uxPassword.Enabled = false;
              }
              else
              {
                  uxLogin.Enabled = true;
                  uxPassword.Enabled = true;
              }

              uxDatabaseName.Enabled = false;
              uxConnect.Enabled = false;
              uxCancel.Enabled = true;
              uxTestConnection.Enabled = true;
          }

          if (_contextStatus == UiContextState.Testing)   // testing in progress
          {
              uxServerName.Enabled = false;
              uxAuthentication.Enabled = false;
              uxLogin.Enabled = false;
              uxPassword.Enabled = false;
              uxDatabaseName.Enabled = false;
              uxConnect.Enabled = false;
              uxCancel.Enabled = true;
              uxTestConnection.Enabled = false;
          }
      }

      /// <summary>
      /// Saves the database server and the selected database for future reference to registry under current user key.
      /// </summary>
      private void SaveConnectionToRegistry()
      {
          RegistryKey subkey = CommonHelper.GetRegUserKey(CDC_MANAGER_REG_KEY + "\\DbServersHistory", true);

          if (subkey != null)
          {
              // The value name is the server and the data is the database, so each server keeps
              // one entry and a new choice overwrites it.
              subkey.SetValue(_connectionBuilder.DataSource, _connectionBuilder.InitialCatalog);
              subkey.Close();
          }
      }


      // User interface event handlers
      
      private void uxCancel_Click(object sender, EventArgs e)
      {
          _connectionBuilder = null;

          // Cancel during a test only abandons the test and keeps the dialog open. A second Cancel
          // closes it.
          if (_contextStatus == UiContextState.Testing)     // in progress, invalidate and disable controls
          {
              lock (_sqlTestRequestLock)
              {
                  _sqlTestRequestId = _sqlTestRequestId + 1;
              }

              _contextStatus = UiContextState.NotTested;
              EnableDisableUIControls();
          }
          else
          {
              Close();
          }
      }

      private void uxTestConnection_Click(object sender, EventArgs e)
      {
          if (string.IsNullOrEmpty(uxServerName.Text))    // test with no input is useless
          {
              MessageBox.Show("No server name has been entered.", "Server name",
                  System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
          }
          else
          {
              PerformAsyncSqlConnTest();
          }
      }

      private void uxConnect_Click(object sender, EventArgs e)
      {
          // This must be set before Close, because DatabaseConnection_FormClosed clears
          // TestedConnection for any other state.
          _contextStatus = UiContextState.Connected;
          DialogResult = System.Windows.Forms.DialogResult.OK;

          SaveConnectionToRegistry();
          Close();
      }
      
      private void uxDatabaseName_SelectedIndexChanged(object sender, EventArgs e)
      {
          // When the selection is cleared (index -1), the builder is left alone. It can be null
          // then, after a failed test or a Cancel.
          if (uxDatabaseName.SelectedIndex > -1)
          {
              _connectionBuilder.InitialCatalog = uxDatabaseName.SelectedItem.ToString();
          }

          EnableDisableUIControls();
      }

      private void uxAuthentication_SelectedIndexChanged(object sender, EventArgs e)
      {
          if (uxAuthentication.SelectedIndex == 0)
          {
              // Login and password are not used by BuildConnection when index 0 is selected.
              uxLogin.Text = "";
              uxPassword.Text = "";
          }

          FormDataChanged();
      }
      
      private void uxServerName_TextChanged(object sender, EventArgs e)
      {
          FormDataChanged();
      }

      private void uxLogin_SelectedIndexChanged(object sender, EventArgs e)
      {
          FormDataChanged();
      }
      
      private void uxLogin_TextChanged(object sender, EventArgs e)
      {
          FormDataChanged();
      }

      private void uxPassword_TextChanged(object sender, EventArgs e)
      {
          FormDataChanged();
      }

      private void DatabaseConnection_FormClosed(object sender, FormClosedEventArgs e)
      {
          // TestedConnection is non-null after closing only when the user confirmed with Connect.
          if (_contextStatus != UiContextState.Connected)
          {
              _connectionBuilder = null;
          }

          _contextStatus = UiContextState.Closed;
      }

      private void uxServerName_KeyDown(object sender, KeyEventArgs e)
      {
          if (e.KeyCode == Keys.Space)  // spaces are not accepted in the server name
          {
              e.SuppressKeyPress = true;
          }
      }
  }
}
