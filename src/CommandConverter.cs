using System.Xml;
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace RemoteSitesConnector
{
    /// <summary>
    /// Converts the remote's command definitions for the detector types and the command values back for the remote
    /// </summary>
    public static class CommandConverter
    {
        private const string RemoteOpcServerClassAttribute = "RemoteOpcServerClass";

        /// <summary>
        /// a copy carries RemoteOpcServerClass already: it comes from a remote that is itself a connector
        /// </summary>
        public static bool IsCommandCopy(CommandDefinition commandDefinition)
        {
            return !string.IsNullOrEmpty(commandDefinition.GetCommandXmlAttribute(RemoteOpcServerClassAttribute));
        }

        /// <summary>
        /// the detector type's own reference command
        /// </summary>
        public static ICommandDefinition TransformDefinitionForDetectorType(ICommandDefinition commandDefinition)
        {
            CommandDefinition reference = new CommandDefinition();
            reference.Name = commandDefinition.Name;
            reference.DisplayName = commandDefinition.DisplayName;
            reference.CommandXml = commandDefinition.CommandXml;
            return reference;
        }

        /// <summary>
        /// removes the RemoteOpcServerClass that this connector has set
        /// </summary>
        public static ICommandValue RestoreValueForExecution(ICommandValue commandValue, string opcServerClass)
        {
            CommandValue value = commandValue as CommandValue;
            XmlDocument commandXml = new XmlDocument();
            commandXml.LoadXml(value.CommandXml);
            if (commandXml.DocumentElement.GetAttribute(RemoteOpcServerClassAttribute) == opcServerClass)
            {
                commandXml.DocumentElement.RemoveAttribute(RemoteOpcServerClassAttribute);
                value.CommandXml = commandXml.DocumentElement.OuterXml;
            }
            return value;
        }
    }
}
