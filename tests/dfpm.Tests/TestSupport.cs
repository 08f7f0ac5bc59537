/*
 * Holds what all the tests share. The static constructor runs once, before any member is used: it
 * creates a temporary Root, points HOME, the XDG folders and the Mono registry into it, and runs
 * the register script. Dfpm runs dfpm's Main in this process and captures Console.Out, while
 * DfpmProcess starts mono dfpm.exe through Exec and captures stdout and stderr. NewWorkspace,
 * ZipBytes, PackageJson and WritePackage build the workspaces and package zips the tests run on.
 * Parallel runs are disabled because tests share the current directory, Console.Out and
 * environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dfpm.Tests
{
    /// <summary>
    /// What the tests share: a temporary home, settings folder and Mono registry (with the
    /// DataFlex stand-in registered), dfpm run as its Main runs, and the files the jobs work on.
    /// </summary>
    public static class TestSupport
    {
        /// <summary>
        /// The random suffix gives each test run its own Root. The field initializer runs before
        /// the static constructor body, so Root is already set when the constructor creates the
        /// folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dfpm-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string RepoRoot;

        static TestSupport()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder to the first ancestor holding
            // Directory.Build.props, which is then used to find the register script.
            while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            RepoRoot = dir;
            Directory.CreateDirectory(Root);
            // Root is deleted recursively when the AppDomain unloads.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(Root, true);
            // These variables are set before any dfpm run. In-process runs read them, and every
            // process started by Exec inherits them.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // The argument 19.1 is the same version NewWorkspace writes into the .sws.
            Exec("bash", "\"" + Path.Combine(RepoRoot, "stubs", "dataflex", "register") + "\" 19.1", Root);
        }

        public static string NewFolder(string name)
        {
            // An 8-hex-digit suffix keeps repeated names apart, so "repo" gives something like
            // "repo-1a2b3c4d".
            string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        // dfpm in this process, as its Main runs it; gives what it printed
        public static string Dfpm(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is found as a static non-public method. Anything it throws arrives as a
                // TargetInvocationException, and the finally block still restores the console.
                Assembly.Load("dfpm").GetType("dfpm.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // dfpm started as a user starts it: mono dfpm.exe
        public static string DfpmProcess(string workingDir, params string[] args)
        {
            StringBuilder line = new StringBuilder("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dfpm.exe") + "\"");
            foreach (string arg in args)
            {
                // Each argument is wrapped in quotes so that paths with spaces stay one argument.
                line.Append(" \"" + arg + "\"");
            }
            return Exec("mono", line.ToString(), workingDir);
        }

        public static string Exec(string file, string arguments, string workingDir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // stderr is read asynchronously while stdout is read to its end, so neither pipe
                // fills up and blocks the child. A run longer than 60 s is killed. The result is
                // stdout followed by stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                return output + error.Result;
            }
        }

        // a workspace as DataFlex lays it out: .sws naming .\Programs\Config.ws, backslash paths
        public static string NewWorkspace(string name)
        {
            string ws = NewFolder(name);
            Directory.CreateDirectory(Path.Combine(ws, "Programs"));
            Directory.CreateDirectory(Path.Combine(ws, "Data"));
            File.WriteAllText(Path.Combine(ws, name + ".sws"),
                "[Properties]\r\nVersion=19.1\r\n\r\n[WorkspacePaths]\r\nConfigFile=.\\Programs\\Config.ws\r\n\r\n[Libraries]\r\n\r\n[Projects]\r\nProject1=Order.src\r\n");
            File.WriteAllText(Path.Combine(ws, "Programs", "Config.ws"),
                "[Workspace]\r\nHome=..\\\r\nAppSrcPath=.\\AppSrc\r\nAppHtmlPath=.\\AppHtml\r\nBitmapPath=.\\Bitmaps\r\nDataPath=.\\Data\r\n" +
                "DdSrcPath=.\\DDSrc\r\nHelpPath=.\\Help\r\nIdeSrcPath=.\\IdeSrc\r\nProgramPath=.\\Programs\r\nFileList=.\\Data\\Filelist.cfg\r\nDescription=Order Entry\r\n");
            // The Old.Pkg record lets tests check that the records of other packages survive
            // install and uninstall.
            File.WriteAllText(Path.Combine(ws, "packages.json"),
                "{\"Version\":\"1\",\"Packages\":[{\"PackageId\":\"Old.Pkg\",\"Name\":\"Old package\",\"Version\":\"0.9.0.0\",\"Status\":\"Installed\"}]}");
            return Path.Combine(ws, name + ".sws");
        }

        // names and contents, a string or bytes each
        public static byte[] ZipBytes(params object[] namesAndContents)
        {
            using (MemoryStream bytes = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal
                // writes the central directory, which is why ToArray runs only after this block.
                using (ZipArchive zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
                {
                    for (int i = 0; i < namesAndContents.Length; i += 2)
                    {
                        // Arguments come as name and content pairs. A byte array is stored as it
                        // is and a string as UTF-8, so a zip can be nested by passing the result
                        // of another ZipBytes call.
                        byte[] content = namesAndContents[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)namesAndContents[i + 1]);
                        using (Stream entry = zip.CreateEntry((string)namesAndContents[i]).Open())
                        {
                            entry.Write(content, 0, content.Length);
                        }
                    }
                }
                return bytes.ToArray();
            }
        }

        // package.json of a package with every kind of component
        public static string PackageJson(string id, string version, Guid versionId)
        {
            // Each of the five component types appears once. DFVersionMin 19.0 is what the version
            // listing shows as "19.0 or higher".
            return "{\"Id\":\"" + versionId + "\",\"PackageId\":\"" + id + "\",\"Name\":\"" + id + " Library\",\"Version\":\"" + version + "\",\"DFVersionMin\":\"19.0\",\"Components\":[" +
                "{\"Type\":\"LibWS\",\"LibWS\":{\"File\":\"DemoLib.zip\",\"Folder\":\"DemoLib\",\"SWS\":\"DemoLib.sws\"}}," +
                "{\"Type\":\"Src\",\"Source\":{\"fileName\":\"Demo.pkg\"}}," +
                "{\"Type\":\"AppHTML\",\"AppHTML\":{\"fileName\":\"demo.js\",\"Folder\":\"Custom\",\"type\":3}}," +
                "{\"Type\":\"Bin\",\"Binaries\":{\"Name\":\"DemoBin\",\"Files\":[{\"fileName\":\"demo.dll\",\"type\":1}]}}," +
                "{\"Type\":\"ClassReg\",\"ClassRegistration\":{\"className\":\"cDemo\",\"package\":\"Demo.pkg\",\"groupName\":\"Demo\"}}]}";
        }

        public static void WritePackage(string path, string id, string version, Guid versionId)
        {
            // The zip holds the files PackageJson names. Every content carries the version string,
            // so tests can tell which version ended up installed.
            File.WriteAllBytes(path, ZipBytes(
                "package.json", PackageJson(id, version, versionId),
                "DemoLib.zip", ZipBytes(
                    "DemoLib.sws", "[Properties]\r\nVersion=18.0\r\n", "AppSrc/cDemo.pkg", "// " + version),
                "Demo.pkg", "Use cDemo.pkg // " + version,
                "demo.js", "// demo " + version,
                "DemoBin.zip", ZipBytes("demo.dll", "MZ " + version)));
        }
    }
}
