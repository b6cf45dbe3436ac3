/*
 * Starts each server build as its own mono process from a temporary copy whose config points at
 * the test database and a free port. It then sends one record frame over TCP and checks the reply
 * length and that one Origin row is stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using Xunit;

/// <summary>
/// Each server started as a program: its exe with its shipped config, the port and the
/// connection string pointed at this test's, under mono.
/// </summary>
[Collection("Database")]
public class ServerStartTests
{
    readonly Database db;

    public ServerStartTests(Database db)
    {
        this.db = db;
        db.Clear();
    }

    /// <summary>
    /// The exe and CardReader.dll are copied with a rewritten config, so the shipped config stays
    /// as it is. The XPath sets the value attributes of the ConnectionString and Port entries.
    /// </summary>
    Process Start(string exe, int port)
    {
        string from = AppDomain.CurrentDomain.BaseDirectory;
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(from, exe), Path.Combine(dir, exe));
        File.Copy(Path.Combine(from, "CardReader.dll"), Path.Combine(dir, "CardReader.dll"));
        XmlDocument config = new XmlDocument();
        config.Load(Path.Combine(from, exe + ".config"));
        config.SelectSingleNode("//add[@key='ConnectionString']/@value").Value = db.ConnectionString;
        config.SelectSingleNode("//add[@key='Port']/@value").Value = port.ToString();
        config.Save(Path.Combine(dir, exe + ".config"));
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\"");
        psi.UseShellExecute = false;
        return Process.Start(psi);
    }

    static TcpClient Connect(int port)
    {
        // Retries every 50 ms for up to 15 seconds, because the process needs time before it
        // listens; a refused connection counts as not yet.
        return ServerWindow.WaitFor(delegate
        {
            try
            {
                return new TcpClient("127.0.0.1", port);
            }
            catch (SocketException)
            {
                return null;
            }
        }, c => c != null, "the server to listen");
    }

    void SendsARecordThatIsStored(string exe, int replyLength)
    {
        int port = ServerWindow.FreePort();
        Process server = Start(exe, port);
        try
        {
            using (TcpClient meter = Connect(port))
            {
                // The record has no check items. The reply is read with a single Read of up to 16
                // bytes under a 15-second timeout.
                byte[] frame = ServerWindow.Frame(300, 0x23, PatrolRecord.Build(0x12C, 0x1F4, new[] { 2024, 5, 6, 7, 8, 9 }));
                meter.GetStream().Write(frame, 0, frame.Length);
                meter.ReceiveTimeout = 15000;
                Assert.Equal(replyLength, meter.GetStream().Read(new byte[16], 0, 16));
            }
            // Checked after the connection is closed. The finally block kills the process even
            // when an assertion fails.
            Assert.Equal(1, db.Count("Origin"));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public void WebPatrolServerStartsFromItsConfig()
    {
        // WebPatrolServer answers a record with 8 bytes and WebPatrolServer8 with 2, matching what
        // the window tests expect.
        SendsARecordThatIsStored("WebPatrolServer.exe", 8);
    }

    [Fact]
    public void WebPatrolServer8StartsFromItsConfig()
    {
        SendsARecordThatIsStored("WebPatrolServer8.exe", 2);
    }
}
