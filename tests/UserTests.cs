using System.Linq;
using PrilaRio.StandIns;
using Xunit;

namespace PrilaRio.dnaFusion.Bosch.Tests
{
    public class UserTests
    {
        /// <summary>
        /// User 10 is in group 100 (areas 1 and 2 of the first panel, area 1 of the second), user 11 in
        /// group 101 (area 2 of the first panel); the third panel is in no group
        /// </summary>
        private static Driver Started()
        {
            // Three panels: the first two have levels from group 100, and the third has none.
            // Users and levels are saved before Start.
            var driver = new Driver(3);
            var db = driver.Database;
            db.Bosch_User.Add(new Bosch_User { ID = 10, Name = "Ann", Passcode = "4321" });
            db.Bosch_User.Add(new Bosch_User { ID = 11, Name = "Bob", Passcode = "8765" });
            db.Bosch_UserCard.Add(new Bosch_UserCard { UserID = 10, KeyCardId = 1, Number = 9876543210 });
            db.Bosch_UserGroupLevels.Add(new Bosch_UserGroupLevels { UserID = 10, GroupID = 100 });
            db.Bosch_UserGroupLevels.Add(new Bosch_UserGroupLevels { UserID = 11, GroupID = 101 });
            db.Bosch_AreaLevel.Add(new Bosch_AreaLevel { GroupID = 100, Panel = driver.PanelIds[0], Area = 1, Level = 1 });
            db.Bosch_AreaLevel.Add(new Bosch_AreaLevel { GroupID = 100, Panel = driver.PanelIds[0], Area = 2, Level = 2 });
            db.Bosch_AreaLevel.Add(new Bosch_AreaLevel { GroupID = 100, Panel = driver.PanelIds[1], Area = 1, Level = 3 });
            db.Bosch_AreaLevel.Add(new Bosch_AreaLevel { GroupID = 101, Panel = driver.PanelIds[0], Area = 2, Level = 4 });
            db.SaveChanges();
            return driver.Start();
        }

        private static PanelUser WaitForUser(BoschPanel panel, int user)
        {
            // The wait ends once the user has at least two cards and levels combined. User 10 has
            // three on the first panel (two levels, one card) and two on the second. User 11 has
            // one level and no card, so it never meets this condition and is polled separately.
            Driver.Eventually(() => panel.State.Users.TryGetValue(user, out var u) && u.Cards.Count + u.Levels.Count >= 2);
            return panel.State.Users[user];
        }

        [Fact]
        public void AddUserPutsPasscodeLevelsAndCardsOnThePanelAndRemoveUserDeletesIt()
        {
            using (var driver = Started())
            {
                var panel = driver.Panels[0];
                driver.Send(new Command.AddUser { PanelId = driver.PanelIds[0], BoschUserId = 10 });
                var user = WaitForUser(panel, 10);
                Assert.Equal("4321", user.Passcode);
                // Levels are keyed by area: group 100 gives area 1 level 1 and area 2 level 2 on
                // the first panel.
                Assert.Equal(new[] { 1, 2 }, user.Levels.OrderBy(l => l.Key).Select(l => l.Value));
                Assert.Equal(9876543210, user.Cards[1]);

                driver.Send(new Command.RemoveUser { PanelId = driver.PanelIds[0], BoschUserId = 10 });
                Driver.Eventually(() => panel.Received.Contains(0x44));
                Assert.Empty(panel.State.Users);
            }
        }

        [Fact]
        public void EditUserOnAllPanelsReachesThePanelsOfTheUsersGroupsOnly()
        {
            using (var driver = Started())
            {
                // Panel id 0 must reach both panels that group 100 covers; the second gets level 3
                // on area 1.
                driver.Send(new Command.EditUser { PanelId = 0, BoschUserId = 10 });
                Assert.Equal(2, WaitForUser(driver.Panels[0], 10).Levels.Count);
                Assert.Equal(3, WaitForUser(driver.Panels[1], 10).Levels[1]);
                // The third panel is not in group 100. Its status request, and the Output status
                // with Updated null, give a later message to wait for before checking that byte
                // 0x07 never arrived.
                driver.Send(new Command.SendStatus { PanelId = driver.PanelIds[2] });
                driver.WaitFor(s => s.Any(x => x.PanelId == driver.PanelIds[2] && x.Updated == null && x.Type == "Output"));
                Assert.DoesNotContain((byte)0x07, driver.Panels[2].Received);
            }
        }

        [Fact]
        public void DownloadAllUsersSendsEveryUserOfThePanel()
        {
            using (var driver = Started())
            {
                driver.Send(new Command.DownloadAllUsers { PanelId = driver.PanelIds[0] });
                Assert.Equal("4321", WaitForUser(driver.Panels[0], 10).Passcode);
                Driver.Eventually(() => driver.Panels[0].State.Users.ContainsKey(11) && driver.Panels[0].State.Users[11].Levels.Count == 1);
                // User 11 gets only group 101's level, which is 4 on area 2 of the first panel.
                Assert.Equal(4, driver.Panels[0].State.Users[11].Levels[2]);
            }
        }

        [Fact]
        public void UserWithNoAuthorityOnThePanelIsRefused()
        {
            using (var driver = Started())
            {
                // Group 101 has no levels on the second panel, so user 11 must be refused there.
                // User 10 is sent after it, and waiting for user 10 gives the refused command time
                // to be handled first.
                driver.Send(new Command.AddUser { PanelId = driver.PanelIds[1], BoschUserId = 11 });
                driver.Send(new Command.AddUser { PanelId = driver.PanelIds[1], BoschUserId = 10 });
                WaitForUser(driver.Panels[1], 10);
                Assert.False(driver.Panels[1].State.Users.ContainsKey(11));
            }
        }
    }
}
