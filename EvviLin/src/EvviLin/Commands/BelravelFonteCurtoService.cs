/*
 * Builds, fills and saves short-circuit source data for the electrical panels of a Revit model.
 * Ler picks the root panels and makes one item per distinct normalized panel name. For each item
 * it first restores the tab-separated payload saved in extensible storage on the panel element,
 * then overlays values read from feeder circuits and from parameters on the element and its type.
 * Gravar writes the items back as a V3 payload under the same schema GUID. Parameter lookups try
 * Portuguese and English names in order, on the instance before its type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelFonteCurtoService
    {
        /// <summary>
        /// Fixed schema identity shared by CarregarPersistido and Gravar; an element is read back
        /// only if it carries an entity of this schema.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("6E2A71B0-28CF-4C12-96C7-04A7A5D1C301");
        /// <summary>
        /// The single string field that holds the whole tab-separated payload.
        /// </summary>
        private const string FieldName = "DadosFonteCurto";

        /// <summary>
        /// With null circuits, ObterPaineisRaiz finds no fed panels, so every distinct named panel
        /// becomes a root and no circuit voltage is read.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<BelravelFonteCurtoItem> Ler(
            Document doc,
            IEnumerable<BelravelDpsPainelItem> paineis)
        {
            return Ler(doc, paineis, null);
        }

        public static System.Collections.ObjectModel.ObservableCollection<BelravelFonteCurtoItem> Ler(
            Document doc,
            IEnumerable<BelravelDpsPainelItem> paineis,
            IEnumerable<CircuitoDimensionamentoItem> circuitos)
        {
            var resultado = new System.Collections.ObjectModel.ObservableCollection<BelravelFonteCurtoItem>();

            // ObterPaineisRaiz drops panels with blank names, so if all are blank the first
            // non-null panel is used anyway, even with a blank name.
            var paineisRaiz = ObterPaineisRaiz(paineis, circuitos);
            if (paineisRaiz.Count == 0)
            {
                var primeiroPainel = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).FirstOrDefault(x => x != null);
                if (primeiroPainel != null) paineisRaiz.Add(primeiroPainel);
            }

            // Deduplicated again by normalized name. Persisted data is loaded before the model
            // read, so values found in the model overwrite saved ones. Source type and study level
            // are the exceptions, because the persisted flag protects them.
            foreach (var painel in paineisRaiz.Where(x => x != null).GroupBy(x => Normalizar(x.Painel)).Select(g => g.First()))
            {
                var item = new BelravelFonteCurtoItem
                {
                    Painel = painel.Painel ?? "-",
                    EquipamentoId = painel.EquipamentoId
                };
                CarregarPersistido(doc, item);
                AtualizarAutomaticamenteDoProjeto(doc, item, paineis, circuitos, false);
                resultado.Add(item);
            }
            return resultado;
        }

        /// <summary>
        /// Returns silently when the id, element, schema, field or entity is missing, and swallows
        /// any exception, so the item keeps its defaults and stays unflagged.
        /// </summary>
        private static void CarregarPersistido(Document doc, BelravelFonteCurtoItem item)
        {
            if (doc == null || item == null || item.EquipamentoId == null ||
                item.EquipamentoId == ElementId.InvalidElementId) return;
            try
            {
                Element el = doc.GetElement(item.EquipamentoId);
                Schema schema = Schema.Lookup(SchemaGuid);
                Field field = schema?.GetField(FieldName);
                if (el == null || schema == null || field == null) return;

                Entity entity = el.GetEntity(schema);
                if (!entity.IsValid()) return;
                string raw = entity.Get<string>(field) ?? string.Empty;
                // Field 0 is a version tag. V1 and V2 need at least 10 fields and V3 needs 12; any
                // other layout is ignored.
                string[] p = raw.Split('\t');
                bool v1 = p.Length >= 10 && p[0] == "BELRAVEL_FONTE_CC_V1";
                bool v2 = p.Length >= 10 && p[0] == "BELRAVEL_FONTE_CC_V2";
                bool v3 = p.Length >= 12 && p[0] == "BELRAVEL_FONTE_CC_V3";
                if (!(v1 || v2 || v3)) return;

                // A blank saved panel name keeps the name already on the item.
                item.Painel = string.IsNullOrWhiteSpace(p[1]) ? item.Painel : p[1];
                item.TipoFonte = p[2];
                item.TensaoV = P(p[3]);
                item.IccInformadaKa = P(p[4]);
                item.PotenciaTrafoKva = P(p[5]);
                item.ImpedanciaTrafoPct = P(p[6]);
                // The cast truncates and the floor is 1, e.g. "2.7" gives 2 and "0" or an
                // unparsable value gives 1.
                item.QuantidadeParalelo = Math.Max(1, (int)P(p[7]));
                double valorXr = P(p[8]);
                // V1 payloads stored the inverse of X/R, so a stored 0.25 becomes X/R 4. V2 and V3
                // store X/R directly.
                double xr = v1 && valorXr > 0.000001 ? 1.0 / valorXr : valorXr;
                item.OrigemDados = p[9];
                // V3 carries the study level in field 10. Older payloads infer it: a positive X/R
                // means "Avançado", otherwise "Simplificado".
                item.NivelEstudo = v3 ? p[10] : xr > 0.000001 ? "Avançado" : "Simplificado";
                item.RelacaoXr = item.EhAvancado ? xr : 0.0;
                // Only V3 has the minimum Icc field; older payloads leave it at zero.
                item.IccMinimaInformadaKa = v3 ? P(p[11]) : 0.0;
                if (!item.EhAvancado) item.RelacaoXr = 0.0;
                // The flag stops AtualizarAutomaticamenteDoProjeto from overwriting the source
                // type and study level, and Gravar only writes flagged items.
                item.TemConfiguracaoPersistida = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: panels QGBT and QD1 with a demand feeder whose PainelDestino is "QD-1"
        /// normalize to destination "QD1", so only QGBT is returned.
        /// </summary>
        public static List<BelravelDpsPainelItem> ObterPaineisRaiz(
            IEnumerable<BelravelDpsPainelItem> paineis,
            IEnumerable<CircuitoDimensionamentoItem> circuitos)
        {
            var todos = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel))
                .GroupBy(x => Normalizar(x.Painel)).Select(g => g.First()).ToList();
            // Se vierem varios registros com o mesmo nome de painel,
            // mostra apenas uma vez na selecao de fontes.

            if (todos.Count <= 1) return todos;

            // Names of panels fed by a demand feeder, kept normalized so that spacing, punctuation
            // and accents do not matter.
            var destinos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cir in (circuitos ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null && x.EhAlimentadorDemanda))
            {
                if (!string.IsNullOrWhiteSpace(cir.PainelDestino)) destinos.Add(Normalizar(cir.PainelDestino));
                foreach (var painel in todos)
                {
                    string pn = Normalizar(painel.Painel);
                    // A panel also counts as fed when its normalized name appears in the feeder's
                    // QDC description, name or use text.
                    string texto = Normalizar((cir.DescricaoCargaQdc ?? string.Empty) + " " + (cir.Nome ?? string.Empty) + " " + (cir.Uso ?? string.Empty));
                    if (!string.IsNullOrWhiteSpace(pn) && texto.Contains(pn)) destinos.Add(pn);
                }
            }
            var raizes = todos.Where(x => !destinos.Contains(Normalizar(x.Painel))).ToList();
            // If every panel is fed by another, the full deduplicated list is returned rather than
            // nothing.
            return raizes.Count > 0 ? raizes : todos;
        }

        /// <summary>
        /// Fills the item from the model and returns a summary sentence, which is also stored on
        /// the item. The forcar flag lets an item whose panel is not among the roots move to the
        /// first root panel.
        /// </summary>
        public static string AtualizarAutomaticamenteDoProjeto(
            Document doc,
            BelravelFonteCurtoItem item,
            IEnumerable<BelravelDpsPainelItem> paineis,
            IEnumerable<CircuitoDimensionamentoItem> circuitos,
            bool forcarPainelSelecionado)
        {
            if (item == null) return "Fonte não disponível.";
            var paineisRaiz = ObterPaineisRaiz(paineis, circuitos);

            var painelAtual = paineisRaiz.FirstOrDefault(x => Normalizar(x.Painel) == Normalizar(item.Painel));
            if (painelAtual == null && forcarPainelSelecionado) painelAtual = paineisRaiz.FirstOrDefault();
            if (painelAtual != null)
            {
                item.Painel = painelAtual.Painel;
                item.EquipamentoId = painelAtual.EquipamentoId;
            }

            var leituras = new List<string>();
            var alimentadores = (circuitos ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null)
                .ToList();
            // Prefers the demand feeder of this panel with the lowest Numero. Numero is compared
            // as text, so "10" sorts before "2". Otherwise any circuit of the panel with a voltage
            // is used.
            var alimentador = alimentadores
                .Where(x => x.EhAlimentadorDemanda && Normalizar(x.Painel) == Normalizar(item.Painel) && x.TensaoV > 0.0001)
                .OrderBy(x => x.Numero, StringComparer.CurrentCultureIgnoreCase)
                .FirstOrDefault()
                ?? alimentadores.FirstOrDefault(x => Normalizar(x.Painel) == Normalizar(item.Painel) && x.TensaoV > 0.0001);
            if (alimentador != null)
            {
                // The circuit voltage overrides any persisted voltage. The panel parameter below
                // is only used while the voltage is still zero.
                item.TensaoV = alimentador.TensaoV;
                leituras.Add("tensão " + item.TensaoV.ToString("0.##", CultureInfo.CurrentCulture) + " V do circuito do painel");
            }

            Element equipamento = null;
            // Without a document or a valid id, nothing further is read from the model, and only
            // the circuit voltage can be applied.
            if (doc != null && item.EquipamentoId != null && item.EquipamentoId != ElementId.InvalidElementId)
            {
                equipamento = doc.GetElement(item.EquipamentoId);
            }

            if (equipamento != null)
            {
                double tensao = LerTensaoV(doc, equipamento);
                if (item.TensaoV <= 0.0001 && tensao > 0.0001)
                {
                    item.TensaoV = tensao;
                    leituras.Add("tensão " + item.TensaoV.ToString("0.##", CultureInfo.CurrentCulture) + " V do painel");
                }

                double icc = LerNumero(doc, equipamento,
                    "Icc trifásica máxima (kA)", "Icc trifasica maxima (kA)",
                    "Icc máxima (kA)", "Icc maxima (kA)",
                    "Icc disponível (kA)", "Icc disponivel (kA)",
                    "Corrente de curto-circuito (kA)", "Short Circuit Current (kA)",
                    "Available Fault Current (kA)");
                // Values above 1000 are taken as amperes, so 25000 becomes 25 kA.
                if (icc > 1000.0) icc = icc / 1000.0;
                if (icc > 0.0001)
                {
                    item.IccInformadaKa = icc;
                    leituras.Add("Icc trifásica máxima " + icc.ToString("0.###", CultureInfo.CurrentCulture) + " kA");
                    // A persisted item keeps its saved source type, even though the Icc value
                    // itself is refreshed.
                    if (!item.TemConfiguracaoPersistida) item.TipoFonte = "Icc informada pela concessionária";
                }

                double iccMinima = LerNumero(doc, equipamento,
                    "Icc trifásica mínima (kA)", "Icc trifasica minima (kA)",
                    "Icc mínima (kA)", "Icc minima (kA)",
                    "Corrente de curto-circuito mínima (kA)", "Minimum Short Circuit Current (kA)",
                    "Minimum Fault Current (kA)");
                if (iccMinima > 1000.0) iccMinima = iccMinima / 1000.0;
                if (iccMinima > 0.0001)
                {
                    item.IccMinimaInformadaKa = iccMinima;
                    leituras.Add("Icc trifásica mínima " + iccMinima.ToString("0.###", CultureInfo.CurrentCulture) + " kA");
                }

                // Primeiro procura os dados do transformador no proprio
                // elemento; fora disso, o fallback automatico so usa um
                // transformador unico no projeto, para evitar valores de outro painel.
                Element dadosTrafo = equipamento;
                // Power and impedance are read first from the panel element and its type.
                double potenciaKva = LerPotenciaKva(doc, dadosTrafo);
                double impedanciaPct = LerNumero(doc, dadosTrafo,
                    "Impedância do transformador (%)", "Impedancia do transformador (%)",
                    "Impedância do trafo Z (%)", "Impedancia do trafo Z (%)",
                    "Impedância percentual", "Impedancia percentual",
                    "Z (%)", "%Z", "Transformer Impedance", "Impedance (%)");
                // The single-transformer fallback is tried only when either value is missing. It
                // is adopted only if that transformer has both values positive, and then both
                // values replace the panel's.
                if (potenciaKva <= 0.0001 || impedanciaPct <= 0.0001)
                {
                    Element tUnico = doc != null ? EncontrarTransformadorUnico(doc) : null;
                    if (tUnico != null)
                    {
                        double p = LerPotenciaKva(doc, tUnico);
                        double z = LerNumero(doc, tUnico,
                            "Impedância do transformador (%)", "Impedancia do transformador (%)",
                            "Impedância do trafo Z (%)", "Impedancia do trafo Z (%)",
                            "Impedância percentual", "Impedancia percentual",
                            "Z (%)", "%Z", "Transformer Impedance", "Impedance (%)");
                        if (p > 0.0001 && z > 0.0001)
                        {
                            dadosTrafo = tUnico;
                            potenciaKva = p;
                            impedanciaPct = z;
                            leituras.Add("transformador único identificado no projeto");
                        }
                    }
                }
                // Parallel count and X/R come from whichever element supplied the transformer
                // data.
                double qtdParalelo = LerNumero(doc, dadosTrafo,
                    "Transformadores em paralelo", "Quantidade de transformadores",
                    "Quantidade em paralelo", "Transformer Count");
                double relacaoXr = LerNumero(doc, dadosTrafo,
                    "X/R", "Relação X/R", "Relacao X/R", "X/R do transformador", "Transformer X/R");
                if (potenciaKva > 0.0001)
                {
                    item.PotenciaTrafoKva = potenciaKva;
                    leituras.Add("potência do transformador " + potenciaKva.ToString("0.##", CultureInfo.CurrentCulture) + " kVA");
                }
                if (impedanciaPct > 0.0001)
                {
                    item.ImpedanciaTrafoPct = impedanciaPct;
                    leituras.Add("impedância " + impedanciaPct.ToString("0.##", CultureInfo.CurrentCulture) + "%");
                }

                // Rounded to the nearest whole number, e.g. 2.6 gives 3. Values below 1 leave the
                // existing count unchanged.
                if (qtdParalelo >= 1)
                {
                    item.QuantidadeParalelo = Math.Max(1, (int)Math.Round(qtdParalelo));
                    leituras.Add(item.QuantidadeParalelo + " transformador(es) em paralelo");
                }
                if (relacaoXr > 0.0001)
                {
                    // A positive X/R raises an unpersisted item to "Avançado". X/R is stored only
                    // when the item then reports EhAvancado, so a persisted simplified study
                    // ignores it.
                    if (!item.TemConfiguracaoPersistida) item.NivelEstudo = "Avançado";
                    if (item.EhAvancado)
                    {
                        item.RelacaoXr = relacaoXr;
                        leituras.Add("X/R " + relacaoXr.ToString("0.###", CultureInfo.CurrentCulture));
                    }
                }
                // The item is treated as having its own transformer only when both transformer
                // values were found and no saved configuration exists.
                if (!item.TemConfiguracaoPersistida && potenciaKva > 0.0001 && impedanciaPct > 0.0001)
                {
                    item.TipoFonte = "Transformador próprio";
                }
            }

            var leitura = leituras.Count > 0
                ? "Dados lidos automaticamente: " + string.Join("; ", leituras) + "."
                : "Nenhum parâmetro elétrico adicional foi localizado no painel selecionado. Informe apenas os dados ausentes.";
            item.LeituraProjetoTexto = leitura;
            // The source label is filled only when it is empty and at least one value was read.
            if (string.IsNullOrWhiteSpace(item.OrigemDados) && leituras.Count > 0) item.OrigemDados = "Dados lidos do modelo Revit";
            return leitura;
        }

        /// <summary>
        /// Writes only items that are flagged as persisted, have positive voltage and IccInicialKa,
        /// and have a valid equipment id. When several items share an element id, the last one
        /// wins. If none qualify, nothing is written and no schema is created.
        /// </summary>
        public static void Gravar(
            Document doc,
            IEnumerable<BelravelFonteCurtoItem> itens)
        {
            if (doc == null) return;
            var registros = (itens ?? Enumerable.Empty<BelravelFonteCurtoItem>())
                .Where(x => x != null && x.TemConfiguracaoPersistida && x.TensaoV > 0.0001 && x.IccInicialKa > 0.000001 &&
                    x.EquipamentoId != null && x.EquipamentoId != ElementId.InvalidElementId)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.EquipamentoId))
                .Select(g => g.Last())
                .ToList();
            if (registros.Count == 0) return;

            Schema schema = Schema.Lookup(SchemaGuid);
            // The schema is created on first save with public read and write access and a single
            // string field.
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BELRAVEL_Fonte_Curto_Circuito");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }

            // If the caller already has a transaction open, the writes go into it; otherwise this
            // method opens and commits its own.
            bool ownTransaction = !doc.IsModifiable;
            Transaction trans = null;
            try
            {
                if (ownTransaction) { trans = new Transaction(doc, "BELRAVEL - Fontes de curto-circuito"); trans.Start(); }
                foreach (var item in registros)
                {
                    Element el = doc.GetElement(item.EquipamentoId);
                    if (el == null) continue;
                    // The V3 layout has 12 fields in the order CarregarPersistido reads them.
                    // Numbers are written in invariant culture so that P parses them back exactly.
                    string payload = string.Join("\t", new[]{
                        "BELRAVEL_FONTE_CC_V3", item.Painel ?? string.Empty, item.TipoFonte ?? string.Empty,
                        F(item.TensaoV), F(item.IccInformadaKa), F(item.PotenciaTrafoKva),
                        F(item.ImpedanciaTrafoPct), item.QuantidadeParalelo.ToString(CultureInfo.InvariantCulture),
                        F(item.RelacaoXr), item.OrigemDados ?? string.Empty, item.NivelEstudo ?? "Simplificado",
                        F(item.IccMinimaInformadaKa)
                    });
                    // A fresh entity replaces any payload previously stored on the element.
                    Entity entity = new Entity(schema);
                    entity.Set(schema.GetField(FieldName), payload);
                    el.SetEntity(entity);
                }
                if (ownTransaction) trans.Commit();
            }
            catch
            {
                // Only a transaction opened here is rolled back; the exception is rethrown either
                // way.
                if (ownTransaction && trans != null && trans.HasStarted()) trans.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Looks for electrical equipment instances whose instance or type name contains TRANSFORM
        /// or TRAFO in upper case. The match is returned only when exactly one exists; zero,
        /// several or an error give null.
        /// </summary>
        private static Element EncontrarTransformadorUnico(Document doc)
        {
            if (doc == null) return null;
            try
            {
                var candidatos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .Where(e =>
                    {
                        string nome = ((e.Name ?? string.Empty) + " " + (doc.GetElement(e.GetTypeId())?.Name ?? string.Empty)).ToUpperInvariant();
                        return nome.Contains("TRANSFORM") || nome.Contains("TRAFO");
                    })
                    .ToList();
                return candidatos.Count == 1 ? candidatos[0] : null;
            }
            catch { return null; }
        }

        private static double LerTensaoV(Document doc, Element elemento)
        {
            // The first positive value wins, so the specific names are tried before the generic
            // "Tensão".
            return LerNumero(doc, elemento,
                "Tensão entre fases (V)", "Tensao entre fases (V)",
                "Tensão nominal", "Tensao nominal", "Voltage", "Panel Voltage",
                "Tensão", "Tensao");
        }

        /// <summary>
        /// The unit is judged from the display text. "150 kVA" gives 150, "150000 VA" gives 150,
        /// and a bare "150000" gives 150 because values above 10000 are treated as VA, while a bare
        /// "500" stays 500.
        /// </summary>
        private static double LerPotenciaKva(Document doc, Element elemento)
        {
            foreach (var el in ElementosComTipo(doc, elemento))
            {
                string[] nomes = {
                    "Potência do transformador (kVA)", "Potencia do transformador (kVA)",
                    "Potência do trafo (kVA)", "Potencia do trafo (kVA)",
                    "Potência nominal (kVA)", "Potencia nominal (kVA)",
                    "Transformer kVA", "Transformer Rating", "kVA"
                };
                foreach (var nome in nomes)
                {
                    Parameter p = el?.LookupParameter(nome);
                    if (p == null) continue;
                    string raw = p.AsValueString() ?? p.AsString() ?? string.Empty;
                    double valor = ExtrairNumero(raw);
                    string upper = (raw ?? string.Empty).ToUpperInvariant();
                    if (valor > 0.0001)
                    {
                        // O menu de unidade do Revit pode enviar 150 kVA como 150000 VA.
                        // Sem sufixo, o parametro pode vir em VA; acima de 10 MVA e tratado como VA.
                        if (upper.Contains("KVA")) return valor;
                        // Checked after the kVA case, since "KVA" also ends in "VA".
                        if (upper.Contains(" VA") || upper.EndsWith("VA", StringComparison.Ordinal)) return valor / 1000.0;
                        return valor > 10000.0 ? valor / 1000.0 : valor;
                    }
                    // Reached only when the text yields no positive number; the raw double then
                    // gets the same 10000 threshold.
                    if (p.StorageType == StorageType.Double)
                    {
                        valor = p.AsDouble();
                        if (valor > 0.0001) return valor > 10000.0 ? valor / 1000.0 : valor;
                    }
                }
            }
            return 0.0;
        }


        /// <summary>
        /// Returns the first positive value found, trying every name on the instance before moving
        /// to its type. For each parameter the display text is parsed first, then the raw double or
        /// integer. Zero or negative values fall through to the next name, and 0 means nothing was
        /// found.
        /// </summary>
        private static double LerNumero(Document doc, Element elemento, params string[] nomes)
        {
            foreach (var el in ElementosComTipo(doc, elemento))
            {
                foreach (var nome in nomes ?? Enumerable.Empty<string>())
                {
                    Parameter p = el?.LookupParameter(nome);
                    if (p == null) continue;
                    double valor = ExtrairNumero(p.AsValueString() ?? p.AsString());
                    if (valor > 0.0000001) return valor;
                    try
                    {
                        if (p.StorageType == StorageType.Double && p.AsDouble() > 0.0000001) return p.AsDouble();
                        if (p.StorageType == StorageType.Integer && p.AsInteger() > 0) return p.AsInteger();
                    }
                    catch { }
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Yields the element and then its type; with a null document only the element itself is
        /// yielded.
        /// </summary>
        private static IEnumerable<Element> ElementosComTipo(Document doc, Element elemento)
        {
            if (elemento == null) yield break;
            yield return elemento;
            if (doc == null) yield break;
            ElementId typeId = elemento.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                Element tipo = doc.GetElement(typeId);
                if (tipo != null) yield return tipo;
            }
        }

        private static double ExtrairNumero(string texto)
        {
            // Takes the first number in the text and accepts a comma as the decimal mark, so "13,8
            // kV" gives 13.8.
            Match match = Regex.Match(texto ?? string.Empty, @"[-+]?\d+(?:[\.,]\d+)?");
            if (!match.Success) return 0.0;
            double valor;
            if (!double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor)) return 0.0;
            return valor;
        }

        /// <summary>
        /// Upper-cases, decomposes accents, then keeps only letters and digits, so " Q.D-1 Térreo"
        /// becomes "QD1TERREO". Null becomes an empty string.
        /// </summary>
        private static string Normalizar(string texto)
        {
            return new string((texto ?? string.Empty).Trim().ToUpperInvariant()
                .Normalize(System.Text.NormalizationForm.FormD)
                .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                .ToArray());
        }

        /// <summary>
        /// Invariant-culture parse of payload fields; an unparsable or empty field gives 0.
        /// </summary>
        private static double P(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
        }

        private static string F(double v)
        {
            // Up to eight decimals in invariant culture with no trailing zeros, so 0.1 is written
            // as "0.1".
            return v.ToString("0.########", CultureInfo.InvariantCulture);
        }
    }
}
