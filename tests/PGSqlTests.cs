/*
 * Tests the PGSql connection, command, parameter, reader and transaction classes against a live
 * server. Open, Text and Call build connections and commands, and every test disposes its own
 * connection. Most tests use temporary tables and pg_temp functions, which vanish when their
 * connection closes. Transactions uses a real table and a second connection, so it can see what
 * another session sees.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using Xunit;

namespace PGSql.Tests
{
  // The jobs of ../shared/JOBS.md against the server that scripts/start-db starts.
  // One class, so that no other test runs while PGPORT points nowhere.
  public class PGSqlTests
  {
    // libpq reads PGPORT from the process's own environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
    /// <summary>
    /// When the saved PGPORT was null, unsetenv restores the unset state; setting an empty string
    /// would not.
    /// </summary>
    [DllImport("libc")]
    static extern int unsetenv(string name);

    /// <summary>
    /// Sixteen bytes, the length a Guid needs. QueryAndReadRows expects exactly these bytes back
    /// from a bytea column, so a Guid built from them is stored byte for byte.
    /// </summary>
    static readonly byte[] GuidBytes = { 0x5C, 0x03, 0x02, 0x01, 0x00, 0x27, 0x80, 0x7F, 0xFF, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47 };
    static readonly DateTime At = new DateTime(2026, 12, 13, 10, 48, 22);
    /// <summary>
    /// Holds an apostrophe and a backslash to exercise text quoting; its Length is also compared
    /// with the server's length(n).
    /// </summary>
    const string Name = @"it's a \ test";

    static IDbConnection Open()
    {
      IDbConnection conn = new PGDBConn();
      conn.Open();
      return conn;
    }

    static IDbCommand Text(IDbConnection conn, string sql)
    {
      var cmd = conn.CreateCommand();
      cmd.CommandText = sql;
      return cmd;
    }

    /// <summary>
    /// Arguments are read in triples of name, DbType and value. For example, ("n", DbType.String,
    /// "a") adds one parameter, and a count that is not a multiple of three indexes past the end.
    /// </summary>
    static IDbCommand Call(IDbConnection conn, string function, params object[] namesTypesValues)
    {
      var cmd = conn.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = function;
      for (int i = 0; i < namesTypesValues.Length; i += 3) {
        cmd.Parameters.Add(new PGDBParameter((string)namesTypesValues[i], (DbType)namesTypesValues[i+1]) { Value = namesTypesValues[i+2] });
      }
      return cmd;
    }

    /// <summary>
    /// Counts rows as seen through the given connection, so a second connection shows only what has
    /// been committed.
    /// </summary>
    static int CountTx(IDbConnection conn)
    {
      using (var reader = Text(conn, "select count(*) from pgsql_tx").ExecuteReader()) {
        Assert.True(reader.Read());
        return reader.GetInt32(0);
      }
    }

    [Fact]
    public void ConnectAndDisconnect()
    {
      var conn = Open();
      Assert.Equal(ConnectionState.Open, conn.State);
      conn.Close();
      Assert.Equal(ConnectionState.Closed, conn.State);
      conn = Open();
      conn.Dispose();
      Assert.Equal(ConnectionState.Closed, conn.State);

      // Saved so the finally block can put the variable back as it was.
      var port = Environment.GetEnvironmentVariable("PGPORT");
      setenv("PGPORT", "1", 1);
      try {
        // Nothing listens on port 1, so Open is expected to fail with a message that names the
        // port.
        var e = Assert.Throws<DataException>(() => Open());
        Assert.Contains("port 1 failed", e.Message);
      } finally {
        if (port == null) {
          unsetenv("PGPORT");
        } else {
          setenv("PGPORT", port, 1);
        }
      }
    }

    [Fact]
    public void TextStatements()
    {
      using (var conn = Open()) {
        // DDL affects no rows, so ExecuteNonQuery should return 0.
        Assert.Equal(0, Text(conn, "create temp table notes (name text)").ExecuteNonQuery());
        Text(conn, "create function pg_temp.add_note(n text) returns void language sql as $$insert into notes values (n)$$").ExecuteNonQuery();
        foreach (var name in new[] { "a", "b", "c" }) {
          Call(conn, "pg_temp.add_note", "n", DbType.String, name).ExecuteNonQuery();
        }
        // One row for each of the three calls above.
        Assert.Equal(3, Text(conn, "delete from notes").ExecuteNonQuery());

        var e = Assert.Throws<DataException>(() => Text(conn, "select * from no_such_table").ExecuteNonQuery());
        Assert.Contains("relation \"no_such_table\" does not exist", e.Message);
        // Besides the server's error, the message is expected to quote the failing SQL.
        Assert.Contains("\"select * from no_such_table\"", e.Message);
        Assert.Throws<DataException>(() => Text(conn, "select * from no_such_table").ExecuteReader());
      }
    }

    [Fact]
    public void QueryAndReadRows()
    {
      using (var conn = Open()) {
        Text(conn, "create temp table t (id serial, s smallint, name text, at timestamp, g bytea)").ExecuteNonQuery();
        Text(conn, "create function pg_temp.put(n text, a timestamp, g bytea) returns void language sql as $$insert into t (s, name, at, g) values (length(n), n, a, g)$$").ExecuteNonQuery();
        Call(conn, "pg_temp.put", "n", DbType.String, Name, "a", DbType.DateTime, At, "g", DbType.Guid, new Guid(GuidBytes)).ExecuteNonQuery();
        Text(conn, "insert into t default values").ExecuteNonQuery();

        // The same reads run under both bytea_output formats, so byte decoding is checked for hex
        // and for escape text.
        foreach (var byteaOutput in new[] { "set bytea_output = hex", "set bytea_output = escape" }) {
          Text(conn, byteaOutput).ExecuteNonQuery();
          using (var reader = Text(conn, "select id, s, name, at, g from t order by id").ExecuteReader()) {
            // RecordsAffected is expected to give the row count before any Read.
            Assert.Equal(2, reader.RecordsAffected);
            Assert.True(reader.Read());
            Assert.Equal(1, reader.GetInt32(0));
            Assert.Equal(Name.Length, reader.GetInt16(1));
            Assert.Equal(Name, reader.GetString(2));
            Assert.Equal(At, reader.GetDateTime(3));
            Assert.False(reader.IsDBNull(4));
            Assert.Equal(GuidBytes, (byte[])reader.GetValue(4));
            var buffer = new byte[32];
            // The read starts at field offset 2, so only 16 − 2 = 14 bytes remain. The request for
            // 32 is cut to 14, and they land in buffer[1..15].
            Assert.Equal(14, reader.GetBytes(4, 2, buffer, 1, 32));
            Assert.Equal(GuidBytes[2..], buffer[1..15]);

            Assert.True(reader.Read());
            Assert.Equal(2, reader.GetInt32(0));
            // The default-values row gets the next serial id, 2, and nulls elsewhere.
            Assert.True(reader.IsDBNull(1));
            Assert.True(reader.IsDBNull(4));
            Assert.False(reader.Read());
          }
        }
      }
    }

    [Fact]
    public void StoredFunctionWithParameters()
    {
      using (var conn = Open()) {
        // The function returns the timestamp as text and the bytea as hex, so the test checks what
        // the server received, independent of the reader's parsing.
        Text(conn, "create function pg_temp.echo(n text, a timestamp, g bytea) returns table (name text, at text, hex text) language sql as $$select n, a::text, encode(g, 'hex')$$").ExecuteNonQuery();
        var cmd = Call(conn, "pg_temp.echo", "n", DbType.String, @"\'; \\'' café", "a", DbType.DateTime, At, "g", DbType.Guid, new Guid(GuidBytes));
        using (var reader = cmd.ExecuteReader()) {
          Assert.True(reader.Read());
          Assert.Equal(@"\'; \\'' café", reader.GetString(0));
          Assert.Equal("2026-12-13 10:48:22", reader.GetString(1));
          Assert.Equal("5c0302010027807fff41424344454647", reader.GetString(2));
          Assert.False(reader.Read());
        }
        // Both null and DBNull.Value are expected to reach the server as SQL null.
        using (var reader = Call(conn, "pg_temp.echo", "n", DbType.String, null, "a", DbType.DateTime, DBNull.Value, "g", DbType.Guid, null).ExecuteReader()) {
          Assert.True(reader.Read());
          Assert.True(reader.IsDBNull(0) && reader.IsDBNull(1) && reader.IsDBNull(2));
        }

        var parameters = cmd.Parameters;
        Assert.True(parameters.Contains("a"));
        Assert.False(parameters.Contains("x"));
        // Indexes follow insertion order; after RemoveAt("a"), g moves from 2 to 1.
        Assert.Equal(2, parameters.IndexOf("g"));
        Assert.Equal(DbType.DateTime, ((PGDBParameter)parameters["a"]).DbType);
        parameters.RemoveAt("a");
        Assert.False(parameters.Contains("a"));
        Assert.Equal(1, parameters.IndexOf("g"));
      }
    }

    [Fact]
    public void Transactions()
    {
      using (var conn = Open())
      using (var other = Open()) {
        // A permanent table, so the other session can see it. Dropping it first makes each run
        // start from zero rows.
        Text(conn, "drop table if exists pgsql_tx").ExecuteNonQuery();
        Text(conn, "create table pgsql_tx (name text)").ExecuteNonQuery();
        Text(conn, "create or replace function pgsql_tx_add(n text) returns void language sql as $$insert into pgsql_tx values (n)$$").ExecuteNonQuery();

        var tx = conn.BeginTransaction();
        Call(conn, "pgsql_tx_add", "n", DbType.String, "kept").ExecuteNonQuery();
        // The insert is uncommitted, so the other connection must not see it yet.
        Assert.Equal(0, CountTx(other));
        tx.Commit();
        Assert.Equal(1, CountTx(other));

        tx = conn.BeginTransaction();
        Call(conn, "pgsql_tx_add", "n", DbType.String, "rolled back").ExecuteNonQuery();
        tx.Rollback();
        // The rollback discards its row, leaving only the committed one.
        Assert.Equal(1, CountTx(conn));

        // Disposing a transaction without Commit is expected to roll it back.
        using (conn.BeginTransaction()) {
          Call(conn, "pgsql_tx_add", "n", DbType.String, "disposed").ExecuteNonQuery();
        }
        Assert.Equal(1, CountTx(conn));
        Assert.Equal(1, CountTx(other));

        conn.Close();
        // Once the connection is closed, BeginTransaction is expected to throw with this exact
        // message.
        var e = Assert.Throws<DataException>(() => conn.BeginTransaction());
        Assert.Equal("Not Connected", e.Message);
      }
    }
  }
}
