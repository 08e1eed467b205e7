/*
 * Builds SQL text from a command's type and text and runs it on the native connection of a
 * PGDBConn. It either returns a PGDBReader over the result or returns the affected-row count. Text
 * commands are sent as written. Stored-procedure commands are rewritten into a select over the
 * function, called with each parameter's literal text. A Connection must be assigned before either
 * execute method, since both read its native pointer.
 */
using System;
using System.Data;

namespace PGSql
{
  public class PGDBCommand : IDbCommand
  {
    PGDBConn _dbConn;
    CommandType _commandType = CommandType.Text;
    string _commandText;

    public PGDBCommand()
    {
    }

    ~PGDBCommand()
    {
        Dispose(false);
    }

    public void Cancel()
    {
      throw new NotImplementedException();
    }

    public void Prepare()
    {
      throw new NotImplementedException();
    }

    public CommandType CommandType
    {
        get { return _commandType; }
        set { _commandType = value; }
    }

    public IDataReader ExecuteReader(CommandBehavior behavior)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// On success the native result passes to the new reader, which frees it when closed. On any
    /// failure it is cleared here before the exception goes on. If Exec itself throws, result is
    /// still null and ClearResult skips it.
    /// </summary>
    unsafe IDataReader IDbCommand.ExecuteReader()
    {
      var conn = _dbConn.DBConn;
      string command;
      switch (_commandType) {
        case CommandType.StoredProcedure:
          command = GetTextCommand();
          break;
        case CommandType.Text:
          command = _commandText;
          break;
        default:
          throw new NotImplementedException("Command type not implemented "+_commandType);
      }
      void* result = null;
      try {
        result = PGSql.Exec(conn, command, true);
        if (result == null) {
          throw new DataException("Could not execute command "+command);
        }
        return new PGDBReader(result);
      } catch (Exception) {
        PGSql.ClearResult(result);
        throw;
      }
    }

    public object ExecuteScalar()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Runs the command without a reader and frees the native result in the finally block, so only
    /// the parsed affected-row count outlives the call.
    /// </summary>
    public unsafe int ExecuteNonQuery()
    {
      var conn = _dbConn.DBConn;
      string command;
      switch (_commandType) {
      case CommandType.StoredProcedure:
        command = GetTextCommand();
        break;
      case CommandType.Text:
        command = _commandText;
        break;
      default:
        throw new NotImplementedException("Command type not implemented "+_commandType);
      }
      var result = PGSql.Exec(conn, command, false);
      try {
        if (result == null) {
          throw new DataException("Could not execute command "+command);
        }
        return PGSql.RowsAffected(result);
      } finally {
        PGSql.ClearResult(result);
      }
    }

    public int CommandTimeout
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }

    public IDbDataParameter CreateParameter()
    {
      throw new NotImplementedException();
    }

    public IDbConnection Connection
    {
      get {
        return _dbConn;
      }
      set {
        // Only an exact PGDBConn is accepted, since the comparison is on the runtime type and a
        // subclass fails it too; the execute methods need its native pointer.
        if (value.GetType() != typeof(PGDBConn)) {
          throw new ArgumentException("Incorrect Connection type");
        }
        _dbConn = (PGDBConn)value;
      }
    }

    public UpdateRowSource UpdatedRowSource
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }

    public string CommandText
    {
      get {
        return _commandText;
      }
      set {
        _commandText = value;
      }
    }

    public IDataParameterCollection Parameters
    {
      get {
        return _parameters;
      }
    }
    /// <summary>
    /// Parameters keep insertion order, which becomes argument order in GetTextCommand; Text
    /// commands never read them.
    /// </summary>
    PGDBParameterCollection _parameters = new PGDBParameterCollection();

    public IDbTransaction Transaction
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }

    bool _disposed = false;
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// No native resource is held, so disposing only records the fact.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed) return;

        _disposed = true;
    }

    /// <summary>
    /// Rewrites a stored-procedure call into a select over the function's result, with each
    /// parameter turned into SQL literal text through its ToString. For CommandText f with a string
    /// parameter a and a null one, the result is select * from f(E'a', NULL).
    /// </summary>
    private string GetTextCommand()
    {
      if (_commandType == CommandType.Text) {
        return _commandText;
      }
      var res = "select * from "+_commandText+"(";
      for (int i = 0; i < _parameters.Count; i++) {
        // A separator goes before every parameter but the first, so zero parameters give f().
        if (i != 0) {
          res += ", ";
        }
        res += _parameters[i];
      }
      res += ")";
      return res;
    }
  }
}
