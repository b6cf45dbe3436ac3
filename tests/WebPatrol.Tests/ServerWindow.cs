using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs a server's main window on its own UI thread, as Program.Main would, and talks to it
/// as a GPRS meter does: frames over TCP on loopback.
/// </summary>
sealed class ServerWindow : IDisposable
{
    public readonly int Port = FreePort();
    readonly Form form;
    readonly Thread ui;
    readonly Func<IList> clients;
    readonly List<TcpClient> meters = new List<TcpClient>();

    public ServerWindow(Func<int, Form> create, Func<Form, IList> clients)
    {
        this.clients = delegate { return clients(form); };
        ManualResetEvent loaded = new ManualResetEvent(false);
        Form created = null;
        ui = new Thread(delegate()
        {
            created = create(Port);
            created.Load += delegate { loaded.Set(); };
            Application.Run(created);
        });
        ui.Start();
        if (!loaded.WaitOne(20000))
            throw new TimeoutException("the window did not load");
        form = created;
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public TcpClient Connect()
    {
        TcpClient c = new TcpClient("127.0.0.1", Port);
        c.ReceiveTimeout = 10000;
        meters.Add(c);
        return c;
    }

    /// <summary>Sends bytes on the given connection, or a new one, and reads the reply of the given length.</summary>
    public byte[] Send(byte[] data, int replyLength, TcpClient c = null)
    {
        c = c ?? Connect();
        c.GetStream().Write(data, 0, data.Length);
        byte[] reply = new byte[replyLength];
        for (int got = 0; got < replyLength; )
        {
            int n = c.GetStream().Read(reply, got, replyLength - got);
            if (n == 0)
                throw new IOException("connection closed");
            got += n;
        }
        return reply;
    }

    public void SendOnly(byte[] data)
    {
        Connect().GetStream().Write(data, 0, data.Length);
    }

    /// <summary>The list's rows, each as its text and sub-item texts.</summary>
    public string[][] Rows()
    {
        ListView list = (ListView)form.Controls.Find("list", true)[0];
        return (string[][])form.Invoke(new Func<string[][]>(delegate
        {
            return list.Items.Cast<ListViewItem>()
                .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray())
                .ToArray();
        }));
    }

    /// <summary>Waits until the list holds at least count rows.</summary>
    public string[][] WaitForRows(int count)
    {
        return WaitFor(() => Rows(), r => r.Length >= count, "rows");
    }

    public int ClientCount()
    {
        return (int)form.Invoke(new Func<int>(() => clients().Count));
    }

    public static T WaitFor<T>(Func<T> read, Func<T, bool> done, string what)
    {
        Stopwatch sw = Stopwatch.StartNew();
        T value = read();
        while (!done(value))
        {
            if (sw.ElapsedMilliseconds > 15000)
                throw new TimeoutException("waited in vain for " + what);
            Thread.Sleep(50);
            value = read();
        }
        return value;
    }

    /// <summary>
    /// Frame as a meter sends it: 7F, device ID, function, length, payload, 16-bit sum, 7F, with
    /// 7F and 7E inside escaped as 7E 5E and 7E 5D.
    /// </summary>
    public static byte[] Frame(int device, byte function, byte[] payload)
    {
        List<byte> body = new List<byte> { (byte)(device >> 8), (byte)device, function, (byte)(payload.Length >> 8), (byte)payload.Length };
        body.AddRange(payload);
        int sum = body.Sum(b => b) & 0xFFFF;
        body.Add((byte)(sum >> 8));
        body.Add((byte)sum);
        List<byte> frame = new List<byte> { 0x7F };
        foreach (byte b in body)
        {
            if (b == 0x7F || b == 0x7E)
                frame.AddRange(new byte[] { 0x7E, (byte)(b == 0x7F ? 0x5E : 0x5D) });
            else
                frame.Add(b);
        }
        frame.Add(0x7F);
        return frame.ToArray();
    }

    /// <summary>
    /// Closes the meters' connections, gives the server a moment to see them go, then closes
    /// the window.
    /// </summary>
    public void Dispose()
    {
        foreach (TcpClient c in meters)
            c.Close();
        Stopwatch sw = Stopwatch.StartNew();
        while (ClientCount() > 0 && sw.ElapsedMilliseconds < 2000)
            Thread.Sleep(50);
        form.Invoke(new Action(form.Close));
        ui.Join();
    }
}
