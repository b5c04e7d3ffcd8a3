using System.Collections.Generic;

namespace EvviLin.Commands
{
    internal class TerminalAttachment
    {
        public long TerminalId { get; set; }
        public long PanelElementId { get; set; }
        public bool IsLighting { get; set; }
        public bool IsControlDevice { get; set; }
        public bool IsParallelControl { get; set; }
        public string Label { get; set; } = "";
        public string BaseCircuit { get; set; } = "";
        public string CommandSuffix { get; set; } = "";
        public string PanelName { get; set; } = "";
        public List<string> NodeKeys { get; set; } = new List<string>();
        public string DeviceName { get; set; } = "";
        public string CableSize { get; set; } = "";
        public string GroundCableSize { get; set; } = "";
        public string DistributionSystem { get; set; } = "";
        public bool HasPanel => PanelElementId > 0;
    }
}
