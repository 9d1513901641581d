using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Bis.Core;
using BisClientProxyInterfaces.Authentication;
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using MessagePoolWcfClient;
using OpcServerFramework;
using RemoteSitesConnector;
using RemoteSitesConnector.Configuration;
using Xunit;

namespace RemoteSitesConnector.Tests
{
    /// <summary>
    /// The connector joined as Program joins it, with the shipped example site1 (filter file and remote site).
    /// One class: the tests read the console and the static Shutdown, so they run one after the other.
    /// </summary>
    public class ServerRepresentationTests
    {
        private StringWriter _output = new StringWriter();
        /// <summary>
        /// A null parent and an empty name give this root an empty qualified name, so its children
        /// are named "site1" and not ".site1".
        /// </summary>
        private CombiNode _rootNode = new CombiNode(null, string.Empty);
        /// <summary>
        /// The CmdItem constructor creates ServerError with identifier 0 before anything else,
        /// which is why the expected detector type list starts with "0 ServerError".
        /// </summary>
        private CmdItem _cmdItem = new CmdItem();
        private AeCategory _aeCategory = new AeCategory();
        /// <summary>
        /// The counter is new for each test, so "Node" gets 1 and AlarmMessages gets 2 in the
        /// constructor, and a site's own types start at 3.
        /// </summary>
        private DetectorTypeIdentifiers _detectorTypeIdentifiers = new DetectorTypeIdentifiers();
        /// <summary>
        /// These two lists are passed to every Start of a test, so servers started in one test
        /// share them; the detector type test relies on this for types that site1 and site9 have in
        /// common.
        /// </summary>
        private SortedList<string, IDetectorType> _gDetectorTypes = new SortedList<string, IDetectorType>();
        private SortedList<string, SortedList<string, string>> _generalDetectorsCommands = new SortedList<string, SortedList<string, string>>();
        private MessagePoolClientManager _messagePool = new MessagePoolClientManager();
        private IDetectorType _nodeDetectorType;
        private AlarmMessageDefinitions _alarmMessageDefinitions;

        /// <summary>
        /// Console output and ServerRepresentation.Shutdown are process-wide, so both are reset
        /// here, before any server exists; without this a value left by an earlier test would carry
        /// over.
        /// </summary>
        public ServerRepresentationTests()
        {
            Console.SetOut(_output);
            ServerRepresentation.Shutdown = false;
            _nodeDetectorType = _cmdItem.CreateNewDetectorType(_detectorTypeIdentifiers.GetDetectorType("Node"), "Node");
            _alarmMessageDefinitions = new AlarmMessageDefinitions(_cmdItem.CreateNewDetectorType(
                _detectorTypeIdentifiers.GetDetectorType(Definitions.AlarmMessagesItemName), Definitions.AlarmMessagesItemName));
        }

        /// <summary>
        /// The defaults must match a User element of the remote site file for logon to succeed; the
        /// logon test passes "wrong" to fail it. configFilepath is the folder that holds the
        /// "&lt;server&gt;.filter" file, as FilterFolder builds it.
        /// </summary>
        private ServerRepresentation Start(string serverName, string password = "remote", string configFilepath = ".",
            ICombiNode rootNode = null, bool isSingleServerMode = false)
        {
            ServerRepresentation server = new ServerRepresentation(_messagePool, rootNode ?? _rootNode,
                new BisServer { ServerName = serverName, UserName = "opc", Password = password },
                _alarmMessageDefinitions, isSingleServerMode, configFilepath);
            server.DefaultAeCategory = _aeCategory;
            server.NodeDetectorType = _nodeDetectorType;
            server.CreateDetectorTypes(_cmdItem, _gDetectorTypes, _detectorTypeIdentifiers, _generalDetectorsCommands);
            server.CreateNamespace(_cmdItem);
            server.SetActive();
            return server;
        }

        /// <summary>
        /// behind the licence check: subscribed as after a licensed logon
        /// </summary>
        private ServerRepresentation Subscribed()
        {
            ServerRepresentation server = Start("site1");
            Call(server, "SubscribeProviderAddressesAndAlarms", true);
            _aeCategory.Events.Clear();
            return server;
        }

        private static void Call(ServerRepresentation server, string method, params object[] args)
        {
            // GetMethod finds only non-public instance methods here; any other name gives null and
            // Invoke then throws a NullReferenceException, and an exception inside the method
            // arrives wrapped in a TargetInvocationException.
            typeof(ServerRepresentation).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, args);
        }

        private static CombiItemAndDetector Leaf(ServerRepresentation server, string qualifiedName)
        {
            // The indexer throws KeyNotFoundException for a qualified name the server has no leaf
            // for.
            FieldInfo field = typeof(ServerRepresentation).GetField("_QualifiedNamesToLeaves", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((SortedList<string, CombiItemAndDetector>)field.GetValue(server))[qualifiedName];
        }

        /// <summary>
        /// a filter file for the server in a folder of its own: the given XML, else a copy of site1's
        /// </summary>
        private static string FilterFolder(string serverName, string filterXml = null)
        {
            // Each call gets a folder with a new Guid name, so two servers in one test never read
            // each other's filter file.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, serverName + ".filter"), filterXml == null
                ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "site1.filter"))
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(filterXml)));
            return folder;
        }

        /// <summary>
        /// Walks depth first, each item before its children, and marks nodes with a trailing "/",
        /// e.g. root, site1 node, AlarmMessages leaf gives "site1/", "site1.AlarmMessages". GetLeaf
        /// returns nodes as well as leaves.
        /// </summary>
        private static IEnumerable<string> Names(ICombiNode node)
        {
            for (int i = 0; i < node.NbLeaves; i++)
            {
                ICombiNode child = node.GetLeaf(i) as ICombiNode;
                yield return node.GetLeaf(i).QualifiedName + (child != null ? "/" : "");
                foreach (string name in child != null ? Names(child) : new string[0])
                {
                    yield return name;
                }
            }
        }

        /// <summary>
        /// Only the identifier and the detector's entity identifier are set, so any detector name
        /// or attribute that reaches the pool output was filled in by the server.
        /// </summary>
        private static AlarmMessage Message(uint identifier, string entityIdentifier)
        {
            return new AlarmMessage { Identifier = identifier, AlarmDetector = new Detector { EntityIdentifier = new EntityIdentifier(entityIdentifier) } };
        }

        [Fact]
        public void Start_PublishesTheShippedExampleAndReportsUnlicensed()
        {
            // Console input is an empty reader, so a read during Main ends at once instead of
            // waiting for a user.
            Console.SetIn(new StringReader(string.Empty));
            Assert.Equal(0, Program.Main(new string[0]));
            Assert.Contains("OPC | leaf site1.Building.Floor1.Door.Contact (MLD-site1-Door contact)", _output.ToString());
            Assert.Contains("OPC A&E | site1.ServerError (Address) Unlicensed", _output.ToString());
        }

        [Fact]
        public void FilterFile_MissingLeavesTheServerNotConfigured()
        {
            // No "nosuch.filter" exists in ".", so only the server node, AlarmMessages and
            // ServerError are created, and NotConfigured is the only event, with no logon result
            // after it.
            Start("nosuch");
            Assert.Equal(new[] { "nosuch/", "nosuch.AlarmMessages", "nosuch.ServerError" }, Names(_rootNode));
            Assert.Equal(new[] { "nosuch.ServerError (Address) NotConfigured" }, _aeCategory.Events);
        }

        [Fact]
        public void DetectorTypes_PerClassWithRemoteDependentKeysAndCommands()
        {
            Start("site1");
            Start("site9", configFilepath: FilterFolder("site9"));

            // Identifiers 0 to 2 come from the CmdItem and the constructor, and site1 adds 3 to 6.
            // site9 adds only 7 and 8, for keys that hold its own name; the general detector and
            // intrusion types are reused by key and keep 4 and 5.
            Assert.Equal(new[] { "0 ServerError", "1 Node", "2 AlarmMessages", "3 MLD-site1-Door contact", "4 MLD-General detector",
                "5 MLD-Intrusion", "6 Remote sites-site1-Siren", "7 MLD-site9-Door contact", "8 Remote sites-site9-Siren" },
                _cmdItem.DetectorTypes.Select(type => type.Identifier + " " + type.Name));

            // shared by both servers, its commands inserted once; Block takes the general detector's CommandXml
            DetectorType intrusion = (DetectorType)_gDetectorTypes["OPCMld-DiskArz_764.Einbruch"];
            // Two commands, not four, show that the shared type received its commands once. Each
            // name gains the "OPCMld." prefix and each display name gains "(MLD)", and
            // RemoteOpcServerClass is added to the XML.
            Assert.Equal(new[] { "OPCMld.Block|Block (MLD)|<Command Action=\"Block\" Mode=\"General\" RemoteOpcServerClass=\"OPCMld\" />",
                "OPCMld.Unblock|Unblock (MLD)|<Command Action=\"Unblock\" RemoteOpcServerClass=\"OPCMld\" />" },
                intrusion.Commands.Select(command => command.Name + "|" + command.DisplayName + "|" + command.CommandXml));

            // a copy from a remote connector keeps its RemoteOpcServerClass
            ICommandDefinition silence = ((DetectorType)_gDetectorTypes["site1-OPCRemoteSitesConnector-Siren"]).GetCommand("OPCRemoteSitesConnector.Silence");
            // The Silence command already carries RemoteOpcServerClass="OPCMld", so
            // CommandConverter.IsCommandCopy treats it as a copy. The value stays OPCMld although
            // the command's name holds OPCRemoteSitesConnector, and the display name gains the
            // site and the class display name.
            Assert.Equal("Silence (site1-Remote sites)|<Command Action=\"Silence\" RemoteOpcServerClass=\"OPCMld\" />",
                silence.DisplayName + "|" + silence.CommandXml);
        }

        [Fact]
        public void Namespace_ServerNodeOrRootWithItemsNodesAndLeaves()
        {
            Start("site1");
            // Address B names a detector type that the filter does not define, so only A appears
            // under site9.
            Start("site9", configFilepath: FilterFolder("site9", "<BisConfiguration><OpcServer Class=\"C\"><DetectorType Id=\"T\" Name=\"t\" />"
                + "<Address Name=\"A\" DetectorType=\"T\" /><Address Name=\"B\" DetectorType=\"Unknown\" /></OpcServer></BisConfiguration>"));
            CombiNode singleServerRoot = new CombiNode(null, string.Empty);
            // Single-server mode on a root of its own adds no server node, so the names lose the
            // "site1." prefix, while AlarmMessages and ServerError still appear at the top level.
            Start("site1", rootNode: singleServerRoot, isSingleServerMode: true);

            string[] site1 = { "site1/", "site1.AlarmMessages", "site1.ServerError", "site1.Building/", "site1.Building.Floor1/",
                "site1.Building.Floor1.Door/", "site1.Building.Floor1.Door.Contact", "site1.Building.Floor1.Gate",
                "site1.Building.Floor1.Window", "site1.Remote/", "site1.Remote.Siren" };
            // The single-server site1 went to its own root, so _rootNode holds only the first
            // site1 and site9.
            Assert.Equal(site1.Concat(new[] { "site9/", "site9.AlarmMessages", "site9.ServerError", "site9.A" }), Names(_rootNode));
            Assert.Equal(site1.Skip(1).Select(name => name.Substring("site1.".Length)), Names(singleServerRoot));
        }

        [Fact]
        public void Logon_ReportsUnlicensedWrongPasswordAndUnreachableOnServerError()
        {
            Start("site1");
            Start("site1", password: "wrong");
            Start("site9", configFilepath: FilterFolder("site9"));
            Assert.Equal(new[] { "site1.ServerError (Address) Unlicensed", "site1.ServerError (Address) LogonTimeout",
                "site9.ServerError (Address) ConnectionError" }, _aeCategory.Events);
        }

        [Fact]
        public void Subscription_FiresLineConditionsInvalidAndUnknownAddressesAndNodes()
        {
            ServerRepresentation server = Start("site1");
            _aeCategory.Events.Clear();
            Call(server, "SubscribeProviderAddressesAndAlarms", true);

            // Numbers stand where BisState has no name for the value: 7 is the Siren's line
            // condition, and 1000 and 1001 are LineStates.QaInvalidDetector and
            // EdIdentifierIsNotConfigured. The test name ties these two to an invalid address and
            // an unknown address.
            Assert.Equal(new[] { "site1.Remote.Siren (Address) 7", "site1.Building.Floor1.Window (Address) 1000",
                "site1.Building.Floor1.Door.Contact (Address) Ok", "site1.Building.Floor1.Door (Node) Ok",
                "site1.Building.Floor1 (Address) Ok", "site1.Building.Floor1.Gate (Address) 1001" }, _aeCategory.Events);
            Assert.True(server.SubscriptionCompleted);
            Assert.Contains("site1 | End-Subscribe Provider Alarms", _output.ToString());
        }

        [Fact]
        public void LineConditionNotification_ReachesTheItemOfItsEntityIdentifier()
        {
            ServerRepresentation server = Subscribed();
            Call(server, "OnBisLineConditionChangeNotification", new[] {
                new LineConditionChangeNotification { Identifier = "1.1.2.2", NewLineCondition = 7 },
                new LineConditionChangeNotification { Identifier = "9.9.9.9", NewLineCondition = 7 } }, 0);
            Assert.Equal(new[] { "site1.Building.Floor1.Door.Contact (Address) 7" }, _aeCategory.Events);
        }

        [Fact]
        public void ConnectionLoss_FailsAlarmedLeavesAndDropsTheRemotesMessages()
        {
            ServerRepresentation server = Subscribed();
            // One message from the remote before the loss, so the pool has exactly one message to
            // drop.
            server.OnAlarmMessageStateChanged(EAlarmMessageState.New, EAlarmMessageState.New, Message(1, "1.1.2.2"), DateTime.Now, "operator", "");

            Call(server, "OnConnectionState", ConnectionState.LogOff);
            // Every leaf, taken in order of qualified name, and then ServerError get
            // ConnectionError; the node items get no event.
            Assert.Equal(new[] { "site1.Building.Floor1.Door.Contact (Address) ConnectionError", "site1.Building.Floor1.Gate (Address) ConnectionError",
                "site1.Building.Floor1.Window (Address) ConnectionError", "site1.Remote.Siren (Address) ConnectionError",
                "site1.ServerError (Address) ConnectionError" }, _aeCategory.Events);
            Assert.Contains("MessagePool | site1 | 1 message(s) dropped", _output.ToString());

            // connected again: the licence is checked again
            Call(server, "OnConnectionState", ConnectionState.Connected);
            Assert.Equal("site1.ServerError (Address) Unlicensed", _aeCategory.Events.Last());
        }

        [Fact]
        public void ExecuteCommand_ReachesTheRemoteOrFails()
        {
            ServerRepresentation server = Subscribed();
            // A factory gives each call a new value, because
            // CommandConverter.RestoreValueForExecution rewrites the CommandXml of the object it
            // is given.
            Func<CommandValue> block = () => new CommandValue { Name = "OPCMld.Block", CommandXml = "<Command Action=\"Block\" RemoteOpcServerClass=\"OPCMld\" />" };

            Assert.True(server.ExecuteCommand(Leaf(server, "site1.Building.Floor1.Door.Contact").CombiItem, block()));
            // The remote receives the name without its "OPCMld." prefix, the detector's full name
            // without "site1.", and the XML with RemoteOpcServerClass removed.
            Assert.Contains("site1 | remote executes 'Block' on 'Building.Floor1.Door.Contact' (OPCMld): <Command Action=\"Block\" />", _output.ToString());

            // Child 1 of the site1 node is ServerError, as Names lists it, and a command on that
            // item gives false.
            Assert.False(server.ExecuteCommand(((ICombiNode)_rootNode.GetLeaf(0)).GetLeaf(1), block()));
            CombiItemAndDetector gate = Leaf(server, "site1.Building.Floor1.Gate");
            Assert.False(server.ExecuteCommand(gate.CombiItem, block()));
            gate.Detector = new Detector { FullName = "Building.Floor1.Gate" };
            Assert.False(server.ExecuteCommand(gate.CombiItem, block()));
        }

        [Fact]
        public void AlarmMessages_ReachThePoolUnderTheRemoteSystem()
        {
            ServerRepresentation server = Subscribed();
            server.OnAlarmMessageStateChanged(EAlarmMessageState.New, EAlarmMessageState.New, Message(7, "1.1.2.2"), DateTime.Now, "operator", "");
            // The "OPC" user passed here reaches the pool as __THIS_CONSUMER__.
            server.OnAlarmMessageStateChanged(EAlarmMessageState.New, EAlarmMessageState.Accepted, Message(7, "1.1.2.2"), DateTime.Now, "OPC", "");
            // Delete uses a different entity identifier but still removes message 7, so the
            // deletion follows the identifier.
            server.OnAlarmMessageStateChanged(EAlarmMessageState.Accepted, EAlarmMessageState.Deleted, Message(7, "5.5.5.5"), DateTime.Now, "operator", "");
            // An entity identifier that matches no item yields no pool line.
            server.OnAlarmMessageStateChanged(EAlarmMessageState.New, EAlarmMessageState.New, Message(8, "9.9.9.9"), DateTime.Now, "operator", "");

            // The detector name and the "5042=site1" attribute were added by the server, since
            // Message sets neither.
            Assert.Equal(new[] { "MessagePool | site1 | 7 | New by operator | site1.Building.Floor1.Door.Contact | 5042=site1",
                "MessagePool | site1 | 7 | Accepted by __THIS_CONSUMER__ | site1.Building.Floor1.Door.Contact | 5042=site1",
                "MessagePool | site1 | 7 | deleted" },
                _output.ToString().Split(Environment.NewLine).Where(line => line.StartsWith("MessagePool")));
        }
    }
}
