/*
 * Runs a short session against the database through PGSql. It creates a temporary table and a
 * temporary SQL function, then calls the function twice as a stored procedure with text, timestamp
 * and Guid parameters. Last, it reads the rows back and rebuilds each Guid from the returned
 * bytes.
 */
using System;
using System.Data;
using PGSql;

// Keeps notes in the database ccrs through PGSql, the way a caller uses it.
class Program
{
  static void Main()
  {
    using (IDbConnection conn = new PGDBConn()) {
      conn.Open();
      var cmd = conn.CreateCommand();
      // Temporary: the table and the function go when the connection closes.
      cmd.CommandText = "create temp table notes (name text, at timestamp, id bytea)";
      cmd.ExecuteNonQuery();
      cmd.CommandText = "create function pg_temp.add_note(n text, a timestamp, i bytea) returns void"
        + " language sql as $$insert into notes values (n, a, i)$$";
      cmd.ExecuteNonQuery();

      // The second name holds an apostrophe and a backslash, so it shows that text values reach
      // the server unaltered.
      foreach (var name in new[] { "first note", @"it's a \ note" }) {
        // A fresh command per note keeps only that call's three parameters on it, and leaves cmd
        // plain text for the select later.
        var add = conn.CreateCommand();
        add.CommandType = CommandType.StoredProcedure;
        add.CommandText = "pg_temp.add_note";
        add.Parameters.Add(new PGDBParameter("n", DbType.String) { Value = name });
        add.Parameters.Add(new PGDBParameter("a", DbType.DateTime) { Value = DateTime.Now });
        add.Parameters.Add(new PGDBParameter("i", DbType.Guid) { Value = Guid.NewGuid() });
        add.ExecuteNonQuery();
      }

      cmd.CommandText = "select name, at, id from notes";
      using (var reader = cmd.ExecuteReader()) {
        Console.WriteLine(reader.RecordsAffected + " notes");
        while (reader.Read()) {
          // The id column is bytea and comes back as a byte array. The tests expect the same
          // sixteen bytes the Guid was sent as, so new Guid gives back the original id.
          var id = new Guid((byte[])reader.GetValue(2));
          Console.WriteLine(reader.GetString(0) + " | " + reader.GetDateTime(1) + " | " + id);
        }
      }
    }
  }
}
