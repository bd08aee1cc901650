/*
 * Loads a Game Boy Color ROM, either from the path made by joining the command-line arguments or
 * from the first .gbc or .bin file in the program's folder, then loops forever reading hex chest
 * IDs from the console. For each ID, getChestDataLocation follows a pointer table to a chest
 * record, and Main prints that record's bytes with their field breakdown. On request it writes
 * 0x38 to the record's first byte and writes the loaded byte array back over the ROM path. Main
 * sets the static gb and game fields once before the loop, and getChestDataLocation depends on
 * both.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GBHL;

namespace ZOCF
{
    public class Program
    {
        private static GBFile gb;
        /// <summary>
        /// Either 0 or 1; it picks the table base used in getChestDataLocation.
        /// </summary>
        private static int game = 0;
        public static void Main(string[] args)
        {
            Console.Title = "Zelda Oracles Chest Reader and Fixer";
            byte[] file = null;
            string romPath = "";

            string line = "";
            if (args != null)
            {
                foreach (string item in args)
                {
                    line += item + " ";
                }
            }
            // Drops the trailing space added after the last argument, so a path split across
            // several arguments rejoins exactly.
            if (line != "") line = line.Substring(0, line.Length - 1);
            if (line == "")
            {
                string[] files = Directory.GetFiles(Application.StartupPath);
                foreach (string filePath in files)
                {
                    if (filePath.EndsWith(".gbc") || filePath.EndsWith(".bin"))
                    {
                        BinaryReader rb = new BinaryReader(File.OpenRead(filePath));
                        romPath = filePath;
                        file = rb.ReadBytes((int)rb.BaseStream.Length);
                        rb.Close();
                        // Only the first matching file in GetFiles order is loaded.
                        break;
                    }
                }
                if (file == null)
                {
                    Console.WriteLine("No suitable ROM (*.gbc, *.bin) found.");
                    Console.ReadLine();
                    return;
                }
            }
            else
            {
                BinaryReader rb = new BinaryReader(File.OpenRead(line));
                romPath = line;
                file = rb.ReadBytes((int)rb.BaseStream.Length);
                rb.Close();
            }



            gb = new GBFile(file);
            // A byte of 0x44 at offset 314 selects game 1 (base 0x55129); any other value selects
            // game 0 (base 0x59332).
            if (gb.ReadByte(314) == 0x44) game = 1;
            else game = 0;
            while (true)
            {
                Console.Write("Chest ID: ");
                int chestID;
                try
                {
                    chestID = Convert.ToInt32(Console.ReadLine(), 16);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Console.WriteLine("Not a hex chest ID.");
                    continue;
                }
                // The high byte is the first table index. Values of 32 or more only trigger a
                // warning, and the lookup still runs.
                if ((chestID >> 8) >= 32)
                {
                    Console.WriteLine("Warning: Not a weapon chest.");
                }
                Console.WriteLine("=======================");
                Console.WriteLine("Weapon: \t" + hex((byte)(chestID >> 8)));
                // Takes the low byte of chestID + 1, so 0x0501 prints 02 and 0x05FF wraps to 00.
                Console.WriteLine("Weapon Lvl:\t" + hex((byte)(chestID + 1)));
                int loc = getChestDataLocation(chestID);
                Console.WriteLine("Chest Location: 0x" + loc.ToString("X"));

                Console.WriteLine("");
                byte b = gb.ReadByte(loc);
                Console.WriteLine("Byte 0x" + hex(b));
                // Bits 4 to 6 are printed as one value, bits 0 to 2 as another, and bit 3 as 0 or
                // 8.
                Console.WriteLine("-Effect: \t" + ((b >> 4) & 7));
                Console.WriteLine("-Useless:\t" + (b & 7));
                Console.WriteLine("-Useless:\t" + (b & 8));

                Console.WriteLine("");
                b = gb.ReadByte();
                Console.WriteLine("Byte 0x" + hex(b));
                Console.WriteLine("-Wpn. Gfx:\t" + b.ToString("X"));

                Console.WriteLine("");
                b = gb.ReadByte();
                Console.WriteLine("Byte 0x" + hex(b));
                Console.WriteLine("-Dialogue:\t" + b.ToString("X"));

                Console.WriteLine("");
                b = gb.ReadByte();
                Console.WriteLine("Byte 0x" + hex(b));
                Console.WriteLine("-Chest Gfx:\t" + b.ToString("X"));

                Console.WriteLine("");
                Console.Write("Prevent Weapon Freeze (Y): ");
                // Only "y" or "Y" triggers the write.
                if (Console.ReadLine().ToLower() == "y")
                {
                    gb.WriteByte(loc, 0x38);
                    // FileMode.Open overwrites from offset 0 without truncating the file.
                    BinaryWriter bw = new BinaryWriter(File.Open(romPath, FileMode.Open));
                    bw.Write(file);
                    bw.Close();
                    Console.WriteLine("0x38 Wrote to 0x" + loc.ToString("X"));
                    Console.WriteLine("");
                }
            }
        }

        private static string hex(byte b)
        {
            string s = b.ToString("X");
            // Pads to two digits, for example 0x5 becomes "05".
            if (s.Length == 1) s = "0" + s;
            return s;
        }
        public static int getChestDataLocation(int chestID)
        {
            int loc = (game == 0 ? 0x59332 : 0x55129);// Location reference for weapon tables
            byte index = (byte)(chestID >> 8);

            while (true)
            {
                // Byte arithmetic wraps modulo 256, so indices of 64 or more wrap.
                index *= 4;
                loc += index;
                if ((gb.ReadByte(loc) & 0x80) == 0) break;
                loc++;
                // A set bit 7 marks a pointer: the next two bytes are read low then high. Example:
                // bytes 0x20 and 0x45 give 0x58000 + 0x20 + 0x500 = 0x58520. The low byte of
                // chestID then indexes that second table.
                loc = 0x58000 + gb.ReadByte(loc++) + (gb.ReadByte(loc) - 0x40) * 0x100;
                index = (byte)(chestID & 0xFF);
            }
            return loc;
        }
    }
}
