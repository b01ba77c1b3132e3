using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschAreaReadyState
  {
    //This ordering must match the BoschAreaReadyStateType database table

    NotReady,
    /// <summary>
    /// Values are implicit: NotReady 0, ReadyPartOn 1, ReadyAllOn 2.
    /// </summary>
    ReadyPartOn,
    ReadyAllOn
  }
}
