/*
 * Passes the alarm message state changes of one remote server on to the local message pool, filed
 * under the remote's original name, and tracks the accepts made by this consumer until the remote
 * confirms them. State-change callbacks forward pool entries or delete them, and a malfunction
 * clears all of the remote's entries from the pool. The confirmation and error callbacks mostly
 * write log lines labelled with the display server name. CreateAlarmMessagesItem places the leaf
 * for these messages below a target node, using the shared detector type.
 */
using System;
using Bis.Core;
using BisBase.Core;
using BisClientProxyWcfClient;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using MessagePoolWcfClient;
using OpcServerFramework;

namespace RemoteSitesConnector
{
    /// <summary>
    /// Forwards the alarm messages of one remote BIS server to the local message pool, under the remote system's name
    /// </summary>
    public class AlarmMessageForwarder
    {
        /// <summary>
        /// User name that marks an accept made by this consumer itself; only such accepts enter
        /// _acceptTransactions.
        /// </summary>
        private const string ThisConsumer = "__THIS_CONSUMER__";

        private MessagePoolClientManager _messagePool;
        private AlarmMessageDefinitions _alarmMessageDefinitions;
        /// <summary>
        /// _serverName only labels log lines, while _originalServerName is the key under which the
        /// pool stores and deletes this remote's messages.
        /// </summary>
        private string _serverName;
        private string _originalServerName;
        private AcceptTransactions _acceptTransactions = new AcceptTransactions();

        public AlarmMessageForwarder(MessagePoolClientManager messagePool, AlarmMessageDefinitions alarmMessageDefinitions,
            BisClientProxyClientManager clientProxyWcf, string serverName, string originalServerName)
        {
            _messagePool = messagePool;
            _alarmMessageDefinitions = alarmMessageDefinitions;
            _serverName = serverName;
            _originalServerName = originalServerName;
        }

        public AcceptTransactions AcceptTransactions
        {
            get { return _acceptTransactions; }
        }

        public void CreateAlarmMessagesItem(ICombiNode targetNode)
        {
            targetNode.CreateNewLeaf(_alarmMessageDefinitions.DetectorType, Definitions.AlarmMessagesItemName, Hierarchy.Address);
        }

        /// <summary>
        /// the remote's messages leave the pool; they come again when the alarms are subscribed again
        /// </summary>
        public void OnMalfunction(BisState bisState)
        {
            BisLogger.Instance.WriteWarning("{0} | {1}: alarm messages removed from the message pool", _serverName, bisState);
            _messagePool.DeleteAlarmMessagesOfRemoteSystem(_originalServerName);
        }

        public static string GetCallbackMethodName(EAlarmMessageState state)
        {
            // The handler name comes from the enum member's name, so the state Accepted gives
            // OnAlarmMessageAccepted.
            return "OnAlarmMessage" + state;
        }

        public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message,
            DateTime timeChanged, string user, string authorizationGroup)
        {
            // A deletion removes the pool entry and returns early, so Deleted never reaches
            // ForwardAlarmMessage.
            if (newState == EAlarmMessageState.Deleted)
            {
                _messagePool.DeleteAlarmMessage(_originalServerName, message.Identifier);
                return;
            }
            // Accepts by other users are forwarded but not tracked; only this consumer's own
            // accepts wait for a confirmation.
            if (newState == EAlarmMessageState.Accepted && user == ThisConsumer)
            {
                _acceptTransactions.Add(message.Identifier);
            }
            _messagePool.ForwardAlarmMessage(_originalServerName, message, newState, user);
        }

        public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted)
        {
            // The identifier leaves the list whether the remote accepted or refused; a refusal is
            // only logged.
            _acceptTransactions.Remove(identifier);
            if (!accepted)
            {
                BisLogger.Instance.WriteError("{0} | Accept of alarm message {1} refused by the remote !", _serverName, identifier);
            }
        }

        public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted)
        {
            // A null or empty list means every message of the transaction was deleted, so nothing
            // is logged.
            if (!string.IsNullOrEmpty(nonDeleted))
            {
                BisLogger.Instance.WriteError("{0} | Delete transaction {1}: alarm messages not deleted: {2}", _serverName, transactionId, nonDeleted);
            }
        }

        public void OnAlarmMessageError(int errorCode)
        {
            BisLogger.Instance.WriteError("{0} | Alarm message error {1} !", _serverName, errorCode);
        }

        public void OnAddIpToIISAccessListConfirmed(uint transactionId)
        {
            BisLogger.Instance.WriteNormal("{0} | IP added to the IIS access list, transaction {1}", _serverName, transactionId);
        }
    }
}
