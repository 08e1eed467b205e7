/*
 * A thin layer over the libpq client library that the ADO.NET classes call with raw pointers. It
 * opens and closes connections and runs commands with a status check that turns failures into
 * DataException. It reads single fields as text and parses them, unescapes and escapes bytea data,
 * and reads row and affected counts. Results returned by Exec belong to the caller and must be
 * freed with ClearResult. Buffers that libpq allocates for escaping are freed here with PQfreemem
 * after copying.
 */
using System;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PGSql
{
  class PGSql
  {
    private static unsafe void DummyFunc()
    {
      pgresult dum1;
      pgresult *dum = &dum1;
      dum->ntups = 0;
      dum->numAttributes = 0;
      dum->attDescs = null;
      dum->tuples = null;
      tuple dum2;
      tuple *ptr2 = &dum2;
      ptr2->len = 0;
      ptr2->val = null;
    }

    /// <summary>
    /// Members take their values from declaration order starting at zero, and native status codes
    /// are cast into them, so the order must match libpq's.
    /// </summary>
    private enum ConnectionStatus
    {
          CONNECTION_OK,       
          CONNECTION_BAD,    
          CONNECTION_STARTED,
          CONNECTION_MADE,     
          CONNECTION_AWAITING_RESPONSE,
          CONNECTION_AUTH_OK,        
          CONNECTION_SETENV,        
          CONNECTION_SSL_STARTUP,
          CONNECTION_NEEDED
    };

    /// <summary>
    /// The zero start and declaration order must match the native codes returned by PQresultStatus,
    /// since Exec casts them directly.
    /// </summary>
    private enum ResultStatus {
      PGRES_EMPTY_QUERY = 0,      /* empty query string was executed */
      PGRES_COMMAND_OK,   /* a query command that doesn't return
             * anything was executed properly by the
             * backend */
      PGRES_TUPLES_OK,    /* a query command that returns tuples was
             * executed properly by the backend, PGresult
             * contains the result tuples */
      PGRES_COPY_OUT,     /* Copy Out data transfer in progress */
      PGRES_COPY_IN,      /* Copy In data transfer in progress */
      PGRES_BAD_RESPONSE, /* an unexpected response was recv'd from the
             * backend */
      PGRES_NONFATAL_ERROR,
      /*
       * notice or warning message
       */
      PGRES_FATAL_ERROR   /* query failed */
    }

    [DllImport("libc")]
    static private unsafe extern void* memcpy(void* dst, void* src, int len);

    [DllImport("libpq")]
    static private unsafe extern SByte* PQerrorMessage(void* conn);

    [DllImport("libpq")]
    static private unsafe extern void* PQsetdbLogin(byte *pghost, byte *pgport, byte *pgoptions, byte *pgtty, byte *dbName, byte *login, byte *pwd);

    [DllImport("libpq")]
    static private unsafe extern void* PQconnectdb(byte *conninfo);

    [DllImport("libpq")]
    static private unsafe extern int PQstatus(void *conn);

    [DllImport("libpq")]
    static private unsafe extern void PQfinish(void *conn);

    [DllImport("libpq")]
    static private unsafe extern void* PQexec(void *conn, byte *command);

    [DllImport("libpq")]
    static private unsafe extern void* PQexecParams(void *conn, byte *command,
                                     int nParams,
                               void *paramTypes,
                                     void **paramValues,
                                     byte *paramLengths,
                                     int *paramFormats,
                                     int resultFormat);


    [DllImport("libpq")]
    static private unsafe extern byte *PQgetvalue(void *pgres, int row, int col);

    [DllImport("libpq")]
    static private unsafe extern int PQgetlength(void *pgres, int row, int col);

    [DllImport("libpq")]
    static private unsafe extern int PQgetisnull(void *pgres, int row, int col);

    [DllImport("libpq")]
    static private unsafe extern void PQclear(void *pgres);

    [DllImport("libpq")]
    static private unsafe extern int PQntuples(void *pgres);

    [DllImport("libpq")]
    static private unsafe extern int PQnfields(void *pgres);

    [DllImport("libpq")]
    static private unsafe extern byte *PQcmdTuples(void *pgres);

    [DllImport("libpq")]
    static private unsafe extern int PQresultStatus(void *pgres);

    [DllImport("libpq")]
    static private unsafe extern SByte* PQescapeBytea(byte* data, nuint from_length, nuint *to_length);

    [DllImport("libpq")]
    static private unsafe extern byte* PQunescapeBytea(byte* from, nuint *to_length);

    [DllImport("libpq")]
    static private unsafe extern void PQfreemem(void *ptr);

    struct pgresult
    {
      public int ntups;
      public int numAttributes;
      public unsafe void *attDescs;
      public unsafe tuple **tuples;
    }

    struct tuple
    {
      public int len;
      public unsafe byte *val;
    }

    [DllImport("libpgtypes")]
    static private extern int PGTYPESdate_from_timestamp(Int64 timestamp);

    [DllImport("libpgtypes")]
    static private extern string PGTYPEStimestamp_to_asc(Int64 timestamp);

    [DllImport("m")] 
    static private extern double ceil(double x);
    [DllImport("m")] 
    static private extern double floor(double x);
    [DllImport("m")] 
    static private extern double rint(double x);

    /// <summary>
    /// Connects with a fixed host, database name and login, passing null for port, options, tty and
    /// password. Each string carries its own null terminator and stays pinned only for the native
    /// call.
    /// </summary>
    static unsafe public void* GetPGConn()
    {
      void* conn;
      var host = Encoding.ASCII.GetBytes("localhost\0");
      var dbName = Encoding.ASCII.GetBytes("ccrs\0");
      var login = Encoding.ASCII.GetBytes("postgres\0");
      fixed (byte *hostC = &host[0])
      {
        fixed (byte *dbNameC = &dbName[0])
        {
          fixed (byte *loginC = &login[0])
          {
            conn = PQsetdbLogin(hostC, null, null, null, dbNameC, loginC, null);
          }
        }
      }
      var status = (ConnectionStatus)PQstatus(conn);
      if (status == ConnectionStatus.CONNECTION_OK) {
        return conn;
      } else {
        // The error text is copied into a managed string before PQfinish releases the connection
        // that owns it.
        SByte *errCh = PQerrorMessage(conn);
        string message = (errCh != null) ? new String(errCh) : "Unknown Error";
        PQfinish(conn);
        throw new DataException(message);
      }
    }

    static unsafe public void CloseConn(void *conn)
    {
      if (conn != null) {
        PQfinish(conn);
      }
    }

    /// <summary>
    /// Sends a command and returns the native result, which the caller must clear. reader selects
    /// PQexecParams with no parameters and text results; otherwise PQexec is used. Any status other
    /// than command-ok or tuples-ok, an empty query included, clears the result and throws with the
    /// server message and the command text.
    /// </summary>
    static unsafe public void* Exec(void *conn, string command, bool reader)
    {
      // One extra byte holds the terminating zero after the UTF-8 bytes.
      var commandB = new byte[Encoding.UTF8.GetByteCount(command)+1];
      commandB[commandB.Length-1] = 0;
      Encoding.UTF8.GetBytes(command, 0, command.Length, commandB, 0);

      void *res;
      fixed (byte *commandC = &commandB[0])
      {
        if (reader) {
          res = PQexecParams(conn, commandC, 0, null, null, null, null, 0);
        } else {
          res = PQexec(conn, commandC);
        }
      }

      var resStatus = (ResultStatus)PQresultStatus(res);
      if (resStatus!=ResultStatus.PGRES_COMMAND_OK && resStatus != ResultStatus.PGRES_TUPLES_OK) {
        var errCh = PQerrorMessage(conn);
        ClearResult(res);
        if (errCh != null) {
          throw new DataException(new String(errCh)+" \""+command+"\"");
        } else {
          throw new DataException("Unknown Error \""+command+"\"");
        }
      }
      return res;
    }

    /// <summary>
    /// Copies length bytes out of native memory and decodes them as UTF-8; a zero length yields an
    /// empty string without touching the pointer.
    /// </summary>
    static unsafe private string GetString(byte *value, int length)
    {
      if (length == 0) {
        return "";
      } else {
        var buffer = new byte[length];
        for (int i = 0; i < length; i++) {
          buffer[i] = value[i];
        }
        return new string(Encoding.UTF8.GetChars(buffer));
      }
    }

    /// <summary>
    /// A zero-length field becomes an empty string, which Int32.Parse rejects with FormatException.
    /// </summary>
    static unsafe public int GetInt32(void *result, int row, int field)
    {
      int len = PQgetlength(result, row, field);
      string str = GetString(PQgetvalue(result, row, field), len);
      return Int32.Parse(str);
    }

    /// <summary>
    /// Decodes the field's escaped bytea text into a managed copy, then frees the native buffer
    /// that PQunescapeBytea allocated.
    /// </summary>
    static unsafe public object GetValue(void *result, int row, int field)
    {
      nuint len;
      byte *data = PQunescapeBytea(PQgetvalue(result, row, field), &len);
      var res = new byte[(int)len];
      for (int i = 0; i < res.Length; ++i) {
        res[i] = data[i];
      }
      PQfreemem(data);
      return res;
    }

    /// <summary>
    /// Escapes the bytes into bytea literal text, and the native string is copied into a managed
    /// string before PQfreemem frees it.
    /// </summary>
    static unsafe public string EscapeByteAString(byte[] data)
    {
      nuint len;
      fixed (byte *dataC = &data[0])
      {
        SByte *escaped = PQescapeBytea(dataC, (nuint)data.Length, &len);
        string res = new String(escaped);
        PQfreemem(escaped);
        return res;
      }
    }

    static unsafe public bool IsDBNull(void *result, int row, int field)
    {
      return (PQgetisnull(result, row, field) != 0);
    }

    static unsafe public string GetString(void *result, int row, int field)
    {
      var value = PQgetvalue(result, row, field);
      int len = PQgetlength(result, row, field);
      return GetString(value, len);
    }

    static unsafe public DateTime GetDateTime(void *result, int row, int field)
    {
      int len = PQgetlength(result, row, field);
      string str = GetString(PQgetvalue(result, row, field), len);
      // Parses the server's text form with the invariant culture, so the result does not depend on
      // the machine's locale.
      return DateTime.Parse(str, CultureInfo.InvariantCulture);
    }

    static unsafe public short GetInt16(void *result, int row, int field)
    {
      int len = PQgetlength(result, row, field);
      string str = GetString(PQgetvalue(result, row, field), len);
      return Int16.Parse(str);
    }

    static unsafe public int GetNumRows(void *result)
    {
      return PQntuples(result);
    }

    /// <summary>
    /// Null is skipped, so callers can clear a pointer that was never set.
    /// </summary>
    static unsafe public void ClearResult(void *result)
    {
      if (result != null) {
        PQclear(result);
      }
    }

    /// <summary>
    /// PQcmdTuples gives the count as text, empty for commands that report none. The first loop
    /// finds its length, and an empty string maps to 0. Otherwise the ASCII digits are parsed, so
    /// the text 3 becomes 3.
    /// </summary>
    static unsafe public int RowsAffected(void *result)
    {
      var affectedCh = PQcmdTuples(result);
      int i;
      for (i = 0; affectedCh[i] != 0; ++i);
      if (i == 0) {
        return 0;
      }
      var affected = new byte[i];
      for (i = 0; i < affected.Length; ++i) {
        affected[i] = affectedCh[i];
      }
      string str = new string(Encoding.ASCII.GetChars(affected));
      return Int32.Parse(str);
    }
  }
}
