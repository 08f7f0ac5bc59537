/*
 * Plain holder for a package's descriptive text and its desktop and web target flags, with no
 * serialization attributes, defaults or derived values.
 */
namespace ModelClasses
{
    public class  packageInfo
    {
        public string PackageId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string LicenseUrl { get; set; }
        public string ProjectUrl { get; set; }
        public string Tags { get; set; }
        public string IconUrl { get; set; }
        public bool ForDesktopApps { get; set; }
        public bool ForWebApps { get; set; }
    }
}
