namespace Ixrodor.Providers.Twitter
{
    public static class TwitterService
    {
        /// <summary>
        /// Shared by the whole program; the preferences file saves it through TwitterSettings.
        /// </summary>
        public static OAuthAccessInfo AccessInfo { get; set; }
    }
}
