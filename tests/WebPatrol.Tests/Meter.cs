using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Comm6091;

/// <summary>
/// The stand-in meter on its pseudo-terminal, and a ZYF1Comm on this thread set to its port,
/// with DataReceived raised as .NET's port raises it.
/// </summary>
sealed class Meter : IDisposable
{
    public readonly ZYF1Comm Comm = new ZYF1Comm();
    public readonly string Port;
    readonly Process process;
    readonly string stateFile = Path.GetTempFileName();

    public Meter(string options = "", params string[] records) : this(true, options, records)
    {
    }

    /// <summary>Without watch, nothing raises DataReceived: the port is the caller's to read.</summary>
    public Meter(bool watch, string options, string[] records)
    {
        string recordsFile = Path.GetTempFileName();
        File.WriteAllLines(recordsFile, records);
        process = StandIn.Start("meter.py", "--id 300 --version 1.2.3 --records \"" + recordsFile + "\" --state \"" + stateFile + "\" " + options, out Port);
        IntPtr handle = Comm.Handle;
        if (watch)
            SerialPortEvents.Watch(Comm);
        Comm.COMPort = Port;
    }

    public Meter Open()
    {
        Comm.OpenMeter();
        return this;
    }

    /// <summary>Pumps this thread's messages (the control's timers) until done, or fails.</summary>
    public void Pump(Func<bool> done)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > 15000)
                throw new TimeoutException("the control raised no event");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>Sends a command and waits for the event its reply raises.</summary>
    public T Ask<T>(Action<Action<T>> subscribe, Action send) where T : class
    {
        T got = null;
        subscribe(e => got = e);
        send();
        Pump(() => got != null);
        return got;
    }

    /// <summary>What the stand-in holds, as it wrote it after its last command.</summary>
    public Dictionary<string, string> State()
    {
        return File.ReadAllLines(stateFile).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
    }

    public void Dispose()
    {
        Comm.CloseMeter();
        Comm.Dispose();
        process.Kill();
    }
}
