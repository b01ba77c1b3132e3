using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschOutputStatus
  {
    //This ordering must match the BoschOutputStatusType database table
    Unconfigured,
    /// <summary>
    /// Unconfigured is 0, so an unset value never reads as Inactive.
    /// </summary>
    Inactive,
    Active
  }
}
