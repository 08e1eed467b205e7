/*
 * Wraps one native libpq connection handle and its open or closed state for commands and
 * transactions to use. Open obtains the handle, and Close finishes it and returns to Closed. Both
 * Dispose and the finalizer go through Close. Commands read the handle through DBConn, so they
 * only work between Open and Close.
 */
using System;
using System.Data;

namespace PGSql
{
  public class PGDBConn : IDbConnection
  {
    public unsafe PGDBConn()
    {
      _state = ConnectionState.Closed;
    }

    /// <summary>
    /// Null before Open and after Close.
    /// </summary>
    internal unsafe void* DBConn
    {
      get {
        return _connection;
      }
    }

    public void ChangeDatabase(string databaseName)
    {
      throw new NotImplementedException();
    }

    public IDbTransaction BeginTransaction(IsolationLevel il)
    {
      return new PGDBTransaction(this, il);
    }

    /// <summary>
    /// Serializable is the default here because it is the only level PGDBTransaction accepts.
    /// </summary>
    IDbTransaction IDbConnection.BeginTransaction()
    {
      return new PGDBTransaction(this, IsolationLevel.Serializable);
    }

    public ConnectionState State
    {
      get {
        return _state;
      }
    }

    public string ConnectionString
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }

    public IDbCommand CreateCommand()
    {
      var dbCommand = new PGDBCommand();
      // The command gets this connection up front so its execute methods can reach DBConn.
      dbCommand.Connection = this;
      return dbCommand;
    }

    public unsafe void Open()
    {
      // GetPGConn already throws with the server's message on a failed login; the null check below
      // covers a missing handle.
      _connection = PGSql.GetPGConn();
      if (_connection == null) {
        throw new DataException("Could not connect to database");
      }
      _state = ConnectionState.Open;
    }

    public unsafe void Close()
    {
      // Close can run more than once, since the pointer is nulled after the first call.
      if (_connection != null) {
        PGSql.CloseConn(_connection);
      }
      _connection = null;
      _state = ConnectionState.Closed;
    }

    public string Database
    {
      get {
        throw new NotImplementedException();
      }
    }

    public int ConnectionTimeout
    {
      get {
        throw new NotImplementedException();
      }
    }

    bool _disposed = false;
    ConnectionState _state;
    unsafe void* _connection = null;
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (_disposed) return;

        Close();

        _disposed = true;
    }

    ~PGDBConn()
    {
        Dispose(false);
    }
  }
}
