// Stand-in for the Chilkat zip component (Chilkat.Zip, Chilkat.ZipEntry), a commercial
// library that no registry serves. Only the members dfpm calls, over System.IO.Compression.
// Chilkat's licence check stays in force: UnlockComponent takes no key and answers false,
// unless a test's own call has set Zip.UnlockedByTest; a locked Zip opens nothing.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Chilkat
{
    public class Zip
    {
        public static bool UnlockedByTest = false;

        private bool unlocked = false;
        private ZipArchive archive;

        public string LastErrorText { get; private set; } = "";

        public bool UnlockComponent(string unlockCode)
        {
            unlocked = UnlockedByTest;
            if (!unlocked)
            {
                LastErrorText = "Chilkat stand-in: the component is not unlocked (no licence).";
            }
            return unlocked;
        } // UnlockComponent

        public bool OpenZip(string zipPath)
        {
            return Open(() => ZipFile.OpenRead(zipPath));
        } // OpenZip

        public bool OpenFromByteData(byte[] byteData)
        {
            return Open(() => new ZipArchive(new MemoryStream(byteData), ZipArchiveMode.Read));
        } // OpenFromByteData

        private bool Open(Func<ZipArchive> open)
        {
            CloseZip();
            if (!unlocked)
            {
                LastErrorText = "Chilkat stand-in: the component is not unlocked (no licence).";
                return false;
            }
            try
            {
                archive = open();
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        } // Open

        public void CloseZip()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        } // CloseZip

        // * and ? as wildcards, matched against the entry's whole name
        private static bool Matches(ZipArchiveEntry entry, string pattern)
        {
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(entry.FullName, regex, RegexOptions.IgnoreCase);
        } // Matches

        public ZipEntry FirstMatchingEntry(string pattern)
        {
            ZipArchiveEntry entry = archive?.Entries.FirstOrDefault(e => Matches(e, pattern));
            return entry == null ? null : new ZipEntry(entry);
        } // FirstMatchingEntry

        public ZipEntry GetEntryByName(string entryName)
        {
            ZipArchiveEntry entry = archive?.GetEntry(entryName);
            return entry == null ? null : new ZipEntry(entry);
        } // GetEntryByName

        // matching entries, with their paths, into dirPath
        public bool ExtractMatching(string dirPath, string pattern)
        {
            return ExtractWhere(dirPath, e => Matches(e, pattern));
        } // ExtractMatching

        public bool Extract(string dirPath)
        {
            return ExtractWhere(dirPath, e => true);
        } // Extract

        private bool ExtractWhere(string dirPath, Func<ZipArchiveEntry, bool> take)
        {
            if (archive == null)
            {
                return false;
            }
            try
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(take))
                {
                    string target = Path.Combine(dirPath, entry.FullName);
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        } // ExtractWhere

    } // Class Zip

    public class ZipEntry
    {
        private ZipArchiveEntry entry;

        internal ZipEntry(ZipArchiveEntry entry)
        {
            this.entry = entry;
        } // constructor

        /// <summary>
        /// This stub ignores lineEndingBehavior and returns the text with its line endings as
        /// stored, whereas Chilkat converts them when the value is nonzero; failures here throw
        /// instead of giving null.
        /// </summary>
        public string UnzipToString(int lineEndingBehavior, string srcCharset)
        {
            using (StreamReader reader = new StreamReader(entry.Open(), Encoding.GetEncoding(srcCharset)))
            {
                return reader.ReadToEnd();
            }
        } // UnzipToString

        // the file alone, without its path, into dirPath
        public bool ExtractInto(string dirPath)
        {
            // This stub always returns true and lets file-system errors throw as exceptions,
            // whereas Chilkat reports a failed extraction by returning false.
            Directory.CreateDirectory(dirPath);
            entry.ExtractToFile(Path.Combine(dirPath, entry.Name), true);
            return true;
        } // ExtractInto

        public byte[] Copy()
        {
            using (MemoryStream bytes = new MemoryStream())
            {
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(bytes);
                }
                return bytes.ToArray();
            }
        } // Copy

    } // Class ZipEntry

}
