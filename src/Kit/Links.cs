using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Opens web pages in the user's browser.</summary>
    public static class Links
    {
        /// <summary>Opens url in the browser; when that fails, a message box says so.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                // The browser's process is not needed, so its handle is released at once
                // (Process.Start may return null here, which using allows).
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
                {
                }
            }
            catch (Win32Exception ex)
            {
                Fail(owner, url, ex);
            }
            catch (InvalidOperationException ex)
            {
                Fail(owner, url, ex);
            }
            catch (FileNotFoundException ex)
            {
                // Mono, when no browser or opener is installed.
                Fail(owner, url, ex);
            }
        }

        private static void Fail(IWin32Window owner, string url, Exception ex)
        {
            MessageBox.Show(owner, "Could not open the page.\n\n" + url + "\n\n" + ex.Message,
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Addresses of pages on the maker's site.</summary>
    public static class SiteLinks
    {
        private const string Root = "https://lanmelio.com";

        /// <summary>Name, value, name, value… as a query string, each part escaped.</summary>
        public static string P(params string[] pairs)
        {
            var query = new StringBuilder();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                if (i > 0)
                    query.Append('&');
                query.Append(Uri.EscapeDataString(pairs[i] ?? string.Empty)).Append('=')
                    .Append(Uri.EscapeDataString(pairs[i + 1] ?? string.Empty));
            }
            return query.ToString();
        }

        /// <summary>
        /// The site's redirect for a kind of page (e.g. "guide"), with the query from P, then
        /// which app and version sent the user.
        /// </summary>
        public static string Go(string kind, string query)
        {
            string from = P("from", AppInfo.Id, "v", AppInfo.Version);
            string all = string.IsNullOrEmpty(query) ? from : query + "&" + from;
            return Root + "/go/" + Uri.EscapeDataString(kind ?? string.Empty) + "?" + all;
        }

        /// <summary>A page of the site by its path (e.g. "/wifi-analyzer"), marked as sent from this app.</summary>
        public static string Page(string path)
        {
            return Root + path + "?" + P("from", AppInfo.Id);
        }
    }
}
