using System.Collections.Generic;

namespace RemoteSitesConnector
{
    /// <summary>
    /// The alarm messages accepted by this consumer (__THIS_CONSUMER__) until the remote confirms the accept
    /// </summary>
    public class AcceptTransactions
    {
        private List<uint> _identifiers = new List<uint>();

        public void Add(uint identifier)
        {
            lock (_identifiers)
            {
                _identifiers.Add(identifier);
            }
        }

        public void Remove(uint identifier)
        {
            lock (_identifiers)
            {
                _identifiers.Remove(identifier);
            }
        }

        public void ClearTransactionIdsForIdentifiers()
        {
            lock (_identifiers)
            {
                _identifiers.Clear();
            }
        }
    }
}
