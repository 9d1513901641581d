// Stand-in for the BIS common requirements library: command definitions, detector types and command values.
using System.Collections.Generic;
using System.Xml;
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace Ixdalin.BIS.CommonRequirementsInterfaces
{
    public interface ICommandDefinition
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string CommandXml { get; set; }
    }

    public interface IDetectorType
    {
        string Identifier { get; }
        string Name { get; }
        void InsertCommand(ICommandDefinition command);
    }

    public interface ICommandValue
    {
        string Name { get; }
    }
}

namespace Ixdalin.BIS.CommonRequirementsImpl
{
    public class CommandDefinition : ICommandDefinition
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string CommandXml { get; set; }

        /// <summary>
        /// attribute of the root element of CommandXml, empty when absent
        /// </summary>
        public string GetCommandXmlAttribute(string name)
        {
            return CommandXmlRoot().GetAttribute(name);
        }

        public void SetCommandXmlAttribute(string name, string value)
        {
            XmlElement root = CommandXmlRoot();
            root.SetAttribute(name, value);
            CommandXml = root.OuterXml;
        }

        private XmlElement CommandXmlRoot()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(CommandXml);
            return document.DocumentElement;
        }
    }

    public class DetectorType : IDetectorType
    {
        public DetectorType(string identifier, string name)
        {
            Identifier = identifier;
            Name = name;
        }

        public string Identifier { get; private set; }
        public string Name { get; private set; }
        public List<ICommandDefinition> Commands { get; } = new List<ICommandDefinition>();

        public void InsertCommand(ICommandDefinition command)
        {
            Commands.Add(command);
        }

        public ICommandDefinition GetCommand(string name)
        {
            return Commands.Find(command => command.Name == name);
        }
    }

    public class CommandValue : ICommandValue
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string OpcServerClass { get; set; }
        public string CommandXml { get; set; }
    }
}
