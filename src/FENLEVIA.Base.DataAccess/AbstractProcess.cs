/*
 * Base class for data-access classes, built on Enterprise Library's SqlDatabase, that keeps one
 * TransactionContext which subclasses start, commit or roll back. The overloads without a moniker
 * name the context after the calling method, read from the stack, so a method that starts a
 * context this way must also commit or roll it back itself for the monikers to match. Helpers also
 * build SqlParameters that send DBNull for empty strings and DateTime.MinValue.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace FENLEVIA.Base.DataAccess
{
  #region AbstractProcess Class

  public abstract class AbstractProcess : SqlDatabase 
  {
    #region Member Variables

    private const IsolationLevel defaultIsolationLevel = IsolationLevel.RepeatableRead;
    /// <summary>
    /// Shared by every Start, Commit and Rollback call on this instance; null until a Start method
    /// runs, and each Start call replaces it with a new TransactionContext on ConnectionString.
    /// </summary>
    private TransactionContext transactionContext = null;

    #endregion // Member Variables
    
    #region Constructors
    public AbstractProcess(string connectionString) : base(connectionString) {}
    #endregion // Constructors

    #region Connection/Transaction Context
    /// <summary>
    /// Returns the generated moniker so the caller can pass it to the moniker overloads later.
    /// </summary>
    protected string StartConnectionContext()
    {
      string contextMoniker = getMoniker();
      StartConnectionContext(contextMoniker);
      return contextMoniker;
    }
    
    protected void StartConnectionContext(string contextMoniker)
    {
      transactionContext = new TransactionContext(ConnectionString);
      transactionContext.BeginConnectionContext(contextMoniker);
    }
    
    protected string StartTransactionContext()
    {
      string contextMoniker = getMoniker();
      StartTransactionContext(contextMoniker, IsolationLevel.RepeatableRead);
      return contextMoniker;
    }

    protected string StartTransactionContext(IsolationLevel isolationLevel)
    {
      string contextMoniker = getMoniker();
      StartTransactionContext(contextMoniker, isolationLevel);
      return contextMoniker;
    }
    
    protected void StartTransactionContext(string contextMoniker)
    {
      StartTransactionContext(contextMoniker, IsolationLevel.RepeatableRead);
    }

    protected void StartTransactionContext(string contextMoniker, IsolationLevel isolationLevel)
    {
      transactionContext = new TransactionContext(ConnectionString);
      transactionContext.BeginTransactionContext(contextMoniker, isolationLevel);
    }
    
    /// <summary>
    /// Example: a context started by StartTransactionContext() inside Ns.OrderProcess.Save must be
    /// committed from Save itself; called from a helper, the moniker is the helper's name, and
    /// Commit then does nothing.
    /// </summary>
    protected string CommitTransactionContext()
    {
      string contextMoniker = getMoniker();
      CommitTransactionContext(contextMoniker);
      return contextMoniker;
    }
    
    protected void CommitTransactionContext(string contextMoniker)
    {
      if (transactionContext != null)
        transactionContext.Commit(contextMoniker);
    }
    
    protected string RollbackTransactionContext()
    {
      string contextMoniker = getMoniker();
      RollbackTransactionContext(contextMoniker);
      return contextMoniker;
    }
    
    protected void RollbackTransactionContext(string contextMoniker)
    {
      if (transactionContext != null)
        transactionContext.Rollback(contextMoniker);
    }
    
    protected bool IsTransactionContext
    {
      get { return (transactionContext != null) && transactionContext.IsTransactionContext; }
    }
    
    protected bool IsConnectionContext
    {
      get { return (transactionContext != null) && transactionContext.IsConnectionContext; }
    }
    
    /// <summary>
    /// Frame 0 is getMoniker, frame 1 the parameterless Start, Commit or Rollback wrapper, and
    /// frame 2 the subclass method that called it, so this works only when called directly from
    /// those wrappers.
    /// </summary>
    private string getMoniker()
    {
      // Get a Stack of the Current Thread.
      StackTrace currentStack = new StackTrace();
      // Get the Frame of the Calling Method.
      StackFrame callingFrame = currentStack.GetFrame(2);
      // Return the Namespace and Class names of the calling Method along with it's MethodName.
      // If nested, we are interested in the namespace and class of the calling code, not the called code if using anonymous code!
      return callingFrame.GetMethod().DeclaringType.FullName + "." + callingFrame.GetMethod().Name;
    }
    #endregion

    #region Write a DataRow as XML
    /// <summary>
    /// Imports entityData into the DataSet table of the same name, then recurses through every
    /// child relation so the row's whole descendant tree is copied; entityDataSet must already hold
    /// a table named like each table reached.
    /// </summary>
    private void BuildXml(ref DataSet entityDataSet, DataRow entityData)
    {
      entityDataSet.Tables[entityData.Table.TableName].ImportRow(entityData);
      
      foreach (DataRelation relationData in entityData.Table.ChildRelations)
      {
        DataRow[] relationRows = entityData.GetChildRows(relationData);
        foreach (DataRow relationRow in relationRows)
        {
          BuildXml(ref entityDataSet, relationRow);
        }
      }
    }
    #endregion

    #region Auditing
    protected string CurrentUsername()
    {
      return System.Threading.Thread.CurrentPrincipal.Identity.Name;
    }
    #endregion

    #region Create some handy Parameters
    /// <summary>
    /// Null or empty text becomes DBNull, so a paramValue of "" stores NULL rather than an empty
    /// string.
    /// </summary>
    protected static SqlParameter CreateSqlParameter(string paramName, SqlDbType paramType, int paramSize, string paramValue)
    {
      SqlParameter paramObj = new SqlParameter(paramName, paramType, paramSize);
      
      if (string.IsNullOrEmpty(paramValue))
      {
        paramObj.Value = DBNull.Value;
      }
      else
      {
        paramObj.Value = paramValue;
      }

      return paramObj;
    }

    /// <summary>
    /// DateTime.MinValue marks "no value" and is sent as DBNull; any other date is sent unchanged.
    /// </summary>
    protected static SqlParameter CreateSqlParameter(string paramName, SqlDbType paramType, DateTime paramValue)
    {
      SqlParameter paramObj = new SqlParameter(paramName, paramType);
      
      if (paramValue == DateTime.MinValue)
      {
        paramObj.Value = DBNull.Value;
      }
      else
      {
        paramObj.Value = paramValue;
      }

      return paramObj;
    }
    #endregion // Create some handy Parameters
   
    #region Properties
    protected string CurrentUser
    {
      get { return System.Threading.Thread.CurrentPrincipal.Identity.Name; }
    }

    protected TransactionContext TransactionContext
    {
      get { return transactionContext; }
    }
    #endregion // Properties
    #region SQL Connection

    /// <summary>
    /// A context must be started first, since the field is null before that. A transaction context
    /// begun by StartTransactionContext keeps its connection only inside Transaction, so this
    /// returns null there.
    /// </summary>
    public SqlConnection Connection
    {
      get
      {
        return transactionContext.Connection;
      }
    }

    #endregion // SQL Connection

    #region SQL Transaction

    /// <summary>
    /// Null in a connection context; in a transaction context it holds the live transaction until
    /// commit or rollback.
    /// </summary>
    public SqlTransaction Transaction
    {
      get
      {
        return transactionContext.Transaction;
      }
    }

    #endregion // SQL Transaction
  }

  #endregion // AbstractProcess Class
}
