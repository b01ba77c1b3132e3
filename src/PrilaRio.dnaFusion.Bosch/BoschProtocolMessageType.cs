
/*
 * Lists the kinds of protocol messages, grouped under mode comments, and declares an interface
 * through which a message reports its kind.
 */
namespace PrilaRio.dnaFusion.Bosch
{
  /// <summary>
  /// Members take implicit values from 0 upward in declaration order, so inserting a member shifts
  /// the number of every later one.
  /// </summary>
  public enum BoschProtocolMessageType
  {
    // Mode 0
    None,
    WhatAreYouReport,

    // Mode 1
    PasscodeReport,

    // Mode 2
    NAK,

    // Mode 4
    ConfiguredAreasReport,

    AreaNameReport,

    AreaStatusReport,

    // Mode 8
    ConfiguredOutputsReport,

    OutputStatusReport,

    OutputNameReport,

    // Mode 9
    ConfiguredPointsReport,

    PointExtStatusReport,

    PointNameReport,

    PointsInAreaReport,

    PointBypassedReport,

    // Mode 10
    OutputStatusAsyncReport,

    // Mode 11
    PointExtStatusAsyncReport,

    // Mode 12
    AreaStatusAsyncReport,

    EventLogAsyncReport,

    ConfigurationChangeAsyncReport,

    AreaReadyStateAsyncReport,

    ConfidenceAsyncMessage,

    EventMemorySummaryAsyncReport,

    DoorStateAsyncReport,

    WalkTestAsyncReport,

    PanelSystemStatusReport,

    EventMemoryDetailReport
  }

  /// <summary>
  /// Code that holds only this interface can switch on ProtocolMessageType to tell message kinds
  /// apart.
  /// </summary>
  public interface IBoschProtocolMessage
  {
    BoschProtocolMessageType ProtocolMessageType { get; }
  }
}
