/*
 * Names the kinds of Bosch hardware: driver, panel, area, point and output.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch
{
  public enum BoschHardware
  {
    Driver,
    Panel,
    Area,
    Point,
    Output
  }
}
