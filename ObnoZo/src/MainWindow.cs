/*
 * Runs a WPF picture viewer. The user picks a category, m_wApi fetches a random subcategory and
 * its items, and the view cycles a zooming full-size image beside a scrolling strip of thumbnails.
 * Control moves by events: the combo selection calls GetSubcategories, SubcategoriesDownloaded
 * picks a subcategory and calls GetItems, and ItemsDownloaded fills the strip and starts the
 * slideshow, with the progress bar stepped to 33, 68 and then 100 as the first main image arrives.
 * m_iCurrentImageIndex, m_imgPreview and m_imgPreviewOld are shared by the scroll, animation and
 * download handlers. The IsEnabled flags of the two timers also act as locks: m_tmrProgress blocks
 * a new pick while a load is in progress, and m_tmrSideItems blocks scrolling while a full-size
 * image downloads.
 */
namespace ObnoZo
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    
    /// <summary>
    /// Derives from Grid and implements IComponentConnector, so the XAML loaded in
    /// InitializeComponent can hand its named elements to Connect.
    /// </summary>
    public class MainWindow : Grid, IComponentConnector
    {
        /// <summary>
        /// Null until the first ItemsDownloaded, and btnCats treats null as "no slideshow yet". Its
        /// IsEnabled is the scroll lock that ScrollSideItems checks.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_tmrSideItems;
        /// <summary>
        /// Created in the constructor so SelectionChanged can test IsEnabled before any pick. It is
        /// replaced by a fresh timer on each accepted pick.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_tmrProgress;
        
        /// <summary>
        /// Index into m_wApi.CurrentItems of the shown image. It is -1 only between StartSlideshow
        /// and that method's first scroll.
        /// </summary>
        private int m_iCurrentImageIndex;
        
        private Solnolin m_wApi;
        
        private System.Random m_rnd;
        
        private string m_strCategory;
        
        private string m_strSubcategory;
        
        /// <summary>
        /// Set when the first main image of a load has arrived. ShowTools shows the tool strip only
        /// while this is true.
        /// </summary>
        private bool m_fImagesLoaded;
        
        /// <summary>
        /// The Border in spList that belongs to the current item, or null when none matches.
        /// </summary>
        private FrameworkElement m_imgPreview;
        
        /// <summary>
        /// The Border of the item being left, which AnimateImagePreview fades or moves.
        /// </summary>
        private FrameworkElement m_imgPreviewOld;
        
        /// <summary>
        /// True until the mouse first leaves the control. While it is true, thumbnail fades run
        /// even when the mouse is not over the control.
        /// </summary>
        private bool m_fIsInitialState;
        
        internal ObnoZo.MainWindow DocumentRoot;
        
        internal System.Windows.Media.Animation.BeginStoryboard OnLoaded_BeginStoryboard;
        
        internal System.Windows.Controls.Image vbBgImg;
        
        internal System.Windows.Controls.Viewbox vbImage;
        
        internal System.Windows.Controls.Image imgImageOld;
        
        internal System.Windows.Controls.Image imgImage;
        
        internal System.Windows.Controls.Image imgLogo;
        
        internal System.Windows.Controls.StackPanel spList;
        
        internal System.Windows.Controls.StackPanel spProgress;
        
        internal System.Windows.Controls.Label m_lblProgress;
        
        internal System.Windows.Controls.ProgressBar pbProgress;
        
        internal System.Windows.Controls.ComboBox m_cbCategorySelection;
        
        internal System.Windows.Controls.StackPanel spTools;
        
        internal System.Windows.Controls.Button btnShare;
        
        internal System.Windows.Controls.Button btnBack;
        
        internal System.Windows.Controls.Button btnCats;
        
        internal System.Windows.Controls.Button btnNext;
        
        internal System.Windows.Controls.Button btnDownload;
        
        private bool _contentLoaded;
        
        // The gadget's images folder, beside this assembly in the gadget folder.
        private static readonly string s_strImageFolder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MainWindow).Assembly.Location), "images");
        
        public MainWindow()
        {
            this.m_tmrProgress = new System.Windows.Threading.DispatcherTimer();
            this.m_wApi = new Solnolin(true);
            this.m_rnd = new System.Random();
            this.m_strCategory = "";
            this.m_strSubcategory = "";
            this.m_fIsInitialState = true;
            // This must run before any line below that touches a named element, since Connect sets
            // those fields while the XAML loads.
            this.InitializeComponent();
            this.m_lblProgress.Content = "Select a Category:";
            // The combo lists every key of m_wApi.Categories. The share and download buttons later
            // use the chosen key to index Categories again.
            foreach (string cat in this.m_wApi.Categories.Keys)
            {
                this.m_cbCategorySelection.Items.Add(cat);
            }
            // The m_wApi events and the control handlers are wired later, in OnLoaded.
            this.Loaded += new RoutedEventHandler(this.OnLoaded);
            this.MouseWheel += new MouseWheelEventHandler(this.OnMouseWheel);
            // The full path is taken from the gadget folder, not the current working directory.
            this.imgLogo.Source = new BitmapImage(new System.Uri(System.IO.Path.Combine(s_strImageFolder, "wslogo.png"), System.UriKind.RelativeOrAbsolute));
            this.vbBgImg.Source = new BitmapImage(new System.Uri(System.IO.Path.Combine(s_strImageFolder, "bgimg.png"), System.UriKind.RelativeOrAbsolute));
            // Each tool button gets the picture named by its prefix plus .png from the images
            // folder.
            this.SetupToolButtonImage(this.btnShare, "sh");
            this.SetupToolButtonImage(this.btnBack, "pr");
            this.SetupToolButtonImage(this.btnCats, "ct");
            this.SetupToolButtonImage(this.btnNext, "nx");
            this.SetupToolButtonImage(this.btnDownload, "dl");
        }
        
        /// <summary>
        /// Starts a load for the picked category. It hides the combo, shows the label and bar, asks
        /// m_wApi for subcategories and starts a half-second timer that moves the bar up slowly.
        /// </summary>
        private void m_cbCategorySelection_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A null selection comes from btnCats or ReportError clearing the combo. An enabled
            // m_tmrProgress means a load's progress is still running, so the pick is ignored.
            if (((this.m_cbCategorySelection.SelectedItem == null) 
                        || (this.m_tmrProgress.IsEnabled == true)))
            {
                return;
            }
            // The combo stays disabled until btnCats or ReportError enables it again.
            this.m_cbCategorySelection.IsEnabled = false;
            // A slideshow that goes on after an error stops once another category is picked.
            if ((this.m_tmrSideItems != null))
            {
                this.m_tmrSideItems.Stop();
            }
            this.m_lblProgress.Content = "Connecting to server...";
            this.m_strCategory = (this.m_cbCategorySelection.SelectedItem as string);
            this.AnimateOpacity(this.m_cbCategorySelection, false, 300);
            this.AnimateOpacity(this.m_lblProgress, true, 300);
            this.AnimateOpacity(this.pbProgress, true, 300);
            // Both image layers go to full opacity at once, which undoes the fade-out from
            // btnCats.
            this.AnimateOpacity(this.imgImageOld, true, 0);
            this.AnimateOpacity(this.imgImage, true, 0);
            // The reply comes back through SubcategoriesDownloaded or ErrorOccurred, both hooked
            // in OnLoaded.
            this.m_wApi.GetSubcategories(this.m_strCategory);
            // Each pick gets a timer of its own, so the Tick handler below is the only one. The
            // earlier timer is already off, or the check above would have returned.
            this.m_tmrProgress = new System.Windows.Threading.DispatcherTimer();
            this.m_tmrProgress.Interval = System.TimeSpan.FromSeconds(0.5);
            // Every half second the bar tries to rise 5 points; if that would pass Maximum, it
            // tries 0.5 instead. Example with Maximum 100: Value 97 fails +5 (102) and takes +0.5
            // to reach 97.5, while at 99.8 both steps fail and the bar holds. SetProgressBarValue
            // only moves forward, so the later jumps to 33 and 68 are not undone by a tick.
            this.m_tmrProgress.Tick += delegate(object s, System.EventArgs o)
            {
                if ((this.SetProgressBarValue((this.pbProgress.Value + 5), false) == false))
                {
                    this.SetProgressBarValue((this.pbProgress.Value + 0.5), false);
                }
            };
            this.m_tmrProgress.IsEnabled = true;
            this.m_tmrProgress.Start();
        }
        
        /// <summary>
        /// Wheel down (negative Delta) steps forward one item and wheel up steps back.
        /// ScrollSideItems ignores either while a full image is loading.
        /// </summary>
        private void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            this.ScrollSideItems(((e.Delta < 0) 
                            ? 1 
                            : -1));
        }
        
        /// <summary>
        /// Wires m_wApi's events and all mouse and button handlers. It also clips the image area
        /// from vbImage's laid-out size, which has its real value once Loaded fires.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // ReportError resets the bar and enables the combo again, so the user can pick anew.
            this.m_wApi.ErrorOccurred += new System.EventHandler(delegate(object source, System.EventArgs o)
            {
                    this.ReportError();
                    this.m_lblProgress.Content = "An error has occurred.";
                });
            this.m_wApi.ItemsDownloaded += new System.EventHandler(delegate(object source, System.EventArgs o)
            {
                    // The order matters: the strip must be filled before StartSlideshow, because
                    // its first scroll looks up thumbnails in spList.
                    this.PopulateRightPane();
                    this.StartSlideshow();
                    this.m_lblProgress.Content = "Loading images...";
                    this.SetProgressBarValue(68, false);
                });
            this.m_wApi.SubcategoriesDownloaded += new System.EventHandler(delegate(object source, System.EventArgs o)
            {
                    // This picks a random subcategory by walking the key enumerator n + 1 times.
                    // Example: with Count 4, n is 0..3, giving keys 1,2,3,4, so each key can be
                    // chosen.
                    System.Collections.IEnumerator enumerator = this.m_wApi.DownloadedSubcategories.Keys.GetEnumerator();
                    int n = this.m_rnd.Next(this.m_wApi.DownloadedSubcategories.Count);
                    int nIndex = 0;
                    do
                    {
                        enumerator.MoveNext();
                        nIndex++;
                    }
                    while (nIndex <= n);
                    this.m_strSubcategory = (enumerator.Current as string);
                    // m_strCategory was set in SelectionChanged. The chosen key is also kept in
                    // m_strSubcategory, which the share and download buttons use to build item
                    // URLs.
                    this.m_wApi.GetItems(this.m_strCategory, (enumerator.Current as string));
                    this.m_lblProgress.Content = "Loading items...";
                    this.SetProgressBarValue(33, false);
                });
            // The clip is applied once, from vbImage's size at load time.
            this.SetImageClip(new Size(this.vbImage.ActualWidth, this.vbImage.ActualHeight));
            this.imgLogo.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(delegate(object source, System.Windows.Input.MouseButtonEventArgs o)
            {
                    Process.Start("www.solnolin.com");
                });
            // Both MouseEnter handlers run on entry: this one dims the logo to 0.4 and fades in
            // the first five thumbnails, and the later one shows the tools.
            this.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate(object source, System.Windows.Input.MouseEventArgs o)
            {
                    DoubleAnimation animation = new DoubleAnimation(0.4, new Duration(System.TimeSpan.FromMilliseconds(200)));
                    this.imgLogo.BeginAnimation(UIElement.OpacityProperty, animation);
                    this.spList.Opacity = 1;
                    this.AnimateSideItems(true);
                });
            this.MouseLeave += new System.Windows.Input.MouseEventHandler(delegate(object source, System.Windows.Input.MouseEventArgs o)
            {
                    // After the first leave, the thumbnail fades in AnimateImagePreview and
                    // FadeSideItems run only while the mouse is over the control.
                    this.m_fIsInitialState = false;
                    DoubleAnimation animation = new DoubleAnimation(0, new Duration(System.TimeSpan.FromMilliseconds(500)));
                    this.imgLogo.BeginAnimation(UIElement.OpacityProperty, animation);
                    this.AnimateSideItems(false);
                });
            // Entering the control or the image shows the tools, and entering the strip hides
            // them. Moving from the strip back onto the image shows them again.
            this.vbImage.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate(object source, System.Windows.Input.MouseEventArgs o)
            {
                    this.ShowTools(true);
                });
            this.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate(object source, System.Windows.Input.MouseEventArgs o)
            {
                    this.ShowTools(true);
                });
            this.MouseLeave += new System.Windows.Input.MouseEventHandler(delegate(object source, System.Windows.Input.MouseEventArgs o)
            {
                    this.ShowTools(false);
                });
            this.spList.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate(object source, System.Windows.Input.MouseEventArgs o)
            {
                    this.ShowTools(false);
                });
            this.btnBack.Click += new RoutedEventHandler(delegate(object source, RoutedEventArgs o)
            {
                    this.ScrollSideItems(-1);
                });
            this.btnNext.Click += new RoutedEventHandler(delegate(object source, RoutedEventArgs o)
            {
                    this.ScrollSideItems(1);
                });
            this.btnShare.Click += new RoutedEventHandler(delegate(object source, RoutedEventArgs o)
            {
                    // Nothing happens until a main image is shown.
                    if ((this.imgImage.Source != null))
                    {
                        try
                        {
                            string strSubject = "Check out Solnolin Images!";
                            // "%0A%0D" puts encoded line breaks into the mailto body. The URL and
                            // tooltip are escaped, so characters such as & in them do not cut the
                            // body short.
                            string strMessageBody = (("Hey {Friend\'s Name Here}," + "%0A%0D" + "%0A%0D" + "Check this image out: ") 
                                        + (System.Uri.EscapeDataString(this.m_wApi.GetItemUrl(this.m_wApi.Categories[this.m_strCategory], this.m_strSubcategory, this.m_wApi.CurrentItems[this.m_iCurrentImageIndex].Id, 0)) + ". It is called \""));
                            strMessageBody = (strMessageBody + (System.Uri.EscapeDataString(System.Convert.ToString(this.imgImage.ToolTip)) + "\" - you can download higher resolution versions for your computer, or even buy prints of it!"));
                            strMessageBody = (strMessageBody + ("%0A%0D" + "%0A%0D" + "{Your Name Here}"));
                            // Opens the default mail handler with no recipient. Any exception,
                            // such as a failed launch or an index out of range, is swallowed.
                            Process.Start(string.Format("mailto:?subject={0}&body={1}", strSubject, strMessageBody));
                        }
                        catch
                        {
                        }
                    }
                });
            // Returns to category selection. It does nothing before any slideshow has started.
            this.btnCats.Click += new RoutedEventHandler(delegate(object source, RoutedEventArgs o)
            {
                    if ((this.m_tmrSideItems == null))
                    {
                        return;
                    }
                    this.pbProgress.Width = double.NaN;
                    this.ShowTools(false);
                    this.spTools.IsEnabled = false;
                    this.m_fImagesLoaded = false;
                    // Stopping the timer also sets IsEnabled to false, which blocks
                    // ScrollSideItems during the fade.
                    this.m_tmrSideItems.Stop();
                    DoubleAnimation fadeAnim = new DoubleAnimation(0, new Duration(System.TimeSpan.FromMilliseconds(1000)));
                    // The images and strip are cleared only after the one-second fade, so the
                    // pictures fade out rather than vanish.
                    fadeAnim.Completed += new System.EventHandler(delegate(object s, System.EventArgs ea)
                    {
                            this.m_imgPreview = null;
                            this.m_imgPreviewOld = null;
                            this.spList.Children.Clear();
                            this.AnimateOpacity(this.spList, true, 0);
                            this.imgImage.RenderTransform = null;
                            this.imgImage.RenderTransformOrigin = new System.Windows.Point();
                            this.imgImage.Source = null;
                            this.imgImageOld.RenderTransform = null;
                            this.imgImageOld.RenderTransformOrigin = new System.Windows.Point();
                            this.imgImageOld.Source = null;
                            this.m_wApi.Renew();
                            this.m_iCurrentImageIndex = 0;
                            this.imgImage.ToolTip = null;
                        });
                    this.imgImage.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                    this.imgImageOld.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                    this.spList.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                    this.m_lblProgress.Content = "Select a Category:";
                    // Forced, because a drop back to 0 would fail the forward-only check.
                    this.SetProgressBarValue(0, true);
                    // Clearing the selection raises SelectionChanged, which returns at its null
                    // check.
                    this.m_cbCategorySelection.SelectedItem = null;
                    // Fading the bar out also turns m_tmrProgress off when the fade completes,
                    // through AnimateOpacity, so the next pick is accepted.
                    this.AnimateOpacity(this.pbProgress, false, 100);
                    // These zero-length fades hide the combo, label and bar at once. The two calls
                    // after them fade the combo and label back in over one second.
                    this.AnimateOpacity(this.m_cbCategorySelection, false, 0);
                    this.AnimateOpacity(this.m_lblProgress, false, 0);
                    this.AnimateOpacity(this.pbProgress, false, 0);
                    this.m_cbCategorySelection.IsEnabled = true;
                    this.AnimateOpacity(this.m_cbCategorySelection, true, 1000);
                    this.AnimateOpacity(this.m_lblProgress, true, 1000);
                });
            this.btnDownload.Click += new RoutedEventHandler(delegate(object source, RoutedEventArgs o)
            {
                    if ((this.imgImage.Source != null))
                    {
                        try
                        {
                            // Opens the item URL with the shell. Any failure is swallowed.
                            Process.Start(this.m_wApi.GetItemUrl(this.m_wApi.Categories[this.m_strCategory], this.m_strSubcategory, this.m_wApi.CurrentItems[this.m_iCurrentImageIndex].Id, 0));
                        }
                        catch
                        {
                        }
                    }
                });
        }
        
        /// <summary>
        /// Puts the image named by strPrefix plus .png into the button and sets a hover fade
        /// between 0.6 and 1 over 0.3 s. Example: prefix "nx" loads nx.png. UriKind.Absolute holds
        /// because s_strImageFolder is built from the assembly's full path.
        /// </summary>
        private void SetupToolButtonImage(System.Windows.Controls.Button btnInstance, string strPrefix)
        {
            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new System.Uri(System.IO.Path.Combine(s_strImageFolder, (strPrefix + ".png")), System.UriKind.Absolute));
            btnInstance.Content = img;
            btnInstance.Opacity = 0.6;
            btnInstance.MouseEnter += new System.Windows.Input.MouseEventHandler(delegate(object e, System.Windows.Input.MouseEventArgs o)
            {
                    this.AnimateToolButtonOpacity(btnInstance, 1, 0.3);
                });
            btnInstance.MouseLeave += new System.Windows.Input.MouseEventHandler(delegate(object e, System.Windows.Input.MouseEventArgs o)
            {
                    this.AnimateToolButtonOpacity(btnInstance, 0.6, 0.3);
                });
        }
        
        /// <summary>
        /// op is the target opacity and val is the duration in seconds.
        /// </summary>
        private void AnimateToolButtonOpacity(System.Windows.Controls.Button btn, double op, double val)
        {
            DoubleAnimation toolButtonAnim = new DoubleAnimation(op, new Duration(System.TimeSpan.FromSeconds(val)));
            btn.BeginAnimation(UIElement.OpacityProperty, toolButtonAnim);
        }
        
        /// <summary>
        /// Showing fades in over one second, and only once m_fImagesLoaded is set. Hiding fades out
        /// over half a second in every state.
        /// </summary>
        private void ShowTools(bool fShow)
        {
            if (fShow)
            {
                DoubleAnimation fadeAnim = new DoubleAnimation(1, new Duration(System.TimeSpan.FromMilliseconds(1000)));
                if (this.m_fImagesLoaded)
                {
                    this.spTools.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                }
            }
            else
            {
                DoubleAnimation fadeAnim = new DoubleAnimation(0, new Duration(System.TimeSpan.FromMilliseconds(500)));
                this.spTools.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
        }
        
        /// <summary>
        /// Animates the bar to dblNewValue over a random time under one second. It returns true if
        /// the new value is above the current Value and within Maximum, or if the change is forced.
        /// Otherwise it leaves the bar and returns false. Example: at 68, a call with 33 returns
        /// false unless forced.
        /// </summary>
        private bool SetProgressBarValue(double dblNewValue, bool fForceChange)
        {
            if ((((this.pbProgress.Value < dblNewValue) 
                        && (dblNewValue <= this.pbProgress.Maximum)) 
                        || fForceChange))
            {
                DoubleAnimation progress = new DoubleAnimation(dblNewValue, new Duration(this.GetRandomDuration()));
                this.pbProgress.BeginAnimation(RangeBase.ValueProperty, progress);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Each of the first five thumbnails fades to 1 or 0 with its own random duration and start
        /// delay, each under one second, so they appear staggered.
        /// </summary>
        private void AnimateSideItems(bool fMakeVisible)
        {
            // Only the first five thumbnails are animated. The others stay hidden, in line with
            // FadeSideItems and the DownloadCompleted rule for index >= 5.
            int nDepthCount = System.Math.Min(5, this.spList.Children.Count);
            for (int i = 0; (i < nDepthCount); i = (i + 1))
            {
                UIElement child = this.spList.Children[i];
                DoubleAnimation opacityAnim = new DoubleAnimation(((fMakeVisible) 
                                ? 1 
                                : 0), new Duration(this.GetRandomDuration()));
                opacityAnim.BeginTime = this.GetRandomDuration();
                child.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
        }
        
        /// <summary>
        /// Returns a TimeSpan from zero up to, but not including, one second.
        /// </summary>
        private System.TimeSpan GetRandomDuration()
        {
            return System.TimeSpan.FromSeconds(this.m_rnd.NextDouble());
        }
        
        /// <summary>
        /// Insets the clip by offsetting it 1.65% of the width and 1.7% of the height, and scaling
        /// it to 95.25% by 95.2%. Example: 200 by 100 gives a rectangle at (3.3, 1.7) sized 190.5
        /// by 95.2.
        /// </summary>
        private void SetImageClip(Size szNew)
        {
            System.Windows.Rect bounds = new System.Windows.Rect(szNew);
            bounds.Offset((bounds.Width * 0.0165), (bounds.Height * 0.017));
            bounds.Width = (bounds.Width * 0.9525);
            bounds.Height = (bounds.Height * 0.952);
            this.vbImage.Clip = new System.Windows.Media.RectangleGeometry(bounds);
        }
        
        /// <summary>
        /// Rebuilds the strip with one Border per current item; its Tag holds the item and its
        /// Child the thumbnail. Each Border starts at 0 by 0 and gets its automatic size in
        /// GetImage once its thumbnail arrives, so a thumbnail that never loads takes no space.
        /// </summary>
        private void PopulateRightPane()
        {
            this.spList.Children.Clear();
            // A fresh transform at Y 0, which AnimateImagePreview later animates.
            this.spList.RenderTransform = new TranslateTransform();
            foreach (SolnolinItem item in this.m_wApi.CurrentItems)
            {
                Border bdr = new Border();
                bdr.Tag = item;
                bdr.Width = bdr.Height = 0;
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                // The strip passes true to GetItemThumbnailUrl, and ScrollSideItems passes false
                // for the main image.
                img.Source = this.GetImage(this.m_wApi.GetItemThumbnailUrl(item.Id, true), img);
                bdr.Margin = new System.Windows.Thickness(2);
                bdr.BorderBrush = System.Windows.Media.Brushes.Silver;
                bdr.BorderThickness = new System.Windows.Thickness(1, 1, 1.5, 1.5);
                bdr.Child = img;
                bdr.ToolTip = item.Desc;
                bdr.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(delegate(object e, System.Windows.Input.MouseButtonEventArgs o)
                {
                        // Clicking a thumbnail scrolls by its item's distance from the current
                        // index. The item's place in CurrentItems is used, since the strip is
                        // reordered by AnimateImagePreview.
                        this.ScrollSideItems((this.m_wApi.CurrentItems.IndexOf(((SolnolinItem)(bdr.Tag))) - this.m_iCurrentImageIndex));
                    });
                this.spList.Children.Add(bdr);
            }
        }
        
        /// <summary>
        /// Starts a new 5-second timer that scrolls forward on each tick, and also scrolls once
        /// right away. The index starts at -1, so that first step lands on 0 and counts as forward
        /// (old -1 is less than new 0).
        /// </summary>
        private void StartSlideshow()
        {
            this.m_iCurrentImageIndex = -1;
            this.m_tmrSideItems = new System.Windows.Threading.DispatcherTimer();
            this.m_tmrSideItems.Interval = System.TimeSpan.FromSeconds(5);
            this.m_tmrSideItems.Tick += new System.EventHandler(delegate(object e, System.EventArgs o)
            {
                    this.ScrollSideItems(1);
                });
            // IsEnabled must be true before the first scroll, because ScrollSideItems checks it.
            this.m_tmrSideItems.IsEnabled = true;
            this.m_tmrSideItems.Start();
            this.ScrollSideItems(1);
        }
        
        /// <summary>
        /// Moves the current item by step, wrapping within CurrentItems. It then hands the shown
        /// image to imgImageOld, animates the strip and starts loading the new full image.
        /// </summary>
        private void ScrollSideItems(int step)
        {
            if (((this.m_tmrSideItems != null) 
                        && ((this.m_tmrSideItems.IsEnabled == true) 
                        && (step != 0))))
            {
                int nOldIndex = this.m_iCurrentImageIndex;
                this.m_iCurrentImageIndex = (this.m_iCurrentImageIndex + step);
                // Example with 10 items: index 9 plus 1 gives 10 % 10 = 0, and index 0 minus 1
                // gives -1, which becomes 9.
                this.m_iCurrentImageIndex = (this.m_iCurrentImageIndex % this.m_wApi.CurrentItems.Count);
                if ((this.m_iCurrentImageIndex < 0))
                {
                    this.m_iCurrentImageIndex = (this.m_wApi.CurrentItems.Count - 1);
                }
                // Direction comes from the indices, not from step. So a wrap from 9 to 0 counts as
                // backward, and a wrap from 0 to 9 counts as forward.
                bool fIsForward = (nOldIndex < this.m_iCurrentImageIndex);
                // The timer stays off until the new full-size image finishes downloading, or
                // fails, in GetImage. Every scroll from the wheel, the buttons, thumbnail clicks
                // or ticks is ignored until then, because the guard above checks IsEnabled.
                this.m_tmrSideItems.IsEnabled = false;
                // Going forward, the outgoing thumbnail is the current preview; going back, it is
                // the strip's last child, which AnimateImagePreview moves to the front. This must
                // be set before the calls below, which read m_imgPreviewOld.
                this.m_imgPreviewOld = (fIsForward ? this.m_imgPreview : (this.spList.Children[(this.spList.Children.Count - 1)] as FrameworkElement));
                // The outgoing picture and its zoom transform move to imgImageOld, so it stays on
                // screen while GetImage fades imgImage out and reloads it.
                this.imgImageOld.Source = this.imgImage.Source;
                this.imgImageOld.RenderTransformOrigin = this.imgImage.RenderTransformOrigin;
                this.imgImageOld.RenderTransform = this.imgImage.RenderTransform;
                SolnolinItem itemSelected = this.m_wApi.CurrentItems[this.m_iCurrentImageIndex];
                this.m_imgPreview = null;
                // Finds the Border whose item has the selected Id. With duplicate Ids the last
                // match wins, and with no match m_imgPreview stays null and its animation is
                // skipped.
                foreach (FrameworkElement fe in this.spList.Children)
                {
                    if (((SolnolinItem)fe.Tag).Id == itemSelected.Id)
                    {
                        this.m_imgPreview = fe;
                    }
                }
                this.AnimateImagePreview(this.m_imgPreview, false, fIsForward);
                this.AnimateImagePreview(this.m_imgPreviewOld, true, fIsForward);
                this.imgImage.Source = this.GetImage(this.m_wApi.GetItemThumbnailUrl(itemSelected.Id, false), this.imgImage);
            }
        }
        
        /// <summary>
        /// Called with fMakeVisible false for the new current thumbnail, which scrolls the strip,
        /// and with true for the outgoing one, which only fades. The fades run only while the mouse
        /// is over the control or before it first leaves.
        /// </summary>
        private void AnimateImagePreview(FrameworkElement fe, bool fMakeVisible, bool fIsForward)
        {
            if ((fe != null))
            {
                if (((this.IsMouseOver == true) 
                            || (this.m_fIsInitialState == true)))
                {
                    // Only the outgoing thumbnail on a forward step fades to 0. Every other case
                    // goes to 1.
                    DoubleAnimation transparentAnim = new DoubleAnimation(((fMakeVisible && fIsForward) 
                                    ? 0 
                                    : 1), new Duration(System.TimeSpan.FromMilliseconds(500)));
                    fe.BeginAnimation(UIElement.OpacityProperty, transparentAnim);
                }
                if (!fMakeVisible)
                {
                    int nDepthIndex = this.spList.Children.IndexOf(fe);
                    // Going back, the outgoing thumbnail (the old last child) moves to the top at
                    // full opacity, and the strip scrolls to offset 0.
                    if (!fIsForward)
                    {
                        if ((this.m_imgPreviewOld != null))
                        {
                            this.spList.Children.Remove(this.m_imgPreviewOld);
                            this.m_imgPreviewOld.Opacity = 1;
                            this.spList.Children.Insert(0, this.m_imgPreviewOld);
                        }
                        nDepthIndex = 0;
                    }
                    // Example: a thumbnail at index 2 that is 60 high, with top and bottom margins
                    // of 2, gives offsetY 2 * 64 = 128, so the strip slides to Y -126 over one
                    // second.
                    double offsetY = (nDepthIndex * (fe.ActualHeight + (fe.Margin.Top + fe.Margin.Bottom)));
                    DoubleAnimation scrollItemsAnim = new DoubleAnimation((2 - offsetY), new Duration(System.TimeSpan.FromSeconds(1)));
                    // After the slide, a forward step sends the outgoing thumbnail to the end of
                    // the strip. The transform is then replaced with one at Y 0, and FadeSideItems
                    // shows the first five children.
                    scrollItemsAnim.Completed += new System.EventHandler(delegate(object e, System.EventArgs o)
                    {
                            if ((this.m_imgPreviewOld != null))
                            {
                                if (fIsForward)
                                {
                                    this.spList.Children.Remove(this.m_imgPreviewOld);
                                    this.spList.Children.Add(this.m_imgPreviewOld);
                                }
                            }
                            this.spList.RenderTransform = new TranslateTransform();
                            this.FadeSideItems();
                        });
                    this.spList.RenderTransform.BeginAnimation(TranslateTransform.YProperty, scrollItemsAnim);
                }
            }
        }
        
        /// <summary>
        /// Under the same mouse condition, fades the first five children to 1 and all later ones to
        /// 0 over 300 ms, to match the new order after a scroll.
        /// </summary>
        private void FadeSideItems()
        {
            if (((this.IsMouseOver == true) 
                        || (this.m_fIsInitialState == true)))
            {
                int nDepthCount = System.Math.Min(5, this.spList.Children.Count);
                for (int i = 0; (i < this.spList.Children.Count); i = (i + 1))
                {
                    this.AnimateOpacity((this.spList.Children[i] as FrameworkElement), (i < nDepthCount), 300);
                }
            }
        }
        
        /// <summary>
        /// val is the duration in milliseconds. Hiding pbProgress also turns m_tmrProgress off when
        /// the fade completes, which lets SelectionChanged accept a pick again.
        /// </summary>
        private void AnimateOpacity(FrameworkElement e, bool vis, double val)
        {
            DoubleAnimation opacity = new DoubleAnimation(((vis) 
                            ? 1 
                            : 0), new Duration(System.TimeSpan.FromMilliseconds(val)));
            if (((e == this.pbProgress) 
                        && (vis == false)))
            {
                opacity.Completed += new System.EventHandler(delegate(object sender, System.EventArgs o)
                {
                        this.m_tmrProgress.IsEnabled = false;
                    });
            }
            e.BeginAnimation(UIElement.OpacityProperty, opacity);
        }
        
        /// <summary>
        /// Fades o out, starts downloading uri into a new BitmapImage and returns it at once; the
        /// completion handler fades o back in over one second. For imgImage the handler also
        /// unlocks scrolling and starts a zoom. For a thumbnail it sizes the thumbnail's Border.
        /// </summary>
        private ImageSource GetImage(string uri, FrameworkElement o)
        {
            this.AnimateOpacity(o, false, 10);
            BitmapImage bmp = new BitmapImage();
            bmp.DownloadCompleted += new System.EventHandler(delegate(object e, System.EventArgs s)
            {
                    if ((o == this.imgImage))
                    {
                        // The bar is still visible only for the first image of a load, so this
                        // block finishes the progress display once per load.
                        if ((this.pbProgress.Opacity > 0))
                        {
                            this.m_tmrProgress.IsEnabled = false;
                            this.SetProgressBarValue(100, false);
                            this.m_fImagesLoaded = true;
                            this.spTools.IsEnabled = true;
                            if ((this.IsMouseOver == true))
                            {
                                this.ShowTools(true);
                            }
                            this.AnimateOpacity(this.m_lblProgress, false, 2000);
                            // Fading the bar out turns m_tmrProgress off when the fade completes.
                            this.AnimateOpacity(this.pbProgress, false, 2000);
                        }
                        // Scrolling is enabled again once the main image has arrived, or has failed.
                        this.m_tmrSideItems.IsEnabled = true;
                        this.imgImage.ToolTip = this.m_wApi.CurrentItems[this.m_iCurrentImageIndex].Desc;
                        // Half the time the image starts at 1.5 and shrinks to 1, and otherwise it
                        // grows from 1 to 1.5, around a random origin within the image.
                        bool fStartEnlarged = ((this.m_rnd.Next() % 2) == 0);
                        double dblSizeStart = (fStartEnlarged ? 1.5 : 1);
                        double dblSizeEnd = (fStartEnlarged ? 1 : 1.5);
                        System.Windows.Media.ScaleTransform trans = new System.Windows.Media.ScaleTransform(dblSizeStart, dblSizeStart);
                        o.RenderTransformOrigin = new System.Windows.Point(this.m_rnd.NextDouble(), this.m_rnd.NextDouble());
                        o.RenderTransform = trans;
                        // The zoom lasts two timer intervals, which is 10 s with the 5-second
                        // interval from StartSlideshow, so it outlasts the tick that moves on.
                        DoubleAnimation imgZoomAnim = new DoubleAnimation(dblSizeEnd, new Duration((this.m_tmrSideItems.Interval + this.m_tmrSideItems.Interval)));
                        trans.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, imgZoomAnim);
                        trans.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, imgZoomAnim);
                    }
                    else
                    {
                        // The Border was sized 0 by 0 in PopulateRightPane. NaN gives it automatic
                        // size now that the thumbnail has loaded.
                        if ((o.Parent != null))
                        {
                            (o.Parent as FrameworkElement).Width = double.NaN;
                            (o.Parent as FrameworkElement).Height = double.NaN;
                        }
                        int nIndex = this.spList.Children.IndexOf((o.Parent as UIElement));
                        if ((nIndex >= 5))
                        {
                            (o.Parent as UIElement).Opacity = 0;
                        }
                    }
                    this.AnimateOpacity(o, true, 1000);
                });
            bmp.DownloadFailed += new System.EventHandler<System.Windows.Media.ExceptionEventArgs>(delegate(object e, System.Windows.Media.ExceptionEventArgs s)
            {
                    // Thumbnail failures are ignored, so their Border stays at 0 by 0.
                    if ((o == this.imgImage))
                    {
                        // The slideshow goes on with the next item.
                        this.m_tmrSideItems.IsEnabled = true;
                        this.ReportError();
                    }
                });
            bmp.BeginInit();
            // A random number is added as a query string, so each request uses a different URL.
            // Example: a URI ending in a.jpg becomes a.jpg? followed by the number.
            uri = (uri + ("?" + this.m_rnd.NextDouble()));
            bmp.UriSource = new System.Uri(uri, System.UriKind.RelativeOrAbsolute);
            bmp.EndInit();
            return bmp;
        }
        
        /// <summary>
        /// Stops the progress display and hands control back to the combo.
        /// </summary>
        private void ReportError()
        {
            this.m_lblProgress.Content = "An error has occurred.";
            this.AnimateOpacity(this.m_lblProgress, true, 300);
            this.m_tmrProgress.IsEnabled = false;
            // Forced, because 0 is below any current value.
            this.SetProgressBarValue(0, true);
            this.AnimateOpacity(this.pbProgress, false, 300);
            // The selection is cleared, so that picking any category, the same one too, starts a
            // new load.
            this.m_cbCategorySelection.SelectedItem = null;
            this.m_cbCategorySelection.IsEnabled = true;
            this.AnimateOpacity(this.m_cbCategorySelection, true, 300);
        }
        
        /// <summary>
        /// Loads the XAML only once. LoadComponent calls Connect for each named element, so the
        /// internal fields are set when it returns.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ObnoZo;component/mainwindow.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        /// <summary>
        /// Stores each named element from the XAML by its connection id, and id 12 also hooks
        /// SelectionChanged. An id with no case only marks the content as loaded.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
                this.DocumentRoot = ((ObnoZo.MainWindow)(target));
                return;
            case 2:
                this.OnLoaded_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
                return;
            case 3:
                this.vbBgImg = ((System.Windows.Controls.Image)(target));
                return;
            case 4:
                this.vbImage = ((System.Windows.Controls.Viewbox)(target));
                return;
            case 5:
                this.imgImageOld = ((System.Windows.Controls.Image)(target));
                return;
            case 6:
                this.imgImage = ((System.Windows.Controls.Image)(target));
                return;
            case 7:
                this.imgLogo = ((System.Windows.Controls.Image)(target));
                return;
            case 8:
                this.spList = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 9:
                this.spProgress = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 10:
                this.m_lblProgress = ((System.Windows.Controls.Label)(target));
                return;
            case 11:
                this.pbProgress = ((System.Windows.Controls.ProgressBar)(target));
                return;
            case 12:
                this.m_cbCategorySelection = ((System.Windows.Controls.ComboBox)(target));
                this.m_cbCategorySelection.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.m_cbCategorySelection_SelectionChanged);
                return;
            case 13:
                this.spTools = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 14:
                this.btnShare = ((System.Windows.Controls.Button)(target));
                return;
            case 15:
                this.btnBack = ((System.Windows.Controls.Button)(target));
                return;
            case 16:
                this.btnCats = ((System.Windows.Controls.Button)(target));
                return;
            case 17:
                this.btnNext = ((System.Windows.Controls.Button)(target));
                return;
            case 18:
                this.btnDownload = ((System.Windows.Controls.Button)(target));
                return;
            }
            this._contentLoaded = true;
        }
    }
}
