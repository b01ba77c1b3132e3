/*
 * Entry point that runs the Bosch driver either as an interactive WPF application or as a Windows
 * service. It first sets up SmartInspect logging and seeds event-description rows in the database.
 * It then holds a machine-wide named mutex so that only one instance runs. Command-line verbs for
 * install, uninstall and service control are handled before the mutex is taken, and each handled
 * verb exits the process.
 */
using System;
using System.CodeDom.Compiler;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CommandLine;
using Gurock.SmartInspect;
using Gurock.SmartInspect.DebugTrace;
using PrilaRio.dnaFusion.Bosch;
using System.Linq;
using System.Data.Entity;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;

namespace PrilaRio.dnaFusion.Bosch {
  static class Program {
    private static ConfigurationTimer _siConfigTimer;

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
      // Logging is configured before EnterProcess and before anything that can throw, so that
      // startup failures still reach the log.
      SetupSi();
      SetupSiTrace();
      SiAuto.Main.EnterProcess("dnaFusion Bosch");

      try {
        SiAuto.Main.LogSeparator();

        InitializeDatabase();

        // The process-wide TLS callback accepts a server certificate only when the default
        // validation found no policy errors.
        ServicePointManager.ServerCertificateValidationCallback =
            new RemoteCertificateValidationCallback(
            (sender, certificate, chain, policyErrors) => policyErrors == SslPolicyErrors.None
            );

        // Grants full control to the Everyone SID, so the service account and an interactive user
        // can both open the same mutex.
        var mutexAccessRule = new MutexAccessRule(
          new SecurityIdentifier(WellKnownSidType.WorldSid, null),
          System.Security.AccessControl.MutexRights.FullControl,
          AccessControlType.Allow);

        var mutexSecurity = new MutexSecurity();
        mutexSecurity.AddAccessRule(mutexAccessRule);
        // The Global\ prefix makes the name visible across all sessions, so the service and a
        // desktop instance contend for one mutex.
        using (var aMutex = new Mutex(false, @"Global\PrilaRio.Bosch.Driver", out var mCreated, mutexSecurity)) { // unique to driver

          // Records whether this process owns the mutex, because ReleaseMutex throws unless it is
          // called by the owner.
          var gotMutex = false;
          try {
            if (Environment.UserInteractive) {
              // Verb handling runs before the mutex wait, so install or control commands work
              // while another instance is running.
              if (CheckCommandLineParams(args))
                return;
              gotMutex = IsMutexAvailable(aMutex);
              if (!gotMutex)
                return;

              var app = new App();
              System.Windows.Application.LoadComponent(app, new System.Uri("/PrilaRio.dnaFusion.Bosch;component/app.xaml", System.UriKind.Relative));
              app.MainWindow = new MainWindow();
              app.MainWindow.Show();
              // Run blocks until the application shuts down; the mutex stays held for that whole
              // time.
              app.Run();
            }
            else {
              gotMutex = IsMutexAvailable(aMutex);
              if (!gotMutex)
                return;
              // Blocks inside the service control dispatcher until the service stops.
              ServiceBase.Run(new ServiceBase[]
              {
                new Service1()
              });
            }
          }
          finally {
            // Releases only when this process acquired the mutex, including the abandoned-mutex
            // case.
            if (gotMutex)
              aMutex.ReleaseMutex();
          }
        }
      }
      catch (Exception ex) {
        // A startup failure is logged, and it is shown in a message box only when there is a
        // desktop to display it on.
        SiAuto.Main.LogException(ex);
        if (Environment.UserInteractive)
          System.Windows.MessageBox.Show(ex.Message);
      }
      finally {
        SiAuto.Main.LeaveProcess("dnaFusion Bosch");
      }
    }

    /// <summary>
    /// Inserts event descriptions 2500 through 2509 if they are missing and rewrites the text of
    /// 2504 and 2505. Any failure is logged and startup carries on.
    /// </summary>
    static void InitializeDatabase() {
      using (var d = PrilaRio.dnaFusion.DNAFusion.DbContext()) {
        try {
          // Each insert is guarded by IF NOT EXISTS, so the script can run on every start without
          // creating duplicate rows.
          var s = @"IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2500)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2500, N'Point Missing', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2501)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2501, N'Point Open', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2502)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2502, N'Point Shorted - Area Armed', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2503)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2503, N'Point Shorted - Area Disarmed', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2504)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2504, N'Point Normal', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2505)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2505, N'Point Open - Bypassed', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2506)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2506, N'Point Unassigned', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2507)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2507, N'Unknown error on Point', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2508)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2508, N'Point Shorted - Bypassed', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2509)
                          INSERT INTO[EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                          VALUES(2509, N'Point Open - Bypassed', 20, 42, 1, 1, 0, 0, 1, 0, 11)

                        IF EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2504)
                          UPDATE [EventDescriptions] SET [TransactionDescription] = N'Point Normal' WHERE [EventTypeIndex] = 2504

                        IF EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeIndex] = 2505)
                          UPDATE [EventDescriptions] SET [TransactionDescription] = N'Point Open - Bypassed' WHERE [EventTypeIndex] = 2505

                        ";

          // ExecuteSqlCommand sends the raw batch straight to the database and returns the number
          // of rows affected, which is what gets logged.
          var mods = d.Database.ExecuteSqlCommand(s);
          SiAuto.Main.LogMessage($"EventDescriptions Updated via SQL - Code: {mods}");
          d.SaveChanges();

        }
        catch (Exception ex) {
          SiAuto.Main.LogException(ex);
        }
      }
    }

    /// <summary>
    /// Waits up to 5 seconds for ownership and returns false if another instance still holds the
    /// mutex.
    /// </summary>
    static bool IsMutexAvailable(Mutex mutex) {
      try {
        var acquired = mutex.WaitOne(5000, false);
        if (acquired == false) {
          // another instance of the bosch driver is running
          SiAuto.Main.LogMessage("Application is already running.");
        }
        return acquired;
      }
      catch (AbandonedMutexException) {
        // An abandoned mutex means the previous owner exited without releasing it; the wait still
        // grants ownership, so this counts as acquired.
        return true;
      }
    }

    /// <summary>
    /// Creates the shared-documents log folders if they are missing, then sends SmartInspect output
    /// to a rotating log file and to a named pipe.
    /// </summary>
    static void SetupSi() {
      var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PrilaRio, Inc\Bosch");
      if (!Directory.Exists(dir))
        Directory.CreateDirectory(dir);
      var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PrilaRio, Inc\Bosch\Log Files");
      if (!Directory.Exists(log))
        Directory.CreateDirectory(log);

      var f = Path.Combine(log, "Bosch.sil");
      SiAuto.Si.AppName = "Bosch";
      // The file connection appends, rotates daily, caps each file with maxsize and keeps at most
      // 25 parts, and flushes on errors.
      var connections = $"file(append=true, filename=\"{f}\", maxsize=51200, rotate=daily, maxparts=25, backlog=0, caption=DNAFusion, flushon=error, keepopen=false, level=debug, reconnect=true)";
      connections += ",pipe(reconnect=true, reconnect.interval=5)";
      SiAuto.Si.Connections = connections;
      SiAuto.Si.Level = Level.Debug;
      SiAuto.Si.Enabled = true;
    }
    /// <summary>
    /// Guards against adding a second SmartInspect trace listener, which would log every Trace
    /// message twice.
    /// </summary>
    static void SetupSiTrace() {
      if (Trace.Listeners.OfType<SmartInspectTraceListener>().Any())
        return;
      var session = new Session(SiAuto.Si, "TraceListener");
      Trace.Listeners.Add(new SmartInspectTraceListener(session));
    }

    /// <summary>
    /// Reads keys without echoing them and loops until the requested key is pressed; any other key
    /// is ignored.
    /// </summary>
    public static void WriteKeyPressForExit(ConsoleKey key = ConsoleKey.Enter) {
      Console.WriteLine();
      Console.WriteLine("Press the {0} key on your keyboard to exit . . .", key);
      ConsoleKeyInfo keyInfo;
      do {
        keyInfo = Console.ReadKey(true);
      }
      while (keyInfo.Key != key);
    }

    /// <summary>
    /// Starts "cmd /C pause" in the same console and waits for it; the null check covers
    /// Process.Start returning no process.
    /// </summary>
    public static void Pause() {
      Console.WriteLine();
      var p = Process.Start(new ProcessStartInfo {
        FileName = "cmd",
        Arguments = "/C pause",
        UseShellExecute = false
      });
      p?.WaitForExit();
    }

    /// <summary>
    /// Parses command line arguments using the CommandLine library and runs the requested verb,
    /// exiting the process once a verb has been handled. Otherwise returns false.
    /// </summary>
    static bool CheckCommandLineParams(string[] args) {
      // With no arguments, the caller goes on to start normally.
      if (args == null || args.Length == 0) return false;

      var options = new CommandLineOptions();
      string invokedVerb = string.Empty;
      object invokedVerbInstance = null;

      // Parsing is case-insensitive and uses the invariant culture; help and errors go to stderr.
      // A failed parse returns false, so the program starts normally.
      if (!new Parser(p => {
        p.CaseSensitive = false;
        p.MutuallyExclusive = false;
        p.HelpWriter = Console.Error;
        p.ParsingCulture = System.Globalization.CultureInfo.InvariantCulture;
      }).ParseArguments(args, options, (verb, subOptions) => {
            // The callback records which verb matched and its filled sub-options object for the
            // dispatch below.
            invokedVerb = verb.ToLower();
            invokedVerbInstance = subOptions;
          }))
        return false;

      try {
        // Install and uninstall both implement IManagedInstaller; their arguments, with the
        // assembly path appended, go to the framework installer.
        if (invokedVerbInstance is IManagedInstaller) {
          ManagedInstallerClass.InstallHelper(((IManagedInstaller)invokedVerbInstance).Parameters(true));
          Environment.Exit(0);
        }
        else if (invokedVerbInstance is ControlSubOptions control) {
          // The three control verbs share one options type, so the lower-cased verb name chooses
          // the action.
          switch (invokedVerb) {
            case "start":
              Service1.StartService(control.Name, control.Timeout);
              Environment.Exit(0);
              break;
            case "stop":
              Service1.StopService(control.Name, control.Timeout);
              Environment.Exit(0);
              break;
            case "restart":
              Service1.RestartService(control.Name, control.Timeout);
              Environment.Exit(0);
              break;
          }
        }
      }
      catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
        // Any failure of a verb exits with code 1 after printing its message.
        Environment.Exit(1);
      }

      // Reached only when a verb parsed but matched no branch, so startup continues.
      return false;
    }
  }
}
