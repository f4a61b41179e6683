using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Com.PelreNia.ChangeDataCapture
{
    /// <summary>
    /// Helpers shared by the Manager, the schema installer and the processor.
    /// </summary>
    public static class CommonHelper
    {
        private const string REG_ROOT_KEY = "Software\\PelreNia\\";

        /// <summary>
        /// Objects that only a database set up as stage, store or tracked holds.
        /// </summary>
        private const string SQL_IDENTIFY_DATABASE = "SELECT OBJECT_ID(@stage), OBJECT_ID(@store), OBJECT_ID(@tracked)";

        /// <summary>
        /// The end of this build's trial.
        /// </summary>
        public static readonly DateTime ExpiryDate = new DateTime(2013, 6, 30);

        /// <summary>
        /// Integer types, the only ones a source row id can be kept in.
        /// </summary>
        public static readonly ICollection<string> AllowedPrimaryKeyTypes =
            new HashSet<string>(new[] { "tinyint", "smallint", "int", "bigint" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Types a capture trigger can't copy into the stage tables.
        /// </summary>
        public static readonly ICollection<string> NotTrackableTypes =
            new HashSet<string>(new[] { "text", "ntext", "image", "xml", "timestamp", "rowversion", "geography", "geometry", "hierarchyid" },
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns HKEY_CURRENT_USER\Software\PelreNia\path, created when writable, null when absent
        /// and read-only.
        /// </summary>
        public static RegistryKey GetRegUserKey(string path, bool writable)
        {
            if (writable)
            {
                return Registry.CurrentUser.CreateSubKey(REG_ROOT_KEY + path);
            }
            return Registry.CurrentUser.OpenSubKey(REG_ROOT_KEY + path, false);
        }

        public static CdcDatabaseType IdentifyDatabaseType(string connStr)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = new SqlCommand(SQL_IDENTIFY_DATABASE, conn))
            {
                cmd.Parameters.AddWithValue("@stage", "dbo.SelectChangeTransactions");
                cmd.Parameters.AddWithValue("@store", "dbo.SelectChangeHistory");
                cmd.Parameters.AddWithValue("@tracked", "dbo.CdcIsUpdated");
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    if (!reader.IsDBNull(0)) return CdcDatabaseType.StagingDatabase;
                    if (!reader.IsDBNull(1)) return CdcDatabaseType.StorageDatabase;
                    if (!reader.IsDBNull(2)) return CdcDatabaseType.TrackedDatabase;
                }
            }
            return CdcDatabaseType.None;
        }

        public static SqlServerVersion GetServerVersion(string connStr)
        {
            string version;
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))", conn))
            {
                conn.Open();
                version = (string)cmd.ExecuteScalar();
            }
            string[] parts = version.Split('.');
            int major = int.Parse(parts[0]);
            int minor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            switch (major)
            {
                case 8: return SqlServerVersion.SqlServer2000;
                case 9: return SqlServerVersion.SqlServer2005;
                case 10: return minor >= 50 ? SqlServerVersion.SqlServer2008R2 : SqlServerVersion.SqlServer2008;
                case 11: return SqlServerVersion.SqlServer2012;
                case 12: return SqlServerVersion.SqlServer2014;
                case 13: return SqlServerVersion.SqlServer2016;
                case 14: return SqlServerVersion.SqlServer2017;
                case 15: return SqlServerVersion.SqlServer2019;
                default: return major < 8 ? SqlServerVersion.SqlServer2000 : SqlServerVersion.SqlServer2022;
            }
        }

        /// <summary>
        /// Splits a script into batches on the lines that hold only GO.
        /// </summary>
        public static string[] SplitSqlBatches(string script)
        {
            return Regex.Split(script, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        public static void ExecuteBatchArray(string[] batches, SqlCommand cmd)
        {
            foreach (string batch in batches)
            {
                if (batch.Trim().Length > 0)
                {
                    cmd.CommandText = batch;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 0x and two hex digits a byte, byte i holding bits 8i..8i+7 with the lowest bit first,
        /// the layout of COLUMNS_UPDATED().
        /// </summary>
        public static string ConvertToHexadecimal(BitArray bits)
        {
            byte[] bytes = new byte[Math.Max(1, (bits.Length + 7) / 8)];
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    bytes[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            StringBuilder hex = new StringBuilder("0x", 2 + bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }
    }

    public enum CdcDatabaseType
    {
        None,
        TrackedDatabase,
        StagingDatabase,
        StorageDatabase
    }

    public enum SqlServerVersion
    {
        SqlServer2000,
        SqlServer2005,
        SqlServer2008,
        SqlServer2008R2,
        SqlServer2012,
        SqlServer2014,
        SqlServer2016,
        SqlServer2017,
        SqlServer2019,
        SqlServer2022
    }

    /// <summary>
    /// A list of strings whose Contains ignores case.
    /// </summary>
    public class CaseInsensitiveList : List<string>
    {
        public new bool Contains(string item)
        {
            return Exists(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase));
        }
    }

    public enum AsyncWorkProgressType
    {
        ListViewItemUpdate,
        AgentServiceStatusIconUpdate,
        UserFeedback
    }

    /// <summary>
    /// The payload of a background worker's progress report.
    /// </summary>
    public class AsyncWorkProgressState
    {
        private readonly AsyncWorkProgressType _type;
        private readonly object[] _stateValue;

        public AsyncWorkProgressState(AsyncWorkProgressType type, params object[] stateValue)
        {
            _type = type;
            _stateValue = stateValue;
        }

        public AsyncWorkProgressType Type
        {
            get { return _type; }
        }

        public object[] StateValue
        {
            get { return _stateValue; }
        }
    }
}
