using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Tankservice
{
    /// <summary>
    /// Mends two Mono 6.8 faults on the host side; both do nothing on the .NET Framework.
    /// Mono never raises SerialPort.DataReceived: after Open() a pump raises it through SerialPort's own
    /// OnDataReceived while BytesToRead > 0. Mono's RefreshSection("appSettings") is empty: the cached
    /// configuration is dropped so that ConfigurationManager.AppSettings reads the saved file again.
    /// </summary>
    public static class MonoHost
    {
        static readonly bool bMono = Type.GetType("Mono.Runtime") != null;
        static readonly List<SerialPort> ports = new List<SerialPort>();
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public static void StartDataPump(SerialPort port)
        {
            if (!bMono) return;
            lock (ports)
            {
                if (ports.Contains(port)) return;
                ports.Add(port);
            }
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", flags, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            object args = typeof(SerialDataReceivedEventArgs).GetConstructor(flags, null, new[] { typeof(SerialData) }, null).Invoke(new object[] { SerialData.Chars });
            Thread t = new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        if (port.IsOpen && port.BytesToRead > 0) raise.Invoke(port, new[] { args });
                    }
                    catch
                    {
                    }
                    Thread.Sleep(10);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public static void RefreshAppSettings()
        {
            if (!bMono) return;
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            FieldInfo cfg = system.GetType().GetField("cfg", flags);
            if (cfg != null) cfg.SetValue(system, null);
        }
    }
}
