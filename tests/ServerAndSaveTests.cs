/*
 * Tests that launch the game host as separate processes and judge it only by the log lines it
 * prints, plus in-process checks of the save-folder guard and the SavePaths rules. HostProcess.Run
 * plays a whole scripted session and returns its output, while HostProcess.Live keeps a process
 * running so that Send and WaitFor can drive it step by step. Every process test takes fresh save
 * roots from NewSaveRoot and its own port, so no two tests share files or sockets. Multiplayer
 * tests pair a server or listen host with a client and keep them in step only by waiting for lines
 * in each other's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Muckheim.Tests
{
    // Save folders, dedicated-server start, server data to clients, multiplayer commands, world restart.
    public class ServerAndSaveTests
    {
        /// <summary>
        /// Returns the seed text of the index-th "Dedicated server: world Muckheim (seed …)" line:
        /// index 0 is the server's first world and 1 is the world made after a restart. The
        /// MatchCollection indexer throws ArgumentOutOfRangeException when there are fewer lines
        /// than that.
        /// </summary>
        private static string Seed(string output, int index) =>
            Regex.Matches(output, @"Dedicated server: world Muckheim \(seed (\S+)\)")[index].Groups[1].Value;

        [Fact]
        public void SavesStayInTheMuckheimFolderAndAFailedFolderCheckQuits()
        {
            string save = HostProcess.NewSaveRoot();
            // A short session makes the game write its character and world files, which the next
            // asserts look for.
            HostProcess.Run("--seed saves --save " + save, "/start", "/wait 2", "/logout", "/quit");
            Assert.True(File.Exists(Path.Combine(save, "Muckheim", "characters_local", "viking.fch")));
            Assert.True(File.Exists(Path.Combine(save, "Muckheim", "worlds_local", "Muckheim.fwl")));
            Assert.True(File.Exists(Path.Combine(save, "Muckheim", "worlds_local", "Muckheim.db")));
            // Fails if the save root holds any top-level directory other than Muckheim, so a file
            // written straight into the game's usual folders would be caught.
            Assert.DoesNotContain(Directory.GetDirectories(save), d => Path.GetFileName(d) != "Muckheim");

            // The game's -savedir as a relative path: the paths can't be confirmed, so the game quits before any input.
            string relative = Path.GetRelativePath(Environment.CurrentDirectory, HostProcess.NewSaveRoot());
            // If the game had reached input, "/screen" would print "Screen:", so that line being
            // absent shows the quit came first.
            string output = HostProcess.Run($"--save {save} --savedir {relative}", "/screen", "/quit");
            Assert.Contains("[Error  :Muckheim] Muckheim's save folder check failed: the game would use", output);
            Assert.DoesNotContain("Screen:", output);
            // The same relative -savedir on a dedicated server must print the framed failure and
            // the closing notice instead of starting.
            output = HostProcess.Run($"--server --port 24614 --save {save} --savedir {relative}", "/wait 1");
            Assert.Contains("[Error  :Muckheim] MUCKHEIM: THIS SERVER DID NOT START.", output);
            Assert.Contains("[Error  :Muckheim] To keep your normal worlds safe, this server will now close.", output);
        }

        [Fact] // The guard, installed by SaveFolders.Apply, in this process
        public void FileOperationsOnANormalSaveFolderThrowAndChangeNothing()
        {
            // persistentDataPath is saved so it can be restored, then pointed at a fresh root that
            // holds one file in the game's own worlds_local and one under Muckheim, so the guard
            // decides on real files.
            string root = HostProcess.NewSaveRoot(), before = UnityEngine.Application.persistentDataPath;
            string world = Path.Combine(root, "worlds_local", "w.fwl"), ours = Path.Combine(root, "Muckheim", "worlds_local", "w.fwl");
            Directory.CreateDirectory(Path.GetDirectoryName(world));
            Directory.CreateDirectory(Path.GetDirectoryName(ours));
            File.WriteAllText(world, "normal");
            File.WriteAllText(ours, "muckheim");
            InProcess.EnsureLog();
            // A Harmony instance with its own id, so the finally block removes only the patches
            // this test added.
            var harmony = new Harmony("muckheim.tests.savefolders");
            UnityEngine.Application.persistentDataPath = root;
            try
            {
                SaveFolders.Apply(harmony);
                // Deleting from the normal folder, copying a Muckheim file into its characters
                // folder and deleting through SaveSystem must each throw IOException; the asserts
                // that follow show nothing was changed or created.
                Assert.Throws<IOException>(() => FileHelpers.Delete(world, FileHelpers.FileSource.Local));
                Assert.Throws<IOException>(() => FileHelpers.Copy(ours, FileHelpers.FileSource.Local, Path.Combine(root, "characters", "c.fch"),
                    Splatform.CloudStorageFileGrouping.Characters, FileHelpers.FileSource.Cloud));
                Assert.Throws<IOException>(() => SaveSystem.Delete(new SaveFile(world, FileHelpers.FileSource.Local, SaveDataType.World)));
                Assert.Equal("normal", File.ReadAllText(world));
                Assert.False(Directory.Exists(Path.Combine(root, "characters")));
                // Deleting inside the Muckheim folder is still allowed, and the worlds root the
                // game reports is redirected there, with forward slashes.
                FileHelpers.Delete(ours, FileHelpers.FileSource.Local);
                Assert.False(File.Exists(ours));
                Assert.Equal(Path.Combine(root, "Muckheim", "worlds_local").Replace('\\', '/'), SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local));
            }
            finally
            {
                // Run in finally so that the patches and the changed data path never leak into
                // other tests in this process, even when an assert fails.
                harmony.UnpatchAll(harmony.Id);
                UnityEngine.Application.persistentDataPath = before;
            }
        }

        /// <summary>
        /// The data expects folder names to match case-insensitively and with either slash, ".." to
        /// be resolved first, and relative or root-level save folders to count. A look-alike name,
        /// the Muckheim subfolder, a path outside /r and the empty path do not count.
        /// </summary>
        [Theory] // Which paths count as the game's normal saves (root /r)
        [InlineData("/r/worlds/a.fwl", true)]
        [InlineData("/r/worlds_local", true)]
        [InlineData("/r/CHARACTERS_LOCAL/x.fch", true)]
        [InlineData("\\r\\characters\\x.fch", true)]
        [InlineData("/r/Muckheim/../worlds/a.db", true)]
        [InlineData("worlds/a.fwl", true)]
        [InlineData("/worlds_local/a.fwl", true)]
        [InlineData("/r/worldsX/a", false)]
        [InlineData("/r/Muckheim/worlds_local/a.fwl", false)]
        [InlineData("/other/r/worlds/a", false)]
        [InlineData("C:/games/worlds/a.fwl", false)]
        [InlineData("", false)]
        public void NormalSaveFolderRule(string path, bool normal)
        {
            // The roots include null and an empty entry, so the rule must skip or tolerate them
            // without throwing.
            Assert.Equal(normal, SavePaths.IsInNormalSaveFolder(path, new[] { null, "", "/r/" }));
        }

        [Theory] // The folder check's rule; under a second root /r/Muckheim/old, its worlds folder is a normal one
        [InlineData("/r/Muckheim/worlds_local", true)]
        [InlineData("/r/muckheim/characters_local/x.fch", true)]
        [InlineData("/r/Muckheim/old/worlds/x.fwl", false)]
        [InlineData("/r/Muckheim/../worlds_local", false)]
        [InlineData("/r/MuckheimX/worlds_local", false)]
        [InlineData("Muckheim/worlds_local", false)]
        [InlineData(null, false)]
        public void MuckheimFolderRule(string path, bool inside)
        {
            // A path counts only under a root's own Muckheim folder, matched case-insensitively.
            // Leaving it with "..", MuckheimX, a relative path and null all fail.
            Assert.Equal(inside, SavePaths.IsInMuckheimFolder(path, new[] { "/r", "/r/Muckheim/old" }, "Muckheim"));
        }

        [Fact]
        public void AServerThatStopsDuringStartShowsTheFramedLinesAgainAndStaysOpen()
        {
            // The password abc is three characters, which the game rejects. "/wait 16" leaves time
            // for the framed lines to print twice, and "/screen" must still answer afterwards.
            string output = HostProcess.Run("--server --port 24613 --password abc --save " + HostProcess.NewSaveRoot(), "/wait 16", "/screen");
            Assert.Contains("[Info   :Muckheim] Steam app ID set to 892970 for this server (was unset).", output);
            Assert.Equal(2, HostProcess.Count(output, "[Error  :Muckheim] MUCKHEIM: THIS SERVER DID NOT START."));
            Assert.Equal(2, HostProcess.Count(output, "[Error  :Muckheim]   Error bad password: Password is too short (at least 5 characters)"));
            // Looking only at the text after the last failure line shows the screen was printed
            // after the repeat, so the process was still open.
            Assert.Contains("Screen:", output.Substring(output.LastIndexOf("THIS SERVER DID NOT START.", StringComparison.Ordinal)));
            Assert.DoesNotContain("server started", output);
        }

        [Fact] // Listen host: its menu makes the new world by itself, before anyone presses Start
        public void GameOverDeletesTheWorldAndTheCharacterStartsFresh()
        {
            // This is a listen host (no --server). The sword skill raised to 20 before the fatal
            // "/hurt 1000" is what later shows the character was reset.
            using var host = new HostProcess.Live("--port 24616 --seed restart --save " + HostProcess.NewSaveRoot());
            host.Send("/start");
            host.WaitFor("Spawning player");
            host.Send("raiseskill Swords 20", "/hurt 1000");
            host.WaitFor("[HUD] Game Over / Deleting world in 30 seconds.");
            host.WaitFor("World restart: deleted the finished world 'Muckheim'.");
            string output = host.WaitFor("World restart: 'Muckheim' is a new world (seed "); // nothing sent since /hurt
            // The seed of the new world is read from the line WaitFor returned and must differ
            // from the seed given on the command line.
            Match seed = Regex.Match(output, @"World restart: 'Muckheim' is a new world \(seed (\S+)\)");
            Assert.NotEqual("restart", seed.Groups[1].Value);
            // Pressing Start on the new world must not report that the old world still exists, and
            // the character must be back at Swords level 0.
            host.Send("/start", "/wait 2", "/skills", "/screen");
            output = host.WaitFor("Screen:");
            Assert.DoesNotContain("still exists", output);
            Assert.Contains("New world: this character starts fresh.", output);
            Assert.Contains("Swords: level 0,", output);
        }

        [Fact]
        public void AClientIsRefusedByAServerWithoutMuckheim()
        {
            // Using a fresh, empty folder as the plug-in folder starts this server without
            // Muckheim.
            using var server = new HostProcess.Live($"--server --port 24612 --plugins {HostProcess.NewSaveRoot()} --save {HostProcess.NewSaveRoot()}");
            server.WaitFor("ZNet: listening on port 24612");
            using var client = new HostProcess.Live($"--connect 127.0.0.1:24612 --name Alice --save {HostProcess.NewSaveRoot()}");
            client.WaitFor("Connection failed: ErrorVersion");
            client.Send("/screen");
            // The client must fail with ErrorVersion, show Muckheim's explanation on the failure
            // panel, and never spawn.
            string output = client.WaitFor("Panel: m_connectionFailedPanel");
            Assert.Contains("Connection failed | This server is not running Muckheim, so you left before entering the world", output);
            Assert.DoesNotContain("Spawning player", output);
        }

        [Fact] // Server data, startraid and buffchest from an admin client; the restart with a dedicated server
        public void AdminClientGetsTheDataRunsServerCommandsAndRejoinsAfterGameOver()
        {
            string save = HostProcess.NewSaveRoot();
            // Alice is written into adminlist.txt in the server's save root before the server
            // starts, which makes the client an admin.
            File.WriteAllText(Path.Combine(save, "adminlist.txt"), "Alice\n");
            using var server = new HostProcess.Live($"--server --port 24610 --seed mp1 --save {save}");
            server.WaitFor("ZNet: listening on port 24610");
            using var client = new HostProcess.Live($"--connect 127.0.0.1:24610 --name Alice --save {HostProcess.NewSaveRoot()}");
            client.WaitFor("Spawning player");
            // The data line must already be in the client's output once it has spawned.
            Assert.Contains("[Info   :Muckheim] Received Muckheim data from the server (skill cap 150).", client.Output);
            client.Send("/wait 2", "startraid"); // the server sees the new player's object
            client.WaitFor("[Console] Advanced time to day 1; the raid will start when night arrives.");
            client.WaitFor("[HUD] The forest stirs. Greydwarfs are coming!"); // the server's warning reaches the client
            client.Send("buffchest 2");
            client.WaitFor("[Console] buffchest: spawned");
            // The request runs on the server: its log must show both the command result sent back
            // and the spawn itself.
            Assert.Contains("Buff chest spawned by command:", server.WaitFor("buffchest request: buffchest: spawned"));

            client.Send("/hurt 1000");
            // On this dedicated server the deletion countdown is 1 second, where the listen host
            // above shows 30.
            client.WaitFor("[HUD] Game Over / Deleting world in 1 second.");
            client.WaitFor("World restart: leaving; will rejoin the same server for the new world.");
            string output = client.WaitFor("New world: this character starts fresh.");
            Assert.Contains("[GUI] Waiting for the new Muckheim world... (attempt 1/20)", output);
            // The client rejoins after at least one waiting attempt and must receive the server's
            // data a second time, for the new world.
            Assert.Equal(2, HostProcess.Count(output, "Received Muckheim data from the server"));
            output = server.Output;
            Assert.Contains("World restart: deleted the finished world 'Muckheim'.", output);
            // The server's first world keeps the seed mp1, and the world after the restart has a
            // different seed.
            Assert.Equal("mp1", Seed(output, 0));
            Assert.NotEqual("mp1", Seed(output, 1));
        }

        [Fact] // startraid from a non-admin client; a dead client is blocked until revived; `respawn` asks the server, admins only
        public void NonAdminClientIsRefusedARaidAndADeadClientWaitsForTheServer()
        {
            string save = HostProcess.NewSaveRoot();
            // The host's save root is where adminlist.txt is written later, when Bob is made an
            // admin partway through the test.
            using var host = new HostProcess.Live($"--port 24611 --seed mp2 --save {save}");
            host.Send("/start");
            host.WaitFor("Spawning player");
            using var client = new HostProcess.Live($"--connect 127.0.0.1:24611 --name Bob --save {HostProcess.NewSaveRoot()}");
            host.WaitFor("ZNet: player Bob (Bob) connected");
            client.WaitFor("Spawning player");
            client.Send("startraid");
            client.WaitFor("[Console] Cannot start a raid: you are not a server admin.");

            client.Send("/hurt 1000");
            host.WaitFor("Bob died. Revival countdown: 30 seconds.");
            // The revival countdown is 30 seconds, so after 12 seconds the client must still be
            // waiting and have spawned only once.
            client.Send("/wait 12", "/screen");
            string output = client.WaitFor("Screen:");
            Assert.Contains("Status: Waiting for revival", output);
            Assert.Equal(1, HostProcess.Count(output, "Spawning player"));
            host.WaitFor("Bob was revived."); // the host stands at the grave (both spawned at the temple)
            host.WaitFor("Bob respawned at their grave.");
            // The revive is Bob's second spawn, hence the count of 2.
            client.WaitFor("Spawning player", 2);

            client.Send("/hurt 1000");
            host.WaitFor("Bob died. Revival countdown:", 2);
            client.Send("respawn");
            client.WaitFor("[Console] Respawn failed: you are not a server admin.");
            // Bob becomes an admin while the host is running, and the next respawn must then be
            // authorized, so the list has to be read again when the request arrives.
            File.WriteAllText(Path.Combine(save, "adminlist.txt"), "Bob\n");
            client.Send("respawn");
            client.WaitFor("[Console] Respawn authorized.");
            client.WaitFor("Spawning player", 3);
            host.WaitFor("Bob respawned at their grave.", 2);
        }
    }
}
