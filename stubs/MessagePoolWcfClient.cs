// Stand-in for the local BIS message pool and its WCF client: keeps the forwarded alarm messages by remote system
// and identifier with their last state and user, and writes each change to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace MessagePoolWcfClient
{
    public class MessagePoolClientManager
    {
        private Dictionary<string, Dictionary<uint, string>> _messages = new Dictionary<string, Dictionary<uint, string>>();

        public void ForwardAlarmMessage(string remoteSystem, AlarmMessage message, EAlarmMessageState state, string user)
        {
            string text = string.Format("{0} by {1} | {2} | {3}", state, user, message.AlarmDetector.FullName,
                string.Join(", ", message.AlarmLineCondition.Attributes.Select(attribute => attribute.Identifier + "=" + attribute.Value)));
            Messages(remoteSystem)[message.Identifier] = text;
            Console.WriteLine("MessagePool | {0} | {1} | {2}", remoteSystem, message.Identifier, text);
        }

        public void DeleteAlarmMessage(string remoteSystem, uint identifier)
        {
            Messages(remoteSystem).Remove(identifier);
            Console.WriteLine("MessagePool | {0} | {1} | deleted", remoteSystem, identifier);
        }

        public void DeleteAlarmMessagesOfRemoteSystem(string remoteSystem)
        {
            Console.WriteLine("MessagePool | {0} | {1} message(s) dropped", remoteSystem, Messages(remoteSystem).Count);
            _messages.Remove(remoteSystem);
        }

        private Dictionary<uint, string> Messages(string remoteSystem)
        {
            if (!_messages.ContainsKey(remoteSystem))
            {
                _messages.Add(remoteSystem, new Dictionary<uint, string>());
            }
            return _messages[remoteSystem];
        }
    }
}
