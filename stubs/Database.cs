// Stand-in for the DNA Fusion SQL Server database (no server or EF6 provider for it runs here).
// The tables, with only the columns the driver reads, are read from the JSON file that DNAFUSION_DB
// names; SaveChanges writes them back. T-SQL cannot run here: ExecuteSqlCommand says so.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PrilaRio.dnaFusion
{
    public static class DNAFusion
    {
        public const string DatabaseVariable = "DNAFUSION_DB";

        public static dnaModel DbContext() => new dnaModel(Environment.GetEnvironmentVariable(DatabaseVariable));
    }

    public class dnaModel : IDisposable
    {
        private readonly string _path;

        public dnaModel(string path)
        {
            _path = path;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                JsonConvert.PopulateObject(File.ReadAllText(path), this);
        }

        public List<Bosch_Panel> Bosch_Panel { get; set; } = new List<Bosch_Panel>();
        public List<Bosch_User> Bosch_User { get; set; } = new List<Bosch_User>();
        public List<Bosch_UserCard> Bosch_UserCard { get; set; } = new List<Bosch_UserCard>();
        public List<Bosch_UserGroupLevels> Bosch_UserGroupLevels { get; set; } = new List<Bosch_UserGroupLevels>();
        public List<Bosch_AreaLevel> Bosch_AreaLevel { get; set; } = new List<Bosch_AreaLevel>();

        [JsonIgnore]
        public Database Database { get; } = new Database();

        public int SaveChanges()
        {
            if (string.IsNullOrEmpty(_path)) return 0;
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented));
            // EF6 returns the number of entries written; this stub rewrites the whole file and
            // returns the count of every row in all five tables, changed or not, or 0 with nothing
            // written when no path is set.
            return Bosch_Panel.Count + Bosch_User.Count + Bosch_UserCard.Count + Bosch_UserGroupLevels.Count + Bosch_AreaLevel.Count;
        }

        public void Dispose()
        {
        }
    }

    public class Database
    {
        public int ExecuteSqlCommand(string sql, params object[] parameters) =>
            throw new NotSupportedException("T-SQL cannot run here: the DNA Fusion database is a JSON file (" +
                                            DNAFusion.DatabaseVariable + ")");
    }

    public class Bosch_Panel
    {
        public int ID { get; set; }
        public int Site { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string AutomationPasscode { get; set; }
        public int CommandWaitTime { get; set; } = 5;
    }

    public class Bosch_User
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Passcode { get; set; }
    }

    public class Bosch_UserCard
    {
        public int UserID { get; set; }
        public int KeyCardId { get; set; }
        public long Number { get; set; }
    }

    public class Bosch_UserGroupLevels
    {
        public int UserID { get; set; }
        public int GroupID { get; set; }
    }

    public class Bosch_AreaLevel
    {
        public int GroupID { get; set; }
        public int Panel { get; set; }
        public int Area { get; set; }
        public int Level { get; set; }
    }
}
