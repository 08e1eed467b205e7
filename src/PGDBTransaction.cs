/*
 * Starts a serializable server transaction on an open PGDBConn when constructed, then ends it with
 * Commit or Rollback. Either call marks it finished, so Dispose and the finalizer roll back only a
 * transaction left open. They ignore any error while doing so. Each statement's native result is
 * freed at once, since only success matters.
 */
using System;
using System.Data;

namespace PGSql
{
  public class PGDBTransaction : IDbTransaction
  {
    unsafe public PGDBTransaction(PGDBConn connection, IsolationLevel isolationLevel)
    {
      _connection = connection;
      _isolationLevel = isolationLevel;
      // The state check comes first, so a closed connection fails before any statement is sent.
      if (_connection.State != ConnectionState.Open) {
        throw new DataException("Not Connected");
      }
      switch (_isolationLevel) {
      case IsolationLevel.Serializable:
        // Exec throws on a failed status, so the result cleared here is only a successful one.
        PGSql.ClearResult(PGSql.Exec(_connection.DBConn, "BEGIN ISOLATION LEVEL SERIALIZABLE", false));
        break;
      default:
        throw new NotImplementedException();
      }
    }

    unsafe public void Rollback()
    {
      if (_connection.State != ConnectionState.Open) {
        throw new DataException("Not Connected");
      }
      PGSql.ClearResult(PGSql.Exec(_connection.DBConn, "ROLLBACK", false));
      // Marking the transaction finished keeps Dispose from rolling back a second time.
      _disposed = true;
    }

    unsafe public void Commit()
    {
      if (_connection.State != ConnectionState.Open) {
        throw new DataException("Not Connected");
      }
      PGSql.ClearResult(PGSql.Exec(_connection.DBConn, "COMMIT", false));
      _disposed = true;
    }

    public IDbConnection Connection
    {
      get {
        return _connection;
      }
    }

    public IsolationLevel IsolationLevel
    {
      get {
        return _isolationLevel;
      }
    }
    #region IDisposable Members
    bool _disposed = false;
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // Exceptions are swallowed so disposal does not throw, including from the finalizer.
        if (!_disposed) {
          try {
            if (_connection.State == ConnectionState.Open) {
              Rollback();
            }
          } catch (Exception) {
          }
        }

        _disposed = true;
    }

    ~PGDBTransaction()
    {
        Dispose(false);
    }
    #endregion

    PGDBConn _connection;
    IsolationLevel _isolationLevel;
  }
}
