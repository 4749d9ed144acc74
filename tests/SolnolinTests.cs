using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ObnoZo;
using SolnolinSite;
using Xunit;

namespace Tests
{
    // ObnoZo's Solnolin client against the stand-in site: categories, items, errors, links, images and votes.
    public class SolnolinTests
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and ProxyAddress reports the one actually
        /// bound.
        /// </summary>
        static readonly Site s_site = new Site(0);

        public SolnolinTests()
        {
            // Set in the constructor, which xUnit runs before each test, so every WebRequest that
            // has no proxy of its own goes through s_site.
            WebRequest.DefaultWebProxy = new WebProxy(s_site.ProxyAddress);
        }

        static void Wait(Action<EventHandler> subscribe, Action call)
        {
            // The handler is attached before the call, so an event raised at once during the call
            // is not missed; any raise sets done.
            ManualResetEvent done = new ManualResetEvent(false);
            subscribe((s, e) => done.Set());
            call();
            // WaitOne returns false if nothing is raised within 10000 ms, and the test then fails
            // with this message.
            Assert.True(done.WaitOne(10000), "the event was not raised");
        }

        static Solnolin WithSubcategories(string catName)
        {
            Solnolin api = new Solnolin(true);
            Wait(h => api.SubcategoriesDownloaded += h, () => api.GetSubcategories(catName));
            return api;
        }

        // Runs posted work in order on a thread of its own, as a dispatcher does.
        sealed class OneThread : SynchronizationContext
        {
            /// <summary>
            /// Post only queues the work. Send is not overridden, so SynchronizationContext's Send
            /// still runs the callback at once on the caller's thread.
            /// </summary>
            readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();

            public OneThread()
            {
                new Thread(() =>
                {
                    // The worker takes this context as its own, so work posted from inside a
                    // callback comes back to the same queue and stays in order. The queue is never
                    // completed, and the background thread ends with the process.
                    SetSynchronizationContext(this);
                    foreach (Action action in m_queue.GetConsumingEnumerable())
                        action();
                }) { IsBackground = true }.Start();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                m_queue.Add(() => d(state));
            }
        }

        [Fact]
        public void CategoryGivesSubcategoriesAndThenAllItemsOfOne()
        {
            Solnolin api = WithSubcategories("Animals");
            // Category 25's subcategories follow Site's scheme, catId * 10 + 1 to 3, and
            // SubcatLinks maps each one back to its category.
            Assert.Equal(new Dictionary<string, int> { { "Animals Classics", 251 }, { "Animals Portraits", 252 }, { "Animals Panoramas", 253 } },
                api.DownloadedSubcategories);
            Assert.Equal(25, api.SubcatLinks[252]);

            Wait(h => api.ItemsDownloaded += h, () => api.GetItems("Animals", "Animals Portraits"));
            Assert.Equal(Site.Items(252), api.CurrentItems.Select(i => i.Id));
            Assert.Equal("Animals Portraits No. 10", api.CurrentItems[9].Desc);
            Assert.Equal("© Solnolin", api.CurrentItems[9].Copy);
            Assert.Equal(252, api.ItemLinks[252010]);
            // The premium items are the ids divisible by 5, here 252005 and 252010.
            Assert.Equal(Site.Items(252).Where(Site.IsPremium), api.CurrentItems.Where(i => i.PremiumOnly).Select(i => i.Id));
        }

        [Fact]
        public void NewestListingGivesAllItsPagesAndItsOwnItemLinks()
        {
            // The newest listing goes by its name, which stands in DownloadedSubcategories with the id -1.
            Solnolin api = WithSubcategories("Dogs");
            api.DownloadedSubcategories[Solnolin.CategoryNewest] = -1;
            api.GetItems("Dogs", Solnolin.CategoryNewest);
            Wait(h => api.ItemsDownloaded += h, () => api.GetSubcategories("Dogs"));
            // Newest(69) is all 30 items of 691 to 693, highest first, which Site spreads over 8
            // pages of 4, so every page must have been fetched.
            Assert.Equal(Site.Newest(69), api.CurrentItems.Select(i => i.Id));
            string page = api.GetItemUrl(69, Solnolin.CategoryNewest, 692003, 0);
            // The newest listing puts nw-nw where a subcategory puts its id and -sh, and page 0
            // adds no _N suffix.
            Assert.Equal("http://www.solnolin.com/g/69/nw-nw/692003.html", page);
            using (WebClient wc = new WebClient())
                Assert.Contains("Dogs Portraits No. 3", wc.DownloadString(page));
        }

        [Fact]
        public void SecondCategoryGetsEveryItemOfItsSubcategoryOnce()
        {
            // As MainWindow joins the client: each SubcategoriesDownloaded asks for one subcategory's
            // items, and the client's completions run one at a time, as on MainWindow's dispatcher.
            SynchronizationContext.SetSynchronizationContext(new OneThread());
            Solnolin api = new Solnolin(true);
            string catName = null, subcatName = null;
            // The chosen subcategory name is kept so the assert below can look up its id.
            api.SubcategoriesDownloaded += (s, e) => api.GetItems(catName, subcatName = api.DownloadedSubcategories.Keys.Last());
            foreach (string pick in new[] { "Animals", "Flowers & Gardens" })
            {
                catName = pick;
                Wait(h => api.ItemsDownloaded += h, () => api.GetSubcategories(pick));
                // Only that subcategory's 10 items may be present, each once, even for the second
                // category.
                Assert.Equal(Site.Items(api.DownloadedSubcategories[subcatName]), api.CurrentItems.Select(i => i.Id));
                api.Renew();
            }
        }

        [Fact]
        public void SubcategoriesComeFromTheCacheAtOnceTheSecondTime()
        {
            Solnolin api = WithSubcategories("Space");
            Dictionary<string, int> first = api.DownloadedSubcategories;
            Wait(h => api.SubcategoriesDownloaded += h, () => api.GetSubcategories("Cats"));
            int raised = 0;
            api.SubcategoriesDownloaded += (s, e) => raised++;
            // Both categories are cached now, so each call raises SubcategoriesDownloaded before
            // it returns and the count is 2 without waiting; Assert.Same shows the cached
            // dictionary object is given back.
            api.GetSubcategories("Cats");
            api.GetSubcategories("Space");
            Assert.Equal(2, raised);
            Assert.Same(first, api.DownloadedSubcategories);
            // A name that is not a category throws at once instead of raising an event.
            Assert.Throws<ArgumentException>(() => api.GetSubcategories("Nowhere"));
        }

        [Fact]
        public void FailedDownloadRaisesErrorAndKeepsTheItems()
        {
            Solnolin api = WithSubcategories("Travel");
            Wait(h => api.ItemsDownloaded += h, () => api.GetItems("Travel", "Travel Classics"));
            List<SolnolinItem> items = api.CurrentItems;
            // 329 reads as subcategory 9 of category 32, which Site does not have, so its listing
            // is 404.
            api.DownloadedSubcategories["Gone"] = 329;
            Wait(h => api.ErrorOccurred += h, () => api.GetItems("Travel", "Gone"));
            // The failed download leaves the list object from the earlier download in place.
            Assert.Same(items, api.CurrentItems);
        }

        [Fact]
        public void ItemLinksTakeTheSiteForms()
        {
            Solnolin api = WithSubcategories("Dogs");
            // The folder is the id's last two digits as a number: 123407 gives 7 and 691010 gives
            // 10. True asks for the 110 size and false for 280, and these URLs are only built, not
            // fetched.
            Assert.Equal("http://p.solnolin.com/ProThumbs/7/123407_wallpaper110.jpg", api.GetItemThumbnailUrl(123407, true));
            Assert.Equal("http://p.solnolin.com/ProThumbs/10/691010_wallpaper280.jpg", api.GetItemThumbnailUrl(691010, false));
            // Page 2 adds _2 to the item page. With page 0 there is no suffix, and that page is
            // then fetched.
            Assert.Equal("http://www.solnolin.com/g/69/692-sh/692003_2.html", api.GetItemUrl(69, "Dogs Portraits", 692003, 2));
            string page = api.GetItemUrl(69, "Dogs Portraits", 692003, 0);
            using (WebClient wc = new WebClient())
                Assert.Contains("Dogs Portraits No. 3", wc.DownloadString(page));
        }

        [Fact]
        public void DownloadImageDeliversThePicture()
        {
            Solnolin api = new Solnolin(true);
            // Site serves the poster2000 address as a 400 by 300 JPEG, so the size shows the
            // downloaded bytes are that picture.
            Wait(h => api.ImageDownloaded += h, () => api.DownloadImage(251003));
            using (Bitmap bmp = new Bitmap(new MemoryStream(api.DownloadedImage)))
                Assert.Equal(new Size(400, 300), bmp.Size);
            // 251099 is item 99 of a subcategory with 10 items, so Site answers 404 and the client
            // raises ErrorOccurred.
            Wait(h => api.ErrorOccurred += h, () => api.DownloadImage(251099));
        }

        [Fact]
        public void VoteReachesTheSite()
        {
            // 451002 is Military Classics No. 2. Site adds one per vote whatever the value, and no
            // other test votes for it, so s_site shows exactly 1.
            new Solnolin(true).Vote(451002, 5);
            Assert.Equal(1, s_site.Votes(451002));
            // 451099 is not an item, and the 404 comes back from Vote as a WebException.
            Assert.Throws<WebException>(() => new Solnolin(true).Vote(451099, 5));
        }
    }
}
