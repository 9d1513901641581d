// Stand-in for the OPC server framework, the host that publishes the namespace, the detector types and the
// A&E events: QualifiedName = parent's + "." + name (the root's is empty); the created detector types, items
// and fired events are kept in lists and written to the console, one line each.
using System;
using System.Collections.Generic;
using Bis.Core;
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace OpcServerFramework
{
    public enum Hierarchy
    {
        Node,
        Address
    }

    public interface ICombiItem
    {
        string Name { get; }
        string QualifiedName { get; }
        object Tag { get; set; }
    }

    public interface ICombiLeaf : ICombiItem
    {
    }

    public interface ICombiNode : ICombiItem
    {
        ICombiNode CreateNewNode(string name);
        ICombiLeaf CreateNewLeaf(IDetectorType detectorType, string name, Hierarchy hierarchy);
        int NbLeaves { get; }
        ICombiItem GetLeaf(int index);
    }

    public interface ICmdItem
    {
        DetectorType CreateNewDetectorType(int identifier, string name);
        IDetectorType ErrorDetectorType { get; }
    }

    public interface IAeEvent
    {
        void Fire();
    }

    public interface IAeCategory
    {
        IAeEvent PrepareAeEvent(ICombiLeaf leaf, BisState state);
        IAeEvent PrepareNodeAeEvent(string name, string qualifiedName, Hierarchy hierarchy, IDetectorType detectorType, BisState state);
    }

    public class CombiItem
    {
        public CombiItem(string parentQualifiedName, string name)
        {
            Name = name;
            QualifiedName = string.IsNullOrEmpty(parentQualifiedName) ? name : parentQualifiedName + "." + name;
        }

        public string Name { get; private set; }
        public string QualifiedName { get; private set; }
        public object Tag { get; set; }
    }

    public class CombiLeaf : CombiItem, ICombiLeaf
    {
        public CombiLeaf(string parentQualifiedName, string name, Hierarchy hierarchy) : base(parentQualifiedName, name)
        {
            Hierarchy = hierarchy;
        }

        public Hierarchy Hierarchy { get; private set; }
    }

    public class CombiNode : CombiItem, ICombiNode
    {
        private List<ICombiItem> _items = new List<ICombiItem>();

        public CombiNode(string parentQualifiedName, string name) : base(parentQualifiedName, name)
        {
        }

        public int NbLeaves
        {
            get { return _items.Count; }
        }

        public ICombiItem GetLeaf(int index)
        {
            return _items[index];
        }

        public ICombiNode CreateNewNode(string name)
        {
            CombiNode node = new CombiNode(QualifiedName, name);
            _items.Add(node);
            Console.WriteLine("OPC | node {0}", node.QualifiedName);
            return node;
        }

        public ICombiLeaf CreateNewLeaf(IDetectorType detectorType, string name, Hierarchy hierarchy)
        {
            CombiLeaf leaf = new CombiLeaf(QualifiedName, name, hierarchy);
            _items.Add(leaf);
            Console.WriteLine("OPC | leaf {0} ({1})", leaf.QualifiedName, detectorType.Name);
            return leaf;
        }
    }

    public class CmdItem : ICmdItem
    {
        public CmdItem()
        {
            ErrorDetectorType = CreateNewDetectorType(0, "ServerError");
        }

        public List<DetectorType> DetectorTypes { get; } = new List<DetectorType>();
        public IDetectorType ErrorDetectorType { get; private set; }

        public DetectorType CreateNewDetectorType(int identifier, string name)
        {
            DetectorType detectorType = new DetectorType(identifier.ToString(), name);
            DetectorTypes.Add(detectorType);
            Console.WriteLine("OPC | detector type {0} {1}", identifier, name);
            return detectorType;
        }
    }

    /// <summary>
    /// fired events are kept as "qualified name (hierarchy) state"
    /// </summary>
    public class AeCategory : IAeCategory
    {
        public List<string> Events { get; } = new List<string>();

        public IAeEvent PrepareAeEvent(ICombiLeaf leaf, BisState state)
        {
            return new AeEvent(Events, string.Format("{0} ({1}) {2}", leaf.QualifiedName, ((CombiLeaf)leaf).Hierarchy, state));
        }

        public IAeEvent PrepareNodeAeEvent(string name, string qualifiedName, Hierarchy hierarchy, IDetectorType detectorType, BisState state)
        {
            return new AeEvent(Events, string.Format("{0} ({1}) {2}", qualifiedName, hierarchy, state));
        }
    }

    public class AeEvent : IAeEvent
    {
        private List<string> _events;
        private string _text;

        public AeEvent(List<string> events, string text)
        {
            _events = events;
            _text = text;
        }

        public void Fire()
        {
            _events.Add(_text);
            Console.WriteLine("OPC A&E | {0}", _text);
        }
    }
}
