/*
 * Holds one adjacency edge: the element that owns it and the node it reaches.
 */
namespace EvviLin.Commands
{
    internal class AdjEdge
    {
        public long OwnerElementId { get; set; }
        public string ToNode { get; set; } = "";
    }
}
