using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal class GraphBuildResult
    {
        public int EdgeCount { get; set; }

        /// <summary>
        /// Counts panels that have attached nodes, not the total number of nodes across them.
        /// </summary>
        public int PanelAttachmentCount => PanelNodes.Count;

        /// <summary>
        /// Node keys match without regard to case, in both the node and adjacency maps.
        /// </summary>
        public Dictionary<string, NodeInfo> Nodes { get; } =
            new Dictionary<string, NodeInfo>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<AdjEdge>> Adjacency { get; } =
            new Dictionary<string, List<AdjEdge>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps an element id to the graph node keys its connectors produced.
        /// </summary>
        public Dictionary<long, List<string>> ElementNodes { get; } = new Dictionary<long, List<string>>();

        public Dictionary<long, Element> Elements { get; } = new Dictionary<long, Element>();

        public Dictionary<long, List<string>> PanelNodes { get; } = new Dictionary<long, List<string>>();

        public List<TerminalAttachment> Terminals { get; } = new List<TerminalAttachment>();
    }
}
