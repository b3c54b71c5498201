namespace SyncClient.Models
{
    /// <summary>
    /// The store values the remote-set flows pass to the store database's procedures (settings
    /// section ApplicationSettings).
    /// </summary>
    public class ApplicationSettings
    {
        public int StoreId { get; set; }
        public int StoreSetupId { get; set; }
    }
}
