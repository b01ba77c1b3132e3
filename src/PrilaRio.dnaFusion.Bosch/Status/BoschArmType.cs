/*
 * Lists the ways an area can be armed or disarmed.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschArmType
  {
    /// <summary>
    /// Numbering starts at 1, so the default 0 has no name; the later members follow as 2 to 15,
    /// with ForceAwayArm at 15.
    /// </summary>
    Disarm = 1,
    MasterInstantArm,
    MasterDelayArm,
    PerimeterInstantArm,
    PerimeterDelayArm,
    ForceMasterDelayArm,
    ForceMasterInstantArm,
    ForcePerimeterDelayArm,
    ForcePerimeterInstantArm,
    Stay1Arm,
    Stay2Arm,
    AwayArm,
    ForceStay1Arm,
    ForceStay2Arm,
    ForceAwayArm
  }
}
