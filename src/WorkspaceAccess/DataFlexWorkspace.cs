/*
 * Reads a workspace's file list binary into numbered slots, reads an installed version's settings
 * from the machine registry, and defines the data-contract types that describe a package and its
 * components. DataFlexFilelist.Open loads the whole file, checks a 12-byte text header, then cuts
 * fixed 128-byte records into file name, description and table name. DataFlexSystemInfo picks a
 * registry root from the version number and fills its fields from four subkeys in turn. The
 * package types nest: dfPackageInfo holds a list of dfPackageInfoComponent, and each component
 * carries one sub-object chosen by its Type string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace DataFlex
{
    /// <summary>
    /// One non-empty record of the file list. EntryNumber is the 1-based record position, so slots
    /// skipped for a blank name leave gaps in the numbering.
    /// </summary>
    public class FileListSlot
    {
        public int EntryNumber { get; set; }

        public string FileName { get; set; }

        public string Description { get; set; }

        public string TableName { get; set;  }
        
    } // Class FileListSlot

    /// <summary>
    /// Holds the parsed slots of one file list; Entries is rebuilt by each Open call.
    /// </summary>
    public class DataFlexFilelist
    {
        /// <summary>
        /// Set only after the file is found to exist, so a missing file keeps the previous path.
        /// </summary>
        public string filePath;
        public List<FileListSlot> Entries;

        public DataFlexFilelist()
        {
            
        } // constructor

        /// <summary>
        /// Open's bool result is dropped here; after a failed load, callers see an empty Entries
        /// list.
        /// </summary>
        public DataFlexFilelist(string filelistPath)
        {
            this.Open(filelistPath);
        }
        
        /// <summary>
        /// Decodes a zero-terminated UTF-8 field of at most count bytes that begins at start.
        /// </summary>
        static string GetString(byte[] bytes, int start, int count)
        {
	        // The search for the zero byte runs to the end of the array, not just to start +
	        // count. A terminator past the field, or none at all (FindIndex gives -1, so the
	        // difference is negative), falls through to decoding the full count bytes. Example: a
	        // field at 128 whose zero byte is at 133 gives stringEnd 5 and a 5-byte string.
	        var stringEnd = Array.FindIndex(bytes, start, b=>b==0) - start;
	
            // bounds check
            if (stringEnd >= 0 && stringEnd < count)
		        return System.Text.Encoding.UTF8.GetString(bytes, start, stringEnd);
            else
		        return System.Text.Encoding.UTF8.GetString(bytes, start, count);
        }

        /// <summary>
        /// Returns false for a missing file, a header mismatch or any read or parse exception.
        /// Otherwise it returns true, even when no slot had a name.
        /// </summary>
        public bool Open(string filelistPath)
        {
            // Cleared before any check, so a failed open never leaves slots from an earlier file.
            Entries = new List<FileListSlot>();
            if (!File.Exists(filelistPath))
            {
                return false;
            }
            filePath = filelistPath;

            try
            {
                byte[] fileBytes = null;
                using (FileStream filestr = File.Open(filelistPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Convert.ToInt32 throws for a length above int range, and the catch below
                    // turns that into false.
                    int fileSize = Convert.ToInt32(filestr.Length);
                    fileBytes = new byte[fileSize];
                    filestr.Read(fileBytes, 0, fileSize);
                }

                // The first 12 bytes must read exactly filelist.cfg; string.Equals compares
                // ordinally and case-sensitively.
                var magicNumber = GetString(fileBytes, 0, 12);

                if (!magicNumber.Equals("filelist.cfg")) return false; 
                    
                // The first 128 bytes are a header, and each following 128 bytes is one record;
                // integer division drops a trailing partial record. Example: a 500-byte file gives
                // (500 - 128) / 128 = 2 records, and any file under 256 bytes gives none.
                var records = (fileBytes.Length - 128) / 128;

                for (var c = 0; c < records; c++)
                {

                    // Fields sit at offsets 0, 41 and 74 within a record and are 41, 33 and 32
                    // bytes long. Record c = 1 starts at byte 256, its description at 297 and its
                    // table name at 330.
                    var rawFileName = GetString(fileBytes, 128 + c * 128, 41);
                    var rawFileDesc = GetString(fileBytes, 128 + c * 128 + 41, 33);
                    var rawTableName = GetString(fileBytes, 128 + c * 128 + 41 + 33, 32);

                    // A slot whose name field starts with a zero byte is skipped, but c still
                    // advances, so later EntryNumbers keep their position in the file.
                    if (!string.IsNullOrEmpty(rawFileName))
                        Entries.Add(new FileListSlot()
                        {EntryNumber = c + 1, FileName = rawFileName, Description = rawFileDesc, TableName = rawTableName});
                }
            }
            catch (Exception e)
            {
                // Slots added before the exception stay in Entries.
                return false;
            }
            return true;
        } // Function Open

    } // Class DataFlexFilelist

    /// <summary>
    /// Values read from one version's registry keys under HKEY_LOCAL_MACHINE; any value that could
    /// not be read stays null.
    /// </summary>
    public class DataFlexSystemInfo
    {
        public string RootRegKey;
        public string CurrentVersion;
        public string CurrentVersionDescription;
        public string InstalledLanguage;
        public string dbAdminMode;
        public string DFPath;
        public string VDFRootDir;
        public string MakePath;
        public string SystemDFPath;
        public string SystemMakePath;


        /// <summary>
        /// The version text is parsed with the invariant culture, so "19.1" parses even where a
        /// comma is the decimal separator. Every failure is swallowed, from an unparseable version
        /// to a missing subkey (OpenSubKey returns null and the next GetValue throws). Fields read
        /// before the failure keep their values and the rest stay null, so callers test fields such
        /// as VDFRootDir instead of catching.
        /// </summary>
        public DataFlexSystemInfo(string version)
        {
            try
            {
                double dVer = Convert.ToDouble(version, System.Globalization.CultureInfo.InvariantCulture);

                RootRegKey = "";
                // Versions below 18 read from the first registry path and later ones from the
                // second: "17.1" takes the first, "19.0" the second.
                if (dVer < 18)
                {
                    RootRegKey = "Software\\Data Access Worldwide\\Visual DataFlex\\" + version;
                }
                else
                {
                    RootRegKey = "Software\\Data Access Worldwide\\DataFlex\\" + version;
                }
                RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootRegKey);
                // The casts expect string values; a value stored with another registry type makes
                // the cast throw, which ends the reads here.
                CurrentVersion = (string)regkey.GetValue("CurrentVersion");
                CurrentVersionDescription = (string)regkey.GetValue("CurrentVersionDescription");
                InstalledLanguage = (string)regkey.GetValue("Installed Language");

                // Each subkey is opened from the root in this order, so a missing Defaults key
                // also leaves the DFComp and Workspaces values unread.
                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootRegKey + "\\Defaults");
                dbAdminMode = (string)regkey.GetValue("dbAdminMode");
                DFPath = (string)regkey.GetValue("DFPath");
                VDFRootDir = (string)regkey.GetValue("VDFRootDir");

                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootRegKey + "\\DFComp");
                MakePath = (string)regkey.GetValue("MakePath");

                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootRegKey + "\\Workspaces");
                // DataFlexWorkspace.CompilerMakePath appends SystemMakePath after the workspace's
                // own folders.
                SystemDFPath = (string)regkey.GetValue("SystemDFPath");
                SystemMakePath = (string)regkey.GetValue("SystemMakePath");

            }
            catch (Exception e)
            {
            }

        }
    } // Class DataFlexSystemInfo

    /// <summary>
    /// One web application file of a package; the DataMember members are what a data-contract
    /// serializer writes.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent_AppHTML
    {
        [System.Runtime.Serialization.DataMember]
        public string fileName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Folder { get; set; }
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_AppHTML_Type type { get; set; }

        /// <summary>
        /// Maps the enum to display text. The enum starts at 1, so 0 (the default when type was
        /// never set) and any undefined number give "Unknown".
        /// </summary>
        public string TypeText { get
            {
                switch (type)
                {
                    case dfPackageInfoComponent_AppHTML_Type.CSS:
                        return "CSS";
                    case dfPackageInfoComponent_AppHTML_Type.HTML:
                        return "HTML";
                    case dfPackageInfoComponent_AppHTML_Type.JS:
                        return "JS";
                    case dfPackageInfoComponent_AppHTML_Type.Other:
                        return "Other";
                    default:
                        return "Unknown";
                }
            } }

    } // class dfPackageInfoComponent_AppHTML

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public enum dfPackageInfoComponent_AppHTML_Type
    {
        HTML = 1,
        CSS = 2,
        JS = 3,
        Other = 4
    }

    /// <summary>
    /// Library workspace component; dfPackageInfoComponent.Name shows its Folder.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent_LibWS
    {
        [System.Runtime.Serialization.DataMember]
        public string File { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Folder { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string SWS { get; set; }

    } // class dfPackageInfoComponent_LibWS

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent_Binary
    {
        [System.Runtime.Serialization.DataMember]
        public string fileName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_Binary_Type type { get; set; }

        /// <summary>
        /// Values outside 1 to 4, including the unset 0, read as "Unknown".
        /// </summary>
        public string TypeText { get
            {
                switch (type)
                {
                    case dfPackageInfoComponent_Binary_Type.COM:
                        return "COM";
                    case dfPackageInfoComponent_Binary_Type.DLL:
                        return "DLL";
                    case dfPackageInfoComponent_Binary_Type.NET:
                        return "NET";
                    case dfPackageInfoComponent_Binary_Type.Interop:
                        return "Interop";
                    default:
                        return "Unknown";
                }
            } }

    } // class dfPackageInfoComponent_Binary

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public enum dfPackageInfoComponent_Binary_Type
    {
        DLL = 1,
        COM = 2,
        NET = 3,
        Interop = 4
    }

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent_Source
    {
        [System.Runtime.Serialization.DataMember]
        public string fileName { get; set; }
        
    } // class

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent_ClassRegistration
    {
        [System.Runtime.Serialization.DataMember]
        public string className { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string image { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string package { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string groupName { get; set; }

    } // Class

    /// <summary>
    /// A named group of binary files packed together; zipFileName derives the archive name from
    /// Name.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent_Binaries
    {
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<dfPackageInfoComponent_Binary> Files;
        /// <summary>
        /// Recomputed on each read. Name is trimmed, each character that
        /// Path.GetInvalidFileNameChars reports is removed and .zip is appended, so " My:Lib "
        /// becomes "MyLib.zip" on Windows. Name must not be null, since Trim is called on it.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string zipFileName {
            get
            {
                System.String name = this.Name.Trim();
                foreach (char invalidFileNameChar in System.IO.Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(invalidFileNameChar.ToString(), "");
                }
                name = name + ".zip";
                return name;

            }
            
        }

        /// <summary>
        /// Files is created here so a new group can take files at once.
        /// </summary>
        public dfPackageInfoComponent_Binaries()
        {
            Files = new System.Collections.Generic.List<dfPackageInfoComponent_Binary>();
        }
    } // Class

    /// <summary>
    /// One package component; Type selects which of the five sub-objects is meaningful, and the
    /// others may stay null.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfoComponent
    {
        private string _type;
        [System.Runtime.Serialization.DataMember]
        public string Type {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        } // Type        
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_LibWS LibWS;
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_Binaries Binaries;
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_Source Source;
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_AppHTML AppHTML;
        [System.Runtime.Serialization.DataMember]
        public dfPackageInfoComponent_ClassRegistration ClassRegistration;

        /// <summary>
        /// Chooses the display name by Type, matched case-sensitively: LibWS gives the library
        /// folder, Bin the group name, Src and AppHTML the file name, and ClassReg the class name.
        /// An unknown Type, or a known one whose sub-object is null, gives an empty string.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Name
        {
            get
            {
                switch(_type)
                {
                    case "LibWS":
                        if (LibWS !=null)
                        {
                          return LibWS.Folder;
                        }
                        break;
                    case "Bin":
                        if (Binaries !=null)
                        {
                          return Binaries.Name;
                        }
                        break;
                    case "Src":
                        if (Source != null)
                        {
                            return Source.fileName;
                        }
                        break;
                    case "AppHTML":
                        if (AppHTML != null)
                        {
                            return AppHTML.fileName;
                        }
                        break;
                    case "ClassReg":
                        if (ClassRegistration != null)
                        {
                            return ClassRegistration.className;
                        }
                        break;
                    default:
                        return "";
                } // switch component type
                return "";
            } // get
        } // Name
    } // class

    /// <summary>
    /// Package description with its version limits, target application kinds, links and component
    /// list.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class dfPackageInfo
    {
        [System.Runtime.Serialization.DataMember]
        public System.Guid Id; // Version ID
        [System.Runtime.Serialization.DataMember]
        public string PackageId; // Package ID
        [System.Runtime.Serialization.DataMember]
        public string Name;
        [System.Runtime.Serialization.DataMember]
        public string Version;
        [System.Runtime.Serialization.DataMember]
        public string DFVersion;
        [System.Runtime.Serialization.DataMember]
        public string DFVersionMin;
        [System.Runtime.Serialization.DataMember]
        public string DFVersionMax;
        [System.Runtime.Serialization.DataMember]
        public bool ForDesktopApps;
        [System.Runtime.Serialization.DataMember]
        public bool ForWebApps;
        [System.Runtime.Serialization.DataMember]
        public string Author;
        [System.Runtime.Serialization.DataMember]
        public string Description;
        [System.Runtime.Serialization.DataMember]
        public string IconUrl;
        [System.Runtime.Serialization.DataMember]
        public string LicenseUrl;
        [System.Runtime.Serialization.DataMember]
        public string ProjectUrl;
        [System.Runtime.Serialization.DataMember]
        public string Tags;

        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<dfPackageInfoComponent> Components;

        /// <summary>
        /// Components starts empty so callers can add to it right after construction.
        /// </summary>
        public dfPackageInfo()
        {
            Components = new System.Collections.Generic.List<dfPackageInfoComponent>();
        }

    } // class dfPackageInfo

}
