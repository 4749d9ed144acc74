using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;

internal partial class Module1
{
	private const int WS_POPUP = unchecked((int)0x80000000);
	private const int WS_EX_TOOLWINDOW = 0x00000080;
	private const uint SWP_NOSIZE = 0x0001;
	private const uint SWP_NOZORDER = 0x0004;
	private const uint SWP_NOACTIVATE = 0x0010;
	private const uint MB_ICONERROR = 0x00000010;

	/// <summary>
	/// The module whose resources hold the gadget chrome images (see WpfGadgetHost.LoadStream).
	/// </summary>
	internal static unsafe HINSTANCE__* g_hStyleParts;

	/// <summary>
	/// (Re)loads the style parts: the chrome images are native resources of this module.
	/// </summary>
	internal static unsafe void LoadStyleParts()
	{
		g_hStyleParts = (HINSTANCE__*)Marshal.GetHINSTANCE(typeof(Module1).Module).ToPointer();
	}

	/// <summary>
	/// Runs one gadget on its own STA thread, in its own window, until the window closes.
	/// </summary>
	internal static unsafe void WpfGadgetThreadProc(object gadgetInfo)
	{
		WpfGadgetSourceInfo package = null;
		try
		{
			_WPFGADGET* pGadgetInfo = (_WPFGADGET*)((IntPtr)gadgetInfo).ToPointer();
			package = new WpfGadgetSourceInfo(new string(pGadgetInfo->lpszPackagePath));
			Guid id = pGadgetInfo->id;
			// Read before the host is made, since its default opacity already saves settings.
			XmlElement saved = WpfGadgetHost.LoadSettings(id);

			WpfGadgetHost host = new WpfGadgetHost(package, id);
			HwndSourceParameters parameters = new HwndSourceParameters(package.Name ?? "");
			parameters.WindowStyle = WS_POPUP;
			parameters.ExtendedWindowStyle = WS_EX_TOOLWINDOW;
			parameters.UsesPerPixelOpacity = true;
			HwndSource source = new HwndSource(parameters);
			source.SizeToContent = SizeToContent.WidthAndHeight;
			source.RootVisual = host;
			host.AssociatedHwndSource = source;

			if (saved != null)
			{
				if (saved.HasAttribute("Left") && saved.HasAttribute("Top"))
				{
					SetWindowPos((HWND__*)source.Handle.ToPointer(), null, XmlConvert.ToInt32(saved.GetAttribute("Left")),
						XmlConvert.ToInt32(saved.GetAttribute("Top")), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
				}
				if (saved.HasAttribute("Opacity"))
				{
					host.SetOpacityEntry(XmlConvert.ToInt32(saved.GetAttribute("Opacity")));
				}
				if (saved.GetAttribute("AlwaysOnTop") == "true")
				{
					host.SetAlwaysOnTop();
				}
				if (saved.GetAttribute("Blur") == "true")
				{
					host.SetBlur();
				}
			}

			// Returns once the window gets WM_CLOSE.
			host.Show();
			source.Dispose();
			Dispatcher.CurrentDispatcher.InvokeShutdown();
		}
		catch (Exception ex)
		{
			// A gadget that could not start is hosted no longer, so WpfSerialize does not wait for it.
			HostedGadgets.list.Remove(GetCurrentThreadId());
			WpfHandleException(new Exception(string.Format(GetLocString(4), package?.Name), ex));
		}
	}

	/// <summary>
	/// Tells the user of an error, with its causes, under the localized caption.
	/// </summary>
	internal static unsafe void WpfHandleException(Exception ex)
	{
		string text = ex.Message;
		for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
		{
			text += "\n\n" + inner.Message;
		}
		fixed (char* lpText = text)
		fixed (char* lpCaption = GetLocString(3))
		{
			MessageBox(null, lpText, lpCaption, MB_ICONERROR);
		}
	}
}
