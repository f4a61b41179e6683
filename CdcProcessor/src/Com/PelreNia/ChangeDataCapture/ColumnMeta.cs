using System;

namespace Com.PelreNia.ChangeDataCapture {
	/// <summary>
	/// Contains information about column indexes in collection of columns.
	/// </summary>
	public struct ColumnMeta {
		/// <summary>
		/// Name of column.
		/// </summary>
		public string colName;
		/// <summary>
		/// Column's index in collection of isChanged__{colName} columns.
		/// </summary>
		public int diffColIdx;
		/// <summary>
		/// Column's index in collection of del__{colName} columns.
		/// </summary>
		public int delColIdx;
		/// <summary>
		/// Column's index in collection of ins__{colName} columns.
		/// </summary>
		public int insColIdx;

		/// <summary>
		/// Creates new instance of ColumnMeta struct.
		/// </summary>
		/// <param name="diffIdx">Index of isChanged__{colName} column in the container.</param>
		/// <param name="delIdx">Index of del__{colName} column in the container.</param>
		/// <param name="insIdx">Index of ins__{colName} column in the container.</param>
		/// <param name="name">Name of the column.</param>
		/// <exception cref="ArgumentOutOfRangeException">When any index value   parameter is lesser than 1.</exception>
		/// <exception cref="ArgumentException">When name parameter is null or empty.</exception>
		public
			ColumnMeta(int diffIdx, int delIdx, int insIdx, string name) {
			// Ordinals start at 1 here because ordinal 0 of the change-state result is taken by a
			// non-state column, so 0 or below would point at the wrong column.
			if(diffIdx < 1) {
				throw new ArgumentOutOfRangeException("The diffIdx argument must be grater than 0");
			}
			if(delIdx < 1) {
				throw new ArgumentOutOfRangeException("The delIdx argument must be grater than 0");
			}
			if(insIdx < 1) {
				throw new ArgumentOutOfRangeException("The insIdx argument must be grater than 0");
			}
			// The name is the lookup key into the monitored column map for the table, so an empty
			// name could never match a tracked column.
			if(string.IsNullOrEmpty(name)) {
				throw new ArgumentException("The name argument cannot be null or empty.");
			}
			// All fields are set only after every check passes, so a thrown constructor never
			// leaves a half-filled value.
			colName = name;
			diffColIdx = diffIdx;
			delColIdx = delIdx;
			insColIdx = insIdx;
		}
	}
}
