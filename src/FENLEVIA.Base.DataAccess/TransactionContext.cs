/*
 * Holds one SQL Server connection and an optional transaction in three states: no context, a
 * connection context without a transaction, and a transaction context. The moniker given to the
 * Begin call that creates a context owns it, and later Begin calls under other names leave it
 * untouched. Commit acts only under the owning moniker. A rollback under another moniker is
 * recorded and turns the owner's Commit into a rollback. Finishing the owner's context closes the
 * connection and returns to no context.
 */
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace FENLEVIA.Base.DataAccess
{
  #region TransactionContext Class
  public class TransactionContext
  {
    #region Member Variables

    /// <summary>
    /// Non-null exactly in a transaction context; when the transaction was begun from no context,
    /// its connection is reachable only through this field, with _sqlConnection left null.
    /// </summary>
    private SqlTransaction    _sqlTransaction        = null;
    private SqlConnection     _sqlConnection         = null;
    private string            _transactionMoniker    = null;
    private string            _connectionMoniker     = null;
    /// <summary>
    /// Holds the moniker of an inner rollback, or is empty when there is none. Each path that
    /// begins a context from none sets it to empty, so Commit can read its Length.
    /// </summary>
    private string            _rolledBackInnerTransaction = null;
    private string            _databaseConnectionString;
    
    #endregion
    
    #region Properties

    public SqlConnection Connection
    {
      get { return _sqlConnection; }
    }

    public SqlTransaction Transaction
    {
      get { return _sqlTransaction; }
    }
    
    private bool HasNoContext
    {
      get { return (_sqlTransaction == null && _sqlConnection == null); }
    }
    
    public bool IsTransactionContext
    {
      get { return (_sqlTransaction != null); }
    }
    
    public bool IsConnectionContext
    {
      get { return (_sqlTransaction == null && _sqlConnection != null); }
    }
    
    #endregion
    
    #region Constructor

    public TransactionContext(string dbConnectionString)
    {
      _databaseConnectionString = dbConnectionString;
    }
    
    
    #endregion
    
    #region Methods

    /// <summary>
    /// From no context, opens a new connection and begins the transaction on it; from a connection
    /// context, begins the transaction on that connection; in a transaction context, does nothing.
    /// </summary>
    public void BeginTransactionContext(string transactionMoniker, IsolationLevel transactionIsolationLevel)
    {
      if (HasNoContext)
      {
        SqlConnection conn = new SqlConnection(_databaseConnectionString);
        conn.Open();
        _sqlTransaction = conn.BeginTransaction(transactionIsolationLevel);
        _transactionMoniker = transactionMoniker;
        _sqlConnection = null;
        _connectionMoniker = null;
        _rolledBackInnerTransaction = string.Empty;
      }
      else if (IsConnectionContext)
      {
        _sqlTransaction = _sqlConnection.BeginTransaction(transactionIsolationLevel);
        _transactionMoniker = transactionMoniker;
      }
    }
    
    /// <summary>
    /// With refreshContext set, under a lock on this instance, a connection context's connection is
    /// closed and replaced by a freshly opened one before the transaction begins, while an existing
    /// transaction context is still left untouched.
    /// </summary>
    public void BeginTransactionContext(string transactionMoniker, IsolationLevel transactionIsolationLevel, bool refreshContext)
    {
      if (refreshContext)
      {
        lock (this)
        {
          if (IsConnectionContext)
          {
            if (_sqlConnection.State != ConnectionState.Closed)
              _sqlConnection.Close();

            _sqlConnection = new SqlConnection(_databaseConnectionString);
            _sqlConnection.Open();
            _sqlTransaction = _sqlConnection.BeginTransaction(transactionIsolationLevel);
            _transactionMoniker = transactionMoniker;
          }
          else if (HasNoContext)
          {
            SqlConnection conn = new SqlConnection(_databaseConnectionString);
            conn.Open();
            _sqlTransaction = conn.BeginTransaction(transactionIsolationLevel);
            _transactionMoniker = transactionMoniker;
            if (_sqlConnection != null)
              _sqlConnection = null;
            _connectionMoniker = null;
            _rolledBackInnerTransaction = string.Empty;
          }
        }
      }
      else
      {
        BeginTransactionContext(transactionMoniker, transactionIsolationLevel);
      }

    }

    /// <summary>
    /// Acts only from no context; in any other state the call is ignored.
    /// </summary>
    public void BeginConnectionContext(string connectionMoniker)
    {
      if (HasNoContext)
      {
        _sqlConnection = new SqlConnection(_databaseConnectionString);
        _sqlConnection.ConnectionString = _databaseConnectionString;
        _sqlConnection.Open();
        _connectionMoniker = connectionMoniker;
        _sqlTransaction = null;
        _transactionMoniker = null;
        _rolledBackInnerTransaction = string.Empty;
      }

    }
    
    /// <summary>
    /// Example: owner A begins, an inner Rollback("B") records B, and Commit("A") then rolls back
    /// the whole transaction instead and clears the record.
    /// </summary>
    public void Commit(string contextMoniker)
    {
      if (IsTransactionContext && _transactionMoniker == contextMoniker)
      {
        if (_rolledBackInnerTransaction.Length > 0)
        {
          Rollback(contextMoniker);
          _rolledBackInnerTransaction = string.Empty;
          return;
        }
        
        SqlConnection conn = null;
        try
        {
          if (_sqlTransaction != null)
          {
            // Captured before Commit because a completed SqlTransaction's Connection is null, so
            // this reference is what gets closed and disposed below.
            conn = _sqlTransaction.Connection;
            _sqlTransaction.Commit();
          }
        }
        finally
        {
          if (_sqlTransaction.Connection != null)
            _sqlTransaction.Connection.Close();

          _sqlTransaction = null;
          _transactionMoniker = string.Empty;
          
          // A transaction begun from no context owns conn; one begun on a connection context
          // closes and disposes that connection, ending both contexts.
          if (_sqlConnection == null)
          {
            if (conn != null)
            {
              conn.Close();
              conn.Dispose();
              conn = null;
            }
          }
          else
          {
            if (_sqlConnection.State != ConnectionState.Closed)
            {
              _sqlConnection.Close();
            }
            _sqlConnection.Dispose();
            _sqlConnection = null;
          }
        }
      }
      else if (IsConnectionContext && _connectionMoniker == contextMoniker)
      {
        if (_sqlConnection != null)
        {
          _sqlConnection.Close();
          _sqlConnection.Dispose();
          _sqlConnection = null;
        }
      }
    }
    
    /// <summary>
    /// A matching transaction moniker rolls back and closes the connection, while a different one
    /// is only recorded. A connection context is closed whatever the moniker, and every exception
    /// is discarded, so Rollback never throws.
    /// </summary>
    public void Rollback(string contextMoniker)
    {
      try
      {
        if (IsTransactionContext)
        {
          if (_transactionMoniker == contextMoniker)
          {
            if (_sqlTransaction != null)
            {
              SqlConnection conn = _sqlTransaction.Connection;
              _sqlTransaction.Rollback();
              _sqlTransaction = null;
              if (_sqlConnection == null)
              {
                conn.Close();
                conn.Dispose();
              }
              else
              {
                _sqlConnection.Close();
                _sqlConnection.Dispose();
                _sqlConnection = null;
              }
            }
          }
          else
          {
            _rolledBackInnerTransaction = contextMoniker;
          }
        }
        else if (IsConnectionContext)
        {
          if (_sqlConnection != null)
          {
            _sqlConnection.Close();
            _sqlConnection.Dispose();
            _sqlConnection = null;
          }
        }
      }
      catch {}
    }

    #endregion   
  }
  #endregion
}
