/*
 * Lets an object turn itself into an array of status records for a given BoschController.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public interface IBoschStatus
  {
    BoschStatus[] ConvertToStatus(BoschController controller);
  }
}
