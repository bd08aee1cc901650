/*
 * Drives Program.Main against a small synthetic ROM and checks its console text and the bytes it
 * writes back. Each ROM is saved into a fresh temp folder, console input is fed from a string and
 * output is captured, and the tests assert on the lookup, decode, warning and write paths. The
 * final test instead copies the built executable beside a ROM and runs it under mono with no
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZOCF.Tests
{
    public class ProgramTests
    {
        // A ROM of game 0 whose table entry for weapon 5 points (0x34 0x52) to the sub-table at
        // 0x59234, where entry 2 holds the bytes 5B 11 22 33.
        private static byte[] Rom(byte gameByte)
        {
            // The array is large enough to hold both table regions written below and the 0x55129
            // region used by the second-table test.
            byte[] rom = new byte[0x60000];
            rom[314] = gameByte;
            // Entries are four bytes wide, so weapon 5 sits at 0x59332 + 20 = 0x59346.
            new byte[] { 0x80, 0x34, 0x52 }.CopyTo(rom, 0x59332 + 5 * 4);
            // 0x59234 + 2 * 4 = 0x5923C, the location the tests expect for chest 0502.
            new byte[] { 0x5B, 0x11, 0x22, 0x33 }.CopyTo(rom, 0x59234 + 2 * 4);
            return rom;
        }

        private static string Save(byte[] rom, string name)
        {
            // A unique folder per call keeps tests apart and leaves exactly one file for the
            // executable to find.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, rom);
            return path;
        }

        // Runs Main with the path split at its spaces, as a shell hands it on; the loop ends when
        // the typed lines run out.
        private static string Run(string path, string typed)
        {
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(typed));
            Console.SetOut(output);
            // Main is expected to end with this exception once the input string is used up.
            Assert.Throws<NullReferenceException>(() => Program.Main(path.Split(' ')));
            // Carriage returns are stripped so the assertions can use plain \n.
            return output.ToString().Replace("\r", "");
        }

        [Fact]
        public void LookupFollowsPointerAndDecodesEntryThenWarnsOnNonWeapon()
        {
            // "zz" and the empty line are rejected, 0502 is looked up and declined, then 2000 is
            // looked up and declined.
            string output = Run(Save(Rom(0), "my rom.gbc"), "zz\n\n0502\nn\n2000\nn\n");
            Assert.StartsWith("Chest ID: Not a hex chest ID.\nChest ID: Not a hex chest ID.\nChest ID: ===", output);
            Assert.Contains("Weapon: \t05\n", output);
            Assert.Contains("Chest Location: 0x5923C", output);
            Assert.Contains("Byte 0x5B\n-Effect: \t5\n-Useless:\t3\n-Useless:\t8", output);
            Assert.Contains("-Wpn. Gfx:\t11", output);
            Assert.Contains("-Dialogue:\t22", output);
            Assert.Contains("-Chest Gfx:\t33", output);
            // Splitting on the warning checks that it appears once, after the 0502 result and
            // before the 2000 result; 0x20 * 4 + 0x59332 = 0x593B2.
            string[] parts = output.Split(new[] { "Warning: Not a weapon chest." }, StringSplitOptions.None);
            Assert.Equal(2, parts.Length);
            Assert.Contains("0x5923C", parts[0]);
            Assert.Contains("Chest Location: 0x593B2", parts[1]);
        }

        [Fact]
        public void GameByte44UsesSecondTable()
        {
            byte[] rom = Rom(0x44);
            // For chest 0100 the entry lies at 0x55129 + 1 * 4 = 0x5512D.
            rom[0x55129 + 4] = 0x27;
            string output = Run(Save(rom, "game.gbc"), "0100\nn\n");
            Assert.Contains("Chest Location: 0x5512D", output);
            Assert.Contains("-Effect: \t2", output);
        }

        [Fact]
        public void FixWritesOnlyOnYes()
        {
            string path = Save(Rom(0), "fix me.gbc");
            Run(path, "0502\nn\n");
            // Answering n leaves the file unchanged.
            Assert.Equal(Rom(0), File.ReadAllBytes(path));
            string output = Run(path, "0502\nY\n");
            Assert.Contains("0x38 Wrote to 0x5923C", output);
            byte[] expected = Rom(0);
            // Answering Y changes only the entry's first byte.
            expected[0x5923C] = 0x38;
            Assert.Equal(expected, File.ReadAllBytes(path));
        }

        private static string StartWithoutArgument(string folder)
        {
            foreach (string name in new[] { "ChestFixer.exe", "GBHL.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            ProcessStartInfo start = new ProcessStartInfo("mono", "ChestFixer.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Closing input lets the program's prompt loop end.
                process.StandardInput.Close();
                // Output is read before WaitForExit so a full pipe cannot block the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void StartWithoutArgumentLoadsRomBesideExe()
        {
            string rom = Save(Rom(0), "rom.bin");
            Assert.Contains("Chest Location: 0x59332", StartWithoutArgument(Path.GetDirectoryName(rom)));
            // This folder holds only a .txt file, so no ROM is found.
            string empty = Path.GetDirectoryName(Save(new byte[0], "notes.txt"));
            Assert.Contains("No suitable ROM (*.gbc, *.bin) found.", StartWithoutArgument(empty));
        }
    }
}
