/*
 * Checks CConnection against a connection file in a fresh temporary folder per test: what is
 * stored as written, what connect strings are read back, and what empty, missing or broken input
 * gives.
 */
using System.IO;
using CardReader;
using Xunit;

public class CardReaderTests
{
    /// <summary>
    /// A random folder name keeps tests apart; Data is created because the file goes inside it.
    /// </summary>
    static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        return dir;
    }

    [Fact]
    public void ConnectionFileReadsBackAndHoldsSecretsOnlyEncrypted()
    {
        string dir = NewFolder();
        string file = dir + @"\Data\Connection.cdt";
        CConnection writer = new CConnection(dir);
        Assert.Equal("", writer.CreateConnectionFile(file, "db.local,1433", "guardian", "pässwörd", "GuardTourDb"));

        string text = File.ReadAllText(Path.Combine(dir, "Data", "Connection.cdt"));
        // Only the server may appear as written; user, password and database must be stored in
        // another form, yet the non-ASCII password still reads back unchanged.
        Assert.Contains("db.local,1433", text);
        Assert.DoesNotContain("guardian", text);
        Assert.DoesNotContain("pässwörd", text);
        Assert.DoesNotContain("GuardTourDb", text);

        CConnection reader = new CConnection(dir);
        string expected = "Provider=SQLOLEDB.1;Password=pässwörd;Persist Security Info=True;User ID=guardian;Initial Catalog=GuardTourDb;Data Source=db.local,1433";
        Assert.Equal(expected, reader.getConnection());
        Assert.Equal(expected, reader.GenConnectString(file));
        Assert.Equal("Provider=SQLOLEDB.1;Password=pässwörd;Persist Security Info=True;User ID=guardian;Data Source=db.local,1433", reader.getShortConnectString(file));
        // Strings are compared exactly, including key order and the space before the semicolon
        // after the user ID in this form.
        Assert.Equal("Data Source=db.local,1433;Initial Catalog=GuardTourDb;User ID=guardian ;Password=pässwörd", new CConnection(dir).GetSqlConnection());
        Assert.Equal("guardian", reader.Account);
    }

    [Fact]
    public void MissingFileOrEmptyUserGivesEmptyAndEmptyPasswordDropsItsKey()
    {
        string dir = NewFolder();
        Assert.Equal("", new CConnection(dir).getConnection());

        string file = Path.Combine(dir, "Data", "Connection.cdt");
        CConnection c = new CConnection(dir);
        c.CreateConnectionFile(file, "srv", "", "pwd", "db");
        // An empty user makes both readers return empty even though server and password are set.
        Assert.Equal("", c.getConnectionEx(file));
        Assert.Equal("", c.getShortConnectString(file));

        c.CreateConnectionFile(file, "srv", "usr", "", "db");
        // An empty password drops the Password key, and this form writes Persist Security Info as
        // lower-case true.
        Assert.Equal("Provider=SQLOLEDB.1;Persist Security Info=true;User ID=usr;Initial Catalog=db;Data Source=srv", c.getConnectionEx(file));

        File.WriteAllText(file, "not xml");
        // Text that is not XML gives empty rather than an exception.
        Assert.Equal("", c.getConnectionEx(file));
    }

    [Fact]
    public void ConnectStringsFromValuesPutEachValueInItsPlace()
    {
        CConnection c = new CConnection();
        // A value holding #2 must come through as written, not be replaced by the user name.
        Assert.Equal("Provider=SQLOLEDB.1;Password=p#2;Persist Security Info=True;User ID=usr;Initial Catalog=db;Data Source=srv",
            c.GenConnectString("srv", "usr", "p#2", "db"));
        Assert.Equal("Provider=SQLOLEDB.1;Password=pwd;Persist Security Info=True;User ID=usr;Data Source=srv",
            c.getShortConnectString("srv", "usr", "pwd"));
    }
}
