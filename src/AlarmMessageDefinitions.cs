/*
 * Holds the one detector type shared by every alarm messages item; it is set once in the
 * constructor and is only read afterwards.
 */
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace RemoteSitesConnector
{
    /// <summary>
    /// Definitions of the alarm messages item
    /// </summary>
    public class AlarmMessageDefinitions
    {
        private IDetectorType _detectorType;

        public AlarmMessageDefinitions(IDetectorType detectorType)
        {
            _detectorType = detectorType;
        }

        public IDetectorType DetectorType
        {
            get { return _detectorType; }
        }
    }
}
