/*
 * Declares an internal interface that returns parameters as strings, optionally with the assembly.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch
{
  interface IManagedInstaller
  {
    string[] Parameters(bool includeAssembly);
  }
}
