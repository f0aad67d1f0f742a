namespace ItemsControlTest
{
    /// <summary>
    /// Plain data for one web-page tab: link, name, size limits kept as strings, and a visibility
    /// flag.
    /// </summary>
    public class WebPagesTabClass
    {
        public string webPageLink { get; set; }

        public string tabName { get; set; }

        public string maxHeight { get; set; }

        public string maxWidth { get; set; }

        public bool showOrNot { get; set; }
    }
}
