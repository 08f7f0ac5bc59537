/*
 * Drives the repo command only through separate dfpm processes, so each check sees just what the
 * settings saved between starts. XDG_DATA_HOME points at a fresh folder during the test and is
 * restored afterwards. The test adds, selects and removes a folder repository and checks the fall
 * back to the built-in default address.
 */
using System;
using System.IO;
using Xunit;
using static dfpm.Tests.TestSupport;

namespace dfpm.Tests
{
    public class RepoTests
    {
        static string DefaultUrl(string repoOutput)
        {
            // Takes the text from the first "Default" and returns the line two below it, trimmed,
            // where the output shows "Url: ...".
            string[] lines = repoOutput.Substring(repoOutput.IndexOf("Default")).Split('\n');
            return lines[2].Trim();
        }

        [Fact]
        public void RepoAddsSelectsAndRemovesAFolderRepositoryAcrossStarts()
        {
            string folder = NewFolder("repo");
            string cwd = Root;
            string settings = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A fresh data folder keeps settings from other tests out. The child processes inherit
            // the variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder("data"));
            try
            {
                Assert.Contains("Connected to local folder repository", DfpmProcess(cwd, "repo", "-a", folder));
                Assert.Contains("Url: " + folder, DfpmProcess(cwd, "repo"));
                // A folder that does not exist is refused and must not be stored.
                Assert.Contains("Please enter a valid url (http://...) or a folder", DfpmProcess(cwd, "repo", "-a", folder + "-missing"));
                Assert.DoesNotContain(folder + "-missing", DfpmProcess(cwd, "repo"));

                Assert.Contains("Set Default Repository", DfpmProcess(cwd, "repo", "--repository", folder));
                Assert.Equal("Url: " + folder, DefaultUrl(DfpmProcess(cwd, "repo")));

                string removed = DfpmProcess(cwd, "repo", "--remove", folder);
                Assert.Equal("Url: http://packages.example/dfPackage/", DefaultUrl(removed));
                Assert.DoesNotContain(folder, removed);
                Assert.DoesNotContain(folder, DfpmProcess(cwd, "repo"));

                // the last one removed: an empty list, and the default again at the next start
                string emptied = DfpmProcess(cwd, "repo", "-r", "http://packages.example/dfPackage/");
                Assert.EndsWith("Repository List", emptied.Trim());
                Assert.Equal("Url: http://packages.example/dfPackage/", DefaultUrl(DfpmProcess(cwd, "repo")));
                DfpmProcess(cwd, "repo", "-a", folder);
                Assert.Contains("Repository: " + folder, DfpmProcess(cwd, "packages", "-r", folder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", settings);
            }
        }
    }
}
