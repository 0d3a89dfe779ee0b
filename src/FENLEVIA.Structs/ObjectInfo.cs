/*
 * Holds a table's schema name, table name, display name and object id, which are fixed once
 * constructed, together with an integrity clause and a where clause that can be replaced later.
 * Being a value type, it is copied on assignment, so setting a clause on a copy leaves the
 * original unchanged.
 */
using System;

namespace FENLEVIA.Structs
{
	/// <summary>
	/// Identifies the table a button collection shows and the clauses that filter it.
	/// Saved with the work area, so it stays serializable.
	/// </summary>
	[Serializable]
	public struct ObjectInfo
	{
		#region Declares
		private string _schemaName;
		private string _tableName;
		private string _displayName;
		private string _integrityClause;
		private string _whereClause;
		private int _objectId;
		#endregion

		#region Constructor
		/// <summary>
		/// No argument is checked, so null strings are stored as given.
		/// </summary>
		public ObjectInfo(string schemaName, string tableName, string displayName, string integrityClause, string whereClause, int objectId)
		{
			_schemaName = schemaName;
			_tableName = tableName;
			_displayName = displayName;
			_integrityClause = integrityClause;
			_whereClause = whereClause;
			_objectId = objectId;
		}
		#endregion

		#region Properties
		public string SchemaName
		{
			get { return _schemaName; }
		}
		public string TableName
		{
			get { return _tableName; }
		}
		public string DisplayName
		{
			get { return _displayName; }
		}
		public string IntegrityClause
		{
			get { return _integrityClause; }
			set { _integrityClause = value; }
		}
		public string WhereClause
		{
			get { return _whereClause; }
			set { _whereClause = value; }
		}
		public int ObjectId
		{
			get { return _objectId; }
		}
		#endregion
	}
}
