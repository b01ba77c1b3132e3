/*
 * Lists the stages of a connection's life, from starting to stopped.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch
{
  public enum ConnectionState
  {
    None,
    Starting,
    StartupFailed,
    Negotiating,
    Running,
    Failed,
    Stopping,
    Stopped
  }
}
