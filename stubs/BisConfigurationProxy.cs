// Stand-in for the BIS configuration proxy: reads a decrypted filter file
// <BisConfiguration><OpcServer Class DisplayName><DetectorType Id Name><Command Name DisplayName>CommandXml</Command>
// </DetectorType><Address Name DetectorType/></OpcServer></BisConfiguration>
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace BisConfigurationProxy
{
    public class BisConfiguration
    {
        private XmlDocument _document;

        public BisConfiguration(XmlDocument document)
        {
            _document = document;
        }

        public string[] GetOpcServerClasses()
        {
            return Elements(_document, "/BisConfiguration/OpcServer").Select(opcServer => opcServer.GetAttribute("Class")).ToArray();
        }

        public string GetOpcServerDisplayNameFromOpcServerClass(string opcServerClass)
        {
            return OpcServer(opcServerClass).GetAttribute("DisplayName");
        }

        public IDetectorType[] GetDetectorTypes(string opcServerClass)
        {
            return Elements(OpcServer(opcServerClass), "DetectorType")
                .Select(detectorType => new DetectorType(detectorType.GetAttribute("Id"), detectorType.GetAttribute("Name"))).ToArray();
        }

        /// <summary>
        /// new command definitions at each call, null when the detector type has none
        /// </summary>
        public ICommandDefinition[] ExtractCommands(string detectorTypeId)
        {
            XmlElement detectorType = Elements(_document, "//DetectorType").First(element => element.GetAttribute("Id") == detectorTypeId);
            ICommandDefinition[] commands = Elements(detectorType, "Command").Select(command => new CommandDefinition
            {
                Name = command.GetAttribute("Name"),
                DisplayName = command.GetAttribute("DisplayName"),
                CommandXml = command.InnerXml
            }).ToArray();
            return commands.Length > 0 ? commands : null;
        }

        /// <summary>
        /// address name -> detector type id
        /// </summary>
        public SortedList<string, string> GetAddresses(string opcServerClass)
        {
            SortedList<string, string> addresses = new SortedList<string, string>();
            foreach (XmlElement address in Elements(OpcServer(opcServerClass), "Address"))
            {
                addresses.Add(address.GetAttribute("Name"), address.GetAttribute("DetectorType"));
            }
            return addresses;
        }

        private XmlElement OpcServer(string opcServerClass)
        {
            return Elements(_document, "/BisConfiguration/OpcServer").First(opcServer => opcServer.GetAttribute("Class") == opcServerClass);
        }

        private static IEnumerable<XmlElement> Elements(XmlNode parent, string xpath)
        {
            return parent.SelectNodes(xpath).Cast<XmlElement>();
        }
    }
}
