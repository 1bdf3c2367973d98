/*
 * Starts the host with the plug-in and checks its log and screens. Every patch must be reported,
 * the save-folder reminder must show only at the main menu, and missing or malformed data files
 * must be reported. Deletions and corruptions are made in private copies of the plug-in folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Muckheim.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void StartAppliesEveryPatchAndShowsTheSaveReminderOnlyAtTheMenu()
        {
            // The first screen is the main menu; the second is taken 3 s into the world.
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), "/screen", "/start", "/wait 3", "/screen", "/quit");

            Assert.Contains("[Info   :Muckheim] Day/night cycle uses a 480-second day", output);
            Assert.Contains("Forsaken power cooldown capped at 420 seconds", output);
            Assert.Contains("Muckheim worlds and characters are kept in the \"Muckheim\" save folder", output);
            // Any of these phrases would mean a patch or data file failed to load or install.
            foreach (string bad in new[] { "not found", "NOT active", "could not install", "missing" })
            {
                Assert.DoesNotContain(bad, output);
            }
            string[] screens = HostProcess.Screens(output);
            Assert.Contains("These are your Muckheim characters and worlds", screens[0]);
            Assert.DoesNotContain("These are your Muckheim characters and worlds", screens[1]);
        }

        [Fact] // Also the plug-in's warning on screen for 8 seconds
        public void DataFilesLoadAndAMissingOrInvalidFileIsReported()
        {
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), "/quit");
            Assert.Contains("Loaded Muckheim data files from", output);
            Assert.Contains("(skill cap 150)", output);

            string plugins = HostProcess.CopyPlugins();
            File.Delete(Path.Combine(plugins, "RAID-TABLE.yaml"));
            output = HostProcess.Run($"--save {HostProcess.NewSaveRoot()} --plugins {plugins}", "/quit");
            Assert.Contains("Muckheim data files missing from", output);
            Assert.Contains("RAID-TABLE.yaml. This install can join Muckheim servers but cannot host a world.", output);

            plugins = HostProcess.CopyPlugins();
            // An unclosed flow list makes the file unparseable.
            File.AppendAllText(Path.Combine(plugins, "BUFF-CHESTS.yaml"), "\nskill_cap: [oops\n");
            // Screens at 0, 7 and 9 s: the warning is still up at 7 s and gone at 9 s.
            output = HostProcess.Run($"--save {HostProcess.NewSaveRoot()} --plugins {plugins}", "/screen", "/wait 7", "/screen", "/wait 2", "/screen", "/quit");
            string[] screens = HostProcess.Screens(output);
            Assert.Contains("are invalid", screens[0]);
            Assert.Contains("are invalid", screens[1]);
            Assert.DoesNotContain("are invalid", screens[2]);
        }
    }
}
