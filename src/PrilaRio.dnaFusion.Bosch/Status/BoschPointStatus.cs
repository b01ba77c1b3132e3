using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschPointStatus
  {
    //This ordering must match the BoschPointStatusType database table
    Unassigned,
    Short,
    Open,
    Normal,
    Missing,
    RX2,
    RX3,
    /// <summary>
    /// Unknown is 255, outside the counted run from 0 to 6.
    /// </summary>
    Unknown = 0xFF
  }
}
