/*
 * Holds one status record for a panel, area or point, with enum fields written as names by
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch.Status
{
  [JsonObject("Status")]
  public class BoschStatus
  {
    /// <summary>
    /// Site and PanelId are not nullable, so they default to 0 and are always present. Every other
    /// field is nullable and stays null until set.
    /// </summary>
    public int Site { get; set; }
    public int PanelId { get; set; }
    public int? AreaId { get; set; }
    public int? PointId { get; set; }

    public string Name { get; set; }

    public string Type { get; set; }

    /// <summary>
    /// StringEnumConverter writes the member name rather than the number, so renaming a member
    /// changes the JSON. A value with no named member is written as its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public BoschPanelType? PanelType { get; set; }

    public bool? Online { get; set; }
    /// <summary>
    /// PanelStatus, PanelOptions and AlarmPriorityMask stay plain integers, so they serialize as
    /// numbers.
    /// </summary>
    public int? PanelStatus { get; set; }
    public int? PanelOptions { get; set; }
    public int? AlarmPriorityMask { get; set; }
    public string FirmwareVersion { get; set; }

    //Area Parameters
    [JsonConverter(typeof(StringEnumConverter))]
    public BoschAreaStatus? AreaStatus { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public BoschAreaReadyState? AreaReadyState { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public BoschAlarmPriority? AlarmPriority { get; set; }

    //Point Parameters
    [JsonConverter(typeof(StringEnumConverter))]
    public BoschPointStatus? PointStatus { get; set; }

    public bool? ByPassed { get; set; }

    public bool? Energized { get; set; }

    public bool? Removed { get; set; }

    public bool? Added { get; set; }

    public bool? Updated { get; set; }

  }
}
