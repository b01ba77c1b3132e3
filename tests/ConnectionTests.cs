using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrilaRio.dnaFusion.Bosch.Status;
using Xunit;

namespace PrilaRio.dnaFusion.Bosch.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void PanelComesOnlineAndItsDiscoveryIsPublishedThenRediscovered()
        {
            using (var driver = new Driver().Start())
            {
                var id = driver.PanelIds[0];
                var statuses = driver.WaitFor(s => s.Count(x => x.Added == true) == 6);
                var panel = statuses.Single(s => s.Type == "Panel");
                Assert.Equal(BoschPanelType.B5512, panel.PanelType);
                Assert.Equal("3.1", panel.FirmwareVersion);
                Assert.Contains(statuses, s => s.Type == "Area" && s.AreaId == 2 && s.Name == "Dock" && s.AreaStatus == BoschAreaStatus.Disarmed);
                Assert.Contains(statuses, s => s.Type == "Point" && s.PointId == 9 && s.AreaId == 2 && s.Name == "Motion" && s.PointStatus == BoschPointStatus.Normal);
                Assert.Contains(statuses, s => s.Type == "Point" && s.PointId == 2 && s.PointStatus == BoschPointStatus.Open);
                Assert.Contains(statuses, s => s.Type == "Output" && s.PointId == 1 && s.Name == "Siren" && s.Energized == false);

                driver.Panels[0].State.Points.Remove(9);
                driver.ClearPublished();
                driver.Send(new Command.Discover { PanelId = id });
                statuses = driver.WaitFor(s => s.Any(x => x.Removed == true));
                Assert.Equal(new int?[] { 9 }, statuses.Where(s => s.Removed == true).Select(s => s.PointId));
                Assert.Equal(5, statuses.Count(s => s.Updated == true));

                driver.ClearPublished();
                // Panel id 0 is used as in EditUser across all panels; with a single panel the
                // same five updates are expected again.
                driver.Send(new Command.Discover { PanelId = 0 });
                driver.WaitFor(s => s.Count(x => x.Updated == true) == 5);
            }
        }

        [Fact]
        public void WrongPasscodeLeavesThePanelOffline()
        {
            using (var driver = new Driver(passcode: "9999").Start(false))
            {
                // After 0x06 arrives, the half-second pause gives any further bytes time to show
                // up, so the exact-list check proves nothing followed.
                Driver.Eventually(() => driver.Panels[0].Received.Contains(0x06));
                Thread.Sleep(500);
                Assert.Equal(new byte[] { 0x01, 0x06 }, driver.Panels[0].Received);
                Assert.DoesNotContain(driver.Statuses(), s => s.Online == true);

                // Even while offline, a status request must still publish a Panel status with
                // Online false.
                driver.Send(new Command.SendStatus { PanelId = driver.PanelIds[0] });
                driver.WaitFor(s => s.Any(x => x.Type == "Panel" && x.Online == false));
            }
        }

        [Fact]
        public void PointChangeAtThePanelPublishesThatPointOnly()
        {
            using (var driver = new Driver().Start())
            {
                driver.WaitFor(s => s.Any(x => x.Type == "Output"));
                driver.ClearPublished();
                driver.Panels[0].SetPointStatus(1, 0x01);
                var status = driver.WaitFor(s => s.Any()).Single();
                Assert.Equal(1, status.PointId);
                Assert.Equal(BoschPointStatus.Short, status.PointStatus);
            }
        }

        [Fact]
        public void EventLogEntryWithMissizedTextEndsTheReport()
        {
            // The payload is a leading 3 followed by two entries, each a 25-byte header plus text:
            // the first has header byte 24 set to 3 and text "Hi" plus a zero byte, the second
            // also has byte 23 set to 1 and carries only "XX".
            var entry = new byte[25];
            entry[24] = 3;
            var payload = new List<byte> { 3 };
            payload.AddRange(entry.Concat(new byte[] { (byte)'H', (byte)'i', 0 }));
            // AddRange enumerates the Concat immediately, so setting entry[23] here changes only
            // the second copy.
            entry[23] = 1;
            payload.AddRange(entry.Concat(new byte[] { (byte)'X', (byte)'X' }));

            // Parsing must keep "Hi", stop at the second entry, and report processed as 0.
            var report = new EventLogAsyncReport(payload, out var processed);
            Assert.Equal(new[] { "Hi" }, report.EventEntries.Select(e => e.LogEntry));
            Assert.Equal(0, processed);
        }

        [Fact]
        public void RefusedCommandFailsAndPublishesNoAreaStatus()
        {
            using (var driver = new Driver().Start())
            {
                var id = driver.PanelIds[0];
                driver.WaitFor(s => s.Any(x => x.Type == "Output"));
                driver.ClearPublished();
                driver.Send(new Command.AwayArm { PanelId = id, AreaId = 2 }, id);

                var status = driver.WaitForCommandStatus(s => s.Failed);
                Assert.Contains("CannotArmPanel", status.Message);
                Assert.True(status.WillRetry);
                Assert.Equal(0x04, driver.Panels[0].State.Areas[2].Status);
                Assert.DoesNotContain(driver.Statuses(), s => s.Type == "Area");
            }
        }
    }
}
