/*
 * Lists panel models by numeric code.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  public enum BoschPanelType
  {
    //This ordering must match the BoschPanelType database table
    Unknown,//0
    Solution2000 = 0x20,//32
    Solution3000,//33
    Amax2100,//34
    Amax3000,//35
    Amax4000,//36
    /// <summary>
    /// From here each member sets its own value, so the values do not follow declaration order and
    /// are not in ascending order.
    /// </summary>
    D7212GV4 = 0xFF,
    D7412GV4 = 0x79,
    D9412GV4 = 0x84,
    B3512 = 168,
    B4512 = 160,
    B5512 = 164,
    B6512 = 169,
    B8512G = 166,
    B9512G = 167,
  }
}
