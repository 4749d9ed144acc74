using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

internal partial class WpfGadgetHost
{
    private const uint DWM_BB_ENABLE = 0x1;
    private const uint DWM_BB_BLURREGION = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DWM_BLURBEHIND
    {
        public uint dwFlags;
        public int fEnable;
        public HRGN__* hRgnBlur;
        public int fTransitionOnMaximized;
    }

    [DllImport("dwmapi.dll", CallingConvention = CallingConvention.Winapi)]
    private static extern unsafe int DwmEnableBlurBehindWindow(HWND__* hWnd, DWM_BLURBEHIND* pBlurBehind);

    [DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi)]
    private static extern unsafe HRGN__* CreateRectRgn(int x1, int y1, int x2, int y2);

    // The settings file is shared by every gadget thread.
    private static readonly object settingsLock = new object();

    // The window size that the blur region was last made for.
    private int blurWidth;

    private int blurHeight;

    /// <summary>
    /// A stream over one of this module's native resources, or null where it is missing.
    /// </summary>
    internal unsafe Stream LoadStream(int id, int type)
    {
        if (Module1.g_hStyleParts == null)
        {
            Module1.LoadStyleParts();
        }
        HINSTANCE__* module = Module1.g_hStyleParts;
        // MAKEINTRESOURCE: the id and the type stand in the pointers.
        HRSRC__* resource = Module1.FindResourceW(module, (char*)id, (char*)type);
        if (resource == null)
        {
            return null;
        }
        byte* data = (byte*)Module1.LockResource(Module1.LoadResource(module, resource));
        if (data == null)
        {
            return null;
        }
        return new UnmanagedMemoryStream(data, Module1.SizeofResource(module, resource));
    }

    /// <summary>
    /// Writes this gadget's entry: its window's position (once it has a window), its opacity in
    /// percent, always-on-top and blur.
    /// </summary>
    internal unsafe void SaveSettings(object s, object e)
    {
        string path = Module1.WpfGetSettingsFile();
        lock (settingsLock)
        {
            try
            {
                XmlDocument dom = ReadSettingsFile(path);
                XmlElement root = dom.DocumentElement;
                if (root == null)
                {
                    root = dom.CreateElement("WpfGadgets");
                    dom.AppendChild(root);
                }
                XmlElement gadget = (XmlElement)root.SelectSingleNode("Gadget[@Id='" + this.Id.ToString() + "']");
                if (gadget == null)
                {
                    gadget = dom.CreateElement("Gadget");
                    gadget.SetAttribute("Id", this.Id.ToString());
                    root.AppendChild(gadget);
                }
                HWND__* hwnd = this.GetHWND();
                if (hwnd != null)
                {
                    tagRECT rect;
                    Module1.GetWindowRect(hwnd, &rect);
                    gadget.SetAttribute("Left", XmlConvert.ToString(rect.left));
                    gadget.SetAttribute("Top", XmlConvert.ToString(rect.top));
                }
                gadget.SetAttribute("Opacity", XmlConvert.ToString((int)Math.Round(this.minOpacity * 100)));
                gadget.SetAttribute("AlwaysOnTop", XmlConvert.ToString(this.fIsOnTop));
                gadget.SetAttribute("Blur", XmlConvert.ToString(this.miBlur != null && this.miBlur.IsChecked));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                dom.Save(path);
            }
            catch (Exception)
            {
                // As in DeleteSettings, a settings file that can't be written never stops the
                // gadget.
            }
        }
    }

    /// <summary>
    /// The saved entry of a gadget, or null where there is none.
    /// </summary>
    internal static XmlElement LoadSettings(Guid id)
    {
        string path = Module1.WpfGetSettingsFile();
        lock (settingsLock)
        {
            try
            {
                return (XmlElement)ReadSettingsFile(path).SelectSingleNode("/WpfGadgets/Gadget[@Id='" + id.ToString() + "']");
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The settings file, or an empty document where there is none yet. A null resolver keeps the
    /// loader from fetching external entities or DTDs.
    /// </summary>
    private static XmlDocument ReadSettingsFile(string path)
    {
        XmlDocument dom = new XmlDocument();
        dom.XmlResolver = null;
        if (File.Exists(path))
        {
            dom.Load(path);
        }
        return dom;
    }

    /// <summary>
    /// Checks the opacity menu entry of the given percent, which sets the opacity.
    /// </summary>
    internal void SetOpacityEntry(int percent)
    {
        foreach (MenuItem oi in this.miOpacity.Items)
        {
            if ((int)oi.Tag == percent)
            {
                oi.IsChecked = true;
            }
        }
    }

    private void OnClickedBringForward(object s, RoutedEventArgs e)
    {
        Module1.WpfBringForward();
    }

    private void OnCheckedBlur(object s, RoutedEventArgs e)
    {
        this.EnableBlur(this.miBlur.IsChecked);
        if (this.miBlur.IsChecked && GlobalManagedObjects.tmrBlurBehind == null)
        {
            Timer timer = new Timer(OnBlurTimer, null, 1000, 1000);
            if (Interlocked.CompareExchange(ref GlobalManagedObjects.tmrBlurBehind, timer, null) != null)
            {
                timer.Dispose();
            }
        }
        this.SaveSettings();
    }

    /// <summary>
    /// Turns the Desktop Window Manager's blur behind the window on, over a region of the whole
    /// window, or off; the previous region is freed.
    /// </summary>
    private unsafe void EnableBlur(bool enable)
    {
        HWND__* hwnd = this.GetHWND();
        HRGN__* region = null;
        if (enable)
        {
            tagRECT rect;
            Module1.GetWindowRect(hwnd, &rect);
            this.blurWidth = rect.right - rect.left;
            this.blurHeight = rect.bottom - rect.top;
            region = CreateRectRgn(0, 0, this.blurWidth, this.blurHeight);
        }
        DWM_BLURBEHIND blurBehind = new DWM_BLURBEHIND();
        blurBehind.dwFlags = DWM_BB_ENABLE | DWM_BB_BLURREGION;
        blurBehind.fEnable = enable ? 1 : 0;
        blurBehind.hRgnBlur = region;
        DwmEnableBlurBehindWindow(hwnd, &blurBehind);
        if (this.hRgnLastBlur != null)
        {
            Module1.DeleteObject(this.hRgnLastBlur);
        }
        this.hRgnLastBlur = region;
    }

    /// <summary>
    /// On the gadget's own thread: makes the blur region anew when the window's size has changed.
    /// </summary>
    private unsafe void UpdateBlurRegion()
    {
        if (this.miBlur != null && this.miBlur.IsChecked && this.GetHWND() != null)
        {
            tagRECT rect;
            Module1.GetWindowRect(this.GetHWND(), &rect);
            if (rect.right - rect.left != this.blurWidth || rect.bottom - rect.top != this.blurHeight)
            {
                this.EnableBlur(true);
            }
        }
    }

    private static void OnBlurTimer(object state)
    {
        List<WpfGadgetHost> hosts;
        try
        {
            hosts = new List<WpfGadgetHost>(HostedGadgets.list.Values);
        }
        catch (InvalidOperationException)
        {
            // A gadget came or went while the list was read; the next tick sees it.
            return;
        }
        foreach (WpfGadgetHost host in hosts)
        {
            host.Dispatcher.BeginInvoke(new Action(host.UpdateBlurRegion));
        }
    }
}
