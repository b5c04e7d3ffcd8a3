using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Rede física de eletrocalhas/eletrodutos: nós por conector (e nós virtuais no corpo dos
        /// trechos), com chaves sem diferenciar maiúsculas, como as demais coleções por chave.
        /// </summary>
        private class TrayGraph
        {
            public Dictionary<string, RouteNode> Nodes = new Dictionary<string, RouteNode>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<long, Element> Elements = new Dictionary<long, Element>();
            public Dictionary<long, List<string>> ElementNodeKeys = new Dictionary<long, List<string>>();
            public List<ConnectorRecord> ConnectorRecords = new List<ConnectorRecord>();
            public List<VirtualLinkRecord> VirtualLinks = new List<VirtualLinkRecord>();
            public List<PassThroughLinkRecord> PassThroughLinks = new List<PassThroughLinkRecord>();
            public int VirtualNodeCounter;
        }

        private class RouteNode
        {
            public string Key = string.Empty;
            public XYZ Point;
            public long OwnerElementId;
            public bool IsVirtual;
            // Só os nós virtuais têm posição ao longo do trecho.
            public double NormalizedParameter = double.NaN;
            public List<RouteEdge> Edges = new List<RouteEdge>();
        }

        private class RouteEdge
        {
            public string ToNode = string.Empty;
            public double WeightFt;
            public long OwnerElementId;
        }

        private class ConnectorRecord
        {
            public long OwnerElementId;
            public Connector Connector;
            public XYZ Point;
            public string NodeKey = string.Empty;
        }

        private class VirtualLinkRecord
        {
            public long TrayElementId;
            public long FittingElementId;
            public string FittingNodeKey = string.Empty;
            public string TrayNodeKey = string.Empty;
            public double DistanceMm;
            public double NormalizedParameter;
        }

        private class PassThroughLinkRecord
        {
            public long FamilyElementId;
            public string CategoryName = string.Empty;
            public string FamilyName = string.Empty;
            public string FromNodeKey = string.Empty;
            public string ToNodeKey = string.Empty;
            public double DistanceMm;
        }

        private class AttachmentResult
        {
            public bool Found;
            public bool ExactConnection;
            public string NodeKey = string.Empty;
            public double DistanceMm = double.PositiveInfinity;
        }

        private class PathStep
        {
            public string FromNode = string.Empty;
            public string ToNode = string.Empty;
            public long OwnerElementId;
            public double WeightFt;
        }

        private class PathResult
        {
            public bool Found;
            public double DistanceFt;
            public List<string> NodeKeys = new List<string>();
            public List<PathStep> Steps = new List<PathStep>();
            public List<long> OwnerElementIds = new List<long>();
        }

        private class RouteSegmentSpan
        {
            public long ElementId;
            public double Start;
            public double End;
        }

        private class RouteLoadResult
        {
            public Element Load;
            public AttachmentResult Attachment;
            public AttachmentResult OriginAttachment;
            public bool Found;
            public string Message = string.Empty;
            public PathResult Path;
            public double RouteLengthM;
            public double VirtualStartM;
            public double VirtualEndM;
            public double TotalEstimatedM;
        }

        private class CircuitPickerItem
        {
            public ElectricalSystem System;
            public string CircuitNumber = string.Empty;
            public string PanelName = string.Empty;
            public List<Element> Loads = new List<Element>();
            public int LoadCount;
        }

        private class CircuitProcessResult
        {
            public string CircuitNumber = string.Empty;
            public string PanelName = string.Empty;
            public Element Panel;
            public List<Element> Loads = new List<Element>();
            public List<RouteLoadResult> LoadResults = new List<RouteLoadResult>();
            public AttachmentResult OriginReference;
            public bool Success;
            public bool OnlyConduit;
            public string ErrorMessage = string.Empty;
            public int RouteElementCount;
            public List<ElementId> ElementIds = new List<ElementId>();

            // Parcial: alguma carga analisada ficou sem caminho até o QDC.
            public bool HasMissingLoads
            {
                get { return LoadResults != null && LoadResults.Any(x => x != null && !x.Found); }
            }
        }

        private class CircuitTechnicalData
        {
            public string CircuitNumber = string.Empty;
            public string PanelName = string.Empty;
            public long PanelElementId;
            public long SystemElementId;
            public string CableTypeName = string.Empty;
            public double PhaseSectionMm2;
            public double GroundSectionMm2;
            public int PowerParallelPerPhase = 1;
            public List<string> PhaseLabels = new List<string>();
            public int Poles;
            public string DistributionSystem = string.Empty;
            // null: não foi possível confirmar se o circuito tem neutro.
            public bool? HasNeutral;
            public bool HasGround;
            public int NeutralQuantity;
            public int GroundQuantity;
            public string State = string.Empty;
            public string FiacaoState = string.Empty;
            public string FiacaoSource = string.Empty;
            public double ExternalDiameterPhaseMm;
            public double ExternalDiameterGroundMm;
            public string ExternalDiameterSource = string.Empty;
            public double CableAreaMm2;
            public string ConductorDescription = string.Empty;
        }

        private class DimensionStorageData
        {
            public string CableTypeName = string.Empty;
            public double PhaseSectionMm2;
            public int PowerParallelPerPhase = 1;
        }

        private class FiacaoCondutorRota
        {
            public string Condutor = string.Empty;
            public double SecaoMm2;
            public int Quantidade;
            public string Estado = string.Empty;
            public long ElementId;
        }

        private class FiacaoRotaData
        {
            public bool Found;
            public string Estado = string.Empty;
            public List<FiacaoCondutorRota> Condutores = new List<FiacaoCondutorRota>();
            public int ElementosComRegistro;
        }

        private class TraySegRecord
        {
            public long SystemId;
            public string Circuito = string.Empty;
            public long PainelId;
            public double Start;
            public double End;
        }

        private class TrayRegResumo
        {
            public long SystemId;
            public string Circuito = string.Empty;
            public long PainelId;
            public string PainelNome = string.Empty;
            public string SecaoFase = string.Empty;
            public string SecaoTerra = string.Empty;
            public int QuantidadeFases;
            public bool TemNeutro;
            public bool TemTerra;
            public int Paralelos;
            public double AreaCabosMm2;
            public string Descricao = string.Empty;
        }
    }
}
