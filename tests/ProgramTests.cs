using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Four levels above the test build folder; the installer and stubs folders are looked up
        /// from here.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        /// <summary>
        /// Runs the built program as the README starts it, in a temporary copy of the installer
        /// folder whose working folder change may alter, against a board stand-in at boardVersion;
        /// returns what the program printed and its exit code.
        /// </summary>
        static (string output, int exitCode) run(string boardVersion, Action<string> change = null)
        {
            string installer = Directory.CreateTempSubdirectory().FullName;
            string work = Directory.CreateDirectory(Path.Combine(installer, "firmware")).FullName;
            // Every firmware file except the avrdude ones is copied. Those two are replaced by
            // links to the system avrdude and its config.
            foreach (var file in Directory.GetFiles(Path.Combine(root, "installer", "firmware")))
                if (!Path.GetFileName(file).StartsWith("avrdude"))
                    File.Copy(file, Path.Combine(work, Path.GetFileName(file)));
            File.CreateSymbolicLink(Path.Combine(work, "avrdude.exe"), "/usr/bin/avrdude");
            File.CreateSymbolicLink(Path.Combine(work, "avrdude.conf"), "/etc/avrdude.conf");
            // The port is a plain path inside the temporary folder. settings.ini, one level above
            // the working folder, names it on its Com: line.
            string port = Path.Combine(installer, "ttyBoard");
            File.WriteAllText(Path.Combine(installer, "settings.ini"), "Com:" + port + "\n");
            change?.Invoke(work);

            var board = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(root, "stubs", "board.py"), port, boardVersion }) { RedirectStandardOutput = true });
            try
            {
                board.StandardOutput.ReadLine();
                var start = new ProcessStartInfo("mono", "UpdateFirmware.exe") { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true };
                // Lets mono resolve Windows-style paths without regard to case or separators.
                start.Environment["MONO_IOMAP"] = "all";
                start.Environment["LD_PRELOAD"] = Path.Combine(root, "stubs", "serialline.so");
                var program = Process.Start(start);
                // With input closed, any wait for a key press reads end of input instead of
                // hanging the test.
                program.StandardInput.Close();
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (output, program.ExitCode);
            }
            finally
            {
                board.Kill();
            }
        }

        [Fact]
        public void BoardUpToDateIsLeftAlone()
        {
            var (output, exitCode) = run("07");
            Assert.Contains("Version of the Firmware is 07", output);
            Assert.Contains("Firmware already up to date", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void OlderBoardIsFlashed()
        {
            var (output, exitCode) = run("05");
            Assert.Contains("Version of the Firmware is 05", output);
            Assert.Contains("Flashing complete", output);
            Assert.Equal(0, exitCode);
        }

        [Fact(Timeout = 30000)]
        public async Task SilentBoardEndsWithSupportMessage()
        {
            var (output, exitCode) = await Task.Run(() => run(""));
            Assert.Contains("Error: SelmetoBot not connected", output);
            Assert.Equal(1, exitCode);
        }

        [Theory]
        [InlineData(null, "Error: Problem with Settings file")]
        [InlineData("Baud:57600\n", "Error: Could not find Serial Port")]
        public void SettingsProblemEndsWithSupportMessage(string settings, string error)
        {
            var (output, exitCode) = run("07", work =>
            {
                // Null deletes the settings file. Otherwise its whole text is replaced, here by
                // one without a Com: line.
                string file = Path.Combine(work, "..", "settings.ini");
                if (settings == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, settings);
            });
            Assert.Contains(error, output);
            Assert.Contains(" not connected", output);
            Assert.Contains(" Support\n\nPress any key to continue", output);
            Assert.Equal(1, exitCode);
        }

        [Theory]
        [InlineData("avrdude.exe")]
        [InlineData("avrdude.conf")]
        [InlineData("*.hex")]
        public void MissingFlashingFileEndsWithError(string pattern)
        {
            string name = null;
            var (output, exitCode) = run("05", work =>
            {
                // Single fails the test unless exactly one file matches. The matched name is kept
                // for the message check.
                string file = Directory.GetFiles(work, pattern).Single();
                name = Path.GetFileName(file);
                File.Delete(file);
            });
            Assert.Contains("Cant find " + name, output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void AvrdudeFailureEndsWithError()
        {
            // Overwrites the only hex file with text that is not a hex file, so the run is
            // expected to report avrdude error code 1.
            var (output, exitCode) = run("05", work => File.WriteAllText(Directory.GetFiles(work, "*.hex").Single(), "not a hex file\n"));
            Assert.Contains("AvrDude exited with error code 1", output);
            Assert.Equal(1, exitCode);
        }
    }
}
