/*
 * Checks that settings saved through Db come back from a fresh Db, and that a settings row holding
 * unparseable JSON, written with a raw SQLite update on Paths.DbFile, loads as the defaults.
 */
using Cinder.Core;
using Microsoft.Data.Sqlite;

namespace Cinder.Tests;

[Collection("data")]
public class SettingsTests : InDataFolder
{
    [Fact]
    public void Settings_survive_a_restart_and_a_damaged_row_gives_the_defaults()
    {
        using (var db = new Db())
        {
            // As the Settings page does it: load, change, save; saved twice, it stays one row.
            var s = db.LoadSettings();
            // The defaults on a fresh database are the random method, a 1024 MB system margin and
            // a 64 MB margin for other drives.
            Assert.Equal((Method.Random, 1024, 64), (s.Method, s.MarginSystemMb, s.MarginOtherMb));
            s.Method = Method.ThreePass;
            db.SaveSettings(s);
            s.LogNames = true;
            s.MarginOtherMb = 5;
            db.SaveSettings(s);
        }
        using (var db = new Db())
        {
            var s = db.LoadSettings();
            Assert.Equal((Method.ThreePass, true, 5, "system"), (s.Method, s.LogNames, s.MarginOtherMb, s.Theme));
        }

        using (var c = new SqliteConnection("Data Source=" + Paths.DbFile))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE state SET value = '{\"Method\":' WHERE key = 'settings'";
            Assert.Equal(1, cmd.ExecuteNonQuery());
        }
        // Method.Random is the default checked at the start, so LoadSettings fell back to the
        // defaults instead of failing on the truncated JSON.
        using (var db = new Db()) Assert.Equal(Method.Random, db.LoadSettings().Method);
    }
}
