/*
 * Hosts one gadget inside a WPF Grid: the gadget's visual, built from an assembly class or a loose
 * XAML file, sits in column 0, and a vertical strip of image-skinned buttons sits in column 1,
 * both fading with the mouse. The grid is bound to a native window through AssociatedHwndSource.
 * That window's hook saves settings on message 3. On message 16 it unregisters the gadget from
 * HostedGadgets.list, keeps or deletes its saved entry, and ends the nested dispatcher frame that
 * Show is blocked in. Menu toggles and opacity presets act on that window and persist through
 * SaveSettings. Every window call needs the source attached first, because GetHWND yields null
 * without it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;

internal partial class WpfGadgetHost : Grid
{
    /// <summary>
    /// Set through AssociatedHwndSource, which moves the OwnWndProc hook along with it. While this
    /// is null, every window call in this class is given a null handle.
    /// </summary>
    private System.Windows.Interop.HwndSource hwndSource;

    private ColumnDefinition columnContent;

    private ColumnDefinition columnAdornments;

    private FrameworkElement content;

    /// <summary>
    /// Column-1 panel holding the close and drag buttons. It is built once and starts fully
    /// transparent. It fades in only while the pointer is over the content or the panel, or while
    /// the context menu is open.
    /// </summary>
    private StackPanel adornments;

    /// <summary>
    /// Opacity from 0.0 to 1.0 that the content returns to when the pointer leaves. SetOpacity sets
    /// it from a percentage, so 60 gives 0.6. The constructor's check of the 100% preset sets it to
    /// 1.0.
    /// </summary>
    private double minOpacity;

    private MenuItem miBring;

    private MenuItem miAdd;

    private MenuItem miAttach;

    private MenuItem miMove;

    private MenuItem miOnTop;

    private MenuItem miBlur;

    private MenuItem miOpacity;

    private MenuItem miOptions;

    private MenuItem miClose;

    private Button btnClose;

    private Button btnSettings;

    private Button btnDrag;

    private System.Guid id;

    /// <summary>
    /// Mirrors the always-on-top menu check and is rewritten on every toggle of that item.
    /// </summary>
    private bool fIsOnTop;

    private Assembly assWpfAssembly;

    private Style btnStyle;

    private ImageBrush ibBtnRest;

    private ImageBrush ibBtnHover;

    private ImageBrush ibBtnClick;

    private ImageBrush ibSetRest;

    private ImageBrush ibSetHover;

    private ImageBrush ibSetClick;

    private ImageBrush ibTmb;

    private System.Windows.Media.Imaging.BitmapFrame bfBtn;

    private System.Windows.Media.Imaging.BitmapFrame bfSet;

    private System.Windows.Media.Imaging.BitmapFrame bfTmb;

    private Canvas cvsBtnRest;

    private Canvas cvsBtnHover;

    private Canvas cvsBtnClick;

    private Canvas cvsSetRest;

    private Canvas cvsSetHover;

    private Canvas cvsSetClick;

    /// <summary>
    /// Decides what the close message does with the saved entry. When true, which is the
    /// constructor's value, the entry is saved. When false, which only the close button and the
    /// Close menu item set, the entry is deleted.
    /// </summary>
    private bool fSidebarExiting;

    // The LCID this gadget's menu was last localized for.
    private int dwLastLcid;

    /// <summary>
    /// The frame Show is blocked in. OwnWndProc stops it and clears this field when the window
    /// receives message 16.
    /// </summary>
    private System.Windows.Threading.DispatcherFrame dfDispatcherFrame;

    /// <summary>
    /// Returns the attached source's native handle, or null when no source is attached. Callers
    /// pass that null straight on to the native calls.
    /// </summary>
    unsafe private HWND__* GetHWND()
    {
        System.Windows.Interop.HwndSource source = hwndSource;
        if (source != null)
        {
            return (HWND__*)source.Handle.ToPointer();
        }
        return null;
    }

    unsafe private HRGN__* hRgnLastBlur;

    /// <summary>
    /// The constructor reads BaseUri for the file to load, WpfClass for the type to create from an
    /// assembly, and Name for the error text.
    /// </summary>
    internal WpfGadgetSourceInfo package;

    /// <summary>
    /// Starts a 0.3-second fade of the content from its current value to the target, replacing any
    /// fade still running on it.
    /// </summary>
    private void AnimateOpacity(double opacity)
    {
        DoubleAnimation animation = new DoubleAnimation(opacity, new Duration(TimeSpan.FromSeconds(0.3)));
        this.content.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// Builds the menu with headers fetched by string id and records the locale they came from, so
    /// OnOpenedClosedMenu can tell when to refetch them. Opened and Closed share one handler, which
    /// tells them apart by IsOpen.
    /// </summary>
    private void CreateContextMenu()
    {
        this.dwLastLcid = Module1.GetLCID();
        ContextMenu menu = new ContextMenu();
        menu.Opened += new RoutedEventHandler(this.OnOpenedClosedMenu);
        menu.Closed += new RoutedEventHandler(this.OnOpenedClosedMenu);
        this.miBring = new MenuItem();
        this.miBring.Header = Module1.GetLocString(30);
        this.miBring.Click += new RoutedEventHandler(this.OnClickedBringForward);
        menu.Items.Add(this.miBring);
        this.miAdd = new MenuItem();
        this.miAdd.Header = Module1.GetLocString(31);
        this.miAdd.Click += new RoutedEventHandler(this.OnClickedAddGadgets);
        menu.Items.Add(this.miAdd);
        menu.Items.Add(new Separator());
        this.miAttach = new MenuItem();
        this.miAttach.Header = Module1.GetLocString(32);
        this.miAttach.IsEnabled = false;
        this.miMove = new MenuItem();
        this.miMove.Header = Module1.GetLocString(33);
        this.miMove.Click += new RoutedEventHandler(this.OnClickedMove);
        menu.Items.Add(this.miMove);
        menu.Items.Add(new Separator());
        this.miOnTop = new MenuItem();
        this.miOnTop.Header = Module1.GetLocString(34);
        this.miOnTop.IsCheckable = true;
        this.miOnTop.Checked += new RoutedEventHandler(this.OnCheckedAlwaysOnTop);
        this.miOnTop.Unchecked += new RoutedEventHandler(this.OnCheckedAlwaysOnTop);
        menu.Items.Add(this.miOnTop);
        // The blur item exists only on OS version 6.0.5200 or later. Elsewhere miBlur stays null,
        // which OnOpenedClosedMenu and SetBlur both check.
        if (Environment.OSVersion.Version >= new Version(6, 0, 5200, 0))
        {
            this.miBlur = new MenuItem();
            this.miBlur.Header = Module1.GetLocString(39);
            this.miBlur.IsCheckable = true;
            this.miBlur.Checked += new RoutedEventHandler(this.OnCheckedBlur);
            this.miBlur.Unchecked += new RoutedEventHandler(this.OnCheckedBlur);
            menu.Items.Add(this.miBlur);
        }

        // Five checkable presets tagged 20, 40, 60, 80 and 100. The tag is read back as an int
        // when opacity is chosen and when headers are relocalized. Index 4 is the 100 preset,
        // which the constructor checks.
        this.miOpacity = new MenuItem();
        this.miOpacity.Header = Module1.GetLocString(35);
        MenuItem oi;
        int i = 20;
        do
        {
            oi = new MenuItem();
            oi.Header = string.Format(Module1.GetLocString(36), i);
            oi.IsCheckable = true;
            oi.Tag = i;
            oi.Checked += new RoutedEventHandler(this.OnCheckedOpacityValue);
            oi.Unchecked += new RoutedEventHandler(this.OnCheckedOpacityValue);
            this.miOpacity.Items.Add(oi);
            i = i + 20;
        }
        while (i <= 100);

        menu.Items.Add(this.miOpacity);
        menu.Items.Add(new Separator());
        this.miOptions = new MenuItem();
        this.miOptions.Header = Module1.GetLocString(37);
        this.miOptions.IsEnabled = false;
        this.miClose = new MenuItem();
        this.miClose.Header = Module1.GetLocString(38);
        this.miClose.Click += new RoutedEventHandler(this.OnClickedClose);
        menu.Items.Add(this.miClose);
        this.ContextMenu = menu;
    }

    /// <summary>
    /// The panel, buttons and button style are created once behind null guards. The bitmaps,
    /// brushes and state canvases are rebuilt on every call, which lets OnNotifyThemeChanged swap
    /// in new images.
    /// </summary>
    unsafe private void CreateAdornments()
    {
        if (this.adornments == null)
        {
            this.adornments = new StackPanel();
            this.adornments.Margin = new Thickness(5, 0, 0, 0);
            this.adornments.Orientation = Orientation.Vertical;
            // The panel reuses the content's enter and leave handlers, so moving the pointer from
            // the gadget onto its buttons keeps both visible.
            this.adornments.MouseEnter += new MouseEventHandler(this.OnMouseEnterContent);
            this.adornments.MouseLeave += new MouseEventHandler(this.OnMouseLeaveContent);
            this.adornments.Opacity = 0.0;
            this.Children.Add(this.adornments);
            Grid.SetColumn(this.adornments, 1);
            // Hover and press effects run through the shared handlers below, which treat any
            // sender other than btnSettings as this button. Its Click closes the gadget the same
            // way the menu item does.
            this.btnClose = new Button();
            this.btnClose.MouseEnter += new MouseEventHandler(this.OnMouseEnterClose);
            this.btnClose.MouseLeave += new MouseEventHandler(this.OnMouseLeaveClose);
            this.btnClose.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnMouseDownClose);
            this.btnClose.MouseLeftButtonUp += new MouseButtonEventHandler(this.OnMouseUpClose);
            this.btnClose.Click += new RoutedEventHandler(this.OnClickedClose);
            this.adornments.Children.Add(this.btnClose);
            this.btnSettings = new Button();
            this.btnSettings.MouseEnter += new MouseEventHandler(this.OnMouseEnterClose);
            this.btnSettings.MouseLeave += new MouseEventHandler(this.OnMouseLeaveClose);
            this.btnSettings.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnMouseDownClose);
            this.btnSettings.MouseLeftButtonUp += new MouseButtonEventHandler(this.OnMouseUpClose);
            this.btnDrag = new Button();
            this.btnDrag.IsEnabled = false;
            this.adornments.Children.Add(this.btnDrag);
        }

        if (this.btnStyle == null)
        {
            // The template holds only a ContentPresenter, so the buttons draw nothing but their
            // canvas content, without the default button chrome or border.
            this.btnStyle = new Style(typeof(Button));
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            template.VisualTree = presenter;
            this.btnStyle.Setters.Add(new Setter(Control.TemplateProperty, template));
        }

        // Each skin is one bitmap split into three equal horizontal bands, each a third of the
        // height: top for rest, middle for hover, bottom for pressed. If a stream comes back null,
        // the frame and brushes from the previous call are kept.
        System.IO.Stream btnStream = this.LoadStream(4000, 10);
        if (btnStream != null)
        {
            BitmapFrame btnFrame = BitmapFrame.Create(btnStream);
            this.bfBtn = btnFrame;
            ImageBrush btnRest = new ImageBrush(btnFrame);
            btnRest.Viewbox = new Rect(0, 0, 1, 0.3333333333333333);
            btnRest.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            this.ibBtnRest = btnRest;
            ImageBrush btnHover = new ImageBrush(this.bfBtn);
            btnHover.Viewbox = new Rect(0, 0.3333333333333333, 1, 0.3333333333333333);
            btnHover.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            this.ibBtnHover = btnHover;
            ImageBrush btnClick = new ImageBrush(this.bfBtn);
            btnClick.Viewbox = new Rect(0, 0.6666666666666666, 1, 0.3333333333333333);
            btnClick.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            this.ibBtnClick = btnClick;
        }

        System.IO.Stream setStream = this.LoadStream(4001, 10);
        if (setStream != null)
        {
            BitmapFrame setFrame = BitmapFrame.Create(setStream);
            this.bfSet = setFrame;
            ImageBrush setRest = new ImageBrush(setFrame);
            setRest.Viewbox = new Rect(0, 0, 1, 0.3333333333333333);
            setRest.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            this.ibSetRest = setRest;
            ImageBrush setHover = new ImageBrush(this.bfSet);
            setHover.Viewbox = new Rect(0, 0.3333333333333333, 1, 0.3333333333333333);
            setHover.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            this.ibSetHover = setHover;
            ImageBrush setClick = new ImageBrush(this.bfSet);
            setClick.Viewbox = new Rect(0, 0.6666666666666666, 1, 0.3333333333333333);
            setClick.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            this.ibSetClick = setClick;
        }

        // The thumb image is used whole, without bands.
        System.IO.Stream tmbStream = this.LoadStream(4005, 10);
        if (tmbStream != null)
        {
            BitmapFrame tmbFrame = BitmapFrame.Create(tmbStream);
            this.bfTmb = tmbFrame;
            this.ibTmb = new ImageBrush(tmbFrame);
        }

        this.btnClose.Style = this.btnStyle;
        this.btnSettings.Style = this.btnStyle;
        this.btnDrag.Style = this.btnStyle;

        // Button size comes from one band of the bitmap in pixels. For a 13 by 48 pixel image, the
        // width is 1 × 13 = 13 and the height is 0.333 × 48 = 16.
        double width = this.ibBtnRest.Viewbox.Width * this.bfBtn.PixelWidth;
        double height = this.ibBtnRest.Viewbox.Height * this.bfBtn.PixelHeight;
        // The three state canvases overlap at the origin. They are added in rest, hover, pressed
        // order, so later ones draw on top. Only rest starts visible, and the mouse handlers pick
        // a state by fading opacities.
        Canvas closeCanvas = new Canvas();
        this.cvsBtnRest = new Canvas();
        this.cvsBtnRest.Width = width;
        this.cvsBtnRest.Height = height;
        this.cvsBtnRest.Background = this.ibBtnRest;
        closeCanvas.Children.Add(this.cvsBtnRest);
        this.cvsBtnHover = new Canvas();
        this.cvsBtnHover.Width = width;
        this.cvsBtnHover.Height = height;
        this.cvsBtnHover.Background = this.ibBtnHover;
        this.cvsBtnHover.Opacity = 0.0;
        closeCanvas.Children.Add(this.cvsBtnHover);
        this.cvsBtnClick = new Canvas();
        this.cvsBtnClick.Width = width;
        this.cvsBtnClick.Height = height;
        this.cvsBtnClick.Background = this.ibBtnClick;
        this.cvsBtnClick.Opacity = 0.0;
        closeCanvas.Children.Add(this.cvsBtnClick);
        this.btnClose.Content = closeCanvas;
        this.btnClose.Width = width;
        this.btnClose.Height = height;

        width = this.ibSetRest.Viewbox.Width * this.bfSet.PixelWidth;
        height = this.ibSetRest.Viewbox.Height * this.bfSet.PixelHeight;
        Canvas settingsCanvas = new Canvas();
        this.cvsSetRest = new Canvas();
        this.cvsSetRest.Width = width;
        this.cvsSetRest.Height = height;
        this.cvsSetRest.Background = this.ibSetRest;
        settingsCanvas.Children.Add(this.cvsSetRest);
        this.cvsSetHover = new Canvas();
        this.cvsSetHover.Width = width;
        this.cvsSetHover.Height = height;
        this.cvsSetHover.Background = this.ibSetHover;
        this.cvsSetHover.Opacity = 0.0;
        settingsCanvas.Children.Add(this.cvsSetHover);
        this.cvsSetClick = new Canvas();
        this.cvsSetClick.Width = width;
        this.cvsSetClick.Height = height;
        this.cvsSetClick.Background = this.ibSetClick;
        this.cvsSetClick.Opacity = 0.0;
        settingsCanvas.Children.Add(this.cvsSetClick);
        this.btnSettings.Content = settingsCanvas;
        this.btnSettings.Width = width;
        this.btnSettings.Height = height;

        // Unlike the banded buttons, this uses the frame's Width and Height, which are in
        // device-independent units and differ from pixel counts when the image DPI is not 96.
        width = this.bfTmb.Width;
        height = this.bfTmb.Height;
        Canvas dragCanvas = new Canvas();
        dragCanvas.Width = width;
        dragCanvas.Height = height;
        dragCanvas.Background = this.ibTmb;
        this.btnDrag.Content = dragCanvas;
        this.btnDrag.Width = width;
        this.btnDrag.Height = height;
    }

    /// <summary>
    /// Starting new animations replaces a fade-out that OnMouseLeaveContent may still have pending.
    /// </summary>
    private void OnMouseEnterContent(object s, System.Windows.Input.MouseEventArgs e)
    {
        DoubleAnimation animation = new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3)));
        this.adornments.BeginAnimation(UIElement.OpacityProperty, animation);
        this.AnimateOpacity(1);
    }

    /// <summary>
    /// The content fades back to minOpacity at once. The buttons wait 0.6 seconds before their
    /// 0.3-second fade, leaving time to reach them. Entering the panel during that delay cancels
    /// the fade-out.
    /// </summary>
    private void OnMouseLeaveContent(object s, System.Windows.Input.MouseEventArgs e)
    {
        this.AnimateOpacity(this.minOpacity);
        DoubleAnimation animation = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3)));
        animation.BeginTime = TimeSpan.FromSeconds(0.6);
        this.adornments.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// Shared by the close and settings buttons. The sender picks which canvas set cross-fades from
    /// rest to hover.
    /// </summary>
    private void OnMouseEnterClose(object s, System.Windows.Input.MouseEventArgs e)
    {
        if (s == this.btnSettings)
        {
            this.cvsSetRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsSetHover.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
        }
        else
        {
            this.cvsBtnRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsBtnHover.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
        }
    }

    private void OnMouseLeaveClose(object s, System.Windows.Input.MouseEventArgs e)
    {
        if (s == this.btnSettings)
        {
            this.cvsSetRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsSetHover.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
        }
        else
        {
            this.cvsBtnRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsBtnHover.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
        }
    }

    /// <summary>
    /// For settings, hover fades out while rest is already hidden. For close, rest fades out and
    /// hover stays up, but the pressed canvas covers it because it is drawn last.
    /// </summary>
    private void OnMouseDownClose(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (s == this.btnSettings)
        {
            this.cvsSetHover.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsSetClick.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
        }
        else
        {
            this.cvsBtnRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsBtnClick.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
        }
    }

    /// <summary>
    /// Both sets return to the rest band. For close, the hover canvas is left as it was.
    /// </summary>
    private void OnMouseUpClose(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (s == this.btnSettings)
        {
            this.cvsSetRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsSetClick.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
        }
        else
        {
            this.cvsBtnRest.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.3))));
            this.cvsBtnClick.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.3))));
        }
    }

    /// <summary>
    /// Runs for both Checked and Unchecked, so it reads the item's state rather than the event. It
    /// passes -1 or -2 as the insert-after handle, then saves so the choice persists.
    /// </summary>
    unsafe private void OnCheckedAlwaysOnTop(object s, System.Windows.RoutedEventArgs e)
    {
        this.fIsOnTop = this.miOnTop.IsChecked;
        HWND__* hWndInsertAfter = this.fIsOnTop ? (HWND__*)(-1) : (HWND__*)(-2);
        Module1.SetWindowPos(this.GetHWND(), hWndInsertAfter, 0, 0, 0, 0, 3);
        this.SaveSettings();
    }

    /// <summary>
    /// Makes the presets behave like radio buttons with one checked. Example: 60 is checked and the
    /// user picks 100. The first branch unchecks 60, whose own Unchecked call finds 100 checked and
    /// returns, and then SetOpacity(100) runs. If the user unchecks the current preset, none is
    /// left checked, so the else branch checks it again.
    /// </summary>
    private void OnCheckedOpacityValue(object s, System.Windows.RoutedEventArgs e)
    {
        MenuItem mi = (MenuItem)s;
        if (mi.IsChecked)
        {
            foreach (MenuItem oi in this.miOpacity.Items)
            {
                if (oi != mi)
                {
                    oi.IsChecked = false;
                }
            }
            this.SetOpacity((int)mi.Tag);
        }
        else
        {
            foreach (MenuItem oi in this.miOpacity.Items)
            {
                if (oi.IsChecked)
                {
                    return;
                }
            }
            // Re-checking raises Checked, which runs the first branch and applies the same opacity
            // again.
            mi.IsChecked = true;
        }
    }

    /// <summary>
    /// Starts another copy of the current executable with the /showgadgets argument. Any failure to
    /// start it is ignored.
    /// </summary>
    private void OnClickedAddGadgets(object s, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Process.Start(Process.GetCurrentProcess().MainModule.FileName, "/showgadgets");
        }
        catch (Exception)
        {
        }
    }

    unsafe private void OnClickedMove(object s, System.Windows.RoutedEventArgs e)
    {
        Module1.SendMessageW(this.GetHWND(), 274, 61456, 0);
    }

    /// <summary>
    /// Clearing the flag first makes the close handler delete this gadget's saved entry rather than
    /// save it.
    /// </summary>
    private void OnClickedClose(object s, System.Windows.RoutedEventArgs e)
    {
        this.fSidebarExiting = false;
        this.Close();
    }

    private void OnOpenedClosedMenu(object s, System.Windows.RoutedEventArgs e)
    {
        if (this.ContextMenu.IsOpen)
        {
            int dwLcid = Module1.GetLCID();
            // The language can change while gadgets run. The menu headers are rebuilt only when
            // the locale id differs from the last one this gadget's menu was localized for.
            if (dwLcid != this.dwLastLcid)
            {
                this.miBring.Header = Module1.GetLocString(30);
                this.miAdd.Header = Module1.GetLocString(31);
                this.miAttach.Header = Module1.GetLocString(32);
                this.miMove.Header = Module1.GetLocString(33);
                this.miOnTop.Header = Module1.GetLocString(34);
                if (this.miBlur != null)
                {
                    this.miBlur.Header = Module1.GetLocString(39);
                }
                this.miOpacity.Header = Module1.GetLocString(35);
                for (int i = 0; i < this.miOpacity.Items.Count; i++)
                {
                    MenuItem oi = (MenuItem)this.miOpacity.Items[i];
                    oi.Header = string.Format(Module1.GetLocString(36), (int)oi.Tag);
                }
                this.miOptions.Header = Module1.GetLocString(37);
                this.miClose.Header = Module1.GetLocString(38);
                this.dwLastLcid = dwLcid;
            }
        }

        // Keeps the gadget and its buttons fully visible while the menu is open, and fades them as
        // on mouse leave once it closes. Those handlers do not read the null event args.
        if (this.ContextMenu.IsOpen)
        {
            this.OnMouseEnterContent(s, null);
        }
        else
        {
            this.OnMouseLeaveContent(s, null);
        }
    }

    /// <summary>
    /// Fires for left presses on the grid that no child handled. It sends two messages to the
    /// native window in that order.
    /// </summary>
    unsafe private void OnGadgetDragged(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        Module1.SendMessageW(this.GetHWND(), 274, 61458, 0);
        Module1.SendMessageW(this.GetHWND(), 514, 0, 0);
    }

    /// <summary>
    /// Acts on only two messages and never sets handled, always returning zero, so every message
    /// still goes on to normal processing. Message 16, which Close sends, unregisters the gadget,
    /// saves or deletes its entry depending on fSidebarExiting, and stops the frame Show waits in
    /// so Show can return.
    /// </summary>
    private IntPtr OwnWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 3)
        {
            this.SaveSettings();
        }
        else if (msg == 16)
        {
            // The key is the current thread id, as in the constructor, so the entry removed is the
            // one for the thread handling the message.
            HostedGadgets.list.Remove(Module1.GetCurrentThreadId());
            if (this.fSidebarExiting)
            {
                this.SaveSettings();
            }
            else
            {
                this.DeleteSettings();
            }

            DispatcherFrame frame = this.dfDispatcherFrame;
            if (frame != null)
            {
                frame.Continue = false;
                this.dfDispatcherFrame = null;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Registers itself under the creating thread's id, adds two auto-sized columns, loads the
    /// content by file extension, then builds the adornments and menu. Checking the 100% preset
    /// last runs OnCheckedOpacityValue, so minOpacity becomes 1.0 and SaveSettings runs before any
    /// window is attached.
    /// </summary>
    public unsafe WpfGadgetHost(WpfGadgetSourceInfo pack, System.Guid id)
    {
        this.fSidebarExiting = true;
        this.id = id;
        this.package = pack;
        this.hRgnLastBlur = null;
        HostedGadgets.list.Add(Module1.GetCurrentThreadId(), this);

        this.columnContent = new ColumnDefinition();
        this.columnContent.Width = GridLength.Auto;
        this.ColumnDefinitions.Add(this.columnContent);
        this.columnAdornments = new ColumnDefinition();
        this.columnAdornments.Width = GridLength.Auto;
        this.ColumnDefinitions.Add(this.columnAdornments);

        // The extension is lowercased, so "Clock.XAML" takes the XAML branch. Anything other than
        // .dll, .exe or .xaml throws with a localized message built from the package name and
        // path.
        string ext = System.IO.Path.GetExtension(this.package.BaseUri).ToLower();
        if (ext == ".dll" || ext == ".exe")
        {
            Assembly wpfAssembly = Assembly.LoadFile(this.package.BaseUri);
            this.assWpfAssembly = wpfAssembly;
            // Loads the assembly's "<name>.g" resource set for the invariant culture, creating it
            // if it is missing and not falling back to parent cultures. The returned set is not
            // kept.
            new ResourceManager(wpfAssembly.GetName().Name + ".g", wpfAssembly).GetResourceSet(CultureInfo.InvariantCulture, true, false);
            this.content = (FrameworkElement)this.assWpfAssembly.CreateInstance(this.package.WpfClass);
        }
        else if (ext == ".xaml")
        {
            ParserContext parser = new ParserContext();
            // Setting BaseUri lets relative references inside the XAML resolve against the file's
            // own location. The using block closes the stream once parsing returns.
            parser.BaseUri = new Uri(this.package.BaseUri);
            using (FileStream stream = File.OpenRead(this.package.BaseUri))
            {
                this.content = (FrameworkElement)XamlReader.Load(stream, parser);
            }
        }
        else
        {
            throw new Exception(string.Format(Module1.GetLocString(5), this.package.Name, this.package.BaseUri));
        }

        this.content.MouseEnter += new MouseEventHandler(this.OnMouseEnterContent);
        this.content.MouseLeave += new MouseEventHandler(this.OnMouseLeaveContent);
        this.Children.Add(this.content);
        Grid.SetColumn(this.content, 0);
        this.CreateAdornments();
        this.CreateContextMenu();
        ((MenuItem)this.miOpacity.Items[4]).IsChecked = true;
        this.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnGadgetDragged);
    }

    /// <summary>
    /// Converts a percentage to a 0–1 opacity, so 40 becomes 0.4. It keeps that value as the
    /// resting level for mouse leave, fades to it now, and saves.
    /// </summary>
    public void SetOpacity(int opacity)
    {
        double dOpacity = opacity / 100.0;
        this.minOpacity = dOpacity;
        this.AnimateOpacity(dOpacity);
        this.SaveSettings();
    }

    public unsafe void BringForward()
    {
        Module1.SetWindowPos(this.GetHWND(), null, 0, 0, 0, 0, 67);
    }

    /// <summary>
    /// Shows and focuses the window, then blocks in a nested dispatcher frame while
    /// ComponentDispatcher is marked modal. The call returns only after OwnWndProc stops the frame
    /// on message 16. PopModal runs even if the frame throws.
    /// </summary>
    public unsafe void Show()
    {
        Module1.ShowWindow(this.GetHWND(), 5);
        Module1.SetForegroundWindow(this.GetHWND());
        try
        {
            ComponentDispatcher.PushModal();
            DispatcherFrame frame = new DispatcherFrame();
            this.dfDispatcherFrame = frame;
            Dispatcher.PushFrame(frame);
        }
        finally
        {
            ComponentDispatcher.PopModal();
        }
    }

    /// <summary>
    /// OwnWndProc handles message 16 as close. fSidebarExiting is left as it is, so calling this
    /// directly saves the entry rather than deleting it.
    /// </summary>
    public unsafe void Close()
    {
        Module1.SendMessageW(this.GetHWND(), 16, 0, 0);
    }

    /// <summary>
    /// Moves the OwnWndProc hook from the old source to the new one. A new delegate for the same
    /// method on this instance compares equal, so RemoveHook finds the one added earlier. Setting
    /// null detaches the host.
    /// </summary>
    public System.Windows.Interop.HwndSource AssociatedHwndSource
    {
        get
        {
            return this.hwndSource;
        }
        set
        {
            if (this.hwndSource != null)
            {
                this.hwndSource.RemoveHook(new HwndSourceHook(this.OwnWndProc));
            }

            this.hwndSource = value;
            if (value != null)
            {
                this.hwndSource.AddHook(new HwndSourceHook(this.OwnWndProc));
            }
        }
    }

    /// <summary>
    /// DeleteSettings uses this guid to find the gadget's element, so changing it points deletion
    /// at a different entry.
    /// </summary>
    public System.Guid Id
    {
        get
        {
            return this.id;
        }
        set
        {
            this.id = value;
        }
    }

    public WpfGadgetSourceInfo Package
    {
        get
        {
            return this.package;
        }
    }

    /// <summary>
    /// Works only if the settings file exists. The XPath searches the whole document for a Gadget
    /// whose Id matches the guid in its default hyphenated form. RemoveChild accepts only a direct
    /// child of the /WpfGadgets root. That exception is swallowed, as is any failure reading or
    /// saving the file.
    /// </summary>
    internal void DeleteSettings()
    {
        string settingsPath = Module1.WpfGetSettingsFile();
        if (File.Exists(settingsPath))
        {
            try
            {
                XmlDocument dom = ReadSettingsFile(settingsPath);
                XmlNode parent = dom.SelectSingleNode("/WpfGadgets");
                if (parent != null)
                {
                    XmlNode node = parent.SelectSingleNode("//Gadget[@Id='" + this.Id.ToString() + "']");
                    if (node != null)
                    {
                        parent.RemoveChild(node);
                        dom.Save(settingsPath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    internal void SaveSettings()
    {
        this.SaveSettings(null, null);
    }

    /// <summary>
    /// Checking the item raises Checked, so OnCheckedAlwaysOnTop applies the window position and
    /// saves. If the item is already checked, no event fires.
    /// </summary>
    internal void SetAlwaysOnTop()
    {
        this.miOnTop.IsChecked = true;
    }

    /// <summary>
    /// Does nothing where the blur item was not created. Otherwise, checking the item runs
    /// OnCheckedBlur.
    /// </summary>
    internal void SetBlur()
    {
        if (this.miBlur != null)
        {
            this.miBlur.IsChecked = true;
        }
    }

    /// <summary>
    /// Reuses the existing panel and buttons but reloads the skin images and rebuilds their brushes
    /// and canvases.
    /// </summary>
    internal void OnNotifyThemeChanged(object s, System.EventArgs e)
    {
        this.CreateAdornments();
    }
}
