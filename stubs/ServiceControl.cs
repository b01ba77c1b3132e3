// Stand-in for the Windows service-control manager, and the start of the panel stand-in.
//   PrilaRio.StandIns.exe service [driver.exe]   loads the driver, creates Service1 and calls its OnStart
//                                                as the SCM would, then OnStop at Ctrl+C, SIGTERM or end of input
//   PrilaRio.StandIns.exe panel FILE.json...     runs a panel stand-in for each file until killed
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace PrilaRio.StandIns
{
    public static class ServiceControl
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static int Main(string[] args)
        {
            if (args.Length > 1 && args[0] == "panel")
            {
                foreach (var file in args.Skip(1))
                    Console.WriteLine($"panel {BoschPanel.Load(file).Start().Port}: listening ({file})");
                Thread.Sleep(Timeout.Infinite);
            }

            if (args.Length == 0 || args[0] != "service")
            {
                Console.Error.WriteLine("usage: PrilaRio.StandIns.exe service [driver.exe] | panel FILE.json...");
                return 2;
            }

            var here = Path.GetDirectoryName(typeof(ServiceControl).Assembly.Location);
            var driver = Assembly.LoadFrom(args.Length > 1 ? args[1] : Path.Combine(here, "PrilaRio.dnaFusion.Bosch.exe"));

            // what Program.Main does before it hands the service to the SCM, less what needs Windows
            var program = driver.GetType("PrilaRio.dnaFusion.Bosch.Program");
            program.GetMethod("SetupSi", Hidden).Invoke(null, null);
            program.GetMethod("SetupSiTrace", Hidden).Invoke(null, null);
            program.GetMethod("InitializeDatabase", Hidden).Invoke(null, null);

            var service = Activator.CreateInstance(driver.GetType("PrilaRio.dnaFusion.Bosch.Service1"));
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            WhenSignalled("SIGINT", stopped);
            WhenSignalled("SIGTERM", stopped);
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }

                stopped.Set();
            }) { IsBackground = true }.Start();

            // Here OnStart runs on the calling thread and may take any time, and OnStop is only
            // called once the stop event fires; the Windows SCM gives up on a service whose start
            // or stop does not return in time.
            service.GetType().GetMethod("OnStart", Hidden).Invoke(service, new object[] { args.Skip(2).ToArray() });
            Console.WriteLine("service started");
            stopped.WaitOne();
            service.GetType().GetMethod("OnStop", Hidden).Invoke(service, null);
            Console.WriteLine("service stopped");
            return 0;
        }

        // Mono's signal handling (Mono.Posix), looked up by name so that the stand-in builds without it
        private static void WhenSignalled(string name, EventWaitHandle stopped)
        {
            const string posix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            var signalType = Type.GetType("Mono.Unix.UnixSignal" + posix);
            if (signalType == null) return;
            var signal = Activator.CreateInstance(signalType, Enum.Parse(Type.GetType("Mono.Unix.Native.Signum" + posix), name));
            new Thread(() =>
            {
                signalType.GetMethod("WaitOne", Type.EmptyTypes).Invoke(signal, null);
                stopped.Set();
            }) { IsBackground = true }.Start();
        }
    }
}
