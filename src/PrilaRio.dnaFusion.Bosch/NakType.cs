using System.Collections.Concurrent;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
  /// <summary>
  /// Values are explicit byte codes. Renumbering a member would change which reason a received code
  /// maps to.
  /// </summary>
  public enum NakType
  {
    /// <summary>
    /// Fallback reason, and also the default value of the enum.
    /// </summary>
    NonSpecific = 0x00,                    // if no other choice applies
    ChecksumFailure = 0x01,                // only if check fails
    InvalidLength = 0x02,                  // bad length field
    InvalidCommand = 0x03,                 // command is unknown
    InvalidInterfaceState = 0x04,          // command is not allowed in current mode
    DataOutOfRange = 0x05,                 // command contains invalid data
    NoAuthority = 0x06,                    // command requires authority
    UnsupportedCommand = 0x07,             // command not supported on this firmware
    CannotArmPanel = 0x08,                 // command generated if cannot arm panel
    InvalidRemoteId = 0x09,                // remote call back ID not in system
    InvalidLicense = 0x0A,                 // license code is not working
    InvalidMagicNumber = 0x0B,             // magic number is not valid
    ExpiredLicense = 0x0C,                 // license is not valid anymore
    ExpiredMagicNumber = 0x0D,             // magic number is not valid anymore
    UnsupportedFormatVersion = 0x0E,       // command uses unupported format version

    // these errors correspond to panel execution functions

    ExecutionFunctionNoErrors = 0x0F,              // no error
    /// <summary>
    /// Codes from 0x10 on report failures of panel execution functions, following 0x0F which means
    /// no error.
    /// </summary>
    ExecutionFunctionInvalidArea = 0x10,           // not in range or not valid
    ExecutionFunctionInvalidCommand = 0x11,        // not valid for this order or area
    ExecutionFunctionNotAuthenticated = 0x12,      // user id and pin code provide no authority
    ExecutionFunctionInvalidUser = 0x13,           // not in range or not valid
    ExecutionFunctionParameterIncorrect = 0x14,    // data stored is incorrect for this person - or - not a number
    ExecutionFunctionSequenceWrong = 0x15,         // requested features does not exist
    ExecutionFunctionInvalidConfigurationRequest = 0x16,
    ExecutionFunctionInvalidSize = 0x17,           // requested feature is too big for storage area
    ExecutionFunctionTimeOut = 0x18,               // activity timed out
    NoRfDeviceWithThatRfid = 0x19,                 // the RF device is missing
    BadRfidNotProperFormat = 0x1A,                 // this RF ID has not the proper format
    TooManyRfDevices = 0x1B,                       // can't enroll - RF field is full
    DuplicateRfid = 0x1C,                          // same RF device can't be put into that space
    DuplicateAccessCard = 0x1D,                    // that card facility code and ID was already used
    BadAccessCardData = 0x1E,                      // correct facility / ID in that mode only
    BadLanguageChoice = 0x1F,                      // language must be 1 or 2
    BadSupervisionModeSelection = 0x20,            // 0 ,1, 2 or 3
    BadEnableDisableChoice = 0x21,                 // 0 = false or 1 = true (sent as 0 or 0xFF)
    BadMonth = 0x22,                               // month must be from 0 - 12
    BadDay = 0x23,                                 // if month is 0, then day must be 0
    BadHour = 0x24,
    BadMinute = 0x25,
    BadTimeEditChoice = 0x26,                      // time edit choice must be 0x1, 0x2 or 0x3
    BadRemoteEnable = 0x27,                        // remote enable must be 0 (false) or 1 (true)
    /// <summary>
    /// Highest named code. Casting a larger received value still yields a NakType, just without a
    /// named member.
    /// </summary>
    OtherCondition = 0x28,                         // panel could not execute command requested
  }
}
