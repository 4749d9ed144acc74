using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Does the Sidebar's part for one gadget: WpfExtExample.exe [GADGET_FOLDER], the current folder
/// by default. The gadget runs until Enter is pressed; then the Sidebar exits.
/// </summary>
static class Program
{
    [STAThread]
    static unsafe int Main(string[] args)
    {
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        fixed (char* path = folder)
        {
            if (Module1.WpfCanHandle(path) == 0)
            {
                Console.Error.WriteLine("{0} holds no WPF gadget.", folder);
                return 1;
            }
            // The gadget's thread reads this after WpfLoad returns, so it lives until the end.
            // The id comes from the folder, so the gadget's settings come back on the next run.
            _WPFGADGET* gadget = (_WPFGADGET*)Marshal.AllocHGlobal(sizeof(_WPFGADGET));
            gadget->lpszPackagePath = path;
            using (MD5 md5 = MD5.Create())
            {
                gadget->id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(folder.ToLowerInvariant())));
            }
            try
            {
                if (Module1.WpfLoad(gadget) == 0)
                {
                    return 1;
                }
                Console.WriteLine("Press Enter to end.");
                Console.ReadLine();
                Module1.WpfSerialize();
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)gadget);
            }
        }
        return 0;
    }
}
