/*
 * Defines the commands the driver receives from DNA Fusion: one base class holds every field a
 * command can carry (site, panel, area, point, user, expiry, station and tag), and each command is
 * an empty subclass of it, so only the runtime type tells one command from another.
 */
using System;
using PrilaRio.Interfaces;

namespace PrilaRio.dnaFusion.Bosch.Command
{
    /// <summary>
    /// A command from DNA Fusion, taken from the system queue or from a controller's queue
    /// </summary>
    public class Message : IMessage
    {
        public int Site { get; set; }
        public int PanelId { get; set; }
        public int AreaId { get; set; }
        public int PointId { get; set; }
        public int BoschUserId { get; set; }

        /// <summary>
        /// Nullable, so a command can be built with no expiry time set at all; the other fields are
        /// value types and default to 0 when left unset.
        /// </summary>
        public DateTime? Expires { get; set; }
        public string Station { get; set; }
        public int Tag { get; set; }
    }

    /// <summary>
    /// None of these subclasses adds a member to Message, so code that receives one must tell the
    /// commands apart by their type, for example with a type switch; all of them share the same
    /// field set.
    /// </summary>
    public class Discover : Message { }
    public class SendStatus : Message { }
    public class Disarm : Message { }
    public class MasterArmInstant : Message { }
    public class MasterArmDelay : Message { }
    public class MasterArmInstantForce : Message { }
    public class MasterArmDelayForce : Message { }
    public class PerimeterArmInstant : Message { }
    public class PerimeterArmDelay : Message { }
    public class PerimeterArmDelayForce : Message { }
    public class PerimeterArmInstantForce : Message { }
    public class Stay1Arm : Message { }
    public class Stay1ArmForce : Message { }
    public class Stay2Arm : Message { }
    public class Stay2ArmForce : Message { }
    public class AwayArm : Message { }
    public class AwayArmForce : Message { }
    public class BypassPoint : Message { }
    public class UnbypassPoint : Message { }
    public class ActivateOutput : Message { }
    public class DeactivateOutput : Message { }
    public class SilenceBells : Message { }
    public class AddPanel : Message { }
    public class UpdatePanel : Message { }
    public class RemovePanel : Message { }
    public class AddUser : Message { }
    public class EditUser : Message { }
    public class RemoveUser : Message { }
    public class DownloadAllUsers : Message { }
}
