using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Addresses of the maker's site.</summary>
    internal static class SiteLinks
    {
        public const string Site = "https://lanmelio.com";

        /// <summary>https://lanmelio.com/go/PAGE?k=v&amp;k2=v2, URL-encoded.</summary>
        public static string Go(string page, Dictionary<string, string> pairs)
        {
            var sb = new StringBuilder(Site + "/go/" + Uri.EscapeDataString(page));
            char sep = '?';
            if (pairs != null)
                foreach (KeyValuePair<string, string> kv in pairs)
                {
                    sb.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                    sep = '&';
                }
            return sb.ToString();
        }

        public static Dictionary<string, string> P(string key, string value)
        {
            return new Dictionary<string, string> { { key, value } };
        }

        /// <summary>The machine's maker and model, where known.</summary>
        public static Dictionary<string, string> Machine(MachineInfo m)
        {
            var d = new Dictionary<string, string>();
            if (m.Manufacturer != null) d["maker"] = m.Manufacturer;
            if (m.Model != null) d["model"] = m.Model;
            return d;
        }
    }

    internal static class Links
    {
        /// <summary>Opens the address in the browser, or shows it when no browser takes it.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (Exception)
            {
                MessageBox.Show(owner, "No browser could be opened. To visit the page, copy this address into your browser:\n\n" + url,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
