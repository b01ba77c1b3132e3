using System;
using System.Linq;
using PrilaRio.dnaFusion.Bosch.Status;
using Xunit;

namespace PrilaRio.dnaFusion.Bosch.Tests
{
    public class DeviceCommandTests
    {
        /// <summary>
        /// Waiting for an Output status before clearing keeps start-up discovery statuses out of
        /// the test's later waits.
        /// </summary>
        private static Driver Started()
        {
            var driver = new Driver().Start();
            driver.WaitFor(s => s.Any(x => x.Type == "Output"));
            driver.ClearPublished();
            return driver;
        }

        [Fact]
        public void ArmAndDisarmFollowOnThePanelAndArePublished()
        {
            using (var driver = Started())
            {
                var id = driver.PanelIds[0];
                driver.Send(new Command.Stay1Arm { PanelId = id, AreaId = 1 });
                driver.WaitFor(s => s.Any(x => x.AreaId == 1 && x.AreaStatus == BoschAreaStatus.Stay1On));
                Assert.Equal(0x0A, driver.Panels[0].State.Areas[1].Status);

                // Force arming area 2 is expected to succeed, even though plain AwayArm of that
                // area fails in ConnectionTests because of its open point.
                driver.Send(new Command.AwayArmForce { PanelId = id, AreaId = 2 });
                driver.WaitFor(s => s.Any(x => x.AreaId == 2 && x.AreaStatus == BoschAreaStatus.AwayOn));

                driver.Send(new Command.Disarm { PanelId = id, AreaId = 1 });
                driver.WaitFor(s => s.Any(x => x.AreaId == 1 && x.AreaStatus == BoschAreaStatus.Disarmed));
                Assert.Equal(0x04, driver.Panels[0].State.Areas[1].Status);
            }
        }

        [Fact]
        public void BypassAndUnbypassPublishThePoint()
        {
            using (var driver = Started())
            {
                var id = driver.PanelIds[0];
                driver.Send(new Command.BypassPoint { PanelId = id, PointId = 9 });
                driver.WaitFor(s => s.Any(x => x.PointId == 9 && x.ByPassed == true));
                Assert.True(driver.Panels[0].State.Points[9].Bypassed);

                driver.Send(new Command.UnbypassPoint { PanelId = id, PointId = 9 });
                driver.WaitFor(s => s.Any(x => x.PointId == 9 && x.ByPassed == false));
                Assert.False(driver.Panels[0].State.Points[9].Bypassed);
            }
        }

        [Fact]
        public void OutputOnAndOffArePublished()
        {
            using (var driver = Started())
            {
                var id = driver.PanelIds[0];
                driver.Send(new Command.ActivateOutput { PanelId = id, PointId = 1 });
                driver.WaitFor(s => s.Any(x => x.Type == "Output" && x.Energized == true));
                Assert.True(driver.Panels[0].State.Outputs[1].Active);

                driver.Send(new Command.DeactivateOutput { PanelId = id, PointId = 1 });
                driver.WaitFor(s => s.Any(x => x.Type == "Output" && x.Energized == false));
            }
        }

        [Fact]
        public void SilenceBellsAndSendStatusFromTheControllerQueueSucceed()
        {
            using (var driver = Started())
            {
                var id = driver.PanelIds[0];
                driver.Panels[0].State.BellsOn = true;
                driver.Send(new Command.SilenceBells { PanelId = id, AreaId = 1, Tag = 7 }, id);
                var status = driver.WaitForCommandStatus(s => s.Tag == 7 && s.Successful);
                Assert.Equal(id, status.Controller);
                Assert.False(driver.Panels[0].State.BellsOn);

                // A status request publishes a full snapshot of seven statuses in a fixed order:
                // Panel, two Areas, three Points and the Output.
                driver.Send(new Command.SendStatus { PanelId = id });
                var statuses = driver.WaitFor(s => s.Count == 7);
                Assert.Equal(new[] { "Panel", "Area", "Area", "Point", "Point", "Point", "Output" }, statuses.Select(s => s.Type));
            }
        }

        [Fact]
        public void ExpiredCommandIsNotSent()
        {
            using (var driver = Started())
            {
                var id = driver.PanelIds[0];
                driver.Send(new Command.AwayArm { PanelId = id, AreaId = 1, Expires = DateTime.Now.AddMinutes(-1) }, id);
                Assert.True(driver.WaitForCommandStatus(s => s.Stopped.HasValue).Expired);
                driver.Send(new Command.AwayArm { PanelId = id, AreaId = 1, Expires = DateTime.Now.AddMinutes(-1) });
                driver.Send(new Command.SendStatus { PanelId = id });
                driver.WaitFor(s => s.Any(x => x.Type == "Panel"));
                Assert.DoesNotContain((byte)0x27, driver.Panels[0].Received);
            }
        }

        [Fact]
        public void PanelsAreAddedUpdatedAndRemoved()
        {
            using (var driver = Started())
            {
                var row = driver.AddPanelRow();
                driver.Database.SaveChanges();
                driver.Send(new Command.AddPanel { PanelId = row.ID });
                driver.WaitFor(s => s.Any(x => x.PanelId == row.ID && x.Online == true));

                var moved = driver.AddPanelRow();
                driver.Database.Bosch_Panel.Remove(moved);
                row.Port = moved.Port;
                driver.Database.SaveChanges();
                driver.ClearPublished();
                // UpdatePanel must reconnect to the new port, shown by 0x01 arriving at Panels[2].
                driver.Send(new Command.UpdatePanel { PanelId = row.ID });
                driver.WaitFor(s => s.Any(x => x.PanelId == row.ID && x.Online == true));
                Assert.Contains((byte)0x01, driver.Panels[2].Received);

                driver.ClearPublished();
                driver.Send(new Command.RemovePanel { PanelId = row.ID });
                driver.WaitFor(s => s.Any(x => x.PanelId == row.ID && x.Online == false));
            }
        }
    }
}
