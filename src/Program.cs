/*
 * Reads the remote servers from an XML settings file, builds the shared OPC server objects and one
 * ServerRepresentation per server, then waits on the console before stopping them all. Detector
 * types, their identifiers and the general command tables are shared across servers, so that
 * identical keys get one type. Each representation gets its category and node type before
 * CreateDetectorTypes, and its types before CreateNamespace and SetActive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using MessagePoolWcfClient;
using OpcServerFramework;
using RemoteSitesConnector.Configuration;

namespace RemoteSitesConnector
{
    /// <summary>
    /// The start: publishes each configured remote BIS server on the OPC server until Enter or the end of the input
    /// </summary>
    public class Program
    {
        /// <param name="args">the settings file (an array of BisServer), default RemoteSitesConnector.xml beside the program;
        /// the filter files stand beside it</param>
        public static int Main(string[] args)
        {
            // A relative path given as the first argument is resolved against the working
            // directory, and its folder is later handed on as the place of the filter files.
            string settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "RemoteSitesConnector.xml"));
            BisServer[] bisServers;
            using (StreamReader reader = new StreamReader(settingsPath))
            {
                bisServers = (BisServer[])new XmlSerializer(typeof(BisServer[])).Deserialize(reader);
            }

            // the OPC server
            ICombiNode rootNode = new CombiNode(null, string.Empty);
            ICmdItem cmdItem = new CmdItem();
            IAeCategory aeCategory = new AeCategory();

            DetectorTypeIdentifiers detectorTypeIdentifiers = new DetectorTypeIdentifiers();
            // Node is asked for first, so on the fresh identifier table it gets 1 and
            // AlarmMessages gets 2.
            IDetectorType nodeDetectorType = cmdItem.CreateNewDetectorType(detectorTypeIdentifiers.GetDetectorType("Node"), "Node");
            AlarmMessageDefinitions alarmMessageDefinitions = new AlarmMessageDefinitions(cmdItem.CreateNewDetectorType(
                detectorTypeIdentifiers.GetDetectorType(Definitions.AlarmMessagesItemName), Definitions.AlarmMessagesItemName));
            MessagePoolClientManager messagePool = new MessagePoolClientManager();
            // Single-server mode holds only when exactly one server is configured and its name
            // matches this machine's name, ignoring case.
            bool isSingleServerMode = bisServers.Length == 1
                && string.Equals(bisServers[0].ServerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

            SortedList<string, IDetectorType> gDetectorTypes = new SortedList<string, IDetectorType>();
            SortedList<string, SortedList<string, string>> generalDetectorsCommands = new SortedList<string, SortedList<string, string>>();
            List<ServerRepresentation> serverRepresentations = new List<ServerRepresentation>();
            foreach (BisServer bisServer in bisServers)
            {
                ServerRepresentation serverRepresentation = new ServerRepresentation(messagePool, rootNode, bisServer,
                    alarmMessageDefinitions, isSingleServerMode, Path.GetDirectoryName(settingsPath));
                serverRepresentation.DefaultAeCategory = aeCategory;
                serverRepresentation.NodeDetectorType = nodeDetectorType;
                serverRepresentation.CreateDetectorTypes(cmdItem, gDetectorTypes, detectorTypeIdentifiers, generalDetectorsCommands);
                serverRepresentation.CreateNamespace(cmdItem);
                serverRepresentation.SetActive();
                serverRepresentations.Add(serverRepresentation);
            }

            Console.WriteLine("Running; press Enter to stop.");
            // ReadLine also returns, with null, when the input ends, so the program stops then
            // too.
            Console.ReadLine();

            // Shutdown is raised once, for all representations, before any of them is stopped.
            ServerRepresentation.Shutdown = true;
            foreach (ServerRepresentation serverRepresentation in serverRepresentations)
            {
                serverRepresentation.Stop();
            }
            return 0;
        }
    }
}
