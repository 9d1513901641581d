using System.Collections.Generic;

namespace RemoteSitesConnector
{
    /// <summary>
    /// Identifiers of the detector types on the OPC server: the same key gets the same identifier, a new key the next one
    /// </summary>
    public class DetectorTypeIdentifiers
    {
        private SortedList<string, int> _identifiers = new SortedList<string, int>();

        public int GetDetectorType(string key)
        {
            int identifier;
            if (!_identifiers.TryGetValue(key, out identifier))
            {
                identifier = _identifiers.Count + 1;
                _identifiers.Add(key, identifier);
            }
            return identifier;
        }
    }
}
