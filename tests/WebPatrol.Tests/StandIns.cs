/*
 * Finds the repository root by walking up from the test binaries to stubs/sqlserver.py, and starts
 * python3 scripts from there. It runs one database process, loaded with the schema and test data,
 * which every class in the Database collection shares until the process is killed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts a program from stubs/ and reads the first line it prints.
/// </summary>
static class StandIn
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "sqlserver.py")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }

    public static Process Start(string script, string args, out string firstLine)
    {
        ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        Process p = Process.Start(psi);
        // Blocks until the script prints; null means it ended without printing.
        firstLine = p.StandardOutput.ReadLine();
        if (firstLine == null)
            throw new InvalidOperationException(script + " did not start");
        return p;
    }
}

/// <summary>
/// The SQL Server stand-in with the schema and the test data (meter 300 bound to route 1).
/// </summary>
public sealed class Database : IDisposable
{
    readonly Process process;
    public readonly string ConnectionString;

    public Database()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
        string scripts = "\"" + Path.Combine(StandIn.Root, "database", "Patrol.sql") + "\" \""
            + Path.Combine(StandIn.Root, "tests", "WebPatrol.Tests", "data", "patrol-data.sql") + "\"";
        string line;
        process = StandIn.Start("sqlserver.py", "0 \"" + file + "\" " + scripts, out line);
        ConnectionString = "Data Source=127.0.0.1," + line.Substring(line.LastIndexOf(':') + 1)
            + ";Initial Catalog=Patrol;User ID=sa;Password=test";
    }

    public DataTable Query(string sql)
    {
        DataTable table = new DataTable();
        // The adapter opens and closes its own connection. DELETE and trigger statements also go
        // through here and fill an empty table.
        new SqlDataAdapter(sql, ConnectionString).Fill(table);
        return table;
    }

    public int Count(string table)
    {
        return Convert.ToInt32(Query("SELECT COUNT(*) FROM " + table).Rows[0][0]);
    }

    /// <summary>Empties the tables the servers write.</summary>
    public void Clear()
    {
        // Only these four tables are emptied; the schema and the test data, such as meter 300's
        // route, stay.
        foreach (string table in new[] { "Origin", "OriginData", "ReceiveEvent", "rcData" })
            Query("DELETE FROM " + table);
    }

    public void Dispose()
    {
        process.Kill();
    }
}

/// <summary>
/// xUnit runs this collection's tests one after another, sharing a single Database instance.
/// </summary>
[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<Database>
{
}
