// Stand-in for the Solnolin site (www.solnolin.com and p.solnolin.com), which can't be had here.
// An HTTP server on this machine's loopback that ObnoZo's unchanged Solnolin client reaches as its
// HTTP proxy (http_proxy=http://127.0.0.1:PORT). It serves a small catalogue of its own, in the
// forms the client reads; anything else is 404.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolnolinSite
{
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// Items on one subcategory page.
        /// </summary>
        public const int PageSize = 4;

        /// <summary>
        /// Items in each subcategory: three pages.
        /// </summary>
        public const int ItemsPerSubcategory = 10;

        static readonly string[] s_subcategoryNames = { "Classics", "Portraits", "Panoramas" };

        // The categories by the ids that the client fixes.
        static readonly Dictionary<int, string> s_categories = new Dictionary<int, string>
        {
            { 25, "Animals" }, { 67, "Cats" }, { 59, "Digital Art" }, { 69, "Dogs" }, { 58, "Fine Art" },
            { 66, "Flowers & Gardens" }, { 60, "Holidays" }, { 45, "Military" }, { 33, "Nature Scenes" },
            { 13, "Ocean Life" }, { 61, "People" }, { 56, "Space" }, { 55, "Specialty" }, { 49, "Sports" },
            { 32, "Travel" }, { 42, "Vehicles" }
        };

        readonly TcpListener m_listener;
        readonly Dictionary<int, int> m_votes = new Dictionary<int, int>();

        public Site(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The address to give the client as its HTTP proxy.
        /// </summary>
        public Uri ProxyAddress
        {
            get { return new Uri("http://" + m_listener.LocalEndpoint + "/"); }
        }

        /// <summary>
        /// The subcategory ids of a category, three each: 25 has 251, 252 and 253.
        /// </summary>
        public static IEnumerable<int> Subcategories(int catId)
        {
            for (int k = 1; k <= s_subcategoryNames.Length; k++)
                yield return catId * 10 + k;
        }

        public static string SubcategoryName(int subId)
        {
            return s_categories[subId / 10] + " " + s_subcategoryNames[subId % 10 - 1];
        }

        /// <summary>
        /// The item ids of a subcategory: 251 has 251001 to 251010.
        /// </summary>
        public static IEnumerable<int> Items(int subId)
        {
            for (int n = 1; n <= ItemsPerSubcategory; n++)
                yield return subId * 1000 + n;
        }

        /// <summary>
        /// The newest listing of a category: every item of its subcategories, highest id first.
        /// </summary>
        public static IEnumerable<int> Newest(int catId)
        {
            List<int> items = new List<int>();
            foreach (int subId in Subcategories(catId))
                items.AddRange(Items(subId));
            items.Reverse();
            return items;
        }

        /// <summary>
        /// Every fifth item is for subscribers only; its thumbnail carries the "unlimitedonly" class.
        /// </summary>
        public static bool IsPremium(int itemId)
        {
            return itemId % 5 == 0;
        }

        public static string ItemTitle(int itemId)
        {
            return SubcategoryName(itemId / 1000) + " No. " + itemId % 1000;
        }

        public int Votes(int itemId)
        {
            lock (m_votes)
            {
                int votes;
                m_votes.TryGetValue(itemId, out votes);
                return votes;
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(client));
            }
        }

        void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    string host = null;
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                            host = line.Substring(5).Trim();
                    // As a proxy it is asked for whole addresses; asked directly, the Host header names the site.
                    Uri uri = request.Length > 1 ? new Uri(new Uri("http://" + (host ?? "www.solnolin.com")), request[1]) : null;
                    string type = null;
                    byte[] body = null;
                    try
                    {
                        body = uri == null ? null : Find(uri, out type);
                    }
                    catch (OverflowException)
                    {
                        // An id too long for a number names nothing here.
                    }
                    string status = body == null ? "404 Not Found" : "200 OK";
                    if (body == null)
                    {
                        type = "text/html";
                        body = Encoding.UTF8.GetBytes("<html><body>Not found.</body></html>");
                    }
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type
                        + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
                catch (IOException)
                {
                }
            }
        }

        byte[] Find(Uri uri, out string type)
        {
            type = "text/html";
            string path = uri.AbsolutePath;
            Match m;
            if (uri.Host == "p.solnolin.com")
            {
                type = "image/jpeg";
                m = Regex.Match(path, @"^/ProThumbs/(\d+)/(\d+)_wallpaper(110|280)\.jpg$");
                if (m.Success && IsItemFolder(m.Groups[1].Value, Number(m, 2)))
                    return Picture(Number(m, 2), Number(m, 3));
                m = Regex.Match(path, @"^/sym-cache/ProInternalUse/(\d+)/(\d+)_poster2000\.jpg$");
                if (m.Success && IsItemFolder(m.Groups[1].Value, Number(m, 2)))
                    return Picture(Number(m, 2), 400);
                return null;
            }
            if (uri.Host != "www.solnolin.com")
                return null;
            if (path == "/")
            {
                StringBuilder home = new StringBuilder();
                foreach (KeyValuePair<int, string> cat in s_categories)
                    home.AppendFormat("<a href=\"/g/{0}.html\">{1}</a><br>\n", cat.Key, Escape(cat.Value));
                return Page("Solnolin", home.ToString());
            }
            m = Regex.Match(path, @"^/g/(\d+)\.html$");
            if (m.Success && s_categories.ContainsKey(Number(m, 1)))
            {
                int catId = Number(m, 1);
                StringBuilder links = new StringBuilder();
                foreach (int subId in Subcategories(catId))
                    links.AppendFormat("<a href=\"/g/{0}/{1}-sh.html\">{2}</a><br>\n", catId, subId, Escape(SubcategoryName(subId)));
                return Page(s_categories[catId], links.ToString());
            }
            // A subcategory's listing, or the category's newest listing (nw-nw).
            m = Regex.Match(path, @"^/g/(\d+)/(?:(\d+)-sh|nw-nw)(?:_(\d+))?\.html$");
            if (m.Success && (m.Groups[2].Success ? IsSubcategory(Number(m, 1), Number(m, 2)) : s_categories.ContainsKey(Number(m, 1))))
            {
                int catId = Number(m, 1);
                List<int> listed = new List<int>(m.Groups[2].Success ? Items(Number(m, 2)) : Newest(catId));
                string listing = m.Groups[2].Success ? m.Groups[2].Value + "-sh" : "nw-nw";
                int pageN = m.Groups[3].Success ? Number(m, 3) : 0;
                int pageCount = (listed.Count + PageSize - 1) / PageSize;
                // Page 0 has no suffix, so "_0" is not a page name.
                if ((m.Groups[3].Success && pageN == 0) || pageN >= pageCount)
                    return null;
                StringBuilder items = new StringBuilder();
                items.AppendFormat("<p>Page {0} of {1}.</p>\n", pageN + 1, pageCount);
                int i = 0;
                foreach (int itemId in listed)
                    if (i++ / PageSize == pageN)
                        // Each item is linked twice: its thumbnail, then its title.
                        items.AppendFormat("<a href=\"/g/{0}/{1}/{2}.html\"><img{5} src=\"http://p.solnolin.com/ProThumbs/{3}/{2}_wallpaper110.jpg\" alt=\"&quot;{4}&quot; &copy; Solnolin\"></a>\n"
                            + "<a href=\"/g/{0}/{1}/{2}.html\">{4}</a><br>\n", catId, listing, itemId, itemId % 100, Escape(ItemTitle(itemId)),
                            IsPremium(itemId) ? " class=\"unlimitedonly\"" : "");
                return Page(m.Groups[2].Success ? SubcategoryName(Number(m, 2)) : "Newest in " + s_categories[catId], items.ToString());
            }
            m = Regex.Match(path, @"^/g/(\d+)/(?:(\d+)-sh|nw-nw)/(\d+)\.html$");
            if (m.Success && IsItem(Number(m, 3)) && Number(m, 3) / 10000 == Number(m, 1) && (!m.Groups[2].Success || Number(m, 3) / 1000 == Number(m, 2)))
            {
                int itemId = Number(m, 3);
                return Page(ItemTitle(itemId), string.Format("<img src=\"http://p.solnolin.com/ProThumbs/{0}/{1}_wallpaper280.jpg\" alt=\"{2}\">\n"
                    + "<a href=\"http://p.solnolin.com/sym-cache/ProInternalUse/{0}/{1}_poster2000.jpg\">Download</a>\n"
                    + "<a href=\"/g/poster/{0}/{1}_poster.html\">Buy a print</a>\n", itemId % 100, itemId, Escape(ItemTitle(itemId))));
            }
            m = Regex.Match(path, @"^/g/poster/(\d+)/(\d+)_poster\.html$");
            if (m.Success && IsItemFolder(m.Groups[1].Value, Number(m, 2)))
                return Page("Print of " + ItemTitle(Number(m, 2)), "<p>Prints of this picture come in three sizes.</p>\n");
            if (path == "/MessageBoard/MessageBoard.fcgi")
            {
                Match vote = Regex.Match(uri.Query, @"^\?sourceid=(\d+)&sourcetype=p&vote=(\d+)&action=quickvote$");
                if (!vote.Success || !IsItem(Number(vote, 1)))
                    return null;
                int itemId = Number(vote, 1);
                lock (m_votes)
                    m_votes[itemId] = Votes(itemId) + 1;
                return Page("Vote", "<p>Thank you for voting.</p>\n");
            }
            return null;
        }

        // A group of digits as a number; one too long throws OverflowException, which Answer takes as 404.
        static int Number(Match m, int group)
        {
            return int.Parse(m.Groups[group].Value);
        }

        static bool IsSubcategory(int catId, int subId)
        {
            return s_categories.ContainsKey(catId) && subId / 10 == catId && subId % 10 >= 1 && subId % 10 <= s_subcategoryNames.Length;
        }

        static bool IsItem(int itemId)
        {
            return IsSubcategory(itemId / 10000, itemId / 1000) && itemId % 1000 >= 1 && itemId % 1000 <= ItemsPerSubcategory;
        }

        // The folder is the item id's last two digits read as a number, so "07" is no folder.
        static bool IsItemFolder(string folder, int itemId)
        {
            return IsItem(itemId) && folder == (itemId % 100).ToString();
        }

        static string Escape(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        static byte[] Page(string title, string body)
        {
            return Encoding.UTF8.GetBytes("<html><head><title>" + Escape(title) + "</title></head><body>\n" + body + "</body></html>\n");
        }

        // A small picture of the item: its own colour, in the width asked for, 4:3.
        static byte[] Picture(int itemId, int width)
        {
            using (Bitmap bmp = new Bitmap(width, width * 3 / 4))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream jpeg = new MemoryStream())
            {
                g.Clear(Color.FromArgb(itemId * 37 % 256, itemId * 73 % 256, itemId * 151 % 256));
                g.FillEllipse(Brushes.White, width / 4, width / 8, width / 2, width * 3 / 8);
                bmp.Save(jpeg, ImageFormat.Jpeg);
                return jpeg.ToArray();
            }
        }
    }
}
