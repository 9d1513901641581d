/*
 * Turns the dotted addresses configured for each OPC server class into a tree of nodes and leaves
 * below one target node, and returns each created item by its qualified name together with its
 * class. An address that is the prefix of another becomes a node. Every other address becomes a
 * leaf whose detector type is looked up in the shared table under the same key rule used when the
 * types were created. GetNode creates missing ancestor nodes recursively and caches them in
 * _nodes, so addresses sharing a prefix share nodes across all classes.
 */
using System.Collections.Generic;
using System.Linq;
using BisBase.Core;
using BisConfigurationProxy;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using OpcServerFramework;

namespace RemoteSitesConnector
{
    /// <summary>
    /// Builds the OPC DA namespace of one remote BIS server from its configured addresses
    /// </summary>
    public class NamespaceBuilder
    {
        private BisConfiguration _bisConfiguration;
        private ICombiNode _targetNode;
        private string _serverName;
        /// <summary>
        /// Detector types of all servers, keyed by class and address value, with the server name in
        /// front where the type depends on the remote's configuration.
        /// </summary>
        private SortedList<string, IDetectorType> _gDetectorTypes;

        /// <summary>
        /// nodes created so far, by their name below the target node
        /// </summary>
        private SortedList<string, ICombiNode> _nodes = new SortedList<string, ICombiNode>();

        public NamespaceBuilder(BisConfiguration bisConfiguration, ICombiNode targetNode, string serverName,
            SortedList<string, IDetectorType> gDetectorTypes)
        {
            _bisConfiguration = bisConfiguration;
            _targetNode = targetNode;
            _serverName = serverName;
            _gDetectorTypes = gDetectorTypes;
        }

        /// <summary>
        /// "A.B.C" becomes the nodes A and A.B and the item C; an address that is the prefix of another one is a node.
        /// </summary>
        /// <returns>the configured addresses by the qualified name of their item</returns>
        public SortedList<string, CombiItemAndDetector> BuildDaNamespace()
        {
            SortedList<string, CombiItemAndDetector> qualifiedNamesToLeaves = new SortedList<string, CombiItemAndDetector>();
            foreach (string opcServerClass in _bisConfiguration.GetOpcServerClasses())
            {
                SortedList<string, string> addresses = _bisConfiguration.GetAddresses(opcServerClass);
                foreach (KeyValuePair<string, string> address in addresses)
                {
                    ICombiItem item;
                    // With the keys A.B and A.B.C, A.B becomes a node and A.B.C a leaf; the
                    // trailing dot keeps a key such as A.BC from turning A.B into a node.
                    if (addresses.Keys.Any(other => other.StartsWith(address.Key + ".")))
                    {
                        item = GetNode(address.Key);
                    }
                    else
                    {
                        // the same key as in ServerRepresentation.CreateDetectorTypes
                        string detkey = opcServerClass + "-" + address.Value;
                        if (ServerRepresentation.DoesDetectorTypeIdDependOnRemoteConfiguration(opcServerClass, address.Value))
                        {
                            detkey = _serverName + "-" + detkey;
                        }
                        IDetectorType detectorType;
                        if (!_gDetectorTypes.TryGetValue(detkey, out detectorType))
                        {
                            BisLogger.Instance.WriteError("{0} | Address '{1}': detector type '{2}' not found !", _serverName, address.Key, detkey);
                            // An address with no known type is logged and skipped, so it gets no
                            // item and no entry in the result.
                            continue;
                        }
                        int lastDot = address.Key.LastIndexOf('.');
                        // A lastDot of -1 puts a top-level address directly under the target node,
                        // and Substring(0) then gives the whole key as the leaf name.
                        ICombiNode parent = lastDot < 0 ? _targetNode : GetNode(address.Key.Substring(0, lastDot));
                        item = parent.CreateNewLeaf(detectorType, address.Key.Substring(lastDot + 1), Hierarchy.Address);
                    }
                    // SortedList.Add throws when the qualified name is already present, so each
                    // item's name must be unique across all classes.
                    qualifiedNamesToLeaves.Add(item.QualifiedName, new CombiItemAndDetector(item, opcServerClass));
                }
            }
            return qualifiedNamesToLeaves;
        }

        private ICombiNode GetNode(string name)
        {
            ICombiNode node;
            if (!_nodes.TryGetValue(name, out node))
            {
                // For A.B.C this asks for A.B, which in turn asks for A; each level is created
                // once and is then served from _nodes.
                int lastDot = name.LastIndexOf('.');
                ICombiNode parent = lastDot < 0 ? _targetNode : GetNode(name.Substring(0, lastDot));
                node = parent.CreateNewNode(name.Substring(lastDot + 1));
                _nodes.Add(name, node);
            }
            return node;
        }
    }
}
