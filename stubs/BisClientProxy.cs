// Stand-in for the remote BIS server and its WCF client (BisClientProxy*): a remote site is the file
// RemoteSites/<server name without ':'>.xml beside this assembly; without it the site is unreachable.
// The MultiBIS licence check stays in force: this stand-in never answers Licensed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using BisBase.Core;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyInterfaces.Authentication
{
    public enum ConnectionState
    {
        Connected,
        AwaitingLogon,
        LogonTimeout,
        LogOff
    }

    public enum ELogonResult
    {
        Ok,
        Error,
        WrongUserNameOrPassword
    }

    public class AuthenticationResult
    {
        public ELogonResult ELogonResult { get; set; }
    }
}

namespace BisClientProxyInterfaces.Entities
{
    public enum MultiBisFeatureLicensedResult
    {
        Licensed,
        Unlicensed,
        ConnectionError
    }
}

namespace BisClientProxyWcfContracts
{
    public interface IAlarmMessageWcfCallbacks
    {
        void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState,
            AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup);
        void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted);
        void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted);
        void OnAlarmMessageError(int errorCode);
        bool OnPing(int pingNumber);
        void OnAddIpToIISAccessListConfirmed(uint transactionId);
    }
}

namespace BisClientProxyWcfClient
{
    public class BisClientProxyClientManager : IDisposable
    {
        private string _serverName;
        private XmlDocument _site = null;
        private bool _loggedOn = false;
        private Action<ConnectionState> _connectionStateCallback = null;
        private IAlarmMessageWcfCallbacks _alarmMessageCallbacks = null;

        public BisClientProxyClientManager(string serverName)
        {
            _serverName = serverName;
            string sitePath = Path.Combine(Path.GetDirectoryName(typeof(BisClientProxyClientManager).Assembly.Location),
                "RemoteSites", serverName.Replace(":", "") + ".xml");
            if (File.Exists(sitePath))
            {
                _site = new XmlDocument();
                _site.Load(sitePath);
            }
        }

        public AuthenticationResult SynchronLogon(string userName, string password, int timeoutSeconds)
        {
            if (_site == null)
            {
                return null;
            }
            _loggedOn = _site.SelectNodes("/RemoteSite/User").Cast<XmlElement>()
                .Any(user => user.GetAttribute("Name") == userName && user.GetAttribute("Password") == password);
            return new AuthenticationResult { ELogonResult = _loggedOn ? ELogonResult.Ok : ELogonResult.WrongUserNameOrPassword };
        }

        public void SubscribeConnectionState(Action<ConnectionState> callback)
        {
            _connectionStateCallback = callback;
        }

        public MultiBisFeatureLicensedResult IsMultiBisFeatureLicensed()
        {
            // the licence check stays in force: nothing here answers Licensed
            return _loggedOn ? MultiBisFeatureLicensedResult.Unlicensed : MultiBisFeatureLicensedResult.ConnectionError;
        }

        public Detector[] SubscribeDetectorQualifiedNames(Action<LineConditionChangeNotification[], int> callback, string[] names)
        {
            if (_site == null)
            {
                return null;
            }
            return Detectors().Where(detector => names.Contains(detector.FullName)).ToArray();
        }

        public bool ExecuteCommand(Detector[] detectors, ICommandValue command)
        {
            foreach (Detector detector in detectors)
            {
                if (_site == null || !Detectors().Any(known => known.FullName == detector.FullName))
                {
                    throw new FaultException(string.Format("{0}: unknown detector '{1}'", _serverName, detector.FullName));
                }
            }
            CommandValue value = (CommandValue)command;
            BisLogger.Instance.WriteNormal("{0} | remote executes '{1}' on '{2}' ({3}): {4}",
                _serverName, value.Name, value.Address, value.OpcServerClass, value.CommandXml);
            return true;
        }

        public void SubscribeAlarmMessages(IAlarmMessageWcfCallbacks callbacks)
        {
            if (_site == null)
            {
                throw new EndpointNotFoundException(_serverName + " is not reachable");
            }
            _alarmMessageCallbacks = callbacks;
        }

        public void ForceWcfReconnect()
        {
            _connectionStateCallback(ConnectionState.LogOff);
            if (_loggedOn)
            {
                _connectionStateCallback(ConnectionState.Connected);
            }
        }

        public void Dispose()
        {
            _loggedOn = false;
            BisLogger.Instance.WriteNormal("{0} | logged off", _serverName);
        }

        private IEnumerable<Detector> Detectors()
        {
            foreach (XmlElement element in _site.SelectNodes("/RemoteSite/Detector"))
            {
                yield return new Detector
                {
                    FullName = element.GetAttribute("FullName"),
                    EntityIdentifier = new EntityIdentifier(element.GetAttribute("EntityIdentifier")),
                    LineCondition = uint.Parse(element.GetAttribute("LineCondition")),
                    SubscriptionState = Enum.Parse<ESubscriptionState>(element.GetAttribute("SubscriptionState"))
                };
            }
        }
    }
}
