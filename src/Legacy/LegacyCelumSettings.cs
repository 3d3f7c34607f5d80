/*
 * Holds the download format IDs for web-ready and converted files, plus an optional root node ID
 * that limits the folder tree the provider shows.
 */
namespace AdaptiveImages.Celum.Legacy
{
    public class LegacyCelumSettings
    {
        public LegacyCelumSettings(int unmodifiedFormatId, int convertedFormatId)
        {
            UnmodifiedFormatId = unmodifiedFormatId;
            ConvertedFormatId = convertedFormatId;
        }

        public int ConvertedFormatId { get; set; }

        public int UnmodifiedFormatId { get; set; }

        public int? RootNodeId{ get; set; }
    }
}
