/*
 * Lists the arming, delay and disarmed states an area can report.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschAreaStatus
  {
    //This ordering must match the BoschAreaStatusType database table

    Unknown,
    /// <summary>
    /// Values run from 1 here to 14 at AwayEntryDelay, and Unknown is 0, so a default value reads
    /// as Unknown.
    /// </summary>
    AllOn,
    PartOnInstant,
    PartOnDelay,
    Disarmed,
    AllOnEntryDelay,
    PartOnEntryDelay,
    AllOnExitDelay,
    PartOnExitDelay,
    AllOnInstantArmed,
    Stay1On,
    Stay2On,
    AwayOn,
    AwayExitDelay,
    AwayEntryDelay
  }
}
