// Stand-in for the event Mono's SerialPort never raises: DataReceived. Watch raises it as
// .NET's port does, on a thread of its own, whenever bytes wait while the port is open, until
// the port is disposed. Used by the tests and the example with ZYF1Comm, whose port is its
// private field serialPort1.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

public static class SerialPortEvents
{
    public static void Watch(object control)
    {
        FieldInfo field = control.GetType().GetField("serialPort1", BindingFlags.NonPublic | BindingFlags.Instance);
        Watch((SerialPort)field.GetValue(control));
    }

    public static void Watch(SerialPort port)
    {
        MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance,
            null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance,
            null, new object[] { SerialData.Chars }, null);
        bool disposed = false;
        port.Disposed += delegate { disposed = true; };
        Thread t = new Thread(delegate()
        {
            while (!disposed)
            {
                try
                {
                    if (port.IsOpen && port.BytesToRead > 0)
                        raise.Invoke(port, new[] { args });
                }
                catch (InvalidOperationException)
                {
                    // The port closed between the two checks.
                }
                Thread.Sleep(2);
            }
        });
        t.IsBackground = true;
        t.Start();
    }
}
