/*
 * Defines the command-line verbs (install, uninstall, start, stop, restart) and their options for
 * the CommandLine parser. The parser fills one sub-options object for the verb it finds. The
 * install and uninstall objects turn their settings into the argument array handed to the
 * framework's managed installer. The control objects only carry a service name and a timeout for
 * the start, stop and restart helpers.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using CommandLine;
using CommandLine.Text;

namespace PrilaRio.dnaFusion.Bosch {
  /// <summary>
  /// Options for the install verb; Parameters converts the parsed values into installer switches.
  /// </summary>
  internal class InstallSubOptions : IManagedInstaller {
    [Option('u', "Username",
      HelpText = "Sets the user account to run the service under. " +
                 "You must also specify the /password= option.")]
    public string User { get; set; }

    [Option('p', "Password",
      HelpText = "Sets the password for the account to run the service under.")]
    public string Password { get; set; }

    [Option('n', "unattended",
      HelpText = "Unattended install. Will not prompt for username or password.")]
    public bool Unattended { get; set; }

    [Option('c', "logtoconsole",
      HelpText = "If false, suppresses output to the console.")]
    public bool LogToConsole { get; set; }

    [Option('l', "logfile",
      HelpText = "File to write progress to. If empty, do not write log.")]
    public string LogFile { get; set; }

    [Option('d', "installstatedir",
      HelpText = "Directory in which the .InstallState file will be stored. Default is the directory of the assembly.")]
    public string InstallStateDir { get; set; }

    [Option('s', "showcallstack",
      HelpText =
        "If an exception occurs at any point during installation, the call stack will be printed to the log.")]
    public bool ShowCallStack { get; set; }

    /// <summary>
    /// Builds installer switches only for options that were set, so unset flags and empty strings
    /// add nothing. For example, Unattended plus LogFile=a.log gives "/unattended",
    /// "/LogFile="a.log"", then the assembly path when includeAssembly is true.
    /// </summary>
    public string[] Parameters(bool includeAssembly) {
      var tokens = new List<string>();
      if (Unattended) tokens.Add("/unattended");
      if (LogToConsole) tokens.Add("/LogToConsole=true");
      if (ShowCallStack) tokens.Add("/ShowCallStack");
      if (!string.IsNullOrEmpty(LogFile))
        tokens.Add($@"/LogFile=""{LogFile.TrimStart('"').TrimEnd('"')}""");
      if (!string.IsNullOrEmpty(InstallStateDir))
        tokens.Add($@"/InstallStateDir=""{InstallStateDir.TrimStart('"').TrimEnd('"')}""");
      // the presence of /username=xyz and /password=abc determine if we run the service
      // under the LocalSystem account or other user account
      if (!string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Password)) {
        // Side effect on shared static state: setting this flag while building the arguments is
        // what tells Service1 to use a user account rather than LocalSystem.
        Service1.UseUserAccount = true;
        tokens.Add($"/username={User}");
        tokens.Add($"/password={Password}");
      }

      // The installer needs the path of the assembly to install, given as the last token.
      if (includeAssembly) tokens.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
      return tokens.ToArray();
    }
    [HelpVerbOption]
    public string GetUsage(string verb) {
      return HelpText.AutoBuild(this, verb);
    }
  }

  /// <summary>
  /// Options for the uninstall verb; "/u" is always first so the installer uninstalls rather than
  /// installs.
  /// </summary>
  internal class UninstallSubOptions : IManagedInstaller {
    [Option("unattended", HelpText = "")]
    public bool Unattended { get; set; }

    public string[] Parameters(bool includeAssembly) {
      var tokens = new List<string> { "/u" };
      if (Unattended) tokens.Add("/unattended");
      if (includeAssembly) tokens.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
      return tokens.ToArray();
    }
    [HelpVerbOption]
    public string GetUsage(string verb) {
      return HelpText.AutoBuild(this, verb);
    }
  }

  internal class ControlSubOptions {
    /// <summary>
    /// Defaults apply when -n or -t is omitted: the service's default name and a 5000 ms wait.
    /// </summary>
    public ControlSubOptions() {
      Name = Service1.DefaultServiceName;
      Timeout = 5000;
    }

    [Option('n', "name", HelpText = "Name of the service to control")]
    public string Name { get; set; }

    [Option('t', "timeout", HelpText = "Length of time in milliseconds to wait")]
    public int Timeout { get; set; }

    [HelpVerbOption]
    public string GetUsage(string verb) {
      return HelpText.AutoBuild(this, verb);
    }
  }

  /// <summary>
  /// Root options object. Every verb property is pre-created so the parser always has an instance
  /// to fill.
  /// </summary>
  internal class CommandLineOptions {
    public CommandLineOptions() {
      InstallVerb = new InstallSubOptions();
      Uninstall = new UninstallSubOptions();
      Start = new ControlSubOptions();
      Stop = new ControlSubOptions();
      Restart = new ControlSubOptions();
    }

    [VerbOption("install", HelpText = "Install the service")]
    public InstallSubOptions InstallVerb { get; set; }

    [VerbOption("uninstall", HelpText = "Uninstall the service")]
    public UninstallSubOptions Uninstall { get; set; }
    [VerbOption("start", HelpText = "Start the service")]
    public ControlSubOptions Start { get; set; }
    [VerbOption("stop", HelpText = "Stop the service")]
    public ControlSubOptions Stop { get; set; }
    [VerbOption("restart", HelpText = "Restart the service")]
    public ControlSubOptions Restart { get; set; }

    [HelpOption]
    public string GetUsage() {
      return HelpText.AutoBuild(this);
    }
  }
}
