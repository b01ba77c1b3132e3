using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschAlarmPriority
  {
    //This ordering must match the BoschAlarmPriorityType database table

    NoPriority,
    /// <summary>
    /// Values are implicit, so inserting a member shifts every later value by one.
    /// </summary>
    BurgTrouble,
    BurgSupervisory,
    GasTrouble,
    GasSupervisory,
    FireTrouble,
    FireSupervisory,
    BurgAlarm,
    PersonalEmergency,
    GasAlarm,
    FireAlarm
  }
}
