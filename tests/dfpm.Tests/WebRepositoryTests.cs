/*
 * Runs the dfpm command line and the WebService class against a real HTTP repository process. For
 * each test, the constructor writes three package zips into a new folder, starts
 * RepositoryServer.exe under mono on a free loopback port and waits for its first output line.
 * Dispose kills that process. The tests drive the repo, packages, package, install and info
 * commands against the server's url and check the printed text and the files left on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AllaRo.dfPackageClient;
using Xunit;
using static dfpm.Tests.TestSupport;

namespace dfpm.Tests
{
    // against the repository server stand-in, started on a free loopback port for each test
    public class WebRepositoryTests : IDisposable
    {
        readonly Process server;
        /// <summary>
        /// The port is chosen once per instance in the field initializer, which runs before the
        /// constructor, so the url is already fixed when the server is started.
        /// </summary>
        readonly string url = "http://127.0.0.1:" + FreePort() + "/";

        static int FreePort()
        {
            // Binding port 0 lets the operating system assign a free port, which is read back
            // before the listener is closed.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public WebRepositoryTests()
        {
            Chilkat.Zip.UnlockedByTest = true;
            string repo = NewFolder("webrepo");
            WritePackage(Path.Combine(repo, "Demo.Lib_1_0_1_5.zip"), "Demo.Lib", "1.0.1.5", Guid.NewGuid());
            WritePackage(Path.Combine(repo, "Demo.Lib_1_0_2_0.zip"), "Demo.Lib", "1.0.2.0", Guid.NewGuid());
            WritePackage(Path.Combine(repo, "Other.Pkg_2_0_0_0.zip"), "Other.Pkg", "2.0.0.0", Guid.NewGuid());
            // The arguments are the repository folder, the url with its trailing slash, the
            // repository name and the owner; the repo test reads the last two back as "Repo Name"
            // and "Repo Owner".
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RepositoryServer.exe") + "\" \"" + repo + "\" " + url + " \"Test Repository\" Tester")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // This blocks until the server prints its first line, so no request is sent before it
            // answers; if the process ends first, ReadLine gives null and the assert fails.
            Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The server is killed and awaited, so its process has ended before the next test
            // starts its own server.
            server.Kill();
            server.WaitForExit();
            server.Dispose();
        }

        [Fact]
        public void RepoAddsAWebRepositoryAndNothingWhereNothingAnswers()
        {
            // The url is added without its trailing slash, yet the listing checked below shows it
            // with one, so the stored address ends in '/'.
            string output = Dfpm("repo", "-a", url.TrimEnd('/'));
            Assert.Contains("Connected", output);
            Assert.Contains("Repo Name: Test Repository", output);
            Assert.Contains("Repo Owner: Tester", output);
            Assert.Contains("Url: " + url + Environment.NewLine + "  Owner: Tester", Dfpm("repo"));

            // Nothing listens on this fresh port, so adding it must neither report a connection
            // nor be stored.
            string nowhere = "http://127.0.0.1:" + FreePort() + "/";
            Assert.DoesNotContain("Connected", Dfpm("repo", "-a", nowhere));
            Assert.DoesNotContain(nowhere, Dfpm("repo"));
        }

        [Fact]
        public void PackagesAndPackageListWhatTheServerHolds()
        {
            // With -r the server is queried directly, without being added to the repository list
            // first.
            Assert.Contains("Demo.Lib                       Demo.Lib Library", Dfpm("packages", "-r", url));
            Dfpm("repo", "-a", url);
            Dfpm("repo", "-s", url);
            string packages = Dfpm("packages");
            Assert.Contains("Demo.Lib                       Demo.Lib Library", packages);
            Assert.Contains("Other.Pkg                      Other.Pkg Library", packages);

            // The lowercase name "demo.lib" still finds Demo.Lib, so the lookup ignores case.
            string package = Dfpm("package", "-p", "demo.lib", "-r", url);
            Assert.Contains("1.0.1.5              19.0 or higher", package);
            Assert.Contains("1.0.2.0              19.0 or higher", package);
            Assert.Contains("Nothing.Here not found in repository", Dfpm("package", "-p", "Nothing.Here", "-r", url));
        }

        [Fact]
        public void InstallSavesThePayloadAndInstallsItBehindTheZipLicence()
        {
            string sws = NewWorkspace("WebWs");
            string ws = Path.GetDirectoryName(sws);
            DfpmProcess(Root, "repo", "-a", url);
            // DfpmProcess runs dfpm as a separate process, where the unlock flag set in the
            // constructor does not apply. The newest payload is still saved under packages, but
            // nothing is unpacked into Libraries.
            Assert.Contains("Failed to unlock zip!", DfpmProcess(Root, "install", "-p", "Demo.Lib", "-r", url, "-w", sws));
            Assert.True(File.Exists(Path.Combine(ws, "packages", "Demo.Lib_1_0_2_0.zip")));
            Assert.False(Directory.Exists(Path.Combine(ws, "Libraries")));

            // This second install runs in this process, where the zip library is unlocked, and
            // takes the older version named by -v.
            Dfpm("repo", "-a", url);
            Assert.Contains("Adding Package to Workspace", Dfpm("install", "-p", "Demo.Lib", "-v", "1.0.1.5", "-r", url, "-w", sws));
            Assert.Equal("// demo 1.0.1.5", File.ReadAllText(Path.Combine(ws, "AppHtml", "Custom", "demo.js")));
            Assert.Contains("Demo.Lib                       1.0.1.5", Dfpm("info", "-w", sws));
        }

        [Fact]
        public void AVersionWithNoPayloadSavesNothing()
        {
            string file = Path.Combine(NewFolder("payload"), "none.zip");
            WebService webService = new WebService();
            webService.repositoryAddress = url;
            // A random GUID matches no stored version, so the payload call returns false and no
            // file is written.
            Assert.False(webService.GetPackagePayload(Guid.NewGuid().ToString(), file).Result);
            Assert.False(File.Exists(file));
            // An unknown package gives null rather than an empty list.
            Assert.Null(webService.GetPackageVersions("Nothing.Here").Result);
        }
    }
}
