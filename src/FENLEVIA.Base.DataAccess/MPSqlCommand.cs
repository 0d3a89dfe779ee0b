/*
 * Wraps a SqlCommand and forwards its properties and methods, adding one recovery step to the
 * execute calls. When the command throws InvalidOperationException while its connection is closed,
 * the wrapper opens the connection and tries the call once more. The Begin-async, synchronous
 * execute and Prepare calls retry this way, while the End-async calls open the connection but
 * still rethrow the original exception. Dispose releases only the wrapped command.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace FENLEVIA.Base.DataAccess
{
  #region MPSqlCommand Class
  
  public class MPSqlCommand : IDisposable
  {
    #region Member Variables

    /// <summary>
    /// Every member dereferences this, so it must not be null; Dispose disposes it.
    /// </summary>
    private SqlCommand  _command;

    #endregion
    
    #region Public Properties

    public SqlCommand Command 
    {
      get {return _command;}
    }
    
    /// <summary>
    /// Forwarded to the command, so a transaction set here must belong to the command's Connection,
    /// as SqlCommand requires when executing.
    /// </summary>
    public SqlTransaction Transaction
    {
      get {return _command.Transaction;}
      set {_command.Transaction = value;}
    }

    public string CommandText
    {
      get {return _command.CommandText;}
      set {_command.CommandText = value;}
    }

    public SqlConnection Connection
    {
      get {return _command.Connection;}
      set {_command.Connection = value;}
    }

    public CommandType CommandType
    {
      get {return _command.CommandType;}
      set {_command.CommandType = value;}
    }

    public int CommandTimeout
    {
      get {return _command.CommandTimeout;}
      set {_command.CommandTimeout = value;}
    }

    /// <summary>
    /// Live collection of the wrapped command; parameters added here go straight onto it.
    /// </summary>
    public SqlParameterCollection Parameters
    {
      get {return _command.Parameters;}
    }
  
    public SqlNotificationRequest Notification
    {
      get {return _command.Notification;}
      set {_command.Notification = value;}
    }

    public bool NotificationAutoEnlist
    {
      get {return _command.NotificationAutoEnlist;}
      set {_command.NotificationAutoEnlist = value;}
    }

    public UpdateRowSource UpdatedRowSource
    {
      get {return _command.UpdatedRowSource;}
      set {_command.UpdatedRowSource = value;}
    }

    #endregion
  
    #region Constructors

    /// <summary>
    /// Adopts the given command without copying it, so disposing this wrapper disposes that command
    /// too.
    /// </summary>
    public MPSqlCommand(SqlCommand command)
    {
      _command = command;
    }


    public MPSqlCommand (): base()
    {
      _command = new SqlCommand ();
    }

    public MPSqlCommand (string commandText): base()
    {
      _command = new SqlCommand (commandText);
    }

    public MPSqlCommand (string commandText, SqlConnection connection)
      : base()
    {
      _command = new SqlCommand (commandText, connection);
    }

    public MPSqlCommand (string commandText, SqlConnection connection, SqlTransaction transaction)
      : base()
    {
      _command = new SqlCommand (commandText, connection, transaction);
    }

    #endregion

    #region IDisposable Members
    
    /// <summary>
    /// Only the command is disposed; its Connection and Transaction are left open for their owner
    /// to close.
    /// </summary>
    public void Dispose()
    {
      _command.Dispose();
    }
    
    #endregion
    
    #region Methods


    /// <summary>
    /// Example: a command built on a connection that was never opened fails with
    /// InvalidOperationException and State Closed, so the connection is opened and the call
    /// repeated once.
    /// </summary>
    public IAsyncResult BeginExecuteNonQuery()
    {
      try
      {
        return _command.BeginExecuteNonQuery();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        // The state is checked again because opening an already open SqlConnection throws
        // InvalidOperationException.
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteNonQuery();
        }
        catch
        {
          // Failures from Open or from the second attempt propagate unchanged; there is no further
          // retry.
          throw;
        }
      }
    }


    /// <summary>
    /// Same open-and-retry-once path as the overload above, passing the callback and state object
    /// through on both attempts.
    /// </summary>
    public IAsyncResult BeginExecuteNonQuery(AsyncCallback callback, object stateObject)
    {
      try
      {
        return _command.BeginExecuteNonQuery(callback, stateObject);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteNonQuery(callback, stateObject);
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// Reader form of the same recovery; the IAsyncResult returned is completed later by
    /// EndExecuteReader.
    /// </summary>
    public IAsyncResult BeginExecuteReader()
    {
      try
      {
        return _command.BeginExecuteReader();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteReader();
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// The behavior flags reach both attempts, so CommandBehavior.CloseConnection also closes a
    /// connection that the retry opened once the reader closes.
    /// </summary>
    public IAsyncResult BeginExecuteReader(CommandBehavior behavior)
    {
      try
      {
        return _command.BeginExecuteReader(behavior);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteReader(behavior);
        }
        catch
        {
          throw;
        }
      }
    }


    public IAsyncResult BeginExecuteReader(AsyncCallback callback, object stateObject)
    {
      try
      {
        return _command.BeginExecuteReader(callback, stateObject);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteReader(callback, stateObject);
        }
        catch
        {
          throw;
        }
      }
    }


    public IAsyncResult BeginExecuteReader(AsyncCallback callback, object stateObject, CommandBehavior behavior)
    {
      try
      {
        return _command.BeginExecuteReader(callback, stateObject, behavior);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteReader(callback, stateObject, behavior);
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// XML-reader form, with the same single retry after opening a closed connection.
    /// </summary>
    public IAsyncResult BeginExecuteXmlReader()
    {
      try
      {
        return _command.BeginExecuteXmlReader();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteXmlReader();
        }
        catch
        {
          throw;
        }
      }
    }


    public IAsyncResult BeginExecuteXmlReader(AsyncCallback callback, object stateObject)
    {
      try
      {
        return _command.BeginExecuteXmlReader(callback, stateObject);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.BeginExecuteXmlReader(callback, stateObject);
        }
        catch
        {
          throw;
        }
      }
    }


    public void Cancel()
    {
      _command.Cancel();
    }


    /// <summary>
    /// Returns a plain SqlCommand copy rather than a wrapper, so the copy lacks the open-and-retry
    /// step.
    /// </summary>
    public SqlCommand Clone()
    {
      return _command.Clone();
    }


    public SqlParameter CreateParameter()
    {
      return _command.CreateParameter();
    }


    /// <summary>
    /// Synchronous form of the same retry; a connection opened here stays open afterwards unless
    /// the caller closes it or uses CommandBehavior.CloseConnection in the overload below.
    /// </summary>
    public SqlDataReader ExecuteReader()
    {
      try
      {
        return _command.ExecuteReader();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.ExecuteReader();
        }
        catch
        {
          throw;
        }
      }
    }


    public SqlDataReader ExecuteReader(CommandBehavior behavior)
    {
      try
      {
        return _command.ExecuteReader(behavior);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.ExecuteReader(behavior);
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// Unlike the Begin and Execute calls, the handler opens a closed connection and then rethrows,
    /// so the caller still sees the failure and the asynchronous operation is not repeated.
    /// </summary>
    public int EndExecuteNonQuery(IAsyncResult asyncResult)
    {
      try
      {
        return _command.EndExecuteNonQuery(asyncResult);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          // Rethrows the InvalidOperationException caught by the outer filter; if Open itself
          // failed, that exception propagates instead.
          throw;
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// Same open-then-rethrow handling as EndExecuteNonQuery, so no reader is returned on failure.
    /// </summary>
    public SqlDataReader EndExecuteReader(IAsyncResult asyncResult)
    {
      try
      {
        return _command.EndExecuteReader(asyncResult);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          throw;
        }
        catch
        {
          throw;
        }
      }
    }


    public XmlReader EndExecuteXmlReader(IAsyncResult asyncResult)
    {
      try
      {
        return _command.EndExecuteXmlReader(asyncResult);
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          throw;
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// Returns the affected-row count from whichever attempt succeeds.
    /// </summary>
    public int ExecuteNonQuery()
    {
      try
      {
        return _command.ExecuteNonQuery();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.ExecuteNonQuery();
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// Returns the first column of the first row from whichever attempt succeeds.
    /// </summary>
    public object ExecuteScalar()
    {
      try
      {
        return _command.ExecuteScalar();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.ExecuteScalar();
        }
        catch
        {
          throw;
        }
      }
    }


    public XmlReader ExecuteXmlReader()
    {
      try
      {
        return _command.ExecuteXmlReader();
      }
      catch (InvalidOperationException) when (_command.Connection.State == ConnectionState.Closed)
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          return _command.ExecuteXmlReader();
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// This catch has no filter. Any exception from Prepare opens the connection if it is closed
    /// and calls Prepare a second time, so even a failure on an open connection is retried once and
    /// the second exception propagates.
    /// </summary>
    public void Prepare()
    {
      try
      {
        _command.Prepare();
      }
      catch
      {
        try
        {
          if (_command.Connection.State == ConnectionState.Closed)
          {
            _command.Connection.Open();
          }

          _command.Prepare();
        }
        catch
        {
          throw;
        }
      }
    }

    #endregion
   }

  #endregion
}
