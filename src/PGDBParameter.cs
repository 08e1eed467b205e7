/*
 * Holds a named, typed value and renders it as SQL literal text that PGDBCommand splices into a
 * stored-procedure call. Only the DateTime, Guid and String types are rendered. Null and DBNull
 * become NULL for any type.
 */
using System;
using System.Data;
using System.Globalization;

namespace PGSql
{
  public class PGDBParameter : IDataParameter
  {
    public PGDBParameter(string name, DbType type)
    {
      _name = name;
      _type = type;
    }

    /// <summary>
    /// Value must match DbType, since each case casts to that type and a mismatch throws
    /// InvalidCastException.
    /// </summary>
    public override string ToString()
    {
      if (_value == null || _value == DBNull.Value) {
        return "NULL";
      }
      switch (_type) {
      case DbType.DateTime:
        // Six fractional digits keep microsecond precision, and the invariant culture keeps the
        // separators fixed.
        return "'"+((DateTime)_value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)+"'";
      case DbType.Guid:
        // ToByteArray uses .NET's own byte layout, and that is escaped as bytea text and cast back
        // to bytea on the server.
        return "cast ('"+PGSql.EscapeByteAString(((Guid)_value).ToByteArray())+"' as bytea)";
      case DbType.String:
        string str = (string)_value;
        // Both quotes and backslashes are doubled because the E'' form treats backslash as an
        // escape, so O'a\b becomes E'O''a\\b'.
        str = str.Replace("'", "''");
        str = str.Replace(@"\", @"\\");
        str = "E'"+str+"'";
        return str;
      default:
        throw new NotImplementedException();
      }
    }

    public ParameterDirection Direction
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }

    public DbType DbType
    {
      get {
        return _type;
      }
      set {
        _type = value;
      }
    }

    public object Value
    {
      get {
        return _value;
      }
      set {
        _value = value;
      }
    }

    public bool IsNullable
    {
      get {
        throw new NotImplementedException();
      }
    }

    public DataRowVersion SourceVersion
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }

    public string ParameterName
    {
      get {
        return _name;
      }
      set {
        _name = value;
      }
    }

    public string SourceColumn
    {
      get {
        throw new NotImplementedException();
      }
      set {
        throw new NotImplementedException();
      }
    }
    
    DbType _type;
    string _name;
    object _value;
  }
}
