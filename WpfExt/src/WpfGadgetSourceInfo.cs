using System.IO;
using System.Xml.XPath;

class WpfGadgetSourceInfo
{
    private bool fIsFolder;
    private bool fIsWpfGadget;
    private string sSource;
    private string sName;
    private string sNamespace;
    private string sVersion;
    private string sAuthor;
    private string sCopyright;
    private string sDescription;
    private string sBaseUri;
    private string sBaseDir;
    private string sWpfClass;
    private string sPermissions;

    public WpfGadgetSourceInfo(string packageSource)
    {
        sSource = packageSource;
        // When the source is not an existing directory, IsFolder and IsWpfGadget stay false and
        // every string except Source stays null.
        if (Directory.Exists(packageSource))
        {
            fIsFolder = true;
            XPathDocument Doc =
                new XPathDocument(Module1.WpfMapFilePath(sSource, "gadget.xml", null));
            XPathNavigator Nav = Doc.CreateNavigator();
            // SelectSingleNode returns the first match in document order, so only the first host's
            // base element is read.
            XPathNavigator HostNav =
                Nav.SelectSingleNode("/gadget/hosts/host/base");
            if (HostNav != null)
            {
                string sType = HostNav.GetAttribute("type", "");
                // The type is lowercased before comparing, so "WPF" also counts, and a missing
                // attribute yields an empty string, which gives false.
                fIsWpfGadget =
                    !string.IsNullOrEmpty(sType) && sType.ToLower() == "wpf";
                // The src attribute is mapped against the package folder, then made absolute with
                // Path.GetFullPath.
                sBaseUri =
                    Path.GetFullPath(
                        Module1.WpfMapFilePath(
                            sSource, HostNav.GetAttribute("src", ""), null));
                sWpfClass = HostNav.GetAttribute("wpfClass", "");
            }
            // If no host base element exists, sBaseUri is still null, and GetDirectoryName then
            // returns null.
            sBaseDir = Path.GetDirectoryName(sBaseUri);
            XPathNavigator NameNav = Nav.SelectSingleNode("/gadget/name");
            if (NameNav != null)
            {
                sName = NameNav.Value;
            }
            XPathNavigator NSpaceNav =
                Nav.SelectSingleNode("/gadget/namespace");
            if (NSpaceNav != null)
            {
                sNamespace = NSpaceNav.Value;
            }
            XPathNavigator VerNav = Nav.SelectSingleNode("/gadget/version");
            if (VerNav != null)
            {
                sVersion = VerNav.Value;
            }
            XPathNavigator AuthNav = Nav.SelectSingleNode("/gadget/author");
            if (AuthNav != null)
            {
                // The author comes from the element's name attribute rather than its text, and is
                // an empty string when that attribute is absent.
                sAuthor = AuthNav.GetAttribute("name", "");
            }
            XPathNavigator CRNav = Nav.SelectSingleNode("/gadget/copyright");
            if (CRNav != null)
            {
                sCopyright = CRNav.Value;
            }
            XPathNavigator DNav = Nav.SelectSingleNode("/gadget/description");
            if (DNav != null)
            {
                sDescription = DNav.Value;
            }
            XPathNavigator PermNav =
                Nav.SelectSingleNode("/gadget/hosts/host/permissions");
            if (PermNav != null)
            {
                sPermissions = PermNav.Value;
            }
        }
    }

    public string Source { get { return sSource; } }
    public bool IsFolder { get { return fIsFolder; } }
    public bool IsWpfGadget { get { return fIsWpfGadget; } }
    public string Name { get { return sName; } }
    public string Namespace { get { return sNamespace; } }
    public string Version { get { return sVersion; } }
    public string Author { get { return sAuthor; } }
    public string Copyright { get { return sCopyright; } }
    public string Description { get { return sDescription; } }
    public string BaseUri { get { return sBaseUri; } }
    public string BaseDirectory { get { return sBaseDir; } }
    public string WpfClass { get { return sWpfClass; } }
    public string Permissions { get { return sPermissions; } }
}
