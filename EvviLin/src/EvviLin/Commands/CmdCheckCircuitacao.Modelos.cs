/*
 * Holds the data shapes and small readers used by the circuit check command inside Revit. One
 * group of types carries data read from elements: conduit geometry and graphs, saved sizing
 * values, short-circuit values and selectivity results. LerDadosSeletividadeCheck gets its
 * selectivity data by looking up an extensible storage schema and splitting a tab-separated
 * string. The parameter and number helpers fall back to 0 instead of throwing, so callers cannot
 * tell a missing value from a zero. CheckCircuitacaoResultado gathers totals and alerts. Each
 * CheckCircuitacaoAlerta works out its group, delivery flag and suggestion text from its Tipo,
 * Severidade and Descricao on every read, and the window fields hold the controls that show them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using DrawingPoint = System.Windows.Point;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using Path = System.IO.Path;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using RevitSpace = Autodesk.Revit.DB.Mechanical.Space;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        // === SCHEMAS ======================================================
        private static readonly Guid SchemaMemorialDimensionamentoAtualGuid =
            new Guid("1D6D3722-76EB-4848-946C-81ED128612AB");

        private static readonly Guid SchemaSnapshotDimensionamentoProjetoGuid =
            new Guid("B4E1C63A-9A5A-4B2A-93D8-1D1C5B72F641");

        private static readonly Guid SchemaDemandaCheckGuid =
            new Guid("0D6C0A92-4B93-4C8B-96F7-0A63F29AF101");

        private static readonly Guid SchemaDpsCheckGuid =
            new Guid("77A1B6EF-5FA5-4625-94C1-A6A3CB04D202");

        private static readonly Guid SchemaAterramentoCheckGuid =
            new Guid("C6C318DF-A0CC-4AE9-A6E9-9B00CA7C3303");

        private static readonly Guid SchemaDimensionamentoSalvoGuid =
            new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61");

        /// <summary>
        /// Pairs a conduit's element id with two points and a height value.
        /// </summary>
        private class ConduitInfo
        {
            public ElementId Id { get; set; }
            public XYZ P0 { get; set; }
            public XYZ P1 { get; set; }
            public double ZMedio { get; set; }
        }

        private class BelravelConduitGraphNode
        {
            public int Index { get; set; }
            public XYZ Ponto { get; set; }
            /// <summary>
            /// Neighbours are stored as integers, not as node references.
            /// </summary>
            public List<int> Vizinhos { get; set; } = new List<int>();
        }

        /// <summary>
        /// Keeps the graph's nodes, curves and an integer list per curve side by side as separate
        /// lists.
        /// </summary>
        private class BelravelConduitGraph
        {
            public List<BelravelConduitGraphNode> Nodes { get; set; } = new List<BelravelConduitGraphNode>();
            public List<Curve> Curvas { get; set; } = new List<Curve>();
            public List<int> CurvaComponentes { get; set; } = new List<int>();
        }
        private sealed class DadosDimensionamentoSalvoCheck
        {
            public double DisjuntorAdotadoA { get; set; }
            public double SecaoAdotadaMm2 { get; set; }
            public double CorrenteProjetoA { get; set; }
            public double DisjuntorSugeridoA { get; set; }
            public double SecaoSugeridaMm2 { get; set; }
            public double SecaoFinalMm2 { get; set; }
            public string StatusDimensionamento { get; set; }
            public string TipoCircuito { get; set; }
            public string Painel { get; set; }
            public string Numero { get; set; }
            public string Nome { get; set; }
            public double TensaoV { get; set; }
            public int Polos { get; set; }
            public double QuedaTrechoPercentual { get; set; }
            public double QuedaAcumuladaPercentual { get; set; }
            public double LimiteQuedaTrechoPercentual { get; set; }
            public double LimiteQuedaGlobalPercentual { get; set; }
            /// <summary>
            /// Flag read together with the sizing values above, kept apart from any single numeric
            /// field.
            /// </summary>
            public bool PossuiSnapshotCompleto { get; set; }
        }
        /// <summary>
        /// Keeps a parameter's text as displayed next to its parsed number.
        /// </summary>
        private class ParametroPotenciaInstanciaInfo
        {
            public string Nome { get; set; }
            public string ValorDisplay { get; set; }
            public double ValorNumerico { get; set; }
        }

        private sealed class DadosCurtoCheck
        {
            public double IccMaximaKa { get; set; }
            public double IccMinimaKa { get; set; }
            public double IccMaximaFfKa { get; set; }
            public double IccMinimaFfKa { get; set; }
            public double IccMaximaFnKa { get; set; }
            public double IccMinimaFnKa { get; set; }
            public double IccMaximaFpeKa { get; set; }
            public double IccMinimaFpeKa { get; set; }
            public double DisjuntorA { get; set; }
            public double CapacidadeInterrupcaoKa { get; set; }
            public double CorrenteAtuacaoMagneticaA { get; set; }

            /// <summary>
            /// Treats zero and negative entries as missing and returns the largest remaining value,
            /// or 0 when all four are missing. Example: Ff 3.2, Fn 0, Fpe 2.1, general 0 gives 3.2.
            /// </summary>
            public double IccMaximaAplicavelKa =>
                new[] { IccMaximaFfKa, IccMaximaFnKa, IccMaximaFpeKa, IccMaximaKa }
                    .Where(v => v > 0)
                    .DefaultIfEmpty(0)
                    .Max();

            /// <summary>
            /// Skips zeros before taking the minimum, so an absent value never becomes the minimum.
            /// Example: Ff 0.9, Fn 0, Fpe 0.4, general 0 gives 0.4, not 0.
            /// </summary>
            public double IccMinimaAplicavelKa =>
                new[] { IccMinimaFfKa, IccMinimaFnKa, IccMinimaFpeKa, IccMinimaKa }
                    .Where(v => v > 0)
                    .DefaultIfEmpty(0)
                    .Min();
        }

        private sealed class DadosSeletividadeCheck
        {
            public string Resultado { get; set; }
            public bool ComprovadaPorTabela { get; set; }
            public string ResultadoCascata { get; set; }
            public bool CascataComprovada { get; set; }
            public double CascataCapacidadeCombinadaKa { get; set; }
        }

        /// <summary>
        /// Returns null when the schema is not loaded in the session, the field is absent, the
        /// element is null, the element has no entity for the schema, the record is too short or
        /// its first field is not the expected tag. Any exception also gives null, so callers only
        /// need to test for null.
        /// </summary>
        private static DadosSeletividadeCheck LerDadosSeletividadeCheck(Element circuito)
        {
            try
            {
                // The schema GUID is written inline here, not taken from the GUID constants above.
                var schema = Schema.Lookup(new Guid("4D2F2C93-9C71-46ED-A358-BC70D53C87BB"));
                var field = schema?.GetField("DadosSelectividade");
                if (schema == null || field == null || circuito == null)
                    return null;

                var entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                    return null;

                // A null stored string becomes empty, which splits into one field and fails the
                // length test below.
                var texto = entity.Get<string>(field) ?? string.Empty;
                var campos = texto.Split('\t');
                // At least 25 fields are required, but the cascade fields at positions 25, 31 and
                // 34 have their own bounds checks. A 25-field record therefore gives an empty
                // cascade result, a capacity of 0 and a false cascade flag.
                if (campos.Length < 25)
                    return null;
                // The tag comparison ignores case, so a tag differing only in letter case is still
                // accepted.
                if (!string.Equals(campos[0], "BELRAVEL_SELETIVIDADE_V3", StringComparison.OrdinalIgnoreCase))
                    return null;

                // The two flags are true only for the exact text "1". Any other text, including
                // "true" or " 1", reads as false.
                return new DadosSeletividadeCheck
                {
                    Resultado = campos.Length > 12 ? campos[12] : string.Empty,
                    ComprovadaPorTabela = campos.Length > 23 && campos[23] == "1",
                    ResultadoCascata = campos.Length > 25 ? campos[25] : string.Empty,
                    CascataCapacidadeCombinadaKa = NumeroInvarianteCheck(campos, 31),
                    CascataComprovada = campos.Length > 34 && campos[34] == "1"
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads as 1.5 on any machine. With
        /// NumberStyles.Float no thousands separator is allowed, so "1,5" fails and gives 0. An
        /// index out of range, a null array or unparseable text also give 0.
        /// </summary>
        private static double NumeroInvarianteCheck(string[] campos, int indice)
        {
            if (campos == null || indice < 0 || indice >= campos.Length)
                return 0d;

            return double.TryParse(
                campos[indice],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v) ? v : 0d;
        }

        /// <summary>
        /// Tries each name in order, first on the instance and then on its type. The first
        /// parameter found ends the search if it is a Double or Integer. A text value only ends the
        /// search when it yields a positive number; otherwise the next name is tried. Any exception
        /// and any case with no usable value give 0.
        /// </summary>
        private static double LerNumeroParametroCheck(Element elemento, params IEnumerable<string> nomes)
        {
            try
            {
                foreach (var nome in nomes ?? Enumerable.Empty<string>())
                {
                    Parameter p = elemento.LookupParameter(nome);
                    // Falls back to the type only when the instance lacks the parameter and the
                    // element has a valid type id.
                    if (p == null && elemento.Document != null && elemento.GetTypeId() != ElementId.InvalidElementId)
                    {
                        Element tipo = elemento.Document.GetElement(elemento.GetTypeId());
                        if (tipo != null)
                        {
                            p = tipo.LookupParameter(nome);
                        }
                    }

                    if (p == null)
                    {
                        continue;
                    }

                    if (p.StorageType == StorageType.Double)
                    {
                        double bruto = p.AsDouble();
                        double interpretado = ExtrairPrimeiroNumero(p.AsValueString());
                        // The number taken from the display string comes first, so the result
                        // follows the units shown to the user. The raw AsDouble value, in Revit
                        // internal units, is returned only when that parse does not give a
                        // positive number.
                        return interpretado > 0 ? interpretado : bruto;
                    }
                    if (p.StorageType == StorageType.Integer)
                    {
                        // An integer is returned as stored, even when it is 0 or negative, and no
                        // later names are tried.
                        return p.AsInteger();
                    }

                    // Covers any other storage type: the text value is used, or the display string
                    // when the text is null.
                    double valor = ExtrairPrimeiroNumero(p.AsString() ?? p.AsValueString());
                    if (valor > 0)
                    {
                        return valor;
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Shows up to three decimals with trailing zeros dropped, using the user's decimal
        /// separator. Example: 3.0 gives "3" and 1.23456 gives "1.235".
        /// </summary>
        private static string FormatarNumeroCheck(double valor)
        {
            return valor.ToString("0.###", CultureInfo.CurrentCulture);
        }

        internal class CheckCircuitacaoResultado
        {
            public int TotalCircuitos { get; set; }
            public int TotalPaineis { get; set; }
            public int TotalTomadas { get; set; }
            public int TotalLuminarias { get; set; }
            public int TotalDispositivos { get; set; }
            public int TotalEletrodutos { get; set; }
            public int TotalCriticos { get; set; }
            public int TotalAtencoes { get; set; }
            public int TotalInformativos { get; set; }
            public int TotalProntoEntrega { get; set; }
            /// <summary>
            /// The score starts at 100 and the counters at 0.
            /// </summary>
            public int ScoreProjeto { get; set; } = 100;
            public List<CheckCircuitacaoAlerta> Alertas { get; set; } = new List<CheckCircuitacaoAlerta>();
        }

        public class CheckCircuitacaoAlerta
        {
            public string Severidade { get; set; } = string.Empty;

            /// <summary>
            /// Picks the group from the first matching test in this order. Example:
            /// "Dimensionamento - Queda" matches the first test even though later tests might also
            /// match.
            /// </summary>
            public string Grupo
            {
                get
                {
                    string tipo = Tipo ?? string.Empty;

                    if (tipo.StartsWith("Dimensionamento -", StringComparison.OrdinalIgnoreCase))
                        return "Dimensionamento e Proteções";

                    if (tipo.StartsWith("NBR 5410", StringComparison.OrdinalIgnoreCase))
                        return "NBR 5410";

                    // Tested before "circuito", so a Tipo that mentions both words goes to
                    // Eletrodutos.
                    if (tipo.IndexOf("eletroduto", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Eletrodutos";

                    if (tipo.IndexOf("circuito", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Circuitos";

                    if (tipo.IndexOf("QDC", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("MED", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("quadro", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("painel", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("DR", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("DPS", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "QDC / MED";

                    // Checked only after the panel tests, so a Tipo that mentions both a panel
                    // keyword and "ambiente" goes to QDC / MED.
                    if (tipo.IndexOf("ambiente", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Circuitos";

                    // "BELRAVEL -" is tested before the bare "BELRAVEL" below so consistency
                    // alerts get their own group; moving the broader test up would swallow them.
                    if (tipo.IndexOf("BELRAVEL -", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Consistência BELRAVEL";

                    if (tipo.IndexOf("luminária", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("luminaria", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("comando", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("BELRAVEL", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("família", StringComparison.OrdinalIgnoreCase) >= 0
                        || tipo.IndexOf("familia", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Padrão BELRAVEL";

                    // Any Tipo that matches no test, including an empty one, goes to Circuitos.
                    return "Circuitos";
                }
            }
            public string Tipo { get; set; } = string.Empty;
            public string Elemento { get; set; } = string.Empty;
            public string Descricao { get; set; } = string.Empty;
            /// <summary>
            /// True for any alert with severity Crítico, compared without regard to case. Otherwise
            /// the result comes from TipoEhCriticoParaEntrega on the Tipo, with a null Tipo passed
            /// as empty.
            /// </summary>
            public bool ProntoParaEntrega
            {
                get
                {
                    if (string.Equals(Severidade, "Crítico", StringComparison.OrdinalIgnoreCase))
                        return true;
                    return TipoEhCriticoParaEntrega(Tipo ?? string.Empty);
                }
            }
            /// <summary>
            /// Tipo and Descricao go through NormalizarTextoCheck and are compared with lowercase
            /// literals. The special cases below are checked in order, and ObterSugestaoPorTipo is
            /// the fallback.
            /// </summary>
            public string Sugestao
            {
                get
                {
                    string tipoNorm = NormalizarTextoCheck(Tipo);
                    string descNorm = NormalizarTextoCheck(Descricao);
                    if (tipoNorm.Contains("dimensionamento - aterramento"))
                    {
                        // The TN group is tested before the TT group because the TT test matches
                        // the bare substring "ra", which occurs in most descriptions. The PEN test
                        // uses word boundaries, so "condutor pen" matches but "pendencia" does
                        // not.
                        if (descNorm.Contains("tn-c-s")
                            || descNorm.Contains("esquema tn")
                            || descNorm.Contains("laco tn")
                            || System.Text.RegularExpressions.Regex.IsMatch(descNorm, @"\bpen\b")
                            || descNorm.Contains("curva tempo")
                            || descNorm.Contains("icc minima")
                            || descNorm.Contains("zs"))
                        {
                            // A PEN or separation-point mention gets the PEN text; any other TN
                            // match gets the general TN text.
                            if (descNorm.Contains("ponto de separacao") || System.Text.RegularExpressions.Regex.IsMatch(descNorm, @"\bpen\b"))
                                return "No Dimensionamento > Aterramento, confirme o ponto de separação PEN → N + PE e os dados do PEN deste alimentador. Para TN-C-S, o Check usa as verificações TN; não aplica o critério TT de RA × IΔn.";

                            return "Revise no Dimensionamento > Aterramento somente a pendência TN indicada (Zs/atuação da proteção, curva tempo × corrente ou Icc mínima, conforme o diagnóstico). O critério TT de RA × IΔn não é aplicado ao alimentador TN-C-S.";
                        }
                        // A grounding alert that matches neither group falls through to the tests
                        // below and then to the per-Tipo suggestion.
                        if (descNorm.Contains("esquema tt")
                            || descNorm.Contains("ra")
                            || descNorm.Contains("iδn")
                            || descNorm.Contains("idr"))
                        {
                            return "No Dimensionamento > Aterramento, confirme RA e a sensibilidade IΔn do DR usado no seccionamento automático do esquema TT.";
                        }
                    }
                    // All five conditions must hold: Informativo severity, panel protection type,
                    // and a description saying DPS coordination does not apply because there is no
                    // DPS upstream.
                    if (string.Equals(Severidade, "Informativo", StringComparison.OrdinalIgnoreCase)
                        && tipoNorm.Contains("dimensionamento - protecao do painel")
                        && descNorm.Contains("coordenacao entre dps")
                        && descNorm.Contains("nao aplicavel")
                        && descNorm.Contains("nao ha dps a montante"))
                    {
                        return "Nenhuma ação é necessária apenas por esta condição. Se o projeto possuir um DPS a montante, cadastre-o no Dimensionamento para que a coordenação entre os dispositivos possa ser avaliada.";
                    }
                    // The partial stems "nao comprov" and "nao avaliad" match every word ending
                    // after them, such as comprovada or comprovado.
                    if (string.Equals(Severidade, "Informativo", StringComparison.OrdinalIgnoreCase)
                        && tipoNorm.Contains("dimensionamento - protecao do painel")
                        && (descNorm.Contains("coordenacao do dps")
                            || descNorm.Contains("compatibilidade do dps")
                            || descNorm.StartsWith("dps:"))
                        && (descNorm.Contains("nao comprov")
                            || descNorm.Contains("confirmar")
                            || descNorm.Contains("nao avaliad")))
                    {
                        return "Verifique a documentação do fabricante quando for necessária comprovação formal. A ausência de combinação no catálogo BELRAVEL não implica, por si só, não conformidade da instalação.";
                    }
                    return ObterSugestaoPorTipo(Tipo);
                }
            }
            public long ElementIdValue { get; set; }
            /// <summary>
            /// Zero or negative ids show as "-". Example: 0 gives "-" and 123456 gives "123456".
            /// </summary>
            public string IdTexto
            {
                get
                {
                    if (ElementIdValue <= 0)
                        return "-";
                    return ElementIdValue.ToString();
                }
            }
        }

        private partial class CheckCircuitacaoWindow : Window
        {
            /// <summary>
            /// Marked readonly, so these references can be set only while the window is being
            /// constructed.
            /// </summary>
            private readonly UIDocument _uidoc;
            private readonly CheckCircuitacaoResultado _resultado;
            private readonly ListView _lista;
            private readonly TextBlock _resumoText;
            private readonly TextBlock _resumoAlertasText;
            private readonly TextBlock _resumoCategoriasText;
            private readonly TextBlock _contadorText;
            private readonly TextBlock _detalheMetaText;
            private readonly TextBlock _detalheDescricaoText;
            private readonly TextBlock _detalheSugestaoText;
            /// <summary>
            /// Three drop-down filters and a search box are kept as fields so the list's contents
            /// can be read from them later.
            /// </summary>
            private readonly ComboBox _filtroGrupo;
            private readonly ComboBox _filtroTipo;
            private readonly ComboBox _filtroSeveridade;
            private readonly TextBox _buscaText;
        }
    }
}
