/*
 * Drives a ZYF1Comm from a console: Ask clears the shared reply field, sends a command and pumps
 * this thread's messages until a handler stores the reply or OnTimeOut sets timedOut. The ID from
 * the first reply goes into the record count request and each record request, and each record is
 * printed with its cards, time and items.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Comm6091;

// Reads a meter's ID, its record count and each record: Comm6091Example PORT
class Program
{
    static EventArgs reply;
    static bool timedOut;

    static void Main(string[] args)
    {
        ZYF1Comm comm = new ZYF1Comm();
        IntPtr handle = comm.Handle;            // the control's timers run on this thread
        SerialPortEvents.Watch(comm);           // Mono's SerialPort raises no DataReceived
        // All reply handlers write the one reply field, so only one command may be waiting at a
        // time, and Ask casts whatever arrived to the type it asked for.
        comm.OnGetDeviceID += delegate(object s, GetDeviceIDEventargs e) { reply = e; };
        comm.OnGetRecordCount += delegate(object s, GetRecordCountEventArgs e) { reply = e; };
        comm.OnGetRecord += delegate(object s, GetRecordEventArgs e) { reply = e; };
        comm.OnTimeOut += delegate { timedOut = true; };
        comm.COMPort = args[0];
        comm.OpenMeter();

        int id = Ask<GetDeviceIDEventargs>(comm.GetDeviceID).DeviceID;
        Console.WriteLine("Meter " + id);
        int count = Ask<GetRecordCountEventArgs>(delegate { comm.GetRecordCount(id); }).RecordCount;
        Console.WriteLine(count + " records");
        for (int i = 0; i < count; i++)
        {
            CPatrolData d = Ask<GetRecordEventArgs>(delegate { comm.GetData(id, i, i == 0); }).PatrolData;
            Console.Write("{0}: spot {1:X8} person {2:X8} at {3:yyyy-MM-dd HH:mm:ss}", i, d.SpotCard, d.PersonCard, d.PatrolTime);
            foreach (CItemData item in d.ItemData)
            {
                if (item.ItemNameIndex != 0)
                    Console.Write(" item {0}={1}", item.ItemNameIndex, item.Value);
            }
            Console.WriteLine();
        }
        comm.CloseMeter();
    }

    /// <summary>Sends a command and pumps messages until its reply event or the time-out.</summary>
    static T Ask<T>(Action send) where T : EventArgs
    {
        reply = null;
        send();
        // timedOut is never cleared, so after one time-out any later Ask throws without waiting.
        while (reply == null && !timedOut)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        if (timedOut)
            throw new TimeoutException("the meter did not answer");
        return (T)reply;
    }
}
