/*
 * Fetches a wallpaper site's HTML pages over HTTP, pulls subcategories and items out of them with
 * a regular expression, and downloads thumbnails and full images, reporting every result through
 * events. GetSubcategories fills the per-category cache and DownloadedSubcategories, then raises
 * SubcategoriesDownloaded. GetItems resolves a subcategory id from DownloadedSubcategories and
 * fetches listing pages one after another on the shared wc_, collecting items in tempItems until
 * pageCount pages are parsed, then publishes CurrentItems. The in-progress fields exist once, so
 * only one item listing can run at a time. Download failures raise ErrorOccurred without any
 * detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace ObnoZo
{
    /// <summary>
    /// One scraped item: Id is the numeric page id, Desc and Copy come from the link's alt text,
    /// and PremiumOnly is set when the anchor tag contains "unlimitedonly". ToString returns Desc
    /// so bound lists show the description.
    /// </summary>
    struct SolnolinItem
    {
        public int Id;
        public string Copy;
        public string Desc;
        public bool PremiumOnly;

        public override string ToString()
        {
            return Desc;
        }
    }

    class Solnolin
    {
        // Urls
        const string s_strSolnolinUrlPrefix = @"http://www.solnolin.com/g/";
        const string s_strSolnolinThumbUrlPrefix = @"http://p.solnolin.com/ProThumbs/";

        // Noncategory identifiers
        public const string CategoryEditorsPicks = "ed";
        public const string CategoryTopDownloads = "td";
        public const string CategoryHighestRated = "hr";
        public const string CategoryNewest = "nw";

        // Services identifier
        bool isWeb;

        /// <summary>
        /// Replaced as a whole only after the last page of a listing is parsed, so it is null until
        /// the first listing completes.
        /// </summary>
        public List<SolnolinItem> CurrentItems;

        // Events
        public event EventHandler ErrorOccurred;
        public event EventHandler ItemsDownloaded;
        public event EventHandler SubcategoriesDownloaded;
        public event EventHandler ImageDownloaded;

        /// <summary>
        /// Maps a category name to its numeric id and is filled in the constructor; every catName
        /// passed to the public methods must be one of these keys.
        /// </summary>
        public Dictionary<string, int> Categories = new Dictionary<string, int>();
        /// <summary>
        /// Per-category cache of subcategory name to id, so a repeat GetSubcategories call for the
        /// same name makes no request.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> Subcategories = new Dictionary<string, Dictionary<string, int>>();
        public Dictionary<int, int> SubcatLinks = new Dictionary<int, int>();//subcatId => catId
        public Dictionary<int, int> ItemLinks = new Dictionary<int, int>();//itemId => subcatId

        // Current subcategory array link
        public Dictionary<string, int> DownloadedSubcategories;

        // Parsing in progress variables
        private List<SolnolinItem> tempItems;
        /// <summary>
        /// A value of -1 means the page count has not yet been read from the first page of the
        /// current listing.
        /// </summary>
        private int pageCount;
        /// <summary>
        /// Zero-based page index; page 0 has no "_n" suffix in its URL.
        /// </summary>
        private int pageN;
        private int subcatId_;
        private int catId_;
        private WebClient wc_;

        /// <summary>
        /// Holds the bytes of the most recent DownloadImage and is overwritten by each one.
        /// </summary>
        public byte[] DownloadedImage;
        /// <summary>
        /// The page count is read from the text between this marker and the next period.
        /// </summary>
        private string pageText = "Page 1 of ";

        /// <summary>
        /// Only valid after FinishGetItems has assigned wc_. The new client has no PageDownloaded
        /// handler, so a listing still in progress does not continue.
        /// </summary>
        public void Renew()
        {
            wc_.Dispose();
            wc_ = new WebClient();
        }

        // ctor
        public Solnolin(bool isSolnolin)
        {
            isWeb = isSolnolin;
            Categories.Add("Animals",25);
            Categories.Add("Cats", 67);
            Categories.Add("Digital Art", 59);
            Categories.Add("Dogs", 69);
            Categories.Add("Fine Art", 58);
            Categories.Add("Flowers & Gardens", 66);
            Categories.Add("Holidays", 60);
            Categories.Add("Military", 45);
            Categories.Add("Nature Scenes", 33);
            Categories.Add("Ocean Life", 13);
            Categories.Add("People", 61);
            Categories.Add("Space", 56);
            Categories.Add("Specialty", 55);
            Categories.Add("Sports", 49);
            Categories.Add("Travel", 32);
            Categories.Add("Vehicles", 42);
        }

        /// <summary>
        /// Example: catId 25 gives "25.html" at page 0 and "25_2.html" at page 2, after the prefix.
        /// </summary>
        string GetCategoryUrl(int catId, int pageN)
        {
            return (s_strSolnolinUrlPrefix + catId + (pageN == 0 ? "" : "_" + pageN) + ".html");
        }

        /// <summary>
        /// subcatName is either the newest identifier or a numeric id boxed by FinishGetItems.
        /// Example: catId 25, id 7 and page 1 give "25/7-sh_1.html".
        /// </summary>
        string GetSubcategoryUrl(int catId, object subcatName, int pageN)
        {
            if (subcatName as string == Solnolin.CategoryNewest)
                return (s_strSolnolinUrlPrefix + catId + "/nw-nw" + (pageN == 0 ? "" : "_" + pageN) + ".html");
            return (s_strSolnolinUrlPrefix + catId + "/" + subcatName + "-sh" + (pageN == 0 ? "" : "_" + pageN) + ".html");
        }

        public string GetItemUrl(int catId, object subcatName, int itemId, int pageN)
        {
            // Any name but the newest is swapped for its id from DownloadedSubcategories, so the
            // name must be a key there.
            if (subcatName as string == Solnolin.CategoryNewest)
                return (s_strSolnolinUrlPrefix + catId + "/nw-nw/" + itemId + (pageN == 0 ? "" : "_" + pageN) + ".html");
            subcatName = DownloadedSubcategories[subcatName as string];
            return (s_strSolnolinUrlPrefix + catId + "/" + subcatName + "-sh/" + itemId + (pageN == 0 ? "" : "_" + pageN) + ".html");
        }

        /// <summary>
        /// The folder is the id's last two digits parsed as an int, so a leading zero is dropped:
        /// 1205 gives "5/1205_wallpaper110.jpg". Single-digit ids make Substring throw.
        /// </summary>
        public string GetItemThumbnailUrl(int itemId, bool isSmall)
        {
            string iId = itemId.ToString();
            return s_strSolnolinThumbUrlPrefix + int.Parse(iId.Substring(iId.Length - 2)) + "/" + itemId + "_wallpaper" + (isSmall ? 110 : 280) + ".jpg";
        }

        /// <summary>
        /// An unknown name throws. A cached category raises SubcategoriesDownloaded synchronously.
        /// Otherwise an asynchronous request carries catName as its user state, and the handler
        /// reads it back from there.
        /// </summary>
        public void GetSubcategories(string catName)
        {
            if (false == Categories.ContainsKey(catName))
                throw new ArgumentException("catName");
            else
                if (false == Subcategories.ContainsKey(catName))
                {
                    int catID = Categories[catName];
                    string url = GetCategoryUrl(catID, 0);
                    WebClient wc = new WebClient();
                    wc.DownloadStringCompleted += OnSubcategoriesStringLoaded;
                    wc.DownloadStringAsync(new Uri(url), catName);
                }
                else
                {
                    DownloadedSubcategories = Subcategories[catName];
                    if (SubcategoriesDownloaded != null)
                        SubcategoriesDownloaded(this, EventArgs.Empty);
                }
            
        }

        private void OnSubcategoriesStringLoaded(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                ReportError();
                return;
            }

            Dictionary<string, int> tempSubcategories = new Dictionary<string, int>();

            string catName = e.UserState as string;
            string result = e.Result;

            int catID = Categories[catName];
            string url = GetCategoryUrl(catID, 0);
            // Keeps only the site-relative path: catId 25 gives "/g/25/", which marks links into
            // that category.
            string linkBase = url.Replace("http://www.solnolin.com", "").Replace(".html", "") + "/";
            string pattern = "<A[^>]*?HREF\\s*=\\s*[\"']?([^'\" >]+?)[ '\"]?>";

            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);

            MatchCollection mc = re.Matches(result);

            foreach (Match m in mc)
            {
                if (m.Value.IndexOf(linkBase) > -1)
                {
                    // The subcategory name is the text between the end of the anchor tag and the
                    // next "<".
                    int j = result.IndexOf("<", m.Index + m.Length);
                    string sh = result.Substring(m.Index + m.Length, j - (m.Index + m.Length));
                    sh = sh.TrimEnd(new char[] {'\n', '\t'});
                    string link = m.Value.Replace(linkBase, string.Empty);
                    int shId = 0;
                    // After linkBase is removed, the id lies between the first quote and the next
                    // '-': `<a href="/g/25/7-sh.html">` yields "7".
                    j = link.IndexOf('"') + 1;
                    int c = link.IndexOf('-', j);
                    link = link.Substring(j, c - j);
                    if (sh.Length > 0 && int.TryParse(link, out shId))
                    {
                        // A repeated name overwrites the earlier id. SubcatLinks keeps the reverse
                        // link to the category.
                        tempSubcategories[sh] = shId;
                        SubcatLinks[shId] = catID;
                    }
                }
            }
            Subcategories[catName] = tempSubcategories;
            DownloadedSubcategories = Subcategories[catName];
            if (SubcategoriesDownloaded != null)
                SubcategoriesDownloaded(this, EventArgs.Empty);
        }

        /// <summary>
        /// For the four special identifiers, work resumes only on the next SubcategoriesDownloaded
        /// event, so GetItems must be called before GetSubcategories. That cached path raises the
        /// event synchronously. For any other name, DownloadedSubcategories must already contain
        /// subcatName.
        /// </summary>
        public void GetItems(string catName, string subcatName)
        {
            if (false == Categories.ContainsKey(catName))
                throw new ArgumentException("catName");

            catName_ = catName;
            subcatName_ = subcatName;

            switch (subcatName)
            {
                case CategoryNewest:
                case CategoryTopDownloads:
                case CategoryHighestRated:
                case CategoryEditorsPicks:
                    //Continue when subcategories have been downloaded
                    SubcategoriesDownloaded += SubcatDownloaded;
                    return;
                default:
                    break;
            }
            FinishGetItems(catName, subcatName);
        }

        string catName_;
        string subcatName_;

        private void SubcatDownloaded(object sender, EventArgs e)
        {
            // Unsubscribing first makes each deferred GetItems continue only once.
            SubcategoriesDownloaded -= SubcatDownloaded;
            FinishGetItems(catName_, subcatName_);
        }

        /// <summary>
        /// Resets all in-progress state for a new listing. A subcategory id of -1 builds URLs from
        /// the name instead of the id.
        /// </summary>
        private void FinishGetItems(string catName, string subcatName)
        {
            pageCount = -1;
            pageN = 0;
            subcatId_ = DownloadedSubcategories[subcatName];
            catId_ = Categories[catName];
            tempItems = new List<SolnolinItem>();
            wc_ = new WebClient();
            wc_.DownloadStringCompleted += PageDownloaded;
            string url = subcatId_ == -1 ? GetSubcategoryUrl(catId_, subcatName, pageN) : GetSubcategoryUrl(catId_, subcatId_, pageN);
            wc_.DownloadStringAsync(new Uri(url));
        }

        private void PageDownloaded(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                ReportError();
                return;
            }

            string url = subcatId_ == -1 ? GetSubcategoryUrl(catId_, subcatName_, pageN) : GetSubcategoryUrl(catId_, subcatId_, pageN);

            string result = e.Result;

            if (pageCount < 0)
            {
                // Read only on the first page: text "Page 1 of 4." gives pageCount 4.
                int i = result.IndexOf(pageText) + pageText.Length;
                string countStr = result.Substring(i, result.IndexOf('.', i) - i);
                pageCount = int.Parse(countStr);
            }

            // Removes the page suffix so item links match on every page: "/g/25/7-sh_2.html"
            // becomes "/g/25/7-sh/".
            string linkBase = url.Replace("http://www.solnolin.com", "").Replace(".html", "").Replace("_" + pageN, "") + "/";
            string pattern = "<A[^>]*?HREF\\s*=\\s*[\"']?([^'\" >]+?)[ '\"]?>";

            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);

            MatchCollection mc = re.Matches(result);

            foreach (Match m in mc)
            {
                if (m.Value.IndexOf(linkBase) > -1)
                {
                    int j = m.Index + m.Length;
                    int c = result.IndexOf("<", j);
                    string link = m.Value.Replace(linkBase, string.Empty);
                    int shId = 0;
                    // The item id lies between the quote and the next '.': "1205.html" gives 1205.
                    j = link.IndexOf('"') + 1;
                    c = link.IndexOf('.', j);
                    link = link.Substring(j, c - j);
                    if (int.TryParse(link, out shId))
                    {
                        // The 5 skips `alt="`. The description runs up to the closing quote of the
                        // first alt after the anchor.
                        j = result.IndexOf("alt=", m.Index) + 5;
                        c = result.IndexOf('"', j);
                        string desc = result.Substring(j, c - j);
                        desc = desc.TrimEnd(new char[] { '\n', '\t' });

                        if (desc.Length > 0)
                        {
                            // The alt text is expected to start with a &quot;-quoted title. For
                            // "&quot;Sunset&quot; x", j0 is 6 and c0 is 12, so Desc is "Sunset"
                            // and Copy starts at index 19, giving "x".
                            int j0 = "&quot;".Length;
                            int c0 = desc.IndexOf("&quot;", 1);

                            // ItemLinks is updated even when the item is a duplicate; tempItems
                            // keeps only the first occurrence.
                            ItemLinks[shId] = subcatId_;
                            if (!ContainsItem(tempItems, shId))
                            {
                                SolnolinItem temp = new SolnolinItem();
                                temp.Desc = Unescape(desc.Substring(j0, c0 - j0));
                                temp.Copy = Unescape(desc.Substring(j0 + c0 + 1));
                                // j now points just past `alt="`, so the search covers the anchor
                                // up to the alt value.
                                temp.PremiumOnly = result.IndexOf("unlimitedonly", m.Index, j - m.Index) > -1;
                                temp.Id = shId;

                                tempItems.Add(temp);
                            }
                        }

                    }
                }
            }

            // Pages are requested strictly one after another on the same wc_, each from the
            // previous page's completion handler.
            pageN++;
            if (pageN < pageCount)
            {
                url = subcatId_ == -1 ? GetSubcategoryUrl(catId_, subcatName_, pageN) : GetSubcategoryUrl(catId_, subcatId_, pageN);

                try
                {
                    wc_.DownloadStringAsync(new Uri(url));
                }
                catch { }
            }
            else
            {
                CurrentItems = tempItems;
                if (ItemsDownloaded != null)
                    ItemsDownloaded(this, EventArgs.Empty);
            }
        }

        private string Unescape(string txt)
        {
            // &amp; is replaced after the others so that "&amp;lt;" becomes "&lt;" rather than
            // "<".
            return txt.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&").Replace("&copy;","©");
        }

        /// <summary>
        /// Linear scan, so deduplicating a listing costs quadratic time in its item count.
        /// </summary>
        private bool ContainsItem(List<SolnolinItem> items, int itemId)
        {
            foreach (SolnolinItem item in items)
                if (item.Id == itemId)
                    return true;
            return false;
        }

        /// <summary>
        /// Blocks the caller until the request returns, and the response is ignored.
        /// </summary>
        public void Vote(int itemId, int rating)
        {
            string addr = @"http://www.solnolin.com/MessageBoard/MessageBoard.fcgi?sourceid=" + itemId + "&sourcetype=p&vote=" + rating + "&action=quickvote";
            WebClient wc = new WebClient();
            wc.DownloadString(addr);
        }


        /// <summary>
        /// Uses the same two-digit folder rule as thumbnails and opens the page with the system's
        /// default handler.
        /// </summary>
        public void BuyPrint(int itemId)
        {
            string iId = itemId.ToString();
            string link = "http://www.solnolin.com/g/poster/" + int.Parse(iId.Substring(iId.Length - 2)) + "/" + itemId + "_poster.html";
            System.Diagnostics.Process.Start(link);
        }

        /// <summary>
        /// Synchronous, and writes the thumbnail to targetPath.
        /// </summary>
        private void DownloadThumbnail(int itemId, bool isSmall, string targetPath)
        {
            string url = GetItemThumbnailUrl(itemId, isSmall);
            WebClient wc = new WebClient();
            wc.DownloadFile(url, targetPath);
        }


        /// <summary>
        /// Handlers receive EventArgs.Empty, so they cannot tell which operation failed.
        /// </summary>
        private void ReportError()
        {
            if (ErrorOccurred != null)
                ErrorOccurred(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same folder rule as thumbnails. The bytes arrive asynchronously in
        /// wc_DownloadDataCompleted.
        /// </summary>
        public void DownloadImage(int itemId)
        {
            string iId = itemId.ToString();
            string link = int.Parse(iId.Substring(iId.Length - 2)) + "/" + itemId + "_poster2000.jpg";
            WebClient wc = new WebClient();
            wc.DownloadDataCompleted += wc_DownloadDataCompleted;
            wc.DownloadDataAsync(new Uri("http://p.solnolin.com/sym-cache/ProInternalUse/" + link));
        }

        /// <summary>
        /// On success, stores the bytes before raising ImageDownloaded, so handlers can read
        /// DownloadedImage.
        /// </summary>
        private void wc_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                ReportError();
                return;
            }
            DownloadedImage = e.Result;
            if (ImageDownloaded != null)
                ImageDownloaded(this, EventArgs.Empty);
        }
    }
}
