// Stand-in for the vending application's settings (Venture2020.Configuration), which is not in
// this repository: the members the parts use, read from the application's SQLite database.
using System;
using Venture2020.Database;

namespace Venture2020.Configuration
{
    public class Venture2020Configuration
    {
        public bool VerboseLoggingEnable { get; set; }

        public Venture2020Configuration LoadFromDB()
        {
            using var db = new EFDBContext();
            var setting = db.Settings.Find(nameof(VerboseLoggingEnable));
            VerboseLoggingEnable = setting != null && bool.TryParse(setting.Value, out var verbose) && verbose;
            return this;
        }
    }
}
