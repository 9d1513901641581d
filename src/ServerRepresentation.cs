/*
 * Links one remote BIS server to the local OPC server. It loads that server's stored
 * configuration, creates shared detector types and their commands, and builds the item namespace.
 * It then logs on and subscribes the configured addresses in blocks, so line condition changes
 * fire OPC A&E events on the matching leaves. Qualified names map to entries in
 * _QualifiedNamesToLeaves, filled by CreateNamespace. Entity identifiers map to the same entries
 * in _EntityIdentifiersToLeaves, filled during subscription and read by the callbacks. Calls are
 * expected in the order constructor, CreateDetectorTypes, CreateNamespace, SetActive, and alarm
 * callbacks are rewritten to local names before going to an AlarmMessageForwarder.
 */
using System;
using RemoteSitesConnector.Configuration;
using OpcServerFramework;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using BisClientProxyWcfClient;
using BisConfigurationProxy;
using IDetectorType = Ixdalin.BIS.CommonRequirementsInterfaces.IDetectorType;
using EntityIdentifier = Ixdalin.BIS.SystemInterfaceDataObjects.EntityIdentifier;
using System.Linq;
using BisClientProxyInterfaces.Entities;
using BisClientProxyInterfaces.Authentication;
using System.Reflection;
using System.ServiceModel;
using MessagePoolWcfClient;
using Bis.Core;
using BisBase.Core;

namespace RemoteSitesConnector
{
    /// <summary>
    /// One instance exists per configured BIS server. StartAlarmsHandling registers it with the
    /// client proxy as the alarm message callback target, so the IAlarmMessageWcfCallbacks members
    /// at the end run on proxy callbacks.
    /// </summary>
    public class ServerRepresentation : IAlarmMessageWcfCallbacks
    {
        #region variables declaration part
        /// <summary>
        /// Proxy client for the remote server, created in the constructor from the unmodified
        /// server name. It is used for logon, connection state, detector subscription, command
        /// execution and alarm subscription, and it is disposed in Stop.
        /// </summary>
        private BisClientProxyClientManager _clientProxyWcf;

        /// <summary>
        /// Stays null when the configuration file is missing or cannot be read. CreateDetectorTypes
        /// then does nothing, CreateNamespace only creates the alarm and error items, and SetActive
        /// reports NotConfigured instead of logging on.
        /// </summary>
        private BisConfiguration _bisConfiguration = null;

        #region shutdown
        /// <summary>
        /// Static, so one Shutdown = true stops the subscription loops and silences subscription
        /// error logs in every instance. Methods in this class read the field directly; only the
        /// Shutdown property takes the lock.
        /// </summary>
        private static bool _Shutdown = false;
        /// <summary>
        /// Lock object used only by the Shutdown property.
        /// </summary>
        private static object _ShutdownLock = new object();

        #endregion

        /// <summary>
        /// Node under which the namespace is built. In multi-server mode CreateNamespace adds a
        /// child node named after the server below it.
        /// </summary>
        private ICombiNode _rootNode = null;
        /// <summary>
        /// Category used to prepare every A&amp;E event in this class. FireEvent and FireNodeEvent
        /// send nothing while it is null.
        /// </summary>
        private IAeCategory _defaultAeCategory = null;
        /// <summary>
        /// Enthaelt die bisher schon zugeordneten Detektortypen auf dem OPC-Server (der gemeinsam fuer alle IP-Adressen von BIS-Servern genutzt wird)
        /// Es handelt sich immer um den ersten Anteil des Items-Namespace
        /// Beispiel: [DiskArz_764-Allgemeiner Einbruchmelder, Einbruch]-[Detektortyp zu diesem Detektortyp]
        /// </summary>
        private SortedList<string, IDetectorType> _gDetectorTypes = null;

        /// <summary>
        /// der Objekt-Listener, der die Alarmmeldungen weiterleitet (und auch empfaengt)
        /// </summary>
        private AlarmMessageForwarder _alarmMessageForwarder = null;

        /// <summary>
        /// the complete subscription is done - useful to know if the OPC client has to read 
        /// some addresses to get accurate value after a connection state change
        /// </summary>
        private bool _SubscriptionCompleted = false;
        /// <summary>
        /// Reset to false at the start of each SubscribeProviderAddressesAndAlarms run and set true
        /// once all blocks were subscribed without cancel or shutdown. While it is false,
        /// HandleNotification queues notifications it cannot yet map instead of dropping them.
        /// </summary>
        public bool SubscriptionCompleted
        {
            get { return _SubscriptionCompleted; }
        }

        /// <summary>
        /// true if the only configured computer is the local computer. Otherwise the server name is
        /// added before the item's qualified name
        /// </summary>
        private bool _IsSingleServerMode = false;

        /// <summary>
        /// Damit unterstuetzt werden kann, dass der Knoten und das Error-Item ebenfalls Alarm ausloesen koennen
        /// </summary>
        private IDetectorType _NodeDetectorType = null;
        
        /// <summary>
        /// Item for the failure states
        /// </summary>
        private ICombiLeaf _ConnectionStateItem = null;

        /// <summary>
        /// current connection state
        /// </summary>
        private BisState _ConnectionState = BisState.Shutdown;
        #endregion

        #region accessors part

        /// <summary>
        /// Must be set before any events are expected, because FireEvent and FireNodeEvent check it
        /// before firing.
        /// </summary>
        public IAeCategory DefaultAeCategory
        {
            get
            {
                return _defaultAeCategory;
            }
            set { _defaultAeCategory = value; }
        }

        /// <summary>
        /// Returns the sanitized name with dots replaced by underscores, not the name used to reach
        /// the server.
        /// </summary>
        public string ServerName
        {
            get { return _serverName; }
        }

        /// <summary>
        /// Forwarder created in the constructor. It receives the alarm callbacks after this class
        /// has rewritten them.
        /// </summary>
        public AlarmMessageForwarder AlarmMessageForwarder
        {
            get { return _alarmMessageForwarder; }
        }

        /// <summary>
        /// Write-only property. FireNodeEvent passes this type when it fires events for node items,
        /// and the type stays null unless set here.
        /// </summary>
        public IDetectorType NodeDetectorType
        {
            set { _NodeDetectorType = value; }
        }

        #endregion

        #region private fields
        /// <summary>
        /// QualifiedNames to Leaves
        /// complete qualified names are used as key, they are prefixed by the BIS computer name for 
        /// multiple BIS server mode (the prefix is empty otherwise)
        /// </summary>
        private SortedList<string, CombiItemAndDetector> _QualifiedNamesToLeaves = new SortedList<string, CombiItemAndDetector>();

        /// <summary>
        /// EntityIdentifierToLeaves
        /// </summary>
        private SortedList<EntityIdentifier, CombiItemAndDetector> _EntityIdentifiersToLeaves = 
            new SortedList<EntityIdentifier, CombiItemAndDetector>();

        /// <summary>
        /// Server name with '.' replaced by '_'; for example 'host.site' becomes 'host_site'. It is
        /// used for the node name, the multi-server prefix, detector type keys and log lines.
        /// </summary>
        private string _serverName = "";
        /// <summary>
        /// Name exactly as configured in BisServer. It creates the proxy client, locates the
        /// configuration file and becomes the remote system name attribute in forwarded alarm
        /// messages.
        /// </summary>
        private string _OriginalServerName = "";
        private string _userName = "";
        private string _password = "";

        /// <summary>
        /// Empty in single-server mode, otherwise _serverName plus '.', for example 'host_site.'.
        /// It is prepended to BIS detector names to form qualified names and stripped again with
        /// Substring before calling the server.
        /// </summary>
        private string _ServerNamePrefix = string.Empty;

        /// <summary>
        /// received line condition change notification are stored in this list until the subscription is done
        /// </summary>
        private List<LineConditionChangeNotification> _WaitingNotification = 
            new List<LineConditionChangeNotification>();

        /// <summary>
        /// Check the notification sequence
        /// </summary>
        private int _LastReceivedNotificationNb = -1;
        #endregion

        #region constructors
        /// <summary>
        /// Creates new server representation.
        /// </summary>
        /// <param name="manager">to be used with message pool</param>
        /// <param name="rootNode">Das Namespace bekommen wir zugewiesen.</param>
        /// <param name="bsi">Enthaelt Verweis auf den BIS-Server und den Login-Namen.</param>
        public ServerRepresentation(MessagePoolClientManager manager, ICombiNode rootNode, BisServer bsi,
            AlarmMessageDefinitions alarmMessageDefinitions, bool isSingleServerMode, string configFilepath)
        {
            this._rootNode = rootNode;
            _OriginalServerName = bsi.ServerName;
            _serverName = bsi.ServerName.Replace('.', '_');
            _userName = bsi.UserName;
            _password = bsi.Password;

            // The forwarder shares this proxy client and receives both the sanitized and the
            // original name.
            _clientProxyWcf = new BisClientProxyClientManager(_OriginalServerName);
            _alarmMessageForwarder = new AlarmMessageForwarder(manager, alarmMessageDefinitions, _clientProxyWcf, _serverName, _OriginalServerName);

            _IsSingleServerMode = isSingleServerMode;

            // Single-server mode leaves the prefix empty, so qualified names are the BIS names
            // themselves.
            if (!_IsSingleServerMode)
            {
                _ServerNamePrefix = _serverName + ".";
            }

            System.IO.FileInfo assemblyFileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);

            //BIS-Server-Konfiguration auslesen
            String serverpartialpath = _OriginalServerName.Replace(":", "");
            // The path is the assembly directory, then configFilepath, then the original server
            // name without ':' plus Definitions.FilterFileExtension. For example, 'name:1' gives
            // 'name1' followed by that extension.
            FileInfo fileInfo = new FileInfo(System.IO.Path.Combine(assemblyFileInfo.DirectoryName, configFilepath, serverpartialpath + Definitions.FilterFileExtension));
            String filepath = System.IO.Path.Combine(fileInfo.DirectoryName, fileInfo.Name);

            try
            {
                if (System.IO.File.Exists(filepath))
                {
                    BisLogger.Instance.WriteNormal("{0} | Configuration file '{1} found !", _serverName, filepath);
                    using (StreamReader sr = new StreamReader(filepath))
                    {
                        string encodedXml = sr.ReadToEnd();
                        // The file text is passed through Crytographer().Decrypt, and the result
                        // must be XML text; otherwise LoadXml throws and the catch below logs the
                        // error.
                        string decodedXml = new Crytographer().Decrypt(encodedXml);

                        // Read string into XML document
                        XmlDocument xml = new XmlDocument();
                        xml.LoadXml(decodedXml);

                        _bisConfiguration = new BisConfiguration(xml);
                    }
                }
                else
                {
                    // A missing file is only logged. The instance still works but stays
                    // unconfigured.
                    BisLogger.Instance.WriteError("{0} | Configuration file '{1} 'not found !", _serverName, filepath);
                }
            }
            catch (Exception xcpt)
            {
                // Any read, decrypt or parse failure is logged and swallowed, so the constructor
                // does not throw for configuration problems and _bisConfiguration stays null.
                BisLogger.Instance.WriteError("{0} | Error loading configuration file '{1}' : '{2}'", _serverName, filepath, xcpt.Message);
            }
        }

        public void StartAlarmsHandling()
        {
            AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _serverName, null, "SrvrRepresentation",
                "Subscribe for alarm messages", null);
                
            try
            {
                // Transaction ids held by the forwarder's accept transactions are cleared before
                // subscribing, so a new subscription starts without ids from an earlier one.
                _alarmMessageForwarder.AcceptTransactions.ClearTransactionIdsForIdentifiers();
                // Registers this instance as the receiver of the IAlarmMessageWcfCallbacks methods
                // below.
                _clientProxyWcf.SubscribeAlarmMessages(this);

                BisLogger.Instance.WriteNormal("{0} | End-Subscribe Provider Alarms", _serverName);
            }
            catch (Exception xcpt)
            {
                // Failures during shutdown are not logged. Otherwise the error is logged, and this
                // method makes no retry.
                if (!_Shutdown)
                {
                    BisLogger.Instance.WriteError("{0} | Alarm messages not subscribed! | Exception: {1} !", _serverName, xcpt.Message);
                    BisLogger.Instance.WriteNormal(xcpt.ToString());
                }
            }
        }

        /// <summary>
        /// Decides whether a detector type id is prefixed with this server's name in its key and
        /// display name. It returns true for the 'OPCRemoteSitesConnector' class and for ids
        /// starting with 'MldTypID_', and false otherwise. For example, class 'A' with id
        /// 'MldTypID_3' gives true, and class 'A' with id 'T3' gives false.
        /// </summary>
        public static bool DoesDetectorTypeIdDependOnRemoteConfiguration(string opcServerClass, string detectorTypeId)
        {
            // Always add the BIS computer name for detector types defined by OPC Remote connector
            // or having an ID that is not from MLD OPC server
            // because in this case ID depends on MLD configuration and can be the same both on MLD and on OPC Remote connector
            bool doesIdContainRemoteConfiguration = false;
            if (opcServerClass == "OPCRemoteSitesConnector")
            {
                doesIdContainRemoteConfiguration = true;
            }
            else if (detectorTypeId.StartsWith("MldTypID_"))
            {
                doesIdContainRemoteConfiguration = true;
            }

            return doesIdContainRemoteConfiguration;
        }
        /// <summary>
        /// Creates, on the shared command item, the detector types of each OPC server class in this
        /// server's configuration, reusing types already in gDetectorTypes, and adds this server's
        /// commands to them. gDetectorTypes and generalDetectorsCommandsForOpcServersClasses are
        /// passed in by the caller, so entries added for one server are found by a later call with
        /// the same lists. Does nothing when no configuration was loaded.
        /// </summary>
        public void CreateDetectorTypes(ICmdItem cmdItem,
                    SortedList<string, IDetectorType> gDetectorTypes,
                    DetectorTypeIdentifiers detectortypesidentifiers,
                    SortedList<string, SortedList<string, string>> generalDetectorsCommandsForOpcServersClasses)
        {
            if (null != _bisConfiguration)
            {
                // Kept for CreateNamespace, which passes it to NamespaceBuilder. When the
                // configuration is null this line is skipped, and _gDetectorTypes stays null.
                _gDetectorTypes = gDetectorTypes;

                // get opc server classes
                string[] opcServerClasses = _bisConfiguration.GetOpcServerClasses();

                // for each opc server class:
                foreach (string opcServerClass in opcServerClasses)
                {
                    // < get opc server display name (for tree display matters)
                    string opcServerDisplayName = _bisConfiguration.GetOpcServerDisplayNameFromOpcServerClass(opcServerClass);

                    // if not found then opcserverclass will be taken as default name
                    if (string.IsNullOrEmpty(opcServerDisplayName))
                    {
                        opcServerDisplayName = opcServerClass;
                    }
                    // > get opc server display name

					// < Handle special commands from general detector
                    IDetectorType[] detectortypesforallservers = _bisConfiguration.GetDetectorTypes(opcServerClass);
                    SortedList<string, string> generalDetectorCommands = null;
                    // General detector commands are computed once per OPC server class and cached
                    // in the shared list. A later call with the same class and list reuses the set
                    // computed from the first server that had that class.
                    if (!generalDetectorsCommandsForOpcServersClasses.TryGetValue(opcServerClass, out generalDetectorCommands))
                    {
                        generalDetectorCommands = GetCommandsFromGeneralDetector(opcServerClass, detectortypesforallservers);
                        generalDetectorsCommandsForOpcServersClasses.Add(opcServerClass, generalDetectorCommands);
                    }
					// > Handle special commands from general detector

                    foreach (IDetectorType d in detectortypesforallservers)
                    {
                        // Check if the ID contains Remote Configuration Data
                        bool doesDetectorTypeIdDependOnRemoteConfiguration = DoesDetectorTypeIdDependOnRemoteConfiguration(opcServerClass, d.Identifier);

                        // < Detektortyp auf OPC-Server anlegen, fall noetig
                        string detkey;
                        // Key examples: class 'C' with id 'T' gives 'C-T'. When the id depends on
                        // remote configuration and the server is 'host_site', the key is
                        // 'host_site-C-T', so each server gets its own type.
                        if (!doesDetectorTypeIdDependOnRemoteConfiguration)
                        {
                            detkey = opcServerClass + "-" + d.Identifier;
                        }
                        else
                        {
                            detkey = _serverName + "-" + opcServerClass + "-" + d.Identifier;
                        }
                        IDetectorType detectortypeforallservers = null;
                        if (!_gDetectorTypes.TryGetValue(detkey, out detectortypeforallservers))
                        {
                            // Detectortyp existiert noch nicht -> auf dem OPC-Server anlegen

                            // Konstruiere den Detektortyp-Namen (der Displayanteil des Namesraums)
                            string detName;
                            // The display name follows the same rule. With class display 'Disp'
                            // and type name 'Door' it is 'Disp-host_site-Door' or 'Disp-Door';
                            // Disp falls back to the class when no display name is configured.
                            if (doesDetectorTypeIdDependOnRemoteConfiguration)
                            {
                                detName = opcServerDisplayName + "-" + _serverName + "-" + d.Name;
                            }
                            else
                            {
                                detName = opcServerDisplayName + "-" + d.Name;
                            }
                            // Detektortyp anlegen
                            int detectorTypeIdentifier = detectortypesidentifiers.GetDetectorType(detkey);
                            try
                            {
                                detectortypeforallservers = cmdItem.CreateNewDetectorType(detectorTypeIdentifier, detName);
                                _gDetectorTypes.Add(detkey, detectortypeforallservers);
                            }
                            catch (Exception xcpt)
                            {
                                // When creation fails, the type is not added and
                                // detectortypeforallservers stays null, so no commands are added
                                // for this detector type below.
                                BisLogger.Instance.WriteError("{0} | Error creating detector type '{1}': {2}", _serverName, detName, xcpt.Message);
                                BisLogger.Instance.WriteNormal(xcpt.ToString());
                            }
                        }
                        // > Detektortyp auf OPC-Server anlegen, fall noetig

                        // < Aktuellen Detektortyp f√ºr den aktuellen BIS-Server ermitteln
                        if (null != detectortypeforallservers)
                        {
                            // Besonderheit: Kommandos hier hinzufuegen, wenn dieser Detektortyp noch nicht angelegt war.
                            ICommandDefinition[] commands = _bisConfiguration.ExtractCommands(d.Identifier);

                            // Commands come from this server's configuration for the detector's
                            // own id; a null result adds nothing.
                            if (null != commands)
                            {
                                foreach (ICommandDefinition commanddefinition in commands)
                                {
                                    // check if a special CommandXml is defined for this command (from general detector)
                                    if (generalDetectorCommands.ContainsKey(commanddefinition.Name))
                                    {
                                        // A general detector command with the same name replaces
                                        // this command's CommandXml before the command is renamed.
                                        commanddefinition.CommandXml = generalDetectorCommands[commanddefinition.Name];
                                    }
                                    // The name becomes 'Class.Command'. ExecuteCommand later
                                    // strips the class and the dot again with
                                    // Substring(OpcServerClass.Length + 1).
                                    commanddefinition.Name = opcServerClass + "." + commanddefinition.Name;
                                    var commandDefinitionImpl = commanddefinition as CommandDefinition;

                                    // be carefull, this object is shared. Change the DisplayName property but do not add suffix twice
                                    if (CommandConverter.IsCommandCopy(commandDefinitionImpl))
                                    {
                                        // For commands that CommandConverter marks as copies, the
                                        // suffix names both the server and the class display, for
                                        // example 'Open (host_site-Disp)'. Otherwise it names only
                                        // the class display, for example 'Open (Disp)'.
                                        commanddefinition.DisplayName = string.Format("{0} ({1}-{2})",
                                            commanddefinition.DisplayName, _serverName, opcServerDisplayName);
                                    }
                                    else
                                    {
                                        commanddefinition.DisplayName = string.Format("{0} ({1})",
                                            commanddefinition.DisplayName, opcServerDisplayName);
                                    }
                                    
                                    // set the specific opc server class, in command xml, so that we can find correct address by name
                                    if (string.IsNullOrEmpty(commandDefinitionImpl.GetCommandXmlAttribute("RemoteOpcServerClass")))
                                    {
                                        // Set only when missing, so an attribute already present
                                        // in the command XML is kept.
                                        commandDefinitionImpl.SetCommandXmlAttribute("RemoteOpcServerClass", opcServerClass);
                                    }
                                    
                                    // Namespace im Detektortyp verwenden -> Referenzkommando bauen
                                    ICommandDefinition newCommand = CommandConverter.TransformDefinitionForDetectorType(commanddefinition);
                                    // The duplicate check below uses the name of the transformed
                                    // command, not 'Class.Command'.
                                    var detectorTypeImpl = detectortypeforallservers as DetectorType;
                                    // Die anderen BIS-Server haben vielleicht schon dieses Kommando eingetragen.
                                    // Das schadet aber nicht.
                                    if (detectorTypeImpl.GetCommand(newCommand.Name) == null)
                                    {
                                        detectortypeforallservers.InsertCommand(CommandConverter.TransformDefinitionForDetectorType(commanddefinition));
                                    }
                                }
                            }
                        }
                        // > Aktuellen Detektortyp f√ºr den aktuellen BIS-Server ermitteln
                    }
                } // > for each opc server class
            }
        } 

        /// <summary>
        /// Collects the commands of each detector type whose id ends with '.Allgemeiner Melder',
        /// keyed by command name with their CommandXml as value. CreateDetectorTypes then copies
        /// that XML into same-named commands of the other types. A command name repeated across
        /// such types makes Add throw, and the list is empty when no such type exists.
        /// </summary>
        private SortedList<string, string> GetCommandsFromGeneralDetector(string opcserverclass, IDetectorType[] detectortypes)
        {
            SortedList<string, string> generalDetectorCommands = new SortedList<string, string>();
            foreach (IDetectorType dt in detectortypes)
            {
                if (dt.Identifier.EndsWith(".Allgemeiner Melder"))
                {
                    ICommandDefinition[] commands = _bisConfiguration.ExtractCommands(dt.Identifier);
                    if (commands != null)
                    {
                        foreach (ICommandDefinition commanddefinition in commands)
                        {
                            // We only search a CommandXml attribute to the general detector
                            generalDetectorCommands.Add(commanddefinition.Name, commanddefinition.CommandXml);
                        }
                    }
                    else
                    {
                        BisLogger.Instance.WriteWarning("{0} | {1}: the general detector does not have any commands-Set !", _serverName, opcserverclass);
                    }
                    // The general detector is only used to insert special commands
                }
            }
            return generalDetectorCommands;
        }

        /// <summary>
        /// Returns the first leaf item from the item hierarchy that was parsed and could
        /// be found on a BIS server...
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private ICombiLeaf GetFirstChildLeafitem(ICombiItem address, out int nbLevels)
        {
            // Walks down from the address by taking leaf 0 of each node and counts each node
            // passed in nbLevels, returning the first leaf reached. A node without leaves ends the
            // walk with null. For example, a node whose leaf 0 is a leaf returns that leaf with
            // nbLevels 1, and an address that is already a leaf returns itself with nbLevels 0.
            nbLevels = 0;
            ICombiItem item = address;

            while (item is ICombiNode)
            {
                ++nbLevels;
                ICombiNode node = item as ICombiNode;
                if (node != null)
                {
                    if (node.NbLeaves == 0)
                    {
                        return null;
                    }

                    item = node.GetLeaf(0);
                }
            }

            ICombiLeaf leaf = item as ICombiLeaf;
            return leaf;
        }

        #endregion

        /// <summary>
        /// Executes a command on the given item
        /// </summary>
        /// <param name="address">Das Item, um welches es geht.</param>
        /// <param name="command">the command</param>
        /// <returns></returns>
        public bool ExecuteCommand(ICombiItem address, ICommandValue command)
        {
            // The command runs only for an item that is in _QualifiedNamesToLeaves, has a Detector
            // from the subscription and has an OpcServerClass set; otherwise the result is false.
            // The command name loses its class prefix, the address loses the server prefix and has
            // '~~' turned into '#', and CommandConverter restores the value before the proxy call.
            bool execResult = false;
            // Example: 'host_site.Area.Door' with prefix 'host_site.' gives 'Area.Door', so the
            // qualified name has to start with the prefix.
            string detectoraddr = address.QualifiedName.Substring(_ServerNamePrefix.Length);

            // get the configured qualified name (without cube prefix)
            CombiItemAndDetector itemdetectorvalue;
            // The lookup uses the full prefixed name, the same key form that
            // HandleSubscribedDetectors uses.
            if (!_QualifiedNamesToLeaves.TryGetValue(address.QualifiedName, out itemdetectorvalue))
            {
                BisLogger.Instance.WriteError("{0} | Attempt to execute a command on an item '{1}' which is not configured !", _serverName, detectoraddr);
                return false;
            }

            // Detector is set only in HandleSubscribedDetectors, so items the remote system did
            // not return, or commands sent before the subscription, stop here.
            if (itemdetectorvalue.Detector == null)
            {
                BisLogger.Instance.WriteError("{0} | Attempt to execute a command on an item '{1}' which does not exist on the remote system !", _serverName, detectoraddr);
                return false;
            }

            Detector[] detector = new Detector[1];
            detector[0] = itemdetectorvalue.Detector;

            // Remove OPC server class from the command name
            // Replace special chars "~~" by "#"
            if (itemdetectorvalue.OpcServerClass != null)
            {
                var remoteCommand = command as CommandValue;
                // Example: 'C.Open' with class 'C' becomes 'Open', the reverse of the renaming in
                // CreateDetectorTypes.
                remoteCommand.Name = remoteCommand.Name.Substring(itemdetectorvalue.OpcServerClass.Length + 1);
                remoteCommand.Address = detectoraddr;
                remoteCommand.OpcServerClass = itemdetectorvalue.OpcServerClass;
                remoteCommand.Address = detectoraddr.Replace("~~", "#");

                #region convert command value
                ICommandValue updatedCommand = CommandConverter.RestoreValueForExecution(remoteCommand, itemdetectorvalue.OpcServerClass);
                #endregion

                try
                {
                    // A FaultException from the proxy is swallowed and leaves the result false;
                    // other exceptions reach the caller.
                    execResult = _clientProxyWcf.ExecuteCommand(detector, updatedCommand);
                }
                catch (FaultException)
                {
                }
            }

            return execResult;
        }

        /// <summary>
        /// Without configuration, this method only fires NotConfigured on the error item and
        /// returns true. Otherwise it returns the logon result. After a successful logon the
        /// license check decides the next step: Licensed reports Ok and subscribes now, Unlicensed
        /// reports that state, and a connection error leaves the subscription to OnConnectionState.
        /// </summary>
        public bool SetActive()
        {
            bool res = true;
            if (null == _bisConfiguration)
            {
                // The error item is created by CreateNamespace, which has to run before this
                // method.
                FireEvent((uint)BisState.NotConfigured, _ConnectionStateItem);
            }
            else
            {
                res = Logon();
                if (res)
                {
                    switch (_clientProxyWcf.IsMultiBisFeatureLicensed())
                    {
                        case MultiBisFeatureLicensedResult.ConnectionError:
                            // Subscription will be done at the connection state of BIS client WCF
                            break;
                        case MultiBisFeatureLicensedResult.Licensed:
                            _ConnectionState = BisState.Ok;
                            FireEvent((uint)_ConnectionState, _ConnectionStateItem);
                            // Passing false subscribes addresses only. Alarm messages are not
                            // subscribed on this path, unlike the Connected path in
                            // OnConnectionState.
                            SubscribeProviderAddressesAndAlarms(false);
                            break;
                        case MultiBisFeatureLicensedResult.Unlicensed:
                            _ConnectionState = BisState.Unlicensed;
                            FireEvent((uint)_ConnectionState, _ConnectionStateItem);
                            break;
                        default:
                            break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Takes up to 1000 names from the front of the list and removes them from it, so repeated
        /// calls drain the list. For example, 2500 names give blocks of 1000, 1000 and 500.
        /// </summary>
        private List<string> GetDisplayNamesBulk(ref List<string> detectorQualifiedNamesReverse)
        {
            int queryLength = Math.Min(detectorQualifiedNamesReverse.Count, 1000);
            List<string> bulk = detectorQualifiedNamesReverse.GetRange(0, queryLength);
            detectorQualifiedNamesReverse.RemoveRange(0, queryLength);
            return bulk;
        }

        /// <summary>
        /// For each detector returned by the server, this method attaches the detector to its item,
        /// forwards its state and registers its entity identifier for notification lookup. It also
        /// removes the detector's name from displayNamesBulk, so only names the server did not
        /// return remain for HandleUnexistingAddresses. nbSubscribeditems counts every returned
        /// detector, mapped or not.
        /// </summary>
        private void HandleSubscribedDetectors(Detector[] detectors, ref List<string> displayNamesBulk, ref int nbSubscribeditems)
        {
            // sort detector by descending order so that components are read before borders
            // components are located on BIS #1 and their names start with same prefix
            var orderedByDescendingOrder = detectors.OrderByDescending(detector => detector.FullName);
            foreach (Detector d in orderedByDescendingOrder)
            {
                CombiItemAndDetector item = null;
                string key = _ServerNamePrefix + d.FullName;
                if (_QualifiedNamesToLeaves.TryGetValue(key, out item))
                {
                    // Storing the detector here is what later lets ExecuteCommand and
                    // FireNodeEvent act on this item.
                    item.Detector = d;

                    // Detectors that are not in the Valid state are shown as QaInvalidDetector
                    // instead of their line condition.
                    if (d.SubscriptionState == ESubscriptionState.Valid)
                    {
                        ForwardStateChangeNotification(d.LineCondition, item);
                    }
                    else
                    {
                        ForwardStateChangeNotification((uint)LineStates.QaInvalidDetector, item);
                    }
                    lock (_EntityIdentifiersToLeaves)
                    {
                        var identifier = d.EntityIdentifier;
                        // For a duplicate identifier, the first item is kept and the duplicate is
                        // logged.
                        if (!_EntityIdentifiersToLeaves.ContainsKey(identifier))
                            // it can exists when Bis name changed dynamically, this can occur at startup
                            _EntityIdentifiersToLeaves.Add(identifier, item);
                        else
                            BisLogger.Instance.WriteError("{0} | SubscribeDetectorQualifiedNames: the address '{1}' has already been subscribed !", _serverName, identifier.ToString());
                    }
                }

                // Removal by FullName matches the unprefixed names that were sent. It happens even
                // when no item matched the key.
                displayNamesBulk.Remove(d.FullName);
                ++nbSubscribeditems;
            }
        }

        /// <summary>
        /// Names still in the block after HandleSubscribedDetectors were not returned by the
        /// server. Each one that is configured gets the EdIdentifierIsNotConfigured state.
        /// </summary>
        private void HandleUnexistingAddresses(List<string> displayNamesBulk)
        {
            // the subscription has failed for these addresses that do not exist...
            foreach (string displayName in displayNamesBulk)
            {
                CombiItemAndDetector item = null;
                string key = _ServerNamePrefix + displayName;
                if (_QualifiedNamesToLeaves.TryGetValue(key, out item))
                {
                    ForwardStateChangeNotification((uint)LineStates.EdIdentifierIsNotConfigured, item);
                }
            }
        }

        /// <summary>
        /// Replays the notifications that HandleNotification queued before their identifiers were
        /// known. Each one is forwarded if its identifier is now registered and dropped otherwise,
        /// then the queue is cleared. The list lock is held throughout, so AddWaitingNotification
        /// waits until the replay ends.
        /// </summary>
        private void SendWaitingNotifications()
        {
            lock (_WaitingNotification)
            {
                if (_WaitingNotification.Count > 0)
                {
                    BisLogger.Instance.WriteNormal("{0} | sending {1} notifications received during the subscription...", _serverName, _WaitingNotification.Count);

                    foreach (LineConditionChangeNotification notification in _WaitingNotification)
                    {
                        try
                        {
                            // Merke den Identifier
                            CombiItemAndDetector leaf;

                            // The identifier is built from the notification and has to equal a key
                            // registered in HandleSubscribedDetectors.
                            EntityIdentifier identifier = new EntityIdentifier(notification);
                            if (FindLeafFromIdentifier(identifier, out leaf))
                            {
                                WcfTracer.Instance.TraceOutputWithComputer(_serverName, "Fire event (waiting notification): item={0}, State={1}", leaf.CombiItem.QualifiedName, notification.NewLineCondition);
                                ForwardStateChangeNotification(notification.NewLineCondition, leaf);
                            }
                        }
                        catch (Exception xcp)
                        {
                            // A failure for one notification is logged, and the remaining ones are
                            // still replayed.
                            BisLogger.Instance.WriteError("{0} | Error Firing Event: {1}", _serverName, xcp.Message);
                            BisLogger.Instance.WriteNormal(xcp.ToString());
                        }
                    }

                    _WaitingNotification.Clear();
                }
            }
        }

        /// <summary>
        /// Returns every configured item's qualified name with the server prefix removed, in
        /// descending key order. Iterating the SortedList in reverse turns keys 'a', 'b', 'c' into
        /// 'c', 'b', 'a'.
        /// </summary>
        private List<string> GetQualifiedNamesReverse()
        {
            List<string> detectorQualifiedNamesReverse = new List<string>();

            foreach (var kvp in _QualifiedNamesToLeaves.Reverse())
            {
                string name = kvp.Value.CombiItem.QualifiedName.Substring(_ServerNamePrefix.Length);
                detectorQualifiedNamesReverse.Add(name);
            }
            return detectorQualifiedNamesReverse;
        }

        /// <summary>
        /// Subscribes all configured names in blocks of up to 1000, then subscribes alarm messages
        /// if subscribeAlarms is true. The identifier map is emptied first, so notifications for
        /// names not yet subscribed are queued, and each block replays the queue after registering
        /// its identifiers. A null block result cancels the remaining blocks, shutdown also stops
        /// the loop, and in both cases SubscriptionCompleted stays false.
        /// </summary>
        private void SubscribeProviderAddressesAndAlarms (bool subscribeAlarms)
        {
            BisLogger.Instance.WriteNormal("{0} | Begin-Subscribe Provider Addresses", _serverName);
            _SubscriptionCompleted = false;
            lock (_EntityIdentifiersToLeaves)
            {
                _EntityIdentifiersToLeaves.Clear();
            }
            // Identifier-Zuordnungstabelle einbauen
            List<string> detectorQualifiedNamesReverse = GetQualifiedNamesReverse();

            int nbSubscribeditems = 0;                                                  // for informational matters only
            bool subscriptioncanceled = false;

            // do the subscription per blocks
            while (!_Shutdown && !subscriptioncanceled && detectorQualifiedNamesReverse.Count > 0)
            {
                var displayNamesBulk = GetDisplayNamesBulk(ref detectorQualifiedNamesReverse);

                // OnBisLineConditionChangeNotification is passed as the callback for this block's
                // line condition notifications.
                Detector[] detectors = _clientProxyWcf.SubscribeDetectorQualifiedNames(OnBisLineConditionChangeNotification, displayNamesBulk.ToArray());

                if (null != detectors)
                {
                    HandleSubscribedDetectors(detectors, ref displayNamesBulk, ref nbSubscribeditems);
                    HandleUnexistingAddresses(displayNamesBulk);

                    // At first, the events are sent...
                    SendWaitingNotifications();

                    BisLogger.Instance.WriteNormal("{0} | {1} items from {2} subscribed...", _serverName, nbSubscribeditems, _QualifiedNamesToLeaves.Keys.Count);
                }
                else
                {
                    if (!_Shutdown)
                    {
                        BisLogger.Instance.WriteError("{0} | SubscribeDetectorQualifiedNames returned null, cancel the subscription !", _serverName);
                    }
                    subscriptioncanceled = true;
                }
            }

            // at last, subscribe for alarm messages
            if (!_Shutdown && !subscriptioncanceled)
            {
                BisLogger.Instance.WriteNormal("{0} | End-Subscribe Provider Addresses", _serverName);

                BisLogger.Instance.WriteNormal("{0} | Begin-Subscribe Provider Alarms", _serverName);
                if (subscribeAlarms)
                {
                    StartAlarmsHandling();
                }

                _SubscriptionCompleted = true;
            }

            if (_Shutdown)
            {
                BisLogger.Instance.WriteNormal("{0} | Shutdown of the OPC server during the subscription...", _serverName);
            }
        }

        /// <summary>
        /// Static property shared by all instances. Setting it true ends running subscription loops
        /// after their current block and suppresses their error logs.
        /// </summary>
        public static bool Shutdown
        {
            get
            {
                lock (_ShutdownLock)
                {
                    return _Shutdown;
                }
            }
            set
            {
                lock (_ShutdownLock)
                {
                    _Shutdown = value;
                }
            }
        }

        /// <summary>
        /// Only disposes the proxy client; any exception is logged, not thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                BisLogger.Instance.WriteNormal("{0} | Stop !", _serverName);
                _clientProxyWcf.Dispose();
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | Exception while stopping: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        /// <summary>
        /// This method performs the logon at the remote BIS-WCF service for the configured user and password
        /// </summary>
        /// <returns></returns>
        private bool Logon()
        {
            // Logs on synchronously with the configured user and password, then subscribes
            // OnConnectionState whatever the result, so later connection changes still arrive. A
            // null response counts as Error. A non-Ok result fires a state on the error item:
            // LogonTimeout for a wrong user name or password, ConnectionError otherwise. Only Ok
            // returns true.
            ELogonResult logonResult;
            AuthenticationResult logonResponse;

            logonResponse = _clientProxyWcf.SynchronLogon(_userName, _password, 30);
            _clientProxyWcf.SubscribeConnectionState(OnConnectionState);

            if (logonResponse != null)
            {
                logonResult = logonResponse.ELogonResult;
            }
            else
            {
                logonResult = ELogonResult.Error;
            }

            // erorr reaction regarding the kind of logon error:
            if (logonResult != ELogonResult.Ok)
            {
                BisLogger.Instance.WriteError("{0} | Could not logon, reason: {1} !", _serverName, logonResult);
                if (logonResult == ELogonResult.WrongUserNameOrPassword)
                {
                    // Logon-Problem awaiting user login...
                    _ConnectionState = BisState.LogonTimeout;
                    FireEvent((uint)_ConnectionState, _ConnectionStateItem);
                }
                else
                {
                    _ConnectionState = BisState.ConnectionError;
                    FireEvent((uint)_ConnectionState, _ConnectionStateItem);
                }
            }
            return logonResult == ELogonResult.Ok;
        }

        /// <summary>
        /// Builds this server's part of the OPC namespace: in multi-server mode a node named
        /// _serverName under the root, otherwise the root itself. It holds the alarm messages item,
        /// the connection state item and, when configured, the items from NamespaceBuilder. It
        /// replaces _QualifiedNamesToLeaves, so it must run before SetActive and after
        /// CreateDetectorTypes, which fills the detector types passed here.
        /// </summary>
        public void CreateNamespace(ICmdItem cmditem)
        {            
            ICombiNode targetNode;
            if (!_IsSingleServerMode)
            {
                targetNode = _rootNode.CreateNewNode(_serverName);
            }
            else
            {
                targetNode = _rootNode;
            }

            // create the alarm messages item
            _alarmMessageForwarder.CreateAlarmMessagesItem(targetNode);

            // create the error item
            _ConnectionStateItem = targetNode.CreateNewLeaf(cmditem.ErrorDetectorType, Definitions.ServerErrorItemName, Hierarchy.Address);

            if (null != _bisConfiguration)
            {
                NamespaceBuilder nsBuilder = new NamespaceBuilder(_bisConfiguration, targetNode, _serverName, _gDetectorTypes);
                _QualifiedNamesToLeaves = nsBuilder.BuildDaNamespace();
            }
        }

        /// <summary>
        /// Locks the identifier map, which subscription fills while notification and alarm
        /// callbacks read it.
        /// </summary>
        private bool FindLeafFromIdentifier(EntityIdentifier identifier, out CombiItemAndDetector leaf)
        {
            lock (_EntityIdentifiersToLeaves)
            {
                return _EntityIdentifiersToLeaves.TryGetValue(identifier, out leaf);
            }
        }

        private void AddWaitingNotification(LineConditionChangeNotification notification)
        {
            lock(_WaitingNotification)
            {
                _WaitingNotification.Add(notification);
            }
        }

        /// <summary>
        /// Forwards one notification when its identifier is registered. Otherwise the notification
        /// is queued while the subscription is incomplete and ignored after it completes.
        /// Exceptions are logged, so the remaining notifications in the batch are still handled.
        /// </summary>
        private void HandleNotification(LineConditionChangeNotification notification)
        {
            try
            {
                // Merke den Identifier
                CombiItemAndDetector leaf;

                EntityIdentifier identifier = new EntityIdentifier(notification);
                if (FindLeafFromIdentifier(identifier, out leaf))
                {
                    WcfTracer.Instance.TraceOutputWithComputer(_serverName, "Fire event: item={0}, State={1}", leaf.CombiItem.QualifiedName, notification.NewLineCondition);
                    ForwardStateChangeNotification(notification.NewLineCondition, leaf);
                }
                else if (!_SubscriptionCompleted)
                {
                    AddWaitingNotification(notification);
                }
            }
            catch (Exception xcp)
            {
                BisLogger.Instance.WriteError("{0} | Error Firing Event: {1}", _serverName, xcp.Message);
                BisLogger.Instance.WriteNormal(xcp.ToString());
            }
        }

        /// <summary>
        /// Checks the sequence number before handling a batch: after the first batch, each number
        /// must be the previous one plus one. For example, last 5 and received 8 logs 2 lost.
        /// OnConnectionState resets the counter to -1 on reconnect. Queued notifications are
        /// replayed before the new ones, so they keep their order.
        /// </summary>
        private void OnBisLineConditionChangeNotification(LineConditionChangeNotification[] notifications, int notificationNb)
        {
            try
            {
                if (-1 != _LastReceivedNotificationNb && _LastReceivedNotificationNb + 1 != notificationNb)
                {
                    BisLogger.Instance.WriteError("{0} | {1} Notifications events have been lost !", _serverName, notificationNb - _LastReceivedNotificationNb - 1);
                }
                _LastReceivedNotificationNb = notificationNb;

                // first send possible waiting notification...
                SendWaitingNotifications();

                foreach (LineConditionChangeNotification notification in notifications)
                {
                    HandleNotification(notification);
                }
            }
            catch (Exception xcp)
            {
                BisLogger.Instance.WriteError("{0} | OnBisLineConditionChangeNotification: Exception: {1}", _serverName, xcp.Message);
                BisLogger.Instance.WriteNormal(xcp.ToString());
            }
        }

        /// <summary>
        /// Prepares and fires an A&amp;E event for the leaf, with lineState cast to BisState, and
        /// sets the leaf's Tag to true. NotifyMalfunction later fires on leaves whose Tag is true.
        /// </summary>
        private void FireEvent(uint lineState, ICombiLeaf leaf)
        {
            if (_defaultAeCategory != null)
            {
                var aeEvent = _defaultAeCategory.PrepareAeEvent(leaf, (BisState)lineState);

                leaf.Tag = true;
                aeEvent.Fire();
            }
        }

        /// <summary>
        /// Fires a node event only when the item has a detector. The hierarchy is Address when the
        /// Detector part of the detector's EntityIdentifier is 0 and Node otherwise, and
        /// _NodeDetectorType is passed as the type.
        /// </summary>
        private void FireNodeEvent(uint lineState, CombiItemAndDetector leaf)
        {
            if (_defaultAeCategory != null)
            {
                Hierarchy hierarchy = Hierarchy.Node;
                if (leaf.Detector != null)
                {
                    if (leaf.Detector.EntityIdentifier.Detector == 0)
                    {
                        hierarchy = Hierarchy.Address;
                    }
                    IAeEvent aeEvent = _defaultAeCategory.PrepareNodeAeEvent(leaf.CombiItem.Name, leaf.CombiItem.QualifiedName, hierarchy, _NodeDetectorType, (BisState)lineState);
                    aeEvent.Fire();
                }                
            }
        }

        /// <summary>
        /// All the business logic about line condition forwarding
        /// </summary>
        /// <param name="lineState"></param>
        /// <param name="item"></param>
        private void ForwardStateChangeNotification(uint lineState, CombiItemAndDetector item)
        {
            // Leaf items get a leaf event. Other items get a node event, but only once the
            // subscription has attached a detector.
            ICombiLeaf leaf = item.CombiItem as ICombiLeaf;

            // attribution des Alarmzustands an Query-Policy setzen
            if (null != leaf)
            {
                FireEvent(lineState, leaf);
            }
            // Den Alarmzustand an alle Kindblaetter des Knotens weiterleiten
            else
            {
                if (null != item.Detector)
                {
                    FireNodeEvent(lineState, item);
                }
            }
        }

        /// <summary>
        /// Connection Status changed from BisClientProxy Wcf...
        /// </summary>
        /// <param name="state"></param>
        private void OnConnectionState(BisClientProxyInterfaces.Authentication.ConnectionState state)
        {
            // Maps proxy connection states to BisState. Connected runs the license check only when
            // the current state is neither Ok nor Unlicensed; when licensed, it resets the
            // notification counter and resubscribes addresses and alarms. LogOff gives
            // ConnectionError, AwaitingLogon and LogonTimeout give LogonTimeout, and other states
            // leave it unchanged. A change is applied only when the error item exists: non-Ok
            // states notify the marked leaves and the forwarder, then the error item gets the new
            // state.
            try
            {
                BisState newConnectionState = _ConnectionState;

                switch (state)
                {
                    case ConnectionState.Connected:
                        // deal with multibis feature licensed
                        if (BisState.Ok != _ConnectionState && BisState.Unlicensed != _ConnectionState)
                        {
                            switch (_clientProxyWcf.IsMultiBisFeatureLicensed())
                            {
                                case MultiBisFeatureLicensedResult.Licensed:
                                    newConnectionState = BisState.Ok;
                                    _LastReceivedNotificationNb = -1;   // reinit check for notification sequence
                                    // The resubscription runs synchronously inside this callback,
                                    // before the new state is stored below.
                                    SubscribeProviderAddressesAndAlarms(true);
                                    break;
                                case MultiBisFeatureLicensedResult.Unlicensed:
                                    newConnectionState = BisState.Unlicensed;
                                    break;
                                case MultiBisFeatureLicensedResult.ConnectionError:
                                default:
                                    newConnectionState = _ConnectionState;
                                    break;
                            }
                        }
                        break;
                    case ConnectionState.LogOff:
                        newConnectionState = BisState.ConnectionError;
                        break;
                    case ConnectionState.AwaitingLogon:
                    case ConnectionState.LogonTimeout:
                        newConnectionState = BisState.LogonTimeout;
                        break;
                    default:
                        break;
                }

                if (_ConnectionState != newConnectionState && _ConnectionStateItem != null)
                {                    
                    if (BisState.Ok != newConnectionState)
                    {
                        // fire event for all configured leaves
                        NotifyMalfunction(newConnectionState);
                    }

                    // fire event for malfunction item
                    FireEvent((uint)newConnectionState, _ConnectionStateItem);

                    // The state is stored after the events and only on a change, so repeated
                    // callbacks with the same state fire nothing.
                    _ConnectionState = newConnectionState;
                }
            }
            catch (Exception xcp)
            {
                BisLogger.Instance.WriteError("{0} | OnConnectionState: Exception: {1}", _serverName, xcp.Message);
                BisLogger.Instance.WriteNormal(xcp.ToString());
            }
        }

        /// <summary>
        /// Fires bisstate on each configured leaf whose Tag holds true, which FireEvent sets on the
        /// leaves it fires, then tells the forwarder. An exception from the forwarder is logged.
        /// </summary>
        private void NotifyMalfunction(BisState bisstate)
        {
            // notify OPC A&E
            foreach (CombiItemAndDetector item in _QualifiedNamesToLeaves.Values)
            {
                if (item.CombiItem.Tag != null)
                {
                    Nullable<bool> subscribeForAlarms = item.CombiItem.Tag as Nullable<bool>;
                    if (subscribeForAlarms != null && subscribeForAlarms.Value == true)
                    {
                        ICombiLeaf leaf = item.CombiItem as ICombiLeaf;
                        if (null != leaf)
                        {
                            _defaultAeCategory.PrepareAeEvent(leaf, bisstate).Fire();
                        }
                    }
                }
            }

            // notify AlarmMessagesForwarder
            try
            {
                _alarmMessageForwarder.OnMalfunction(bisstate);
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | OnMalfunction: Exception: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        #region IAlarmMessageWcfCallbacks Members

        /// <summary>
        /// Adapts a remote alarm message to this server before forwarding it. It adds the remote
        /// system name attribute, replaces the detector name with the prefixed local name, clears
        /// the entity identifier and marks accepts made by this connector's own user. A message
        /// that is not deleted and whose detector identifier is not registered here is dropped.
        /// </summary>
        public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState,
        AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup)
        {
            AlarmMessagesTracer.Instance.WriteRemoteAMCallback(_serverName, null, null, "SrvrRepresentation",
                AlarmMessageForwarder.GetCallbackMethodName(newState), 
                AlarmMessagesTracer.AddArg(null, "Remote id", (int)message.Identifier));

            // The added attribute carries _OriginalServerName as a string value.
            EventAttribute standardAttribute = message.AlarmLineCondition.CreateStandardAttribute();
            standardAttribute.Identifier = 5042L;
            standardAttribute.ShortInfo = "AM_RemoteSystemName";
            standardAttribute.ValueType = "string";
            standardAttribute.Value = _OriginalServerName;

            #region update the AlarmDetector entity Id to configured namespace for BIS #1 (since it can be a component instead)

            CombiItemAndDetector itemAndDetector;

            // Deleted messages skip the lookup, and their detector name is set empty.
            if (newState == EAlarmMessageState.Deleted)
            {
                // since it was already deleted, the entity id has not a valid value
                message.AlarmDetector.FullName = String.Empty;
            }
            else
            {
                if (!FindLeafFromIdentifier(message.AlarmDetector.EntityIdentifier, out itemAndDetector))
                {
                    // the message is not relative to an item from this BIS server
                    return;
                }

                // Example: detector 'Area.Door' with prefix 'host_site.' gives
                // 'host_site.Area.Door', the item's qualified name.
                message.AlarmDetector.FullName = _ServerNamePrefix + itemAndDetector.Detector.FullName;
            }

            // WorkAround: invalidate the component entity ID by setting it to zero
            message.AlarmDetector.EntityIdentifier = new EntityIdentifier("0.0.0.0");

            #endregion

            // handle authorization group
            if (newState == EAlarmMessageState.Accepted && user.ToLower() == _userName.ToLower())
            {
                // The comparison ignores case, so 'Operator' and 'operator' match. The placeholder
                // replaces the user only for the Accepted state.
                user = "__THIS_CONSUMER__";
            }

            try
            {
                _alarmMessageForwarder.OnAlarmMessageStateChanged(oldState, newState, message, timeChanged, user,
                    authorizationGroup);
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | OnAlarmMessageStateChanged: Exception: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        /// <summary>
        /// This callback and the ones after it pass their arguments to the forwarder and log any
        /// exception, so none reaches the proxy.
        /// </summary>
        public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted)
        {
            try
            {
                _alarmMessageForwarder.OnAlarmMessageAcceptConfirmed(identifier, accepted);
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | OnAlarmMessageAcceptConfirmed: Exception: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted)
        {
            try
            {
                _alarmMessageForwarder.OnAlarmMessagesDeleteConfirmed(transactionId, nonDeleted);
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | OnAlarmMessagesDeleteConfirmed: Exception: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        public void OnAlarmMessageError(int errorCode)
        {
            try
            {
                _alarmMessageForwarder.OnAlarmMessageError(errorCode);
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | OnAlarmMessageError: Exception: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        /// <summary>
        /// Asks the proxy client to rebuild its WCF connection.
        /// </summary>
        public void ReconnectAlarms()
        {
            _clientProxyWcf.ForceWcfReconnect();
        }

        /// <summary>
        /// Traces the ping number and always answers true.
        /// </summary>
        public bool OnPing(int pingNumber)
        {
            WcfTracer.Instance.TraceInputWithComputer(_serverName, "OnPing: {0}", pingNumber);
            return true;
        }

        public void OnAddIpToIISAccessListConfirmed(uint transactionId)
        {
            try
            {
                _alarmMessageForwarder.OnAddIpToIISAccessListConfirmed(transactionId);
            }
            catch (Exception xcpt)
            {
                BisLogger.Instance.WriteError("{0} | OnAddIpToIISAccessListConfirmed: Exception: {1}", _serverName, xcpt.Message);
                BisLogger.Instance.WriteNormal(xcpt.ToString());
            }
        }

        #endregion
    }
}
