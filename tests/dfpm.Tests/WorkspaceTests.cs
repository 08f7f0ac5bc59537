/*
 * Checks workspace handling through dfpm info and through the IniFile and DataFlexFilelist classes
 * directly. The info test finds a workspace by a path relative to the current directory, under a
 * culture that uses a comma for decimals, and by searching the folder a separate process starts
 * in. The IniFile tests pin Windows-style rules: sections and keys match without regard to case,
 * values are trimmed, missing entries read as an empty string, comments survive rewrites and
 * backslash paths resolve. The filelist test builds a binary file of 128-byte slots by hand.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using DataFlex;
using Xunit;
using static dfpm.Tests.TestSupport;

namespace dfpm.Tests
{
    public class WorkspaceTests
    {
        [Fact]
        public void InfoShowsTheWorkspaceNamedRelativelyOrFoundInTheFolder()
        {
            string sws = NewWorkspace("OrderWs");
            string folder = Path.GetDirectoryName(sws);
            string cwd = Directory.GetCurrentDirectory();
            // The current directory is set for the whole process so that the relative path
            // resolves against the workspace's parent folder; the finally block restores it for
            // other tests.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(folder));
            string output;
            try
            {
                output = Dfpm("info", "-w", Path.Combine(Path.GetFileName(folder), "OrderWs.sws"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            Assert.Contains("Workspace: Order Entry", output);
            Assert.Contains("Current DataFlex Version: 19.1", output);
            Assert.Contains("AppSrc          .\\AppSrc", output);
            Assert.Contains("Old.Pkg", output);

            // a machine whose decimal separator is a comma
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The fr-FR culture writes decimals with a comma, so the version must still print as
            // 19.1 there. The old culture is restored in the finally block.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.Contains("Current DataFlex Version: 19.1", Dfpm("info", "-w", sws));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // With no -w, info looks in the folder the process starts in; an empty folder yields
            // the error message instead.
            Assert.Contains("Workspace: Order Entry", DfpmProcess(folder, "info"));
            Assert.Contains("unable to find workspace in folder", DfpmProcess(NewFolder("empty"), "info"));
        }

        [Fact]
        public void IniFileReadsAndWritesWithTheWindowsRules()
        {
            string path = Path.Combine(NewFolder("ini"), "Test.ws");
            // "Home = ..\\ " has spaces around '=' and a trailing space, and reading it gives
            // "..\\", so keys and values are trimmed.
            File.WriteAllText(path, "; comment\r\n[Workspace]\r\nHome = ..\\ \r\nAppHTMLPath=.\\AppHtml\r\n\r\n[Other]\r\nKey=1\r\n");
            IniFile ini = new IniFile(path);

            Assert.Equal("..\\", ini.Read("home", "WORKSPACE"));
            Assert.Equal(".\\AppHtml", ini.Read("AppHtmlPath", "Workspace"));
            Assert.Equal("", ini.Read("Missing", "Workspace"));
            Assert.Equal("", ini.Read("Key", "Missing"));

            // Writing "apphtmlpath" replaces AppHTMLPath in its place but keeps the new spelling,
            // as GetKeys shows. DataPath is appended at the end, and the missing Libraries section
            // is created.
            ini.Write("apphtmlpath", ".\\Html", "workspace");
            ini.Write("DataPath", ".\\Data", "Workspace");
            ini.Write("Lib1", "Libraries\\A\\A.sws", "Libraries");
            Assert.Equal(new[] { "Home", "apphtmlpath", "DataPath" }, ini.GetKeys("Workspace"));
            Assert.Equal(".\\Html", ini.Read("AppHTMLPath", "Workspace"));
            Assert.Equal("Libraries\\A\\A.sws", ini.Read("Lib1", "Libraries"));
            Assert.Empty(ini.GetKeys("Projects"));

            // DeleteKey also ignores case, and it leaves other sections and the leading comment
            // untouched.
            ini.DeleteKey("HOME", "Workspace");
            Assert.Equal("", ini.Read("Home", "Workspace"));
            Assert.Equal("1", ini.Read("Key", "Other"));
            Assert.StartsWith("; comment", File.ReadAllText(path));
        }

        [Fact]
        public void IniFileCreatesTheFileAndResolvesWindowsStylePaths()
        {
            string folder = NewFolder("ini");
            Directory.CreateDirectory(Path.Combine(folder, "Programs"));
            // The backslash in "Programs\\Config.ws" resolves to the Programs subfolder. A new
            // file gets the section header, then the key with no spaces around '=', with
            // Environment.NewLine endings.
            new IniFile(Path.Combine(folder, "Programs\\Config.ws")).Write("Home", "..\\", "Workspace");
            Assert.Equal("[Workspace]" + Environment.NewLine + "Home=..\\" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "Programs", "Config.ws")));
        }

        [Fact]
        public void FilelistReadsEverySlot()
        {
            // Four slots of 128 bytes: slot 0 holds the header, slot 1 Customer, slot 2 stays all
            // zero, slot 3 holds Vendor. The asserts below show that text at offset 41 comes back
            // as Description and text at offset 74 as TableName.
            byte[] bytes = new byte[128 * 4];
            Encoding.ASCII.GetBytes("filelist.cfg").CopyTo(bytes, 0);
            Encoding.ASCII.GetBytes("Customer").CopyTo(bytes, 128);
            Encoding.ASCII.GetBytes("Customers").CopyTo(bytes, 128 + 41);
            Encoding.ASCII.GetBytes("CUSTOMER").CopyTo(bytes, 128 + 74);
            Encoding.ASCII.GetBytes("Vendor").CopyTo(bytes, 128 * 3);
            string path = Path.Combine(NewFolder("filelist"), "filelist.cfg");
            File.WriteAllBytes(path, bytes);

            DataFlexFilelist filelist = new DataFlexFilelist();
            Assert.True(filelist.Open(path));
            // The all-zero slot 2 is skipped, so there are two entries; EntryNumber is the slot
            // index, which is 3 for Vendor.
            Assert.Equal(2, filelist.Entries.Count);
            Assert.Equal("Customers", filelist.Entries[0].Description);
            Assert.Equal("CUSTOMER", filelist.Entries[0].TableName);
            Assert.Equal(3, filelist.Entries[1].EntryNumber);

            // Changing only the first letter's case makes Open fail, so the header must match
            // exactly.
            bytes[0] = (byte)'F';
            File.WriteAllBytes(path, bytes);
            Assert.False(filelist.Open(path));
        }
    }
}
