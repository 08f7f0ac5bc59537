/*
 * Loads a workspace from its .sws INI file and the config file it points to, and keeps the
 * workspace's libraries and package list in step with disk. Open reads the version, library and
 * project keys from the .sws file and resolves the config file against the .sws folder. It then
 * reads the workspace folders from that config file and loads packages.json and the file list.
 * configPath and Home, set by Open, are the base of every fully qualified path, so the path
 * helpers and CompilerMakePath work only after Open has reached them. Library and package changes
 * update the in-memory lists and then the .sws file or packages.json. CreateNewWorkspace builds
 * the folders and both INI files, then returns the workspace opened from them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DataFlex
{
    /// <summary>
    /// One key of the .sws Libraries section: the key name and the library's .sws path.
    /// </summary>
    public class WorkspaceLibrary
    {
        public string libraryId;
        public string libraryPath;
    } // class WorkspaceLibrary

    /// <summary>
    /// One key of the .sws Projects section: the key name and the project file it lists.
    /// </summary>
    public class WorkspaceProject
    {
        public string projectId;
        public string projectFile;
    } // class WorkspaceProject

    public class DataFlexWorkspace
    {
        /// <summary>
        /// Set true only at the end of a successful Open. A constructor cannot return Open's
        /// result, so callers check this flag.
        /// </summary>
        public bool Opened = false;
        public DataFlexSystemInfo dfsysInfo;
        public DataFlexFilelist fileList;
        public string swsFilePath;
        public string wsPath;
        public string ConfigFile;
        public string configPath;
        public string dfVersion;
        public List<WorkspaceLibrary> Libraries;
        public List<WorkspaceProject> Projects;
        public string Description;
        public string Home;
        public string AppSrcPath;
        public string BitmapPath;
        public string DataPath;
        public string DdSrcPath;
        public string HelpPath;
        public string IdeSrcPath;
        public string ProgramPath;
        public string AppHtmlPath;
        public string FileList;
        public WorkspacePackagesConfig PackagesConfig;

        /// <summary>
        /// Path.Combine joins the config folder, Home and path, and the Uri round trip folds the .
        /// and .. segments. Example: configPath C:\WS\Programs, Home ..\ and path .\AppSrc give
        /// C:\WS\AppSrc. A rooted path replaces the earlier parts, and a null path makes
        /// Path.Combine throw.
        /// </summary>
        public string FullyQualifiedWsPath(string path)
        {
            return new Uri(Path.Combine(Path.Combine(configPath, Home), path)).LocalPath;
        } // FullyQualifiedWsPath

        public string WorkspaceHomePath()
        {
            return new Uri(Path.Combine(configPath, Home)).LocalPath;
        } // WorkspaceHomePath

        /// <summary>
        /// Builds a semicolon-separated search list: the AppSrc folder first, then DDSrc, Data and
        /// Bitmaps where they are set, then the installed system make path. Example: with only
        /// DataPath set besides AppSrcPath, the result is C:\WS\AppSrc;C:\WS\Data; followed by the
        /// system make path. dfsysInfo must exist, so Open has to run first.
        /// </summary>
        public string CompilerMakePath
        {
            get
            {
                String makePath = this.FullyQualifiedWsPath(AppSrcPath);
                if (!string.IsNullOrEmpty(DdSrcPath))
                {
                    makePath = makePath + ";" + this.FullyQualifiedWsPath(DdSrcPath);
                }
                if (!string.IsNullOrEmpty(DataPath))
                {
                    makePath = makePath + ";" + this.FullyQualifiedWsPath(DataPath);
                }
                if (!string.IsNullOrEmpty(BitmapPath))
                {
                    makePath = makePath + ";" + this.FullyQualifiedWsPath(BitmapPath);
                }

                makePath = makePath + ";" + this.dfsysInfo.SystemMakePath;

                return makePath;
            }
        } // CompilerMakePath

        private void Cl_OnCompileMessage(string text)
        {
        }

        private void Cl_OnCriticalError(string text)
        {
        }

        private void Cl_OnBeginCompile()
        {
        }

        public DataFlexWorkspace()
        {
            Opened = false;
            PackagesConfig = new WorkspacePackagesConfig();
            this.Libraries = new List<WorkspaceLibrary>();
            this.Projects = new List<WorkspaceProject>();
        }
        
        /// <summary>
        /// Runs the same setup as the default constructor before Open, so the lists exist even when
        /// Open fails early.
        /// </summary>
        public DataFlexWorkspace(string swsFilePath)
        {
            Opened = false;
            PackagesConfig = new WorkspacePackagesConfig();
            this.Libraries = new List<WorkspaceLibrary>();
            this.Projects = new List<WorkspaceProject>();
            Open(swsFilePath);
        } // Constructor

        /// <summary>
        /// Removes the first package with that version id. With no match, nothing is removed and
        /// packages.json is not written.
        /// </summary>
        public void RemovePackage(Guid pvId, bool writeConfig)
        {
            var package = this.PackagesConfig.Packages.Find(e => e.PackageVersionId.Equals(pvId));
            if (package != null)
            {
                this.PackagesConfig.Packages.Remove(package);
                if(writeConfig)
                {
                    WritePackagesConfig();
                }
            }
        }
        /// <summary>
        /// Serializes the whole PackagesConfig to packages.json beside the .sws file, replacing its
        /// contents. wsPath must be absolute for the Uri, and any failure is rethrown as one
        /// exception that carries the cause.
        /// </summary>
        public void WritePackagesConfig()
        {
            try
            {
                var configPath = System.IO.Path.Combine(new System.Uri(this.wsPath).LocalPath, "packages.json");
                var serialized = Newtonsoft.Json.JsonConvert.SerializeObject(this.PackagesConfig);

                System.IO.File.WriteAllText(configPath, serialized);
            }
            catch(Exception e)
            {
                throw new Exception("Error writing packages.json", e);
            }
        }

        /// <summary>
        /// Appends the package as given; an entry with the same version id is added again, and
        /// RemovePackage later removes only the first match. Pass writeConfig false to batch
        /// several changes and write once.
        /// </summary>
        public void AddPackage(WorkspacePackage pkg, bool writeConfig)
        {
            this.PackagesConfig.Packages.Add(pkg);
            if (writeConfig)
            {
                WritePackagesConfig();
            }
        }

        /// <summary>
        /// Gives the new library the next number after the last listed id and records it under that
        /// key in the .sws Libraries section.
        /// </summary>
        public void AddLibrary(string sLibSWS)
        {
            string libid;
            if (this.Libraries.Count == 0)
            {
                libid = "Lib1";
            } else
            {
                try
                {
                    // Only the last entry is read, and its number is whatever follows the first
                    // three characters: Lib3 gives Lib4. A suffix that is not a number, or an id
                    // shorter than three characters, throws and falls back to Lib1.
                    uint curlib = Convert.ToUInt32(this.Libraries[this.Libraries.Count - 1].libraryId.Substring(3));
                    libid = "Lib" + (curlib + 1);
                } catch (Exception e)
                {
                    libid = "Lib1";
                }
            }

            if (!string.IsNullOrEmpty(libid))
            {
                WorkspaceLibrary wslib = new WorkspaceLibrary();
                wslib.libraryId = libid;
                wslib.libraryPath = sLibSWS;
                this.Libraries.Add(wslib);

                IniFile inifile = new IniFile(swsFilePath);
                inifile.Write(libid, sLibSWS, "Libraries");
            }
        } // AddLibrary

        /// <summary>
        /// Matches the path case-insensitively through ToUpper, removes only the first match and
        /// deletes its key from the .sws file; with no match nothing changes.
        /// </summary>
        public void RemoveLibrary(string sLibSWS)
        {
            if (this.Libraries.Count == 0)
                return;

            var lib = this.Libraries.Find(e => e.libraryPath.ToUpper() == sLibSWS.ToUpper());
            if (lib != null)
            {
                this.Libraries.Remove(lib);
                IniFile inifile = new IniFile(swsFilePath);
                inifile.DeleteKey(lib.libraryId, "Libraries"); 
                
            }
        } // RemoveLibrary 

        /// <summary>
        /// Uses the same case-insensitive path match as RemoveLibrary, without changing anything.
        /// </summary>
        public bool FindLibrary(string sLibSWS)
        {
            if (this.Libraries.Count == 0)
                return false;

            var lib = this.Libraries.Find(e => e.libraryPath.ToUpper() == sLibSWS.ToUpper());
            if (lib != null)
                return true;
            return false;
        } // FindLibrary


        /// <summary>
        /// Returns false, with Opened left false, when filepath is empty, the .sws has no
        /// Properties Version, or packages.json cannot be read. Registry errors are absorbed by
        /// DataFlexSystemInfo, while Uri and Path errors propagate to the caller.
        /// </summary>
        public bool Open(string filepath)
        {
            Opened = false;
            if (string.IsNullOrEmpty(filepath))
            {
                return false;
            }

            // Set before the version check, so a failed Open still leaves these pointing at the
            // new file.
            swsFilePath = filepath;
            wsPath = System.IO.Path.GetDirectoryName(filepath);
            IniFile swsfile = new IniFile(filepath);

            dfVersion = swsfile.Read("Version", "Properties");
            if (string.IsNullOrEmpty(dfVersion))
            {
                return false;
            }

            this.dfsysInfo = new DataFlexSystemInfo(dfVersion);

            this.ConfigFile = swsfile.Read("ConfigFile", "WorkspacePaths");

            // Libraries and Projects are appended to, not cleared, so a second Open on the same
            // instance adds its entries after the old ones.
            string[] sLibs = swsfile.GetKeys("Libraries");
            foreach (string lib in sLibs)
            {
                WorkspaceLibrary wslib = new WorkspaceLibrary();
                wslib.libraryId = lib;
                wslib.libraryPath = swsfile.Read(lib, "Libraries");
                this.Libraries.Add(wslib);
            }

            string[] sProjs = swsfile.GetKeys("Projects");
            foreach (string prj in sProjs)
            {
                WorkspaceProject wsproj = new WorkspaceProject();
                wsproj.projectId = prj;
                wsproj.projectFile = swsfile.Read(prj, "Projects");
                this.Projects.Add(wsproj);
            }


            // The config path is taken relative to the .sws folder and normalized by Uri:
            // .\Programs\Config.ws under C:\WS makes configPath C:\WS\Programs. filepath must be
            // absolute, since Uri rejects a relative path.
            string configfilepath = Path.Combine(this.wsPath, this.ConfigFile);
            configfilepath = new Uri(configfilepath).LocalPath;

            configPath = Path.GetDirectoryName(configfilepath);

            IniFile cfgfile = new IniFile(configfilepath);
            Home = cfgfile.Read("Home", "Workspace");
            Description = cfgfile.Read("Description", "Workspace");
            AppSrcPath = cfgfile.Read("AppSrcPath", "Workspace");
            BitmapPath = cfgfile.Read("BitmapPath", "Workspace");
            DataPath = cfgfile.Read("DataPath", "Workspace");
            DdSrcPath = cfgfile.Read("DdSrcPath", "Workspace");
            HelpPath = cfgfile.Read("HelpPath", "Workspace");
            IdeSrcPath = cfgfile.Read("IdeSrcPath", "Workspace");
            ProgramPath = cfgfile.Read("ProgramPath", "Workspace");
            AppHtmlPath = cfgfile.Read("AppHtmlPath", "Workspace");

            // Resolved later through Home, like the folder paths above; it must be present, or
            // Path.Combine throws.
            FileList = cfgfile.Read("FileList", "Workspace");

            var jsonPath = this.wsPath;
            jsonPath = new Uri(jsonPath).LocalPath;
            jsonPath = Path.Combine(jsonPath, "packages.json");
            // With no packages.json, PackagesConfig keeps its current set: the empty one from the
            // constructor, or one from an earlier Open. An unreadable file ends Open before the
            // file list is read.
            if (System.IO.File.Exists(jsonPath))
            {
                try
                {
                    using (StreamReader r = File.OpenText(jsonPath))
                    {
                        var serializer = new JsonSerializer();
                        this.PackagesConfig = (WorkspacePackagesConfig)serializer.Deserialize(r, typeof(WorkspacePackagesConfig));
                    }
                }
                catch (Exception e)
                {
                    return false;
                }
            }


            // The file list loads its own slots. If that load fails, fileList.Entries is empty,
            // but the workspace still counts as opened.
            fileList = new DataFlexFilelist(FullyQualifiedWsPath(FileList));

            this.Opened = true;
            return true;
        } // Function Open

        /// <summary>
        /// Copies the tree recursively. A file that already exists at the destination is not
        /// overwritten, and a single file's copy error is ignored so the remaining files still
        /// copy.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                try
                {
                    file.CopyTo(temppath, false);
                }
                catch (Exception e)
                {
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        } // DirectoryCopy

        /// <summary>
        /// Requires the version's install folder, read from the registry, to exist. It creates the
        /// standard folders, copies the usr\new template on top without overwriting, writes the
        /// .sws and Config.ws entries and opens the result; callers check Opened on the returned
        /// workspace.
        /// </summary>
        public static DataFlexWorkspace CreateNewWorkspace(string dfVersion, string wsPath, string swsFile, string descr)
        {
            DataFlexSystemInfo dfSysInfo = new DataFlexSystemInfo(dfVersion);
            if (string.IsNullOrEmpty(dfSysInfo.VDFRootDir))
            {
                throw new Exception("DataFlex not installed");
            }
            if (!Directory.Exists(dfSysInfo.VDFRootDir))
            {
                throw new Exception("DataFlex not installed");
            }
            try
            {
                Directory.CreateDirectory(wsPath);
                Directory.CreateDirectory(Path.Combine(wsPath, "AppSrc"));
                Directory.CreateDirectory(Path.Combine(wsPath, "Bitmaps"));
                Directory.CreateDirectory(Path.Combine(wsPath, "Data"));
                Directory.CreateDirectory(Path.Combine(wsPath, "DDSrc"));
                Directory.CreateDirectory(Path.Combine(wsPath, "Help"));
                Directory.CreateDirectory(Path.Combine(wsPath, "Programs"));
            }
            catch (Exception e)
            {
                throw new Exception("Unable to create folder for library workspace!");
            }
            string newWorkspaceTemplatePath = Path.Combine(dfSysInfo.VDFRootDir, "usr", "new");
            if (!Directory.Exists(newWorkspaceTemplatePath))
            {
                throw new Exception("DataFlex not installed");
            }
            // The copy runs before the INI writes, so the values written below replace keys in any
            // same-named template file.
            DirectoryCopy(newWorkspaceTemplatePath, wsPath, true);
            
            IniFile swsfile = new IniFile(Path.Combine(wsPath, swsFile));
            swsfile.Write("Version", dfVersion, "Properties");
            // Relative to the workspace folder; Open resolves it against the .sws file's folder.
            swsfile.Write("ConfigFile", ".\\Programs\\Config.ws", "WorkspacePaths");

            IniFile cfgfile = new IniFile(Path.Combine(wsPath, "Programs", "Config.ws"));
            // Home points from Programs back up to the workspace folder, and the other folders are
            // relative to it, matching what FullyQualifiedWsPath combines.
            cfgfile.Write("Home", "..\\", "Workspace");
            cfgfile.Write("AppSrcPath", ".\\AppSrc", "Workspace");
            cfgfile.Write("AppHTMLPath", ".\\AppHtml", "Workspace");
            cfgfile.Write("BitmapPath", ".\\Bitmaps", "Workspace");
            cfgfile.Write("IdeSrcPath", ".\\IdeSrc", "Workspace");
            cfgfile.Write("DataPath", ".\\Data", "Workspace");
            cfgfile.Write("DDSrcPath", ".\\DDSrc", "Workspace");
            cfgfile.Write("HelpPath", ".\\Help", "Workspace");
            cfgfile.Write("ProgramPath", ".\\Programs", "Workspace");
            cfgfile.Write("FileList", ".\\Data\\Filelist.cfg", "Workspace");
            cfgfile.Write("Description", descr, "Workspace");
            return new DataFlexWorkspace(Path.Combine(wsPath, swsFile));
        } // CreateNewWorkspace
    } // Class DataFlexWorkspace

}
