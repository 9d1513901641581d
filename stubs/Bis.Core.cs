// Stand-in for the BIS core library (Bis.Core): the states that the connector reports.
namespace Bis.Core
{
    public enum BisState : uint
    {
        Ok,
        Shutdown,
        NotConfigured,
        ConnectionError,
        LogonTimeout,
        Unlicensed
    }

    public enum LineStates : uint
    {
        QaInvalidDetector = 1000,
        EdIdentifierIsNotConfigured = 1001
    }
}
