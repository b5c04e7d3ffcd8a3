using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // Mesmos esquemas gravados por Eletrocalhas, Dimensionamento e Tabela Fiação: o mesmo GUID.
        private static readonly Guid BELRAVEL_FIACAO_QUANT_SCHEMA_GUID = CmdEletrocalhas.BELRAVEL_FIACAO_QUANT_SCHEMA_GUID;
        /// <summary>
        /// Taken from CmdEletrocalhas rather than repeated, so both commands always hold one value.
        /// </summary>
        private static readonly Guid BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID = CmdEletrocalhas.BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID;
        /// <summary>
        /// Unlike the two GUIDs above, this one and the next are defined only in this class.
        /// </summary>
        private static readonly Guid BELRAVEL_DIMENSIONAMENTO_SNAPSHOT_SCHEMA_GUID = new Guid("B4E1C63A-9A5A-4B2A-93D8-1D1C5B72F641");
        private static readonly Guid BELRAVEL_FIACAO_ESPACO_SCHEMA_GUID = new Guid("9E077DB2-5A9A-41B0-8C21-40E46C75AD0F");

        /// <summary>
        /// These are compile-time constants, so switching one of these behaviours means editing and
        /// rebuilding rather than configuration.
        /// </summary>
        private const bool BELRAVEL_GERAR_CSV_DIAGNOSTICO = false;
        private const bool BELRAVEL_DIAG_MOVE_SEM_LEADER_ATIVO = false;
        private const bool BELRAVEL_V199_FILTRO_CAMINHO_CIRCUITO_ATIVO = true;
        private const bool BELRAVEL_V200_QDC_SAIDA_COPIA_CURVA_IMEDIATA_ATIVO = true;
        private const bool BELRAVEL_V202_QDC_REVERSO_POR_CORTE_ATIVO = true;
        private const bool BELRAVEL_V204_QDC_VERTICAL_COPIA_100_CURVA_ATIVO = true;

        /// <summary>
        /// Static, so every instance of the command shares these same lock objects.
        /// </summary>
        private static readonly object BELRAVEL_V250_CSV_LOCK = new object();
        private static readonly object BELRAVEL_V254_CSV_LOCK = new object();
        private static readonly object BELRAVEL_V258_CSV_LOCK = new object();

        // As 105 combinações de seção e condutor dos parâmetros oficiais de projeto (ex.: "2,5mm²_Fase A").
        private static readonly string[] BelravelV334SecoesVisiveisMm2 =
        {
            "1,5", "2,5", "4,0", "6,0", "10,0", "16,0", "25,0", "35,0", "50,0", "70,0", "95,0", "120,0", "150,0", "185,0", "240,0"
        };

        /// <summary>
        /// 15 sections times these 7 conductor names gives the 105 combinations mentioned above.
        /// </summary>
        private static readonly string[] BelravelV334CondutoresVisiveis = { "Fase A", "Fase B", "Fase C", "Neutro", "Terra", "Retorno", "Paralelo" };

        private static readonly string[] BelravelV337ParametrosResumoCableTray =
        {
            "BELRAVEL_Circuitos", "BELRAVEL_Condutores", "BELRAVEL_Condutores_Tag",
            "BELRAVEL_Linhas_Condutores_Tag", "BELRAVEL_Quantidade_Condutores", "BELRAVEL_Dimensoes"
        };

        private static readonly HashSet<long> _belravelV359Ids = new HashSet<long> { 5266145L, 6675917L };

        private bool _belravelV286ModoPreliminar = false;
        private string _belravelMensagemConclusaoAutomaticaPendente = string.Empty;
        private string _belravelV290UltimoCsvDiagnostico = string.Empty;
        private string _belravelV302DiagMedQdcPath = string.Empty;
        private string _belravelV306DiagMedQdcTracePath = string.Empty;
        private string _belravelV307DiagAlvosMedQdcPath = string.Empty;
        private string _belravelV316DiagCompletoPath = string.Empty;
        /// <summary>
        /// Unlike the other path fields, these three start as null rather than empty.
        /// </summary>
        private string _belravelV250CsvPath = null;
        private string _belravelV254CsvPath = null;
        private string _belravelV258CsvPath = null;
        private string _belravelV359Arquivo = string.Empty;
        private string _belravelV379Arquivo = string.Empty;
        private string _belravelV381Arquivo = string.Empty;
        private string _belravelV352ExcecaoGeralV329 = string.Empty;
        private string _belravelV352ParametrosCsv = string.Empty;

        /// <summary>
        /// Starts at -1 so the first call to PrepararCacheProximidadeAnotacao never matches and
        /// always builds. The catch in that method resets to the same value.
        /// </summary>
        private long _belravelViewIdCacheProximidade = -1L;
        /// <summary>
        /// All six collections start empty rather than null. The -1 id alone is what forces the
        /// first build.
        /// </summary>
        private List<Element> _belravelElementosVisiveisCacheProximidade = new List<Element>();
        private List<FamilyInstance> _belravelFamiliasVisiveisCacheProximidade = new List<FamilyInstance>();
        private List<Element> _belravelDispositivosVisiveisCacheProximidade = new List<Element>();
        private List<FamilyInstance> _belravelFamiliasElegiveisCacheProximidade = new List<FamilyInstance>();
        private Dictionary<long, XYZ> _belravelCentroNormalCacheProximidade = new Dictionary<long, XYZ>();
        private Dictionary<long, XYZ> _belravelCentroSeguroCacheProximidade = new Dictionary<long, XYZ>();
        /// <summary>
        /// The string-keyed dictionaries here compare keys ignoring case, so names that differ only
        /// in letter case share one entry.
        /// </summary>
        private Dictionary<long, string> _belravelNomePainelPorIdCache = new Dictionary<long, string>();
        private Dictionary<string, string> _belravelEscopoComandoSemCircuitoCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, long> _belravelPainelAlvoComandoCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, BelravelParallelZoneMap> _belravelParallelZoneMapCache = new Dictionary<string, BelravelParallelZoneMap>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<string>> _belravelMapaFasesQdcFiacao = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private Dictionary<long, List<string>> _belravelV194QdcLabelsCache = new Dictionary<long, List<string>>();
        private HashSet<long> _belravelV194QdcLabelsStack = new HashSet<long>();
        private List<string> _belravelV195DiagFiltroQdcBuffer = new List<string>();
        private Dictionary<long, long> _belravelV203QdcSummarySourceByOwner = new Dictionary<long, long>();
        private Dictionary<long, long> _belravelV208CurvaFontePorVertical = new Dictionary<long, long>();
        private Dictionary<long, long> _belravelV208VerticalPorCurvaFonte = new Dictionary<long, long>();
        private Dictionary<string, ElectricalSystem> _belravelV271CircuitoPorChave = new Dictionary<string, ElectricalSystem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FamilySymbol> _belravelV271SimboloBasePorTipo = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
        private List<FamilySymbol> _belravelV271SimbolosFiacaoCache = new List<FamilySymbol>();
        private List<ElectricalSystem> _belravelV271SistemasCache = new List<ElectricalSystem>();
        private Dictionary<long, List<XYZ>> _belravelV274PontosConexao = new Dictionary<long, List<XYZ>>();
        private Dictionary<long, List<ConductorSummary>> _belravelV274SummariesDiretos = new Dictionary<long, List<ConductorSummary>>();
        private HashSet<long> _belravelV274SummariesDiretosCalculados = new HashSet<long>();
        private Dictionary<string, ConductorSummary> _belravelV274SummaryPorTrechoLabel = new Dictionary<string, ConductorSummary>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by TerminalAttachment instances, so lookups depend on that type's equality.
        /// </summary>
        private Dictionary<TerminalAttachment, PathSearchResult> _belravelV277CaminhoPainelPorTerminal = new Dictionary<TerminalAttachment, PathSearchResult>();
        private Dictionary<string, List<TerminalAttachment>> _belravelV277TerminaisPorLabel = new Dictionary<string, List<TerminalAttachment>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _belravelV278SecaoTabelaPorPainelCircuito = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<long, string> _belravelV307ConectorAlvoPorSistema = new Dictionary<long, string>();
        private Dictionary<long, long> _belravelV307CaixaAlvoPorSistema = new Dictionary<long, long>();
        private HashSet<long> _belravelV308AnotacoesCriadasNestaExecucao = new HashSet<long>();
        private Dictionary<long, ConductorSummary> _belravelV311ResumoAlimentadorPorTrecho = new Dictionary<long, ConductorSummary>();
        private HashSet<long> _belravelV311TrechosAlimentadorAmbiguos = new HashSet<long>();
        private Dictionary<long, List<ConductorSummary>> _belravelV318RetornosAntesAlimentadores = new Dictionary<long, List<ConductorSummary>>();
        private HashSet<long> _belravelV318TrechosRetornoRestaurado = new HashSet<long>();
        private HashSet<long> _belravelV320TrechosMultiteclaCorrigidos = new HashSet<long>();
        private Dictionary<string, PathSearchResult> _belravelV323RotaControleLuzCache = new Dictionary<string, PathSearchResult>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _belravelV352PosV329 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, BelravelV379Fluxo> _belravelV379Fluxos = new Dictionary<string, BelravelV379Fluxo>(StringComparer.OrdinalIgnoreCase);
        private HashSet<long> _belravelV379TrechosCorrigidos = new HashSet<long>();
        private Dictionary<long, List<ConductorSummary>> _belravelV381RetornosPorElemento = new Dictionary<long, List<ConductorSummary>>();
        private Dictionary<long, Dictionary<string, List<BelravelV381Faixa>>> _belravelV381RetornosPorFaixa = new Dictionary<long, Dictionary<string, List<BelravelV381Faixa>>>();
        private Dictionary<string, long> _belravelV386PerfiladosProximos = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<long, Dictionary<string, HashSet<long>>> _belravelV387ControlesPorPortador = new Dictionary<long, Dictionary<string, HashSet<long>>>();

        internal sealed class BelravelV329TrayRoute
        {
            public long SystemId { get; set; }
            public string Circuito { get; set; } = "";
            public long PainelId { get; set; }
            public string PainelNome { get; set; } = "";
            public double SecaoFaseMm2 { get; set; }
            public double SecaoTerraMm2 { get; set; }
            public int QuantidadeFases { get; set; }
            public bool TemNeutroConfirmado { get; set; }
            public bool TemTerraConfirmado { get; set; }
            /// <summary>
            /// Defaults to 1 rather than 0, so a route that never sets it counts as one conductor
            /// per phase.
            /// </summary>
            public int ParalelosPorFase { get; set; } = 1;
            public long OwnerRaizV380 { get; set; }
            public XYZ PontoRaizV380 { get; set; }
        }

        /// <summary>
        /// Trecho [Inicio, Fim] de um portador, nos parâmetros da sua curva.
        /// </summary>
        internal sealed class BelravelV381Faixa
        {
            /// <summary>
            /// Nothing here requires Inicio &lt;= Fim. The class only holds the two values.
            /// </summary>
            public double Inicio { get; set; }
            public double Fim { get; set; }
        }

        internal sealed class BelravelV340Seg
        {
            public long SystemId { get; set; }
            public string Circuito { get; set; } = "";
            public long PainelId { get; set; }
            public double Start { get; set; }
            public double End { get; set; }
        }

        internal sealed class BelravelV340Reg3
        {
            public string Circuito { get; set; } = "";
            public long PainelId { get; set; }
            public string Condutor { get; set; } = "";
            public string Secao { get; set; } = "";
            public int Quantidade { get; set; }
        }

        internal sealed class BelravelV337Reg3Item
        {
            public string Circuito { get; set; } = "";
            public string Condutor { get; set; } = "";
            public string Secao { get; set; } = "";
            public int Quantidade { get; set; }
        }

        internal sealed class BelravelV335DimensionamentoSnapshotItem
        {
            public long CircuitoId { get; set; }
            public string TipoCircuito { get; set; } = "";
            public string Painel { get; set; } = "";
            public string Numero { get; set; } = "";
            public string Nome { get; set; } = "";
            public double SecaoSugeridaMm2 { get; set; }
            public double SecaoAdotadaMm2 { get; set; }
            public string Status { get; set; } = "";
        }

        internal sealed class BelravelV264DimensionamentoCircuito
        {
            public bool Valido { get; set; }
            public string TipoCabo { get; set; } = "";
            public double SecaoAdotadaMm2 { get; set; }
            public double DisjuntorAdotadoA { get; set; }
            public double TemperaturaAmbienteC { get; set; }
            /// <summary>
            /// Defaults to 1 rather than 0, as in BelravelV329TrayRoute.
            /// </summary>
            public int CondutoresParalelosPorFase { get; set; } = 1;
        }

        /// <summary>
        /// Portadores de alimentação, de paralelos (travellers) e de retorno de um par de comandos
        /// paralelos que compartilham o mesmo rótulo de iluminação.
        /// </summary>
        internal sealed class BelravelParallelZoneMap
        {
            public long PanelElementId { get; set; }
            public bool Valid { get; set; }
            public long FeedControlId { get; set; }
            public long ReturnControlId { get; set; }
            /// <summary>
            /// These sets are get-only and created with the object, so callers add to them without
            /// a null check and cannot replace them.
            /// </summary>
            public HashSet<long> FeedOwners { get; } = new HashSet<long>();
            public HashSet<long> TravellerOwners { get; } = new HashSet<long>();
            public HashSet<long> ReturnOwners { get; } = new HashSet<long>();
        }

        internal sealed class BelravelV210ParVerticalCurva
        {
            public Element Vertical { get; set; }
            public Element Curva { get; set; }
            public double Score { get; set; }
            public string Motivo { get; set; } = "";
        }

        internal sealed class BelravelV331ValorParametro
        {
            public long ElementId64 { get; set; }
            public string NomeParametro { get; set; } = "";
            public StorageType StorageType { get; set; }
            public int ValorInteiro { get; set; }
            public double ValorDouble { get; set; }
            /// <summary>
            /// Unlike the other string properties, this one has no default and starts as null.
            /// ElementId values are kept as a long rather than as an ElementId.
            /// </summary>
            public string ValorString { get; set; }
            public long ValorElementId64 { get; set; }
        }

        private sealed class BelravelMedQdcFilaConectorItem
        {
            public double Custo { get; set; }
            public string Chave { get; set; } = "";
            public Connector Conector { get; set; }
        }

        internal sealed class BelravelV386Ancoragem
        {
            public long Owner { get; set; }
            public string No { get; set; } = "";
            public double TNo { get; set; }
            public double TLuz { get; set; }
        }

        /// <summary>
        /// Rotas de fase (painel até os comandos) e de neutro (painel até as luminárias) de um
        /// circuito exclusivo de iluminação.
        /// </summary>
        internal sealed class BelravelV379Fluxo
        {
            public string Circuito { get; set; } = "";
            public long PainelId { get; set; }
            public int Controles { get; set; }
            public int Luminarias { get; set; }
            public bool Completo { get; set; }
            public string Motivo { get; set; } = "";
            /// <summary>
            /// These are get-only and created with the object, like the sets in
            /// BelravelParallelZoneMap, so they are never null.
            /// </summary>
            public HashSet<long> FaseOwners { get; } = new HashSet<long>();
            public HashSet<long> NeutroOwners { get; } = new HashSet<long>();
            public Dictionary<long, List<BelravelV381Faixa>> FaseFaixas { get; } = new Dictionary<long, List<BelravelV381Faixa>>();
            public Dictionary<long, List<BelravelV381Faixa>> NeutroFaixas { get; } = new Dictionary<long, List<BelravelV381Faixa>>();
        }

        internal sealed class BelravelV356RotaSnapshot
        {
            public ElementId ElementoId { get; set; }
            public List<string> LinhasRota { get; set; } = new List<string>();
        }

        internal sealed class BelravelV307AlvoSistemaInfo
        {
            public ElectricalSystem Sistema { get; set; }
            public Element Medidor { get; set; }
            public Element Qdc { get; set; }
            public Element Caixa { get; set; }
        }

        internal sealed class PainelQdcItemFiacao
        {
            public Element Painel { get; set; }
            public string NomePainel { get; set; } = "";
            public PanelScheduleView Tabela { get; set; }
            public string NomeTabela { get; set; } = "";
            public bool TemTabela => Tabela != null;

            public override string ToString()
            {
                // For example, a panel "QD1" with schedule "Tabela QD1" gives "QD1  |  Tabela
                // QD1", and without a schedule it gives "QD1  |  sem tabela", with two spaces on
                // each side of the bar.
                return TemTabela ? NomePainel + "  |  " + NomeTabela : NomePainel + "  |  sem tabela";
            }
        }

        private sealed class FiacaoOpcaoEscolhida
        {
            public FiacaoModoExecucao Modo { get; set; }
            public FiacaoEstiloAutomatico Estilo { get; set; }
            public FiacaoModoApagar ModoApagar { get; set; }
            public string AcaoTagsEletrocalhas { get; set; } = "";
        }
    }
}
