using Ixdalin.BIS.SystemInterfaceDataObjects;
using OpcServerFramework;

namespace RemoteSitesConnector
{
    /// <summary>
    /// An OPC item with the remote detector it stands for
    /// </summary>
    public class CombiItemAndDetector
    {
        private ICombiItem _combiItem;
        private string _opcServerClass;

        public CombiItemAndDetector(ICombiItem combiItem, string opcServerClass)
        {
            _combiItem = combiItem;
            _opcServerClass = opcServerClass;
        }

        public ICombiItem CombiItem
        {
            get { return _combiItem; }
        }

        /// <summary>
        /// the remote detector, known once the address is subscribed
        /// </summary>
        public Detector Detector { get; set; }

        public string OpcServerClass
        {
            get { return _opcServerClass; }
        }
    }
}
