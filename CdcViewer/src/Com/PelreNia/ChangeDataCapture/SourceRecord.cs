/*
 * Immutable pair of a tracked table name and a row id, which GetSrcRecordHistory resolves to a
 * table id to fetch that row's change history.
 */
namespace Com.PelreNia.ChangeDataCapture {
    internal class SourceRecord {
        private readonly long _sourceRowId;
        public long SourceRowId {
            get { return this._sourceRowId; }
        }

        private readonly string _sourceTableName;
        public string SourceTableName {
            get { return this._sourceTableName; }
        }

        /// <summary>
        /// Values are stored unchecked; an untracked table name is rejected only later, by
        /// GetSrcRecordHistory.
        /// </summary>
        public SourceRecord(string sourceTableName, long sourceRowId) {
            this._sourceRowId = sourceRowId;
            this._sourceTableName = sourceTableName;
        }
    }
}
