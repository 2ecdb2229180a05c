namespace ManicTime.Client.DocumentTracking
{
    /// <summary>
    /// Maps a document group type to the key of the folder its groups go in.
    /// </summary>
    public static class DocumentFolderKeyMapper
    {
        public static string Get(string groupType)
        {
            switch (groupType)
            {
                case "ManicTime/WebSite":
                    return "ManicTime/WebSites";
                case "ManicTime/File":
                    return "ManicTime/Files";
                default:
                    return null;
            }
        }
    }
}
