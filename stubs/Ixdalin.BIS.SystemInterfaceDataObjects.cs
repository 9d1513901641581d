// Stand-in for the BIS system interface data objects: entity identifiers, detectors, notifications and alarm messages.
using System;
using System.Collections.Generic;

namespace Ixdalin.BIS.SystemInterfaceDataObjects
{
    /// <summary>
    /// "a.b.c.d"; the last number is the detector, 0 for an address
    /// </summary>
    public class EntityIdentifier : IComparable<EntityIdentifier>
    {
        private string _identifier;

        public EntityIdentifier(string identifier)
        {
            _identifier = identifier;
        }

        public EntityIdentifier(LineConditionChangeNotification notification) : this(notification.Identifier)
        {
        }

        public int Detector
        {
            get { return int.Parse(_identifier.Substring(_identifier.LastIndexOf('.') + 1)); }
        }

        public int CompareTo(EntityIdentifier other)
        {
            return string.CompareOrdinal(_identifier, other._identifier);
        }

        public override string ToString()
        {
            return _identifier;
        }
    }

    public class LineConditionChangeNotification
    {
        public string Identifier { get; set; }
        public uint NewLineCondition { get; set; }
    }

    public enum ESubscriptionState
    {
        Valid,
        Invalid
    }

    public enum EAlarmMessageState
    {
        New,
        Accepted,
        Deleted
    }

    public class Detector
    {
        public string FullName { get; set; }
        public uint LineCondition { get; set; }
        public ESubscriptionState SubscriptionState { get; set; }
        public EntityIdentifier EntityIdentifier { get; set; }
    }

    public class AlarmMessage
    {
        public uint Identifier { get; set; }
        public AlarmLineCondition AlarmLineCondition { get; set; } = new AlarmLineCondition();
        public Detector AlarmDetector { get; set; }
    }

    public class AlarmLineCondition
    {
        public List<EventAttribute> Attributes { get; } = new List<EventAttribute>();

        public EventAttribute CreateStandardAttribute()
        {
            EventAttribute attribute = new EventAttribute();
            Attributes.Add(attribute);
            return attribute;
        }
    }

    public class EventAttribute
    {
        public long Identifier { get; set; }
        public string ShortInfo { get; set; }
        public string ValueType { get; set; }
        public string Value { get; set; }
    }
}
