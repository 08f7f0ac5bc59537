using CommandLine;
using System;
using System.Collections.Generic;
using System.IO;
using AllaRo.dfPackageClient;
using Chilkat;
using DataFlex;
using ModelClasses;
using System.Linq;
using MoreLinq;
using Newtonsoft.Json;
using static System.Environment;
using System.Runtime.InteropServices;
using dfPackage = AllaRo.dfPackageClient.dfPackage;
using RepositoryInfo = ModelClasses.RepositoryInfo;

namespace dfpm
{

    /// <summary>
    /// All state lives in static fields, so every command runs against the same repoSettings list
    /// and the single WebService created in Main.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Matches the DllRegisterServer export: stdcall, no arguments, and a 32-bit return code
        /// where 0 means success. GetDelegateForFunctionPointer wraps the exported address in this
        /// type when a Bin component registers a COM DLL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate UInt32 DllRegUnRegAPI();
        /// <summary>
        /// When true, uninstalling a LibWS component moves its folder into Libraries\Backup under a
        /// timestamped name. When false, the folder and everything in it are deleted.
        /// </summary>
        public static bool LibWSMoveToDeleted = true;

        /// <summary>
        /// Win32 imports that load a COM DLL, find its DllRegisterServer export and release the DLL
        /// again. The library name is passed as an ANSI string.
        /// </summary>
        [DllImport("Kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string strLibraryName);

        [DllImport("Kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Win32 export names are ANSI only, which is why lpProcName is marshalled as LPStr.
        /// </summary>
        [DllImport("Kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)]string lpProcName);

        /// <summary>
        /// Filled by LoadRepositorySettings in Main before any command runs. DefaultRepository and
        /// Run_Repo use it without null checks, so that call order is required.
        /// </summary>
        public static RepositorySettings repoSettings;
        /// <summary>
        /// Set only by Run_Info. Install and uninstall open their own local DataFlexWorkspace
        /// instances instead.
        /// </summary>
        public static DataFlexWorkspace workspace;


        /// <summary>
        /// Created once in Main. InitWebServiceRepo sets its repositoryAddress, so every web
        /// request must come after that call.
        /// </summary>
        public static WebService webService;


        /// <summary>
        /// Replaces the in-memory settings and saves them as a single JSON string in the
        /// RepositoriesObject user setting. Every repository edit in Run_Repo goes through here,
        /// which keeps the stored copy and the in-memory copy the same.
        /// </summary>
        public static void SaveRepositorySettings(RepositorySettings settings)
        {
            repoSettings = settings;
            string repoObject = JsonConvert.SerializeObject(repoSettings);
            Properties.Settings.Default.RepositoriesObject = repoObject;
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Fills repoSettings from the JSON kept in application settings. If deserializing yields
        /// null or an empty list, one default web repository entry is created and saved at once.
        /// After this call repoSettings is non-null and holds at least one repository.
        /// </summary>
        public static void LoadRepositorySettings()
        {
            repoSettings = null;
            // The UpgradeSettings flag gates a one-time Upgrade of the settings store. Clearing
            // the flag and saving it stops later runs from repeating the step.
            if (Properties.Settings.Default.UpgradeSettings)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeSettings = false;
                Properties.Settings.Default.Save();
            }
            // The whole settings object, including the repositories list, comes from this one JSON
            // string.
            repoSettings = JsonConvert.DeserializeObject<RepositorySettings>(Properties.Settings.Default.RepositoriesObject);
            if (repoSettings == null || repoSettings.repositories.Count == 0)
            {
                // blank settings - create default
                repoSettings = new RepositorySettings();
                // The DefaultRepository setting is not touched here, so DefaultRepository falls
                // back to this first entry.
                RepositoryEntry entry = new RepositoryEntry();
                entry.repositoryUrl = "http://packages.example/dfPackage/";
                entry.repositoryInfo.RepositoryName = "AllaRo Public Repository";
                repoSettings.repositories.Add(entry);
                SaveRepositorySettings(repoSettings);
            }
        }

        /// <summary>
        /// Loads repository settings. Main calls this before it creates the web service or
        /// dispatches a command.
        /// </summary>
        public static void LoadSettings()
        {
            LoadRepositorySettings();

        }
        /// <summary>
        /// Resolves the default repository. With an empty DefaultRepository setting, it returns the
        /// first list entry, or null if the list is empty. Otherwise it returns the entry whose URL
        /// matches the setting ignoring case, or null if that URL is no longer in the list. Callers
        /// such as Run_Install and Run_Packages read .repositoryUrl from the result directly.
        /// </summary>
        public static RepositoryEntry DefaultRepository
        {
            get
            {
                string repourl = Properties.Settings.Default.DefaultRepository;
                if (string.IsNullOrEmpty(repourl))
                {
                    if (repoSettings.repositories.Count > 0)
                    {
                        return repoSettings.repositories[0];
                    }
                    else {
                        return null;
                    }
                }
                else {
                    // Both sides are upper-cased before comparing, so a setting of C:\Repo matches
                    // a stored entry c:\repo.
                    return repoSettings.repositories.Where(r => r.repositoryUrl.ToUpper() == repourl.ToUpper()).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Settings are loaded before anything reads DefaultRepository, and the WebService exists
        /// before any command calls InitWebServiceRepo.
        /// </summary>
        static void Main(string[] args)
        {
            LoadSettings();

            webService = new WebService();



            // Wait blocks the synchronous entry point until the chosen command's task completes,
            // so the process does not exit while async work is still running.
            MainAsync(args).Wait();
        }

        /// <summary>
        /// Parses args into one of six verb option types and runs the matching Run_* handler. Each
        /// lambda returns a Task, so the result of MapResult can be awaited as a whole.
        /// </summary>
        static async System.Threading.Tasks.Task MainAsync(string[] args)
        {
            // MapResult calls the lambda whose parameter type matches the parsed verb. A parse
            // failure goes to the last lambda, which passes the errors to HandleParseError.
            await Parser.Default.ParseArguments<InfoOptions, PackagesOptions, PackageOptions, RepoOptions, InstallOptions, UninstallOptions>(args)
            .MapResult(
            async (RepoOptions opts) => await Run_Repo(opts),
            async (InfoOptions opts) => await Run_Info(opts),
            async (PackagesOptions opts) => await Run_Packages(opts),
            async (PackageOptions opts) => await Run_Package(opts),
            async (InstallOptions opts) => await Run_Install(opts),
            async (UninstallOptions opts) => await Run_Uninstall(opts),
            async errs => { HandleParseError(errs); });

        }

        /// <summary>
        /// Resolves the workspace (.sws) file. With no parameter, the current directory must
        /// contain exactly one .sws file, and that file is used. With a parameter, the file must
        /// exist, and its full path is returned. On any failure, a message is printed and the
        /// process ends with exit code 1, so callers continue only with a real path.
        /// </summary>
        private static string WorkspaceFilePath(string wsFileParam)
        {
            if (string.IsNullOrEmpty(wsFileParam))
            {
                // No workspace specified find it in the current working directory
                string curDir = Directory.GetCurrentDirectory();
                // Only the top level of the current directory is searched, and only for files
                // ending in .sws.
                string[] files = Directory.GetFiles(curDir, "*.sws");
                if (files.Count() == 0)
                {
                    Console.WriteLine(String.Format("No workspace specified"));
                    Console.WriteLine(String.Format("unable to find workspace in folder: {0}", curDir));
                    // Environment.Exit ends the process. The return after it exists only so the
                    // method compiles.
                    Environment.Exit(1);
                    return "";
                }
                else if (files.Count() > 1)
                {
                    Console.WriteLine(String.Format("No workspace specified"));
                    Console.WriteLine(String.Format("multiple workspace files found in folder: {0}", curDir));
                    Environment.Exit(1);
                    return "";
                }
                else
                {
                    Console.WriteLine(String.Format("No workspace specified"));
                    Console.WriteLine(String.Format("using: {0}", files[0]));
                    // This path is already absolute because GetFiles was given the absolute
                    // current directory.
                    return files[0];
                }
            }
            else
            {
                if (!File.Exists(wsFileParam))
                {
                    Console.WriteLine(String.Format("Unable to find workspace specified: {0}", wsFileParam));
                    Environment.Exit(1);
                    return "";
                }
                Console.WriteLine(String.Format("Using Workspace: {0}", wsFileParam));
                // A relative parameter such as ..\App\App.sws is resolved against the current
                // directory, so later path handling always works with an absolute file.
                return Path.GetFullPath(wsFileParam);
            }

        }

        /// <summary>
        /// Resolves and opens the workspace, finds the package by id ignoring case, and passes it
        /// to UninstallPackage. Exceptions thrown by UninstallPackage are not caught in this
        /// method.
        /// </summary>
        static async System.Threading.Tasks.Task Run_Uninstall(UninstallOptions opts)
        {
            string wsFile = WorkspaceFilePath(opts.WorkspaceFile);

            Console.WriteLine("Uninstall");
            Console.WriteLine("");

            DataFlexWorkspace ws = new DataFlexWorkspace();
            // If the workspace cannot be opened, the command stops before any change is made.
            if (!ws.Open(wsFile))
            {
                Console.WriteLine("Unable to open DataFlex workspace");
                return;
            }

            Console.WriteLine("Package: {0}", opts.PackageId);

            // Only the first entry with a matching id is uninstalled, even if the workspace lists
            // more than one.
            WorkspacePackage pkg = ws.PackagesConfig.Packages.Where(p => p.PackageId.ToUpper() == opts.PackageId.ToUpper()).FirstOrDefault();
            if (pkg == null)
            {
                Console.WriteLine("Package {0} not installed in this workspace", opts.PackageId);
                return;
            }

            UninstallPackage(ws, pkg);
        }

        /// <summary>
        /// Chooses the repository, resolves and opens the workspace, and looks up the package and
        /// its versions in that repository. It then picks a version and downloads or copies that
        /// version's zip into the workspace's packages folder. Finally it opens the zip and hands
        /// it to InstallPackageFromZip.
        /// </summary>
        static async System.Threading.Tasks.Task Run_Install(InstallOptions opts)
        {
            bool isWebService = false;
            // Starts from the default repository's URL. A non-empty RepositoryUrl option replaces
            // it.
            string repoUrl = DefaultRepository.repositoryUrl;
            if (!string.IsNullOrEmpty(opts.RepositoryUrl))
            {
                repoUrl = opts.RepositoryUrl;
            }
            if (IsWebRepo(repoUrl))
            {
                isWebService = true;
                InitWebServiceRepo(repoUrl);
                Console.WriteLine("Repository: {0}", repoUrl);
            }
            else {
                Console.WriteLine("Repository: {0}", repoUrl);
            }
            // The workspace is resolved only after the repository line has been printed. A bad
            // workspace therefore ends the process after that output.
            string wsFile = WorkspaceFilePath(opts.WorkspaceFile);

            Console.WriteLine("Install");
            Console.WriteLine("");

            DataFlexWorkspace ws = new DataFlexWorkspace();
            if (!ws.Open(wsFile))
            {
                Console.WriteLine("Unable to open DataFlex workspace");
                return;
            }

            // This lookup only confirms that the id exists in the repository. The version list
            // fetched below decides what actually gets installed.
            dfPackage package = null;
            if (isWebService) {
                package = await webService.GetPackage(opts.PackageId);
            }
            else {
                package = GetPackageFromFolder(repoUrl, opts.PackageId);
            }


            if (package == null)
            {
                Console.WriteLine("{0} not found in repository", opts.PackageId);
                return;
            }

            List<dfPackageVersion> pkgVersions = null;
            if (isWebService) {
                pkgVersions = await webService.GetPackageVersions(opts.PackageId);
            }
            else {
                pkgVersions = GetPackageVersionsFromFolder(repoUrl, opts.PackageId);
            }


            if (pkgVersions == null)
            {
                Console.WriteLine("No versions found for package {0} in repository", opts.PackageId);
                return;
            }

            // With no version option, the highest version is chosen by comparing Major, then
            // Minor, then Build, then Revision, each descending. For example, given 1.10.0 and
            // 1.9.5, 1.10.0 wins because Minor 10 is greater than 9 as a number.
            dfPackageVersion vfound;
            // A requested version must equal VersionText exactly as a string, so 1.2.0 does not
            // match a stored 1.2.
            if (!string.IsNullOrEmpty(opts.PackageVersion))
            {
                // find the version requested
                vfound = pkgVersions.Where(v => v.VersionText == opts.PackageVersion).FirstOrDefault();
                if (vfound == null)
                {
                    Console.WriteLine("version {0} not found for package {1} in repository", opts.PackageVersion,opts.PackageId);
                    return;
                }
            }
            else
            {
                // find the highest version
                vfound = pkgVersions.OrderByDescending(e => e.Major).ThenByDescending(e => e.Minor).ThenByDescending(e => e.Build).ThenByDescending(e => e.Revision).FirstOrDefault();
            }

            Console.WriteLine("Package: {0}", opts.PackageId);
            if (!string.IsNullOrEmpty(opts.PackageVersion))
            {
                Console.WriteLine("Version: {0}", opts.PackageVersion);
            }
            else
            {
                Console.WriteLine("Latest Version");
            }
            Console.WriteLine("Version to be installed {0}", vfound.VersionText);


            // Package zips are kept in a packages folder under the workspace home and named by the
            // version's packageFileName.
            string packagesPath = Path.Combine(ws.WorkspaceHomePath(),"packages");
            string packageFilePath = Path.Combine(packagesPath, vfound.packageFileName);
            // The packages folder is created the first time a package is installed into this
            // workspace.
            if (!Directory.Exists(packagesPath))
            {
                Console.WriteLine("creating folder for packages {0}", packagesPath);
                Directory.CreateDirectory(packagesPath);
                if (!Directory.Exists(packagesPath)) {
                    Console.WriteLine("Unable to create packages folder {0}", packagesPath);
                    Console.WriteLine("Install aborted");
                    return;
                }
            }
            else
            {
                Console.WriteLine("using package folder {0}", packagesPath);
            }

            // For a local repository, LocalFilePath is the zip found by
            // GetPackageVersionsFromFolder. File.Copy overwrites any existing file of the same
            // name in the packages folder.
            if (isWebService)
            {
                // The payload is fetched by the version's Id into packageFilePath. A false result
                // aborts the install before the workspace is changed.
                if (!await webService.GetPackagePayload(vfound.Id.ToString(), packageFilePath))
                {
                    Console.WriteLine("Install aborted");
                    return;
                }
            }
            else
            {
                // installing from local repo - Local file path is in
                // vFound.LocalFilePath
                File.Copy(vfound.LocalFilePath, packageFilePath, true);
            }

            //
            //
            // Install files from zip Package
            //
            //
            Console.WriteLine("Starting Installation");
            // The install reads from the working copy in the packages folder, not from the
            // repository file.
            Zip zip = new Zip();

            // Every Chilkat Zip instance in this program is unlocked with the same code before
            // use. A failed unlock stops the install before the zip is opened.
            if (!zip.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE"))
            {
                Console.WriteLine("Failed to unlock zip!");
                return;
            }

            if (!zip.OpenZip(packageFilePath))
            {
                zip.CloseZip();
                Console.WriteLine("Error opening Package");
                return;
            }

            // Exceptions during installation are reported by their message only. The zip is closed
            // afterwards either way, and the bool returned by InstallPackageFromZip is not read
            // here.
            try
            {
                InstallPackageFromZip(ws, zip, repoUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Install failed: {0}",ex.Message);
            }


            zip.CloseZip();
        }


        /// <summary>
        /// Installs every component listed in the package's package.json from an already opened
        /// zip. It checks and parses package.json, then uninstalls any installed package with the
        /// same id. Next it processes each component by its Type, records the package in the
        /// workspace, and saves package.json under packages\Installed\&lt;Id&gt; for a later
        /// uninstall. Invalid packages raise exceptions, while a failure in a Bin component returns
        /// false before the package is recorded.
        /// </summary>
        public static bool InstallPackageFromZip(DataFlexWorkspace ws, Zip zip, string sourceRepo )
        {
            dfPackageInfo pkgconfig;
            Console.WriteLine("Finding package.json");
            // The package is rejected unless the zip has an entry matching package.json whose
            // UTF-8 content is not empty.
            ZipEntry fileEntry = zip.FirstMatchingEntry("package.json");
            if (fileEntry == null)
            {
                Console.WriteLine("package.json not found");
                throw new Exception("Not a valid package!", new Exception("unable to find package.json"));
            }
            string contentStr = fileEntry.UnzipToString(0, "utf-8");
            if (string.IsNullOrEmpty(contentStr))
            {
                Console.WriteLine("package.json invalid");
                throw new Exception("Not a valid package!", new Exception("unable to read package.json"));
            }
            // A JSON parse error is replaced by a generic invalid-package exception, and the
            // parser's own message is dropped.
            try
            {
                pkgconfig = JsonConvert.DeserializeObject<dfPackageInfo>(contentStr);
            }
            catch (Exception ex)
            {
                throw new Exception("Not a valid package!", new Exception("unable to parse package.json"));
            }

            //
            //
            // Check for already installed packages
            //
            //
            Console.WriteLine("Check Installed Packages");
            // Every installed entry with the same PackageId (compared case-sensitively here) is
            // uninstalled first, so installing again or upgrading replaces the old version instead
            // of adding a second line. An error while uninstalling aborts the install before any
            // new component is written.
            if (ws.PackagesConfig != null)
            {
                var installedPackages = ws.PackagesConfig.Packages.Where(s => s.PackageId.Equals(pkgconfig.PackageId)).ToList();
                if (installedPackages != null && installedPackages.Count() > 0)
                {
                    foreach (var installedPkg in installedPackages)
                    {
                        Console.WriteLine("Uninstall Id[{0}]", installedPkg.PackageVersionId);
                        try
                        {
                            UninstallPackage(ws, installedPkg);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("Error Uninstalling Package {0}", installedPkg.Name), ex);
                        }
                    }
                }
            }


            //
            //
            // Create associated components
            //
            //
            Console.WriteLine("Installing Components");

            // Library workspace folders are placed in Libraries under ws.wsPath. The LibWS and Src
            // cases both build their paths from this folder.
            string librariesSWSPath = Path.Combine(ws.wsPath, "Libraries");

            // Components are processed in the order they appear in package.json. A Type not listed
            // in the switch falls through and is ignored.
            foreach (dfPackageInfoComponent component in pkgconfig.Components)
            {
                switch (component.Type)
                {
                    // A LibWS component is an inner zip, named by LibWS.File, that holds a
                    // complete library workspace. All checks run before anything is written, so a
                    // package with a missing entry, file or folder fails without touching the
                    // workspace.
                    case "LibWS":
                        //
                        // Library Workspace
                        //
                        if (component.LibWS == null)
                        {
                            throw new Exception("Not a valid package!", new Exception("LibWS entry missing"));
                        }
                        if (string.IsNullOrEmpty( component.LibWS.File))
                        {
                            throw new Exception("Not a valid package!", new Exception("LibWS File entry missing"));
                        }
                        // The inner zip named by LibWS.File must exist in the package.
                        ZipEntry libWorkspaceComponent = zip.FirstMatchingEntry(component.LibWS.File);
                        if (libWorkspaceComponent == null)
                        {
                            throw new Exception("Not a valid package!", new Exception("LibWS component file missing"));
                        }
                        if (string.IsNullOrEmpty(component.LibWS.Folder))
                        {
                            throw new Exception("Not a valid package!", new Exception("LibWS Folder entry missing"));
                        }
                        // IsInFolder keeps the target strictly inside Libraries. A Folder of
                        // ..\Other resolves outside Libraries and is refused, and a Folder of .
                        // resolves to Libraries itself and is refused as well.
                        string libWorkspaceDir = Path.Combine(librariesSWSPath, component.LibWS.Folder);
                        if (!IsInFolder(librariesSWSPath, libWorkspaceDir))
                        {
                            throw new Exception("Not a valid package!", new Exception("LibWS Folder entry outside Libraries"));
                        }
                        Console.WriteLine("Installing Library Workspace " + component.LibWS.SWS);
                        //
                        // Make sure Libraries folder exists
                        //
                        try
                        {
                            // CreateDirectory does nothing for a folder that already exists, so
                            // installing again into the same folder is allowed.
                            Directory.CreateDirectory(librariesSWSPath);
                            Directory.CreateDirectory(libWorkspaceDir);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Unable to create folder for library workspace!");
                        }
                        if (string.IsNullOrEmpty(libWorkspaceDir))
                        {
                            throw new Exception("Unable to create folder for library workspace!");
                        }
                        // Unpacking takes two steps. The inner zip entry is first written into the
                        // library folder, then opened as a zip of its own and extracted there.
                        libWorkspaceComponent.ExtractInto(libWorkspaceDir);
                        string libNameZipFilePath = Path.Combine(libWorkspaceDir, component.LibWS.File);
                        // The extracted inner zip must be in the library folder under its File
                        // name. If it is not there, the install stops.
                        if (!File.Exists(libNameZipFilePath))
                        {
                            throw new Exception("Unable to find temporary component file!", new Exception(libNameZipFilePath));
                        }
                        Zip foldersZip = new Zip();
                        if (!foldersZip.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE"))
                        {
                            throw new Exception("Failed to unlock zip!");
                        }
                        if (!foldersZip.OpenZip(libNameZipFilePath))
                        {
                            throw new Exception("Unable to open component file!", new Exception(zip.LastErrorText));
                        }
                        foldersZip.Extract(libWorkspaceDir);
                        foldersZip.CloseZip();
                        // Deleting the temporary inner zip leaves only the unpacked library
                        // workspace in the folder.
                        File.Delete(libNameZipFilePath);

                        //
                        // Add workspace file to workspace
                        //
                        Console.WriteLine("Adding Library to Workspace");
                        // The library is registered by a path relative to the workspace. For
                        // example, Folder MyLib and SWS MyLib.sws give Libraries\MyLib\MyLib.sws,
                        // and UninstallPackage removes the library by building the same string.
                        ws.AddLibrary("Libraries\\" + component.LibWS.Folder + "\\" + component.LibWS.SWS);

                        //
                        // Fix version in libaray workspace
                        //
                        Console.WriteLine("Update DataFlex revision in Library Workspace");
                        try
                        {
                            // The library's .sws file is treated as an INI file, and its Version
                            // key in the Properties section is set to the host workspace's
                            // dfVersion. Any failure here is ignored and the install continues.
                            var wsFile = new IniFile(Path.Combine(libWorkspaceDir, component.LibWS.SWS));
                            wsFile.Write("Version", ws.dfVersion, "Properties");
                        }
                        catch (Exception ex)
                        {
                            // dont need to do anything if we fail at this
                        }
                        break;

                    // Src components all go into one shared library workspace,
                    // Libraries\PackageManager\PackageManager.sws. It is created and added to the
                    // workspace the first time a package needs it, and later packages reuse it.
                    case "Src":
                        //
                        //
                        // The src folder is in the package manager Global library
                        //
                        //
                        var srcFolder = "PackageManager";

                        // The library check decides between creating the shared workspace and
                        // opening the existing one. Both branches then extract the entries
                        // matching component.Source.fileName into that workspace's AppSrc path.
                        if (!ws.FindLibrary("Libraries\\" + srcFolder + "\\" + srcFolder + ".sws"))
                        {
                            //
                            // Make sure Libraries folder exists
                            //
                            try
                            {
                                Directory.CreateDirectory(librariesSWSPath);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Unable to create folder for libraries");
                            }

                            //
                            // PackageManager Global library workspace doesn't exist Create it
                            //
                            var pkgMan = DataFlexWorkspace.CreateNewWorkspace(ws.dfVersion, System.IO.Path.Combine(librariesSWSPath, srcFolder), srcFolder + ".sws", srcFolder);
                            ws.AddLibrary("Libraries\\" + srcFolder + "\\" + srcFolder + ".sws");
                            // FullyQualifiedWsPath turns the new workspace's AppSrc setting into
                            // an absolute folder for the extraction.
                            var srcPath = pkgMan.FullyQualifiedWsPath(pkgMan.AppSrcPath);
                            // Now install the package manager source
                            zip.ExtractMatching(srcPath, component.Source.fileName);

                        }
                        else
                        {
                            DataFlexWorkspace PkgMgr = new DataFlexWorkspace(System.IO.Path.Combine(librariesSWSPath, srcFolder, srcFolder + ".sws"));
                            var srcPath = PkgMgr.FullyQualifiedWsPath(PkgMgr.AppSrcPath);
                            // Now install the package manager source
                            zip.ExtractMatching(srcPath, component.Source.fileName);

                        }
                        break;
                    // AppHTML files are extracted into the workspace's AppHtml folder, or into a
                    // subfolder named by AppHTML.Folder. That subfolder must resolve strictly
                    // inside AppHtml.
                    case "AppHTML":
                        //
                        // AppHtml component
                        //
                        string html_root = ws.FullyQualifiedWsPath(ws.AppHtmlPath);
                        if (!string.IsNullOrEmpty(component.AppHTML.Folder))
                        {
                            html_root = Path.Combine(html_root, component.AppHTML.Folder);
                            if (!IsInFolder(ws.FullyQualifiedWsPath(ws.AppHtmlPath), html_root))
                            {
                                throw new Exception("Not a valid package!", new Exception("AppHTML Folder entry outside AppHtml"));
                            }
                        }
                        zip.ExtractMatching(html_root, component.AppHTML.fileName);
                        break;
                    // A Bin component is an inner zip that is read into memory instead of written
                    // to disk. Each file it lists is extracted into the workspace's Program
                    // folder. Then, depending on its type, the file is registered for COM,
                    // registered for COM Interop, or left as a plain DLL.
                    case "Bin": // Binary component
                        //
                        // Binary component
                        //
                        if (component.Binaries == null)
                        {
                            throw new Exception("Not a valid package!", new Exception("Binaries entry missing"));
                        }

                        //
                        // Extract our sub zip containing our DLL stuff
                        //
                        if (string.IsNullOrEmpty(component.Binaries.zipFileName))
                        {
                            throw new Exception("Not a valid package!", new Exception("Binaries Name entry missing"));
                        }
                        try
                        {
                            // Invalid-package exceptions thrown inside this try are caught below
                            // like any other error, so they end in a false return instead of
                            // propagating.
                            ZipEntry binaryFolderZipEntry = zip.FirstMatchingEntry(component.Binaries.zipFileName);
                            if (binaryFolderZipEntry == null)
                            {
                                throw new Exception("Not a valid package!", new Exception("Binaries component file missing"));
                            }
                            Zip binariesZip = new Zip();
                            if (!binariesZip.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE"))
                            {
                                throw new Exception("Failed to unlock zip!");
                            }
                            // The inner zip is opened from the entry's bytes, so no temporary file
                            // is written for it.
                            binariesZip.OpenFromByteData(binaryFolderZipEntry.Copy());
                            //
                            // iterate through the zips and extract them to their destination
                            //
                            string destination = ws.FullyQualifiedWsPath(ws.ProgramPath);
                            // All files are extracted before the second loop registers any of
                            // them. A file missing after extraction is only reported, and the
                            // second loop still visits it.
                            foreach (var zipfile in component.Binaries.Files)
                            {
                                binariesZip.ExtractMatching(destination, zipfile.fileName);
                                // Each listed file is expected directly under Program by its
                                // fileName, for example Program\Foo.dll.
                                string binPath = Path.Combine(destination, zipfile.fileName);
                                if (!File.Exists(binPath))
                                {
                                    Console.WriteLine("Unable to find installed binary: " + binPath);
                                }
                            }
                            foreach (var zipfile in component.Binaries.Files)
                            {
                                string binPath = Path.Combine(destination, zipfile.fileName);
                                switch (zipfile.type)
                                {
                                    case dfPackageInfoComponent_Binary_Type.COM:
                                        Console.WriteLine("Registering COM control");

                                        // COM registration loads the DLL into this process and
                                        // calls its DllRegisterServer export. A failed LoadLibrary
                                        // is printed, but the steps below still run.
                                        IntPtr libhandle = LoadLibrary(binPath);
                                        if (libhandle == IntPtr.Zero)
                                        {
                                            Console.WriteLine("Registering Binary for COM Load Library failed");
                                        }
                                        IntPtr pDllRegister = GetProcAddress(libhandle, "DllRegisterServer");
                                        if (pDllRegister == IntPtr.Zero)
                                        {
                                            Console.WriteLine("Unable to get required API from DLL");
                                        }
                                        else
                                        {
                                            DllRegUnRegAPI dllRegisterServer = (DllRegUnRegAPI)Marshal.GetDelegateForFunctionPointer(pDllRegister, typeof(DllRegUnRegAPI));
                                            // A zero return code is success. A nonzero code is
                                            // printed as a decimal number, and the install
                                            // continues in both cases.
                                            var regCode = dllRegisterServer();
                                            if (regCode == 0)
                                            {
                                                Console.WriteLine("Registration Successful.");
                                            }
                                            else
                                            {
                                                Console.WriteLine("Error during registration: " + regCode);
                                            }
                                        }

                                        // The library is released after registration so it does
                                        // not stay loaded in this process.
                                        FreeLibrary(libhandle);
                                        break;
                                    case dfPackageInfoComponent_Binary_Type.Interop:
                                        {
                                            Console.WriteLine("Registering Binary for COM Interop");
                                            // Interop registration loads the assembly and calls
                                            // RegisterAssembly with SetCodeBase. That flag records
                                            // the file's location in the registry so COM clients
                                            // can find the assembly where it was extracted.
                                            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(binPath);
                                            System.Runtime.InteropServices.RegistrationServices regAsm = new System.Runtime.InteropServices.RegistrationServices();
                                            bool result = regAsm.RegisterAssembly(assembly,
                                                            System.Runtime.InteropServices.AssemblyRegistrationFlags.SetCodeBase);
                                            if (result)
                                            {
                                                Console.WriteLine("Registration Successful.");
                                            }
                                            else
                                            {
                                                Console.WriteLine("Error during registration");
                                            }
                                            assembly = null;
                                            break;
                                        }
                                    // A plain DLL only needs to be extracted into the Program
                                    // folder.
                                    case dfPackageInfoComponent_Binary_Type.DLL:
                                        break;

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any error in this Bin component is printed and turned into a false
                            // return. Components after this one are skipped, and the package line
                            // is never added to the workspace.
                            Console.WriteLine("Error Installing Binaries: " + ex.Message);
                            return false;

                        }

                        break;
                    // ClassReg components are only checked for a className. Nothing is written for
                    // them.
                    case "ClassReg":
                        //
                        // Class Registration Component
                        //
                        if (component.ClassRegistration == null)
                        {
                            throw new Exception("Not a valid package!", new Exception("ClassReg entry missing"));
                        }
                        if (string.IsNullOrEmpty(component.ClassRegistration.className))
                        {
                            throw new Exception("Not a valid package!", new Exception("Class Name entry missing"));
                        }
                        break;
                }
            }

            //
            //
            // Add Package line To workspace
            //
            //
            WorkspacePackage pkg = new WorkspacePackage();
            // The workspace record stores the package id, the version Id and the source
            // repository. PackageVersionId is the key UninstallPackage uses both to find the saved
            // package.json and to remove this line.
            pkg.Name = pkgconfig.Name;
            pkg.PackageId = pkgconfig.PackageId;
            pkg.PackageVersionId = pkgconfig.Id;
            pkg.Status = WorkspacePackageStatus.Installed;
            pkg.Version = pkgconfig.Version;
            pkg.SourceRepository.Address = sourceRepo;
            Console.WriteLine("Adding Package to Workspace ");

            ws.AddPackage(pkg, true);


            // packages\Installed\<version Id> receives the exact package.json text read from the
            // zip. UninstallPackage needs this file to know which components to remove, and it
            // throws if the file is absent.
            string packagesPath = Path.Combine(ws.WorkspaceHomePath() ,"packages");

            //
            //
            // Write package.json file
            //
            //
            try
            {
                string packageJsonPath = Path.Combine(packagesPath, "Installed");
                Directory.CreateDirectory(packageJsonPath);
                File.WriteAllText(Path.Combine(packageJsonPath, pkgconfig.Id.ToString()), contentStr);
            }
            catch (Exception w_ex)
            {
                // If writing fails, the exception is raised after the package line has already
                // been added to the workspace.
                throw new Exception("Error writing package.json file!", new Exception(w_ex.Message));
            }



            return true;
        }




        /// <summary>
        /// Removes a package using the package.json saved at install time under
        /// packages\Installed\&lt;PackageVersionId&gt;, then removes the package line. A missing or
        /// unparsable saved file throws before anything is removed. LibWS folders are backed up or
        /// deleted and then unregistered, and AppHTML files are deleted.
        /// </summary>
        public static bool UninstallPackage(DataFlexWorkspace ws, WorkspacePackage pkg)
        {
            Console.WriteLine("Uninstalling Old Package");

            dfPackageInfo pkgInfo;
            try
            {
                // For PackageVersionId 42 and workspace home C:\Ws, the file read is
                // C:\Ws\packages\Installed\42.
                string packageJsonPath = Path.Combine(Path.Combine(Path.Combine(ws.WorkspaceHomePath() , "packages"), "Installed"), pkg.PackageVersionId.ToString());
                if (!File.Exists(packageJsonPath))
                {
                    throw new Exception(string.Format("Uninstall - Package File does not exist: {0}", packageJsonPath));
                }
                string contentStr = File.ReadAllText(packageJsonPath);
                try
                {
                    pkgInfo = JsonConvert.DeserializeObject<dfPackageInfo>(contentStr);
                }
                catch (Exception ex)
                {
                    throw new Exception("Not a valid package!", new Exception("unable to parse package.json"));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to uninstall package", ex);
            }

            string librariesSWSPath = Path.Combine(ws.wsPath, "Libraries");

            //
            //
            // Uninstall components Component
            //
            //
            foreach (dfPackageInfoComponent component in pkgInfo.Components)
            {
                switch (component.Type)
                {
                    // The library folder is touched only if it exists and resolves strictly inside
                    // Libraries. RemoveLibrary runs in every case, so the workspace stops listing
                    // the library even when its folder could not be moved or deleted.
                    case "LibWS":
                        //
                        // Library Workspace
                        //
                            string libDir = Path.Combine(librariesSWSPath, component.LibWS.Folder);
                            // Backups of all libraries share one Libraries\Backup folder.
                            string libBackupDir = Path.Combine(librariesSWSPath, "Backup");
                            if (Directory.Exists(libDir) && IsInFolder(librariesSWSPath, libDir))
                            {
                                try
                                {
                                    Console.WriteLine("Removing old library folder [" + libDir + "]");
                                    if (LibWSMoveToDeleted)
                                    {
                                        Directory.CreateDirectory(libBackupDir);
                                        if (!Directory.Exists(libBackupDir))
                                        {
                                            throw new Exception("Unable to create backup folder [" + libBackupDir + "]");
                                        }
                                        // The backup name is the Folder name plus a timestamp down
                                        // to the second, such as MyLib_yyyy-MM-dd-HH-mm-ss.
                                        // Repeated uninstalls therefore land in separate folders,
                                        // unless two fall in the same second; then the move throws
                                        // and the catch below reports it.
                                        string dfDate = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                                        string newLibBackPath = Path.Combine(libBackupDir, component.LibWS.Folder + "_" + dfDate);
                                        Directory.Move(libDir, newLibBackPath);
                                    }
                                    else
                                    {
                                        // Delete mode removes the files, then the subfolders, and
                                        // only then the emptied folder itself.
                                        System.IO.DirectoryInfo di = new DirectoryInfo(libDir);

                                        foreach (FileInfo file in di.GetFiles())
                                        {
                                            file.Delete();
                                        }
                                        foreach (DirectoryInfo subDirectory in di.GetDirectories())
                                        {
                                            subDirectory.Delete(true);
                                        }
                                        Directory.Delete(libDir);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Error deleting Library Folder - " + ex.Message);
                                    // we probably cannot delete a library workspace file because its open in VDF
                                    // so catch the error and delete/backup in uninstall
                                }
                            }
                            //
                            // Remove the workspace from the workspace file
                            //
                            Console.WriteLine("Remove Library from workspace");

                            ws.RemoveLibrary("Libraries\\" + component.LibWS.Folder + "\\" + component.LibWS.SWS);

                        break;
                    // The path is rebuilt from the same Folder and fileName used at install. The
                    // file is deleted only if it exists and lies inside the AppHtml folder.
                    case "AppHTML":
                        //
                        //
                        // AppHtml component
                        //
                        //
                        string html_root = ws.FullyQualifiedWsPath(ws.AppHtmlPath);
                        if (!string.IsNullOrEmpty(component.AppHTML.Folder))
                        {
                            html_root = Path.Combine(html_root, component.AppHTML.Folder);
                        }
                        // For example, Folder css and fileName pkg.css give <AppHtml>\css\pkg.css.
                        string compPath = Path.Combine(html_root, component.AppHTML.fileName);
                        //
                        //
                        // Delete AppHTML file
                        //
                        //
                        Console.WriteLine("Deleting AppHTML component [" + component.AppHTML.fileName + "]");

                        if (File.Exists(compPath) && IsInFolder(ws.FullyQualifiedWsPath(ws.AppHtmlPath), compPath))
                        {
                            File.Delete(compPath);
                        }
                        break;
                    // A DLL component has no uninstall action. Types not listed in this switch,
                    // such as Bin, Src and ClassReg, leave their files in place.
                    case "DLL":
                        break;
                }
            }

            //
            //
            // Remove package line from Workspace
            //
            //
            Console.WriteLine("Remove Package from workspace");
            // The package line is removed by version Id, which matches the PackageVersionId
            // written by InstallPackageFromZip.
            ws.RemovePackage(pkg.PackageVersionId, true);
            return true;
        }



        /// <summary>
        /// Scans the top level of a folder repository for .zip files and builds one dfPackage per
        /// zip from its package.json. When packageIDToFind is given, only packages with that id
        /// (ignoring case) are kept. Zips that cannot be opened, lack package.json or fail to parse
        /// are skipped without a message, while a failed Chilkat unlock throws. With distinctID
        /// set, each PackageId appears only once.
        /// </summary>
        public static List<dfPackage> LoadAvailablePackagesFromFolder(string currentRepositoryAddress, string packageIDToFind, bool distinctID)
        {
            //
            //
            // Load packagage from Folder
            //
            //
            List<dfPackage> packages = new List<dfPackage>();

            // Without a search pattern, GetFiles lists only the top level of the folder, so
            // packages in subfolders are not found.
            string[] packageFiles = Directory.GetFiles(currentRepositoryAddress);
            foreach (string packageFile in packageFiles)
            {
                // The extension test ignores case, so both .zip and .ZIP are accepted.
                if (Path.GetExtension(packageFile).ToUpper().Equals(".ZIP"))
                {
                    //
                    // extract package info from package.json inside zip file
                    //
                    Zip zip = new Zip();
                    if (!zip.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE"))
                    {
                        throw new Exception("Failed to unlock zip!");
                    }
                    if (zip.OpenZip(packageFile))
                    {
                        //
                        // get package.json file from package
                        //
                        ZipEntry fileEntry = zip.FirstMatchingEntry("package.json");
                        if (fileEntry != null)
                        {
                            //
                            // fileAsText contains package.json contents
                            //
                            string fileAsText = fileEntry.UnzipToString(0, "utf-8");
                            if (!string.IsNullOrEmpty(fileAsText))
                            {
                                //
                                // populate dfPackage object from json
                                //
                                try
                                {
                                    dfPackageInfo pkginfo = JsonConvert.DeserializeObject<dfPackageInfo>(fileAsText);
                                    bool addPackageToList = true;
                                    // An empty packageIDToFind keeps every package, which is what
                                    // Run_Packages relies on when it passes an empty string.
                                    if (!string.IsNullOrEmpty(packageIDToFind))
                                    {
                                        if (!pkginfo.PackageId.ToUpper().Equals(packageIDToFind.ToUpper()))
                                        {
                                            addPackageToList = false;
                                        }
                                    }
                                    if (addPackageToList)
                                    {
                                        dfPackage pkg = new dfPackage();
                                        pkg.PackageId = pkginfo.PackageId;
                                        pkg.Description = pkginfo.Description;
                                        pkg.Author = pkginfo.Author;
                                        pkg.Name = pkginfo.Name;
                                        pkg.IconUrl = pkginfo.IconUrl;
                                        pkg.LicenseUrl = pkginfo.LicenseUrl;
                                        pkg.ProjectUrl = pkginfo.ProjectUrl;
                                        pkg.Tags = pkginfo.Tags;
                                        // LocalFilePath ties each dfPackage to its zip, which
                                        // GetPackageVersionsFromFolder reopens to read the
                                        // version.
                                        pkg.LocalFilePath = packageFile;

                                        packages.Add(pkg);
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                    zip.CloseZip();
                }
            }

            // DistinctBy keeps the first package seen for each id, in the order GetFiles returned
            // the files. For example, Pkg-1.0.zip and Pkg-1.1.zip with the same id give one entry,
            // taken from whichever file came first.
            if (distinctID)
            {
                // pull distinct Package ID from list - only want to list
                // each package once, not each version of the package
                packages = packages.DistinctBy(grp => grp.PackageId).ToList();
            }
            return packages;
        }

        /// <summary>
        /// Returns the first zip in the folder whose package.json has the given id, or null when
        /// none matches. Callers use it to confirm the id and show package details, not to choose a
        /// version.
        /// </summary>
        private static dfPackage GetPackageFromFolder(string folder, string packageID)
        {
            List<dfPackage> packages = LoadAvailablePackagesFromFolder(folder, packageID, false);
            if (packages != null)
            {
                return packages.FirstOrDefault();
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Builds one dfPackageVersion per matching zip by reopening the zip and parsing its
        /// package.json. The dotted Version string is split into up to four numbers: for 2.1.7,
        /// Major=2, Minor=1, Build=7, and Revision keeps its default. The result can be empty but
        /// is not null.
        /// </summary>
        private static List<dfPackageVersion> GetPackageVersionsFromFolder(string folder, string packageID)
        {
            List<dfPackageVersion> packageversions = new List<dfPackageVersion>();

            var pfiles = LoadAvailablePackagesFromFolder(folder, packageID, false);
            foreach (dfPackage package in pfiles)
            {
                Zip zip = new Zip();
                if (!zip.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE"))
                {
                    Console.WriteLine("Failed to unlock zip");
                    continue;
                }
                if (!zip.OpenZip(package.LocalFilePath))
                {
                    Console.WriteLine("Unable to open file {0}", package.LocalFilePath);
                    zip.CloseZip();
                    continue;
                }
                // GetEntryByName looks up the entry by its exact name.
                ZipEntry fileEntry = zip.GetEntryByName("package.json");
                if (fileEntry == null)
                {
                    Console.WriteLine("package.json - Invalid Package File {0}", package.LocalFilePath);
                    zip.CloseZip();
                    continue;
                }
                string fileAsText = fileEntry.UnzipToString(0, "utf-8");
                if (string.IsNullOrEmpty(fileAsText))
                {
                    Console.WriteLine("Invalid Package File {0}", package.LocalFilePath);
                    continue;
                }
                //
                // populate dfPackage object from json
                //
                try
                {
                    dfPackageVersion newPkg = new dfPackageVersion();
                    dfPackageInfo pkginfo = JsonConvert.DeserializeObject<dfPackageInfo>(fileAsText);
                    // A null Version, or a part that Convert.ToInt32 cannot parse such as 1.x,
                    // throws inside this try. That zip is then reported as invalid and skipped.
                    List<string> nums = pkginfo.Version.Split('.').ToList();
                    if (nums.Count() > 0)
                    {
                        newPkg.Major = Convert.ToInt32(nums[0]);
                    }
                    if (nums.Count() > 1)
                    {
                        newPkg.Minor = Convert.ToInt32(nums[1]);
                    }
                    if (nums.Count() > 2)
                    {
                        newPkg.Build = Convert.ToInt32(nums[2]);
                    }
                    if (nums.Count() > 3)
                    {
                        newPkg.Revision = Convert.ToInt32(nums[3]);
                    }

                    newPkg.dfVersion = pkginfo.DFVersion;
                    newPkg.dfVersionMax = pkginfo.DFVersionMax;
                    newPkg.dfVersionMin = pkginfo.DFVersionMin;
                    newPkg.Id = pkginfo.Id;
                    // Package and LocalFilePath link the version back to its zip, which
                    // Run_Install copies into the workspace.
                    newPkg.Package = package;
                    newPkg.LocalFilePath = package.LocalFilePath;

                    packageversions.Add(newPkg);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Invalid Package File {0}", package.LocalFilePath);
                    continue;
                }
            }
            return packageversions;
        }


        // true when path lies inside folder, not the folder itself nor outside it
        static bool IsInFolder(string folder, string path)
        {
            // Both paths are made absolute, and a separator is added to the folder before
            // comparing. So C:\Ws\Libraries\Lib passes, C:\Ws\LibrariesOld\Lib fails, and
            // C:\Ws\Libraries\..\Bin resolves to C:\Ws\Bin and fails. StartsWith with a string
            // argument compares case-sensitively.
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar);
        } // IsInFolder

        static bool IsWebRepo(string repoUrl)
        {
            if (repoUrl.Length > 7)
            {
                if (repoUrl.Substring(0, 7).ToUpper().Equals("HTTP://"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the packages in the chosen repository, one line per package id. The web service
        /// supplies its full list, and a folder scan is collapsed to one line per id. If the list
        /// is null, only the closing line is printed.
        /// </summary>
        static async System.Threading.Tasks.Task Run_Packages(PackagesOptions opts)
        {
            Console.WriteLine("Packages");
            Console.WriteLine("");

            List<dfPackage> packages = null;
            string repoUrl = DefaultRepository.repositoryUrl;

            if (!string.IsNullOrEmpty(opts.RepositoryUrl))
            {
                repoUrl = opts.RepositoryUrl;
            }
            if (IsWebRepo(repoUrl))
            {
                // Web Repository
                InitWebServiceRepo(repoUrl);
                Console.WriteLine("Repository: {0}", repoUrl);
                packages = await webService.GetAllPackages();
            }
            else
            {
                // Local Folder Repo
                Console.WriteLine("Repository: {0}", repoUrl);
                // Passing distinctID true collapses the several version zips of one package into
                // one line.
                packages = LoadAvailablePackagesFromFolder(repoUrl, "", true);
            }
            if (packages != null)
            {
                foreach (var p in packages)
                {
                    // {0,-30} left-aligns the id in a 30-character column before the list name.
                    Console.WriteLine(String.Format("{0,-30} {1}", p.PackageId, p.PackageNameForList));
                }
            }
            Console.WriteLine("---");
        }

        /// <summary>
        /// Shows one package and all its versions from the chosen repository, printing each
        /// version's text and DataFlex version text in aligned columns. Web and folder repositories
        /// follow the same steps through different lookups.
        /// </summary>
        static async System.Threading.Tasks.Task Run_Package(PackageOptions opts)
        {
            Console.WriteLine("Package");
            Console.WriteLine("");

            dfPackage package = null;
            string repoUrl = DefaultRepository.repositoryUrl;
            if (!string.IsNullOrEmpty(opts.RepositoryUrl))
            {
                repoUrl = opts.RepositoryUrl;
            }
            if (IsWebRepo(repoUrl))
            {
                // Web Repository
                InitWebServiceRepo(repoUrl);
                Console.WriteLine("Repository: {0}", repoUrl);
                package = await webService.GetPackage(opts.PackageId);

                if (package != null)
                {
                    Console.WriteLine("Package: {0,-30} {1}", package.PackageId, package.PackageNameForList);
                    var pkgVersions = await webService.GetPackageVersions(opts.PackageId);
                    if (pkgVersions != null)
                    {
                        Console.WriteLine("Build                DataFlex Revisions");
                        foreach (var pkgVersion in pkgVersions)
                        {
                            // {0,-20} pads the version text to 20 characters so the DataFlex
                            // column lines up under its header.
                            Console.WriteLine(String.Format("{0,-20} {1}", pkgVersion.VersionText, pkgVersion.DFVersionText));
                        }

                    }
                    else
                    {
                        Console.WriteLine("No versions found for package {0} in repository", opts.PackageId);
                    }
                }
                else
                {
                    Console.WriteLine("{0} not found in repository", opts.PackageId);
                }
            }
            else
            {
                // Local Folder Repo
                Console.WriteLine("Repository: {0}", repoUrl);
                package = GetPackageFromFolder(repoUrl, opts.PackageId);
                if (package != null)
                {
                    Console.WriteLine("Package: {0,-30} {1}", package.PackageId, package.PackageNameForList);
                    var pkgVersions = GetPackageVersionsFromFolder(repoUrl, opts.PackageId);
                    if (pkgVersions != null)
                    {
                        Console.WriteLine("Build                DataFlex Revisions");
                        foreach (var pkgVersion in pkgVersions)
                        {
                            Console.WriteLine(String.Format("{0,-20} {1}", pkgVersion.VersionText, pkgVersion.DFVersionText));
                        }

                    }
                    else
                    {
                        Console.WriteLine("No versions found for package {0} in repository", opts.PackageId);
                    }
                }
                else
                {
                    Console.WriteLine("{0} not found in repository", opts.PackageId);
                }
            }

            Console.WriteLine("---");
        }

        /// <summary>
        /// Prints details of one workspace: description, DataFlex version, config file, current
        /// DataFlex installation, each path setting, the library list and the installed packages.
        /// If the workspace does not open, nothing is printed between the separator lines.
        /// </summary>
        static async System.Threading.Tasks.Task Run_Info(InfoOptions opts)
        {
            Console.WriteLine("--------------------------------------------------");
            Console.WriteLine("Info");
            Console.WriteLine("--------------------------------------------------");

            string wsFile = WorkspaceFilePath(opts.WorkspaceFile);

            Console.WriteLine("--------------------------------------------------");


            // Unlike install and uninstall, this command stores the opened workspace in the static
            // field.
            workspace = new DataFlexWorkspace(wsFile);
            if (workspace.Opened)
            {
                Console.WriteLine("Workspace: {0}", workspace.Description);
                Console.WriteLine("Version: {0}", workspace.dfVersion);
                Console.WriteLine("Config: {0}", workspace.ConfigFile);
                Console.WriteLine("");
                Console.WriteLine("Current DataFlex Version: {0} {1}", workspace.dfsysInfo.CurrentVersion, workspace.dfsysInfo.CurrentVersionDescription);
                Console.WriteLine("");
                Console.WriteLine("---- Workspace Paths ----");
                Console.WriteLine(String.Format("{0,-15} {1}", "Home", workspace.Home));
                Console.WriteLine(String.Format("{0,-15} {1}", "AppSrc", workspace.AppSrcPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "Bitmap", workspace.BitmapPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "Data", workspace.DataPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "DDSrc", workspace.DdSrcPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "Help", workspace.HelpPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "IdeSrc", workspace.IdeSrcPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "AppHtml", workspace.AppHtmlPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "Program", workspace.ProgramPath));
                Console.WriteLine(String.Format("{0,-15} {1}", "FileList", workspace.FileList));
                Console.WriteLine("");
                Console.WriteLine("---- Libraries ----");
                foreach (WorkspaceLibrary lib in workspace.Libraries)
                {
                    Console.WriteLine(String.Format("{0,-30}", lib.libraryPath));
                }
                Console.WriteLine("");
                Console.WriteLine("---- Installed Packages ----");
                foreach (WorkspacePackage pkg in workspace.PackagesConfig.Packages)
                {
                    Console.WriteLine(String.Format("{0,-30} {1,-15} {2}", pkg.PackageId, pkg.Version, pkg.Name));
                }
            }

            Console.WriteLine("--------------------------------------------------");

        }

        /// <summary>
        /// Edits and shows the repository list. A remove option runs first if given. An add option
        /// then adds the repository and returns. Otherwise a set-default option can change the
        /// default, and the default and the full list are printed. Every change is saved through
        /// SaveRepositorySettings.
        /// </summary>
        static async System.Threading.Tasks.Task Run_Repo(RepoOptions opts)
        {
            Console.WriteLine("Repository");
            Console.WriteLine("");

            if (!string.IsNullOrEmpty(opts.RemoveRepositoryUrl))
            {
                // remove this repo from the list
                RepositoryEntry repo = repoSettings.repositories.Where(e => e.repositoryUrl.ToUpper() == opts.RemoveRepositoryUrl.ToUpper()).FirstOrDefault();
                // Removing the default clears both the DefaultRepository setting and
                // repoSettings.defaultRepository, and the Save inside SaveRepositorySettings
                // stores both. DefaultRepository then falls back to the first remaining entry.
                if (DefaultRepository.repositoryUrl.ToUpper().Equals(opts.RemoveRepositoryUrl.ToUpper()))
                {
                    // removed the default
                    Properties.Settings.Default.DefaultRepository = "";
                    repoSettings.defaultRepository = "";
                }
                if (repo != null)
                {
                    repoSettings.repositories.Remove(repo);
                }
                SaveRepositorySettings(repoSettings);
            }

            if (!string.IsNullOrEmpty(opts.NewRepositoryUrl))
            {
                string repurl = opts.NewRepositoryUrl;
                if (repurl.Length < 7) { Console.WriteLine("Please enter a valid url (http://...)"); return; }

                //
                //
                // Validate that its a web repo - if not its a local repo (folder)
                // in which case we don't need to requeset repo info
                //
                //
                if (repurl.Substring(0, 7).ToUpper().Equals("HTTP://") == false)
                {
                    // Local folder - make sure folder exists
                    if (Directory.Exists(opts.NewRepositoryUrl) == false)
                    {
                        Console.WriteLine("Please enter a valid url (http://...) or a folder for a local repository");
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Connected to local folder repository");
                        Console.WriteLine("Repo Folder: {0}", repurl);

                        // Any entry with the same URL, ignoring case, is removed before the new
                        // one is added. Adding a repository again therefore moves it to the end of
                        // the list instead of duplicating it.
                        RepositoryEntry rep = repoSettings.repositories.Where(e => e.repositoryUrl.ToUpper() == repurl.ToUpper()).FirstOrDefault();
                        // remove it from the list
                        if (rep != null) repoSettings.repositories.Remove(rep);

                        RepositoryEntry newrep = new RepositoryEntry();
                        newrep.repositoryUrl = repurl;

                        if (DefaultRepository.repositoryUrl.ToUpper().Equals(repurl.ToUpper()))
                        {
                        }
                        repoSettings.repositories.Add(newrep);
                        SaveRepositorySettings(repoSettings);
                        return;
                    }
                }


                // get a repository here
                if (repurl.Substring(repurl.Length - 1, 1).Equals("/") == false)
                {
                    repurl = repurl + "/";
                }
                // The repository is saved only if ConnectRepository returns info. Its name and
                // owner are copied into the new entry for later listings.
                RepositoryInfo repoInfo = await webService.ConnectRepository(repurl);
                if (repoInfo != null)
                {
                    Console.WriteLine("Connected");
                    Console.WriteLine("Repo Url: {0}", repurl);
                    Console.WriteLine("Repo Name: {0}", repoInfo.RepositoryName);
                    Console.WriteLine("Repo Owner: {0}", repoInfo.RepositoryOwner);

                    RepositoryEntry rep = repoSettings.repositories.Where(e => e.repositoryUrl.ToUpper() == repurl.ToUpper()).FirstOrDefault();
                    // remove it from the list
                    if (rep != null) repoSettings.repositories.Remove(rep);

                    RepositoryEntry newrep = new RepositoryEntry();
                    newrep.repositoryUrl= repurl;
                    newrep.repositoryInfo.RepositoryName = repoInfo.RepositoryName;
                    newrep.repositoryInfo.RepositoryOwner = repoInfo.RepositoryOwner;

                    if (DefaultRepository.repositoryUrl.ToUpper().Equals(repurl.ToUpper()))
                    {
                    }
                    repoSettings.repositories.Add(newrep);
                    SaveRepositorySettings(repoSettings);
                }

                return;
            }
            if (!string.IsNullOrEmpty(opts.RepositoryUrl))
            {
                // A new default must already be in the list, matched ignoring case. The stored
                // entry's own URL text is saved as the default.
                RepositoryEntry rep = repoSettings.repositories.Where(e => e.repositoryUrl.ToUpper() == opts.RepositoryUrl.ToUpper()).FirstOrDefault();
                if (rep != null)
                {
                    Console.WriteLine("Set Default Repository");
                    Console.WriteLine("  Name: {0}", rep.repositoryInfo.RepositoryName);
                    Console.WriteLine("  Url: {0}", rep.repositoryUrl);
                    Console.WriteLine("  Owner: {0}", rep.repositoryInfo.RepositoryOwner);
                    Console.WriteLine("");
                    Properties.Settings.Default.DefaultRepository = rep.repositoryUrl;
                    repoSettings.defaultRepository = rep.repositoryUrl;
                    SaveRepositorySettings(repoSettings);
                }
                else {
                    Console.WriteLine("Repository {0} not found", opts.RepositoryUrl);
                    return;
                }
            }

            // The default is read again after any change above, so the printed default reflects
            // the new setting.
            RepositoryEntry defaultRepo = DefaultRepository;
            if (defaultRepo != null)
            {
                Console.WriteLine("Default");
                Console.WriteLine("  Name: {0}", defaultRepo.repositoryInfo.RepositoryName);
                Console.WriteLine("  Url: {0}", defaultRepo.repositoryUrl);
                Console.WriteLine("  Owner: {0}", defaultRepo.repositoryInfo.RepositoryOwner);
                Console.WriteLine("");
            }

            Console.WriteLine("Repository List");
            foreach (RepositoryEntry r in repoSettings.repositories) {
                Console.WriteLine("  Name: {0}", r.repositoryInfo.RepositoryName);
                Console.WriteLine("  Url: {0}", r.repositoryUrl);
                Console.WriteLine("  Owner: {0}", r.repositoryInfo.RepositoryOwner);
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Points the shared web service at a saved repository's URL.
        /// </summary>
        private static void InitWebServiceRepo(RepositoryEntry repo)
        {
            webService.repositoryAddress = repo.repositoryUrl;
        }
        /// <summary>
        /// Chooses the web service address. An explicit URL uses the matching saved entry, compared
        /// ignoring case, or the URL exactly as given if it is not saved. With no URL, the default
        /// repository is used, and if there is none, the address is left unchanged.
        /// </summary>
        private static void InitWebServiceRepo(string optRepo)
        {
            RepositoryEntry repo = DefaultRepository;
            if (!string.IsNullOrEmpty(optRepo))
            {
                RepositoryEntry arepo = repoSettings.repositories.Where(e => e.repositoryUrl.ToUpper() == optRepo.ToUpper()).FirstOrDefault();
                if (arepo != null)
                {
                    InitWebServiceRepo(arepo);
                    return;
                }
                // a repository named on the command line that is not in the list
                webService.repositoryAddress = optRepo;
                return;
            }
            if (repo != null) {
                InitWebServiceRepo(repo);
                return;
            }
        }


        /// <summary>
        /// Prints only the usage header and the lead-in to a command list.
        /// </summary>
        static void ShowUsage()
        {
            Console.WriteLine("");
            Console.WriteLine("Usage: dfpm <command>");
            Console.WriteLine("");
            Console.WriteLine("where <command> is one of:");
        }

        /// <summary>
        /// The body is empty. Parser.Default writes help and error text for a failed parse by
        /// itself, so nothing more happens here.
        /// </summary>
        static async void HandleParseError(IEnumerable<Error> errs)
        {
        }
    }
}
