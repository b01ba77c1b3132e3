/*
 * Packs a Bosch hardware identity into one 32-bit key and unpacks it again. The site, hardware
 * type, panel, area and point or output number each sit in their own bit field. The Make* methods
 * shift each id into its field and OR the fields together. The matching accessors mask a field and
 * shift it back down, and HardwareAddress uses them to format a readable address.
 */
namespace PrilaRio.dnaFusion.Bosch {
  public static class Util {
    /// <summary>
    /// Bit layout: site 28-31, type 25-27, point or output 15-24, area 10-14, panel 0-9.
    /// </summary>
    public const int BP_SITE_OFFSET = 28;
    public const uint BP_SITE_MASK = 0xF0000000;
    public const int BP_TYPE_OFFSET = 25;
    public const int BP_TYPE_MASK = 0x0E000000;

    /// <summary>
    /// Outputs and points share bits 15-24; the hardware type field tells them apart.
    /// </summary>
    public const int BP_OUTPUTID_OFFSET = 15;
    public const int BP_OUTPUTID_MASK = 0x01FF8000;

    public const int BP_POINTID_OFFSET = 15;
    public const int BP_POINTID_MASK = 0x01FF8000;

    public const int BP_AREAID_OFFSET = 10;
    public const int BP_AREAID_MASK = 0x00007C00;

    public const int BP_PANELID_OFFSET = 0;
    public const int BP_PANELID_MASK = 0x000003FF;
    public const int BP_EVENT_OFFSET = 2000;
    public static byte ProtocolId = 0x01;
    public static int MaxCommandDataSize = 199;
    /// <summary>
    /// A driver key holds only the site field; for example, site 2 gives 0x20000000.
    /// </summary>
    public static uint MakeDriverKey(int nSite) {
      return (uint)(nSite << BP_SITE_OFFSET);
    }
    public static uint MakePanelKey(int nSite, int nPanelId) {
      // Ids are not masked, so each one must fit its field (panel 0-1023, area 0-31, point or
      // output 0-1023, site 0-15), or it spills into the neighbouring bits.
      return (uint)((nSite << BP_SITE_OFFSET) | ((int)(BoschHardware.Panel) << BP_TYPE_OFFSET) | nPanelId);
    }
    public static uint MakeAreaKey(int nSite, int nPanelId, int nAreaId) {
      return (uint)((nSite << BP_SITE_OFFSET) | ((int)(BoschHardware.Area) << BP_TYPE_OFFSET) | nPanelId | (nAreaId << BP_AREAID_OFFSET));
    }
    public static uint MakePointKey(int nSite, int nPanelId, int nAreaId, int nPointId) {
      return (uint)((nSite << BP_SITE_OFFSET) | ((int)(BoschHardware.Point) << BP_TYPE_OFFSET) | nPanelId | (nAreaId << BP_AREAID_OFFSET) | (nPointId << BP_POINTID_OFFSET));
    }
    public static uint MakeOutputKey(int nSite, int nPanelId, int nOutputId) {
      return (uint)((nSite << BP_SITE_OFFSET) | ((int)(BoschHardware.Output) << BP_TYPE_OFFSET) | nPanelId | (nOutputId << BP_OUTPUTID_OFFSET));
    }
    public static int SiteId(uint key) {
      // The mask is applied to the unsigned key before the shift, so sites 8-15 come back
      // positive; for example, 0x20000000 gives 2.
      return (int)((key & BP_SITE_MASK) >> BP_SITE_OFFSET);
    }
    public static int PanelId(uint key) {
      // The panel field occupies the low 10 bits, so no shift is needed.
      return (int)key & BP_PANELID_MASK;
    }
    public static int AreaId(uint key) {
      return (((int)key & BP_AREAID_MASK) >> BP_AREAID_OFFSET);
    }
    public static int PointId(uint key) {
      return ((int)key & BP_POINTID_MASK) >> BP_POINTID_OFFSET;
    }
    public static int OutputId(uint key) {
      return ((int)key & BP_OUTPUTID_MASK) >> BP_OUTPUTID_OFFSET;
    }
    public static BoschHardware HardwareType(uint key) {
      return (BoschHardware)((key & BP_TYPE_MASK) >> BP_TYPE_OFFSET);
    }
    /// <summary>
    /// Formats the key according to its type; for example, a point key with site 2, panel 5, area 3
    /// and point 7 gives "2.P5.A3.7".
    /// </summary>
    public static string HardwareAddress(uint key) {
      string s = "";
      switch (HardwareType(key)) {
        case BoschHardware.Panel: s = string.Format("{0}.P{1}", SiteId(key), PanelId(key)); break;
        case BoschHardware.Area: s = string.Format("{0}.P{1}.A{2}", SiteId(key), PanelId(key), AreaId(key)); break;
        case BoschHardware.Point: s = string.Format("{0}.P{1}.A{2}.{3}", SiteId(key), PanelId(key), AreaId(key), PointId(key)); break;
        case BoschHardware.Output: s = string.Format("{0}.P{1}.O{2}", SiteId(key), PanelId(key), OutputId(key)); break;
        // An unrecognized type field yields an empty string.
        default: break;
      }
      return s;
    }
  }
}
