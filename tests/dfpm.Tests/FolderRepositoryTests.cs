/*
 * Runs dfpm commands against a folder repository of three package zips, which the constructor
 * builds again for every test because xUnit makes a new instance each time. The tests check
 * console output and the files left in a workspace. Run calls dfpm in this process from Root, so
 * relative -r and -w arguments resolve there, while DfpmProcess starts a separate mono process.
 * The cases cover listing, version lookup, install over an older install, uninstall, broken input
 * and the zip licence check.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;
using static dfpm.Tests.TestSupport;

namespace dfpm.Tests
{
    public class FolderRepositoryTests
    {
        readonly string repo = NewFolder("repo");
        readonly Guid oldId = Guid.NewGuid();
        readonly Guid newId = Guid.NewGuid();

        public FolderRepositoryTests()
        {
            // This static flag affects only dfpm runs inside this process. The licence test uses
            // DfpmProcess, where the flag is not set, so it sees the refusal.
            Chilkat.Zip.UnlockedByTest = true;
            // Two versions of Demo.Lib with different version ids let the tests tell which one
            // install picked and which record uninstall names.
            WritePackage(Path.Combine(repo, "Demo.Lib_1_0_1_5.zip"), "Demo.Lib", "1.0.1.5", oldId);
            WritePackage(Path.Combine(repo, "Demo.Lib_1_0_2_0.zip"), "Demo.Lib", "1.0.2.0", newId);
            WritePackage(Path.Combine(repo, "Other.Pkg_2_0_0_0.zip"), "Other.Pkg", "2.0.0.0", Guid.NewGuid());
        }

        // dfpm run in the folder that holds the repository, which -r names relatively
        string Run(params string[] args)
        {
            string cwd = Directory.GetCurrentDirectory();
            // The current directory is process-wide, and the finally block restores it even when
            // dfpm throws. This relies on tests not running in parallel.
            Directory.SetCurrentDirectory(Root);
            try
            {
                return Dfpm(args);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        string Relative(string path)
        {
            // Removes Root and one separator, so Root/repo-1a2b3c4d gives "repo-1a2b3c4d". The
            // path must lie under Root.
            return path.Substring(Root.Length + 1);
        }

        [Fact]
        public void PackagesListsEachPackageOnce()
        {
            string output = Run("packages", "-r", Relative(repo));
            // Splitting on "Demo.Lib" gives one more piece than there are occurrences. Two
            // occurrences means one line carrying both the id and "Demo.Lib Library", so both
            // versions were merged into a single entry.
            Assert.Equal(2, output.Split(new[] { "Demo.Lib" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Other.Pkg                      Other.Pkg Library", output);
        }

        [Fact]
        public void PackageListsItsVersionsOrSaysItIsNotFound()
        {
            // The lowercase id checks that package lookup ignores case.
            string output = Run("package", "-p", "demo.lib", "-r", Relative(repo));
            Assert.Contains("Package: Demo.Lib", output);
            Assert.Contains("1.0.1.5              19.0 or higher", output);
            Assert.Contains("1.0.2.0              19.0 or higher", output);

            Assert.Contains("Nothing.Here not found in repository", Run("package", "-p", "Nothing.Here", "-r", Relative(repo)));
        }

        [Fact]
        public void InstallPutsEveryComponentIntoTheWorkspaceAndReplacesAnOlderInstall()
        {
            string sws = NewWorkspace("InstallWs");
            string ws = Path.GetDirectoryName(sws);

            Assert.Contains("Version to be installed 1.0.2.0", Run("install", "-p", "Demo.Lib", "-r", Relative(repo), "-w", Relative(sws)));
            Assert.True(File.Exists(Path.Combine(ws, "packages", "Demo.Lib_1_0_2_0.zip")));
            Assert.Equal("19.1", new DataFlex.IniFile(Path.Combine(ws, "Libraries", "DemoLib", "DemoLib.sws")).Read("Version", "Properties"));
            Assert.Equal("// 1.0.2.0", File.ReadAllText(Path.Combine(ws, "Libraries", "DemoLib", "AppSrc", "cDemo.pkg")));
            Assert.Equal("Use cDemo.pkg // 1.0.2.0", File.ReadAllText(Path.Combine(ws, "Libraries", "PackageManager", "AppSrc", "Demo.pkg")));
            Assert.Equal("// demo 1.0.2.0", File.ReadAllText(Path.Combine(ws, "AppHtml", "Custom", "demo.js")));
            Assert.Equal("MZ 1.0.2.0", File.ReadAllText(Path.Combine(ws, "Programs", "demo.dll")));
            Assert.True(File.Exists(Path.Combine(ws, "packages", "Installed", newId.ToString())));
            DataFlex.IniFile swsFile = new DataFlex.IniFile(sws);
            // Libraries are added as LibN keys holding backslash paths relative to the workspace:
            // DemoLib first, then PackageManager.
            Assert.Equal("Libraries\\DemoLib\\DemoLib.sws", swsFile.Read("Lib1", "Libraries"));
            Assert.Equal("Libraries\\PackageManager\\PackageManager.sws", swsFile.Read("Lib2", "Libraries"));
            string info = Run("info", "-w", sws);
            Assert.Contains("Demo.Lib                       1.0.2.0         Demo.Lib Library", info);
            Assert.Contains("Libraries\\PackageManager\\PackageManager.sws", info);
            Assert.Contains("\"Status\":\"Installed\"", File.ReadAllText(Path.Combine(ws, "packages.json")));

            string again = Run("install", "-p", "Demo.Lib", "-v", "1.0.1.5", "-r", Relative(repo), "-w", sws);
            Assert.Contains("Uninstall Id[" + newId + "]", again);
            Assert.Single(Directory.GetDirectories(Path.Combine(ws, "Libraries", "Backup"), "DemoLib_*"));
            Assert.Equal("// demo 1.0.1.5", File.ReadAllText(Path.Combine(ws, "AppHtml", "Custom", "demo.js")));
            Assert.Equal("Use cDemo.pkg // 1.0.1.5", File.ReadAllText(Path.Combine(ws, "Libraries", "PackageManager", "AppSrc", "Demo.pkg")));
            info = Run("info", "-w", sws);
            Assert.Contains("Demo.Lib                       1.0.1.5", info);
            Assert.DoesNotContain("1.0.2.0", info);
            // Exactly one Libraries key may point at DemoLib.sws, so the reinstall did not add it
            // a second time.
            Assert.Single(swsFile.GetKeys("Libraries"), k => swsFile.Read(k, "Libraries") == "Libraries\\DemoLib\\DemoLib.sws");
        }

        [Fact]
        public void UninstallRemovesThePackageFromTheWorkspace()
        {
            string sws = NewWorkspace("UninstallWs");
            string ws = Path.GetDirectoryName(sws);
            // An absolute -r path here is unaffected by the directory change in Run.
            Run("install", "-p", "Demo.Lib", "-r", repo, "-w", sws);

            Assert.Contains("Remove Package from workspace", Run("uninstall", "-p", "demo.lib", "-w", sws));
            Assert.False(Directory.Exists(Path.Combine(ws, "Libraries", "DemoLib")));
            Assert.Single(Directory.GetDirectories(Path.Combine(ws, "Libraries", "Backup"), "DemoLib_*"));
            Assert.False(File.Exists(Path.Combine(ws, "AppHtml", "Custom", "demo.js")));
            string info = Run("info", "-w", sws);
            Assert.DoesNotContain("DemoLib", info);
            Assert.DoesNotContain("Demo.Lib", info);
            // Old.Pkg, written into packages.json by NewWorkspace, stays listed, so uninstall
            // removes only its own record.
            Assert.Contains("Old.Pkg", info);

            Assert.Contains("Package Demo.Lib not installed in this workspace", Run("uninstall", "-p", "Demo.Lib", "-w", sws));

            // a recorded package whose folders lie outside Libraries and AppHtml
            Run("install", "-p", "Demo.Lib", "-r", repo, "-w", sws);
            string installed = Path.Combine(ws, "packages", "Installed", newId.ToString());
            // Points the LibWS folder and the AppHTML entry of the install record at
            // "../Programs". Uninstall must then leave Programs/demo.dll in place. The second
            // Replace only matches if the record keeps fileName directly before Folder.
            File.WriteAllText(installed, File.ReadAllText(installed).Replace("\"DemoLib\"", "\"../Programs\"").Replace("\"demo.js\",\"Folder\":\"Custom\"", "\"demo.dll\",\"Folder\":\"../Programs\""));
            Run("uninstall", "-p", "Demo.Lib", "-w", sws);
            Assert.True(File.Exists(Path.Combine(ws, "Programs", "demo.dll")));
        }

        [Fact]
        public void InstallStopsOnAnUnknownPackageOrVersionAndOnABrokenPackage()
        {
            string sws = NewWorkspace("ErrorWs");
            Assert.Contains("Nothing.Here not found in repository", Run("install", "-p", "Nothing.Here", "-r", repo, "-w", sws));
            Assert.Contains("version 9.9.9.9 not found for package Demo.Lib", Run("install", "-p", "Demo.Lib", "-v", "9.9.9.9", "-r", repo, "-w", sws));

            // a LibWS component whose file is missing from the zip
            string broken = NewFolder("broken");
            // The zip holds only package.json, so the DemoLib.zip named by the LibWS component is
            // absent.
            File.WriteAllBytes(Path.Combine(broken, "No.Lib_1_0_0_0.zip"), ZipBytes("package.json", PackageJson("No.Lib", "1.0.0.0", Guid.NewGuid())));
            Assert.Contains("Install failed: Not a valid package!", Run("install", "-p", "No.Lib", "-r", broken, "-w", sws));
            Assert.DoesNotContain("No.Lib", Run("info", "-w", sws));

            // a LibWS or AppHTML folder outside the workspace's Libraries or AppHtml
            foreach (string folder in new[] { "DemoLib", "Custom" })
            {
                // The Folder value "DemoLib" or "Custom" becomes "../../Outside". From
                // ws/Libraries or ws/AppHtml that resolves to Root/Outside, which must never be
                // created. Only the Folder values match these quoted names, because File and SWS
                // carry extensions.
                File.WriteAllBytes(Path.Combine(broken, folder + ".zip"), ZipBytes("package.json", PackageJson("Out." + folder, "1.0.0.0", Guid.NewGuid()).Replace("\"" + folder + "\"", "\"../../Outside\""),
                    "DemoLib.zip", ZipBytes("DemoLib.sws", ""), "demo.js", ""));
                Assert.Contains("Install failed: Not a valid package!", Run("install", "-p", "Out." + folder, "-r", broken, "-w", sws));
                Assert.False(Directory.Exists(Path.Combine(Root, "Outside")));
            }

            // a packages.json that can't be read is not written over
            string packagesJson = Path.Combine(Path.GetDirectoryName(sws), "packages.json");
            // Truncated JSON: install must stop and leave the file byte for byte as it was.
            File.WriteAllText(packagesJson, "{\"Packages\":[{\"PackageId\":\"Old.Pkg\"");
            Assert.Contains("Unable to open DataFlex workspace", Run("install", "-p", "Demo.Lib", "-r", repo, "-w", sws));
            Assert.Equal("{\"Packages\":[{\"PackageId\":\"Old.Pkg\"", File.ReadAllText(packagesJson));

            // a zip without package.json: the folder doesn't list it, and it doesn't install
            File.WriteAllBytes(Path.Combine(broken, "NoJson_1_0_0_0.zip"), ZipBytes("demo.js", "// no package.json"));
            // Install by id cannot reach a zip the listing skips, so InstallPackageFromZip is
            // called directly through reflection. Reflection wraps the thrown exception, and the
            // check reads the inner one.
            Assert.DoesNotContain("NoJson", Run("packages", "-r", broken));
            Chilkat.Zip zip = new Chilkat.Zip();
            zip.UnlockComponent("");
            zip.OpenZip(Path.Combine(broken, "NoJson_1_0_0_0.zip"));
            MethodInfo install = Assembly.Load("dfpm").GetType("dfpm.Program").GetMethod("InstallPackageFromZip");
            Exception error = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, new object[] { new DataFlex.DataFlexWorkspace(sws), zip, broken }));
            zip.CloseZip();
            Assert.Equal("Not a valid package!", error.InnerException.Message);
        }

        [Fact]
        public void PackagesAndInstallRefuseWithoutTheZipLicence()
        {
            string sws = NewWorkspace("LicenceWs");
            // A separate process never has the test's unlock flag set, so both commands refuse,
            // and the install creates no Libraries folder.
            Assert.Contains("Failed to unlock zip!", DfpmProcess(Root, "packages", "-r", repo));
            Assert.Contains("Failed to unlock zip!", DfpmProcess(Root, "install", "-p", "Demo.Lib", "-r", repo, "-w", sws));
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(sws), "Libraries")));
        }
    }
}
