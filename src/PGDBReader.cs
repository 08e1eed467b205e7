/*
 * Walks the rows of one native query result, takes ownership of it and frees it on Close, Dispose
 * or finalization. The row count and affected count are read once up front. Read moves a row
 * cursor, and each implemented field getter passes that cursor and the column index to PGSql,
 * which parses the field's text. Only one result set is exposed, so NextResult returns false.
 */
using System;
using System.Data;

namespace PGSql
{
  public class PGDBReader : IDataReader
  {
    /// <summary>
    /// Starts before the first row, so Read must succeed before any getter is used.
    /// </summary>
    unsafe public PGDBReader(void* result)
    {
      _result = result;
      _numberAffected = PGSql.RowsAffected(_result);
      _numRows = PGSql.GetNumRows(_result);
      _rowIndex = -1;
    }

    #region IDataReader Members

    public int RecordsAffected
    {
      get {
        return _numberAffected;
      }
    }

    unsafe public bool IsClosed
    {
      get {
        return _result == null;
      }
    }

    public bool NextResult()
    {
      return false;
    }

    /// <summary>
    /// Clearing and nulling the pointer makes IsClosed true, and a second Close passes null, which
    /// ClearResult skips.
    /// </summary>
    unsafe public void Close()
    {
      PGSql.ClearResult(_result);
      _result = null;
    }

    /// <summary>
    /// With two rows, the first Read moves to row 0 and the second to row 1. The third finds 1+1
    /// &gt;= 2 and returns false, leaving the cursor on the last row.
    /// </summary>
    public bool Read()
    {
      if (_rowIndex+1 >= _numRows) {
        return false;
      }
      ++_rowIndex;
      return true;
    }

    public int Depth
    {
      get {
        throw new NotImplementedException();
      }
    }

    public DataTable GetSchemaTable()
    {
      throw new NotImplementedException();
    }

    bool _disposed = false;
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The finalizer path also calls Close, since the garbage collector does not track the native
    /// result.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed) return;

        Close();
        _disposed = true;
    }

    ~PGDBReader()
    {
        Dispose(false);
    }
    #endregion

    #region IDataRecord Members

    unsafe public int GetInt32(int i)
    {
      return PGSql.GetInt32(_result, _rowIndex, i);
    }

    public object this[string name]
    {
      get {
        throw new NotImplementedException();
      }
    }

    object IDataRecord.this[int i]
    {
      get {
        return GetValue(i);
      }
    }

    /// <summary>
    /// Every column is unescaped as bytea, so the result is a byte array whatever the column type;
    /// the int indexer returns the same.
    /// </summary>
    unsafe public object GetValue(int i)
    {
      return PGSql.GetValue(_result, _rowIndex, i);
    }

    unsafe public bool IsDBNull(int i)
    {
      return PGSql.IsDBNull(_result, _rowIndex, i);
    }

    /// <summary>
    /// Unescapes the whole field on every call. A null buffer asks for the full length; otherwise
    /// the copy is clamped to the data left after fieldOffset and to the room left after
    /// bufferoffset. With 10 bytes of data, fieldOffset 8, length 5 and a 4-byte buffer at offset
    /// 1, length becomes 2, then stays 2 against 3 free slots.
    /// </summary>
    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
      var data = (byte[])GetValue(i);
      if (buffer == null) {
        return data.Length;
      }
      // An offset past the data or past the buffer copies nothing.
      if (fieldOffset >= data.Length || buffer.Length <= bufferoffset) {
        return 0;
      }
      if ((data.Length-fieldOffset) < length) {
        length = (int)(data.Length-fieldOffset);
      }
      if (length > (buffer.Length-bufferoffset)) {
        length = (buffer.Length-bufferoffset);
      }
      Array.Copy(data, fieldOffset, buffer, bufferoffset, length);
      return length;
    }

    public byte GetByte(int i)
    {
      throw new NotImplementedException();
    }

    public Type GetFieldType(int i)
    {
      throw new NotImplementedException();
    }

    public decimal GetDecimal(int i)
    {
      throw new NotImplementedException();
    }

    public int GetValues(object[] values)
    {
      throw new NotImplementedException();
    }

    public string GetName(int i)
    {
      throw new NotImplementedException();
    }

    public int FieldCount
    {
      get {
        throw new NotImplementedException();
      }
    }

    public long GetInt64(int i)
    {
      throw new NotImplementedException();
    }

    public double GetDouble(int i)
    {
      throw new NotImplementedException();
    }

    public bool GetBoolean(int i)
    {
      throw new NotImplementedException();
    }

    public Guid GetGuid(int i)
    {
      throw new NotImplementedException();
    }

    unsafe public DateTime GetDateTime(int i)
    {
      return PGSql.GetDateTime(_result, _rowIndex, i);
    }

    public int GetOrdinal(string name)
    {
      throw new NotImplementedException();
    }

    public string GetDataTypeName(int i)
    {
      throw new NotImplementedException();
    }

    public float GetFloat(int i)
    {
      throw new NotImplementedException();
    }

    public IDataReader GetData(int i)
    {
      throw new NotImplementedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
      throw new NotImplementedException();
    }

    unsafe public string GetString(int i)
    {
      return PGSql.GetString(_result, _rowIndex, i);
    }

    public char GetChar(int i)
    {
      throw new NotImplementedException();
    }

    unsafe public short GetInt16(int i)
    {
      return PGSql.GetInt16(_result, _rowIndex, i);
    }
    #endregion
    /// <summary>
    /// The native result owned by this reader, null once closed.
    /// </summary>
    unsafe void* _result;
    int _numberAffected;
    int _numRows;
    /// <summary>
    /// -1 before the first successful Read.
    /// </summary>
    int _rowIndex;

    }
}
