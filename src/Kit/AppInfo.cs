namespace LanmeLio.Kit
{
    /// <summary>Who the running program is: set once at start, read by the kit.</summary>
    public static class AppInfo
    {
        // Empty until Init, so a kit call made before it still gets strings, not nulls.
        private static string productName = string.Empty;
        private static string id = string.Empty;
        private static string version = string.Empty;

        /// <summary>The name shown to people, e.g. as every message box's caption.</summary>
        public static string ProductName
        {
            get { return productName; }
        }

        /// <summary>A short stable name: the log folder and the "from" value of site links.</summary>
        public static string Id
        {
            get { return id; }
        }

        /// <summary>The version, sent with site links and written to the log.</summary>
        public static string Version
        {
            get { return version; }
        }

        public static void Init(string productName, string id, string version)
        {
            AppInfo.productName = productName;
            AppInfo.id = id;
            AppInfo.version = version;
        }
    }
}
