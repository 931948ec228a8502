// Stand-in for the card vendor's SmartcardLibraryWrapper: the smart-card readers are a device, so
// each subfolder of "okuyucular" beside the program is one reader, its slot index its place in
// ordinal name order and its name the reader's description.
using System;
using System.IO;
using System.Text;

namespace SmartcardLibraryWrapper
{
    public class CardLibraryW
    {
        public static byte[] getSlotDescriptionW(int slot)
        {
            string[] okuyucular = Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "okuyucular"));
            Array.Sort(okuyucular, StringComparer.Ordinal);
            return Encoding.UTF8.GetBytes(Path.GetFileName(okuyucular[slot]));
        }
    }
}
