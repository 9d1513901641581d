/*
 * Names shared across the connector: the filter file extension and the fixed item names.
 */
namespace RemoteSitesConnector
{
    public static class Definitions
    {
        public const string FilterFileExtension = ".filter";
        public const string ServerErrorItemName = "ServerError";
        public const string AlarmMessagesItemName = "AlarmMessages";
    }
}
