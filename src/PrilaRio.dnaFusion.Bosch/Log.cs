/*
 * Sends log output to the SmartInspect main session, and echoes debug, warning and error lines to
 * the console as well. Verbose output is controlled by a machine-wide registry flag that is read
 * once and then cached in two static fields.
 */
using System;
using Gurock.SmartInspect;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Windows;

namespace PrilaRio.dnaFusion.Bosch {
  public static class Log {
    internal static bool _checkedVerboseFlag = false;
    internal static bool _logVerbose = false;
    public static void WriteLine(string msg, params object[] args) {
      SiAuto.Main.LogDebug(msg, args);
      Console.WriteLine(msg, args);
    }
    public static void WriteMessage(string msg) {
      SiAuto.Main.LogMessage(msg);
    }
    public static void WriteObject(string msg, object o) {
      SiAuto.Main.LogObject(msg, o);
    }
    public static void WriteLineWarning(string msg, params object[] args) {
      SiAuto.Main.LogWarning(msg, args);
      Console.WriteLine(msg, args);
    }
    public static void WriteLineError(string msg, params object[] args) {
      SiAuto.Main.LogError(msg, args);
      Console.WriteLine(msg, args);
    }
    public static void WriteException(string msg, Exception ex) {
      SiAuto.Main.LogException(msg, ex);
      // The exception details go only to SmartInspect; the console gets just the message.
      Console.WriteLine(msg);
    }
    public static void WriteVerbose(string msg, params object[] args) {
      // The flag is set before the read, so a failed lookup is never retried and verbose logging
      // stays off.
      if (!_checkedVerboseFlag) {
        _checkedVerboseFlag = true;
        try {
          // Only a stored value of exactly 1 turns verbose logging on.
          _logVerbose = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\PrilaRio, Inc\Bosch", "VerboseLogging", 0)) == 1;
        } catch (Exception) { }
      }
      if (_logVerbose) {
        SiAuto.Main.LogDebug(msg, args);
      }
    }
  }
}
