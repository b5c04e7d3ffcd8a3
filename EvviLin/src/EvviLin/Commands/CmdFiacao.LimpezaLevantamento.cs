/*
 * Writes a circuit label and conductor counts onto a wiring carrier element and clears wiring data
 * that was written earlier. It also holds text helpers that describe connectivity-graph nodes for
 * diagnostics. SetBestParameters gets its label from BelravelV312ObterRotuloVisualFiacao, formats
 * it once, and writes that text and the ConductorSummary counts under many parameter names. Each
 * clearing entry point (view, selection, spaces) gathers candidate elements and hands them to
 * LimparLevantamentoFiacaoBelravelDosElementos, which filters them and clears them inside one
 * Transaction of its own. LimparLevantamentoFiacaoBelravelDosEletrodutos does the same for every
 * carrier in the document, with no filtering and no route preservation. The clearing methods start
 * their own Revit transactions, so callers must not already have one open on the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using FileLoadException = Autodesk.Revit.Exceptions.FileLoadException;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Builds a type name as the trimmed label plus a conductor-pattern suffix; when the label
        /// is blank it returns the suffix alone, e.g. label "QD1" with Hot=2, Ground=1 gives "QD1
        /// FFT (QDC)".
        /// </summary>
        private string BuildTypeNameFromLabelAndSummary(string label, ConductorSummary summary)
        {
            label = SafeString(label).Trim();

            string suffix = TARGET_TYPE_SUFFIX_DEFAULT;

            // The rules are tested in order and the first match wins, so any Parallel count
            // overrides the rest, and Hot>=2 with ground is chosen before any neutral or return
            // rule. For example Hot=2, Neutral=1, Ground=1 gives "FFT", not "FNT". Hot=0 with no
            // parallel keeps TARGET_TYPE_SUFFIX_DEFAULT.
            if (summary.Parallel > 0)
            {
                suffix = "P (QDC)";
            }
            else if (summary.Hot >= 2 && summary.Ground > 0)
            {
                suffix = "FFT (QDC)";
            }
            else if (summary.Hot >= 2)
            {
                suffix = "FF (QDC)";
            }
            else if (summary.Hot >= 1 && summary.Neutral > 0 && summary.Return > 0)
            {
                // Neutral plus return is tested before return alone, so Hot=1, Neutral=1, Return=1
                // gives "FNR"; with Neutral=0 it falls to "FR".
                suffix = "FNR (QDC)";
            }
            else if (summary.Hot >= 1 && summary.Return > 0)
            {
                suffix = "FR (QDC)";
            }
            else if (summary.Hot >= 1 && summary.Neutral > 0 && summary.Ground > 0)
            {
                // Reached only when Return is 0, so Hot=1, Neutral=1, Ground=1 gives "FNT", while
                // Hot=1, Neutral=1 without ground gives "FN".
                suffix = "FNT (QDC)";
            }
            else if (summary.Hot >= 1 && summary.Neutral > 0)
            {
                suffix = "FN (QDC)";
            }

            // The label is compared after trimming, so a label of spaces gives the bare suffix and
            // no leading blank.
            if (string.IsNullOrWhiteSpace(label))
            {
                return suffix;
            }

            return label + " " + suffix;
        }

        /// <summary>
        /// Resolves the circuit text shown on the carrier. It starts from the summary's trimmed
        /// DisplayLabel and replaces it only for a panel that passes BelravelV264EhMedidor. Any
        /// missing input, a non-positive PanelElementId or any exception returns that base label.
        /// </summary>
        private string BelravelV312ObterRotuloVisualFiacao(Element target, ConductorSummary summary)
        {
            string labelBase = summary != null ? SafeString(summary.DisplayLabel).Trim() : string.Empty;
            try
            {
                if (target == null || summary == null || summary.PanelElementId <= 0L) return labelBase;
                Document panelDoc = target.Document;
                if (panelDoc == null) return labelBase;
                // The panel is looked up in the target's own document, using the id stored on the
                // summary.
                Element panelElem = panelDoc.GetElement(BelravelElementId(summary.PanelElementId));
                // A panel-side name is looked up only when the panel element passes
                // BelravelV264EhMedidor; for every other panel the summary label is used unchanged.
                if (panelElem == null || !BelravelV264EhMedidor(panelElem)) return labelBase;

                // Regra aprovada pelo utilizador: para painel do BELRAVEL, o parâmetro
                // OST_ElectricalCircuitPanelName é a fonte canônica do nome.
                string nomeVisual = string.Empty;
                try
                {
                    // AsString is read first; when it is blank, AsValueString is tried. A failure
                    // while reading leaves the name empty, so the fallbacks below run.
                    Parameter pCircuitPanelName = panelElem.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM);
                    if (pCircuitPanelName != null)
                    {
                        nomeVisual = SafeString(pCircuitPanelName.AsString()).Trim();
                        if (string.IsNullOrWhiteSpace(nomeVisual))
                            nomeVisual = SafeString(pCircuitPanelName.AsValueString()).Trim();
                    }
                }
                catch { nomeVisual = string.Empty; }

                if (string.IsNullOrWhiteSpace(nomeVisual))
                {
                    // Fallback diagnóstico para relatórios sem o parâmetro canónico.  Mantemos os
                    // campos históricos apenas para não perder valores antigos já gravados.
                    nomeVisual = FirstNonEmpty(new string[]
                    {
                        ReadStringLikeParameter(panelElem, "Panel Name"),
                        ReadStringLikeParameter(panelElem, "Nome do Painel"),
                        ReadStringLikeParameter(panelElem, "Nome do painel"),
                        ReadStringLikeParameter(panelElem, "Nome do Quadro")
                    });
                }

                // O nome do painel vem de OST_ElectricalCircuitPanelName.  Se ficar apenas o
                // resíduo numérico de uma versão antiga do módulo, devolvemos o rótulo integral
                // (ex.: CD_PE1) em vez de gravar um número solto no circuito.
                if (string.IsNullOrWhiteSpace(nomeVisual) ||
                    System.Text.RegularExpressions.Regex.IsMatch(nomeVisual.Trim(), @"^\d+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                {
                    // Se o backbone antigo guardou apenas o número (ex.: CD_PE1 -> 1),
                    // reconstruímos o rótulo completo pelo Mark/Comments do medidor,
                    // preservando o CD antigo e não aceitando a numeração em si.
                    string nomeLegado = BelravelV321NomeCompletoLegadoDoMedidor(panelElem, labelBase);
                    if (!string.IsNullOrWhiteSpace(nomeLegado)) return nomeLegado;
                    return labelBase;
                }
                // Only a non-blank, non-purely-numeric name reaches here, and it is returned
                // trimmed.
                return nomeVisual.Trim();
            }
            catch { return labelBase; }
        }

        /// <summary>
        /// Writes the resolved circuit text and the summary counts onto the target. It returns
        /// without writing anything if either argument is null.
        /// </summary>
        private void SetBestParameters(Element target, ConductorSummary summary)
        {
            if (target == null || summary == null)
            {
                return;
            }

            // O nome do circuito pode e deve ser lido no inspetor do Revit, mas a fonte
            // canônica do backbone continua sendo o grafo elétrico real do eletroduto,
            // painel e dispositivos.  A PARTIR DA V318 um parâmetro escrito no elemento
            // do eletroduto nunca pode sobrescrever o nome ou a ordem do circuito no
            // painel.  Antes disso, campos residuais como "Circuito" poderiam entrar no
            // cálculo e gravar um circuito vizinho no eletroduto atual.
            string label = BelravelV312ObterRotuloVisualFiacao(target, summary);

            // This one formatted string feeds every circuit-name alias below, Comments and Marca,
            // so all of them carry identical text.
            string formattedCircuitName = BelravelCircuitDisplayPreference.Format(target.Document, label);

            // In preliminary mode the size is blank. S_Fase is then written empty and the Size
            // step at the end is skipped, so any earlier Size value stays on the element.
            string pSize = _belravelV286ModoPreliminar
                ? string.Empty
                : SimplifyCableSize(summary.CableSize);

            // These stay empty, so S_Neutro and S_Terra (and Isolação) are always written as blank
            // text.
            string pParallel = string.Empty;
            string pIsolation = string.Empty;

            // Circuito
            TrySetTextParameter(target, "Circuito", formattedCircuitName);

            // Núcleos
            TrySetIntParameter(target, "Fase", summary.Hot);
            // Neutral and ground counts go straight from the summary, including zero values.
            TrySetIntParameter(target, "Neutro", summary.Neutral);
            TrySetIntParameter(target, "Terra", summary.Ground);

            // Parametros de Seção
            TrySetTextParameter(target, "S_Fase", pSize);
            TrySetTextParameter(target, "S_Neutro", pParallel);
            TrySetTextParameter(target, "S_Terra", pIsolation);
            TrySetTextParameter(target, "Isolação", "");

            // Aliases existentes do arquivo antigo
            TrySetTextParameter(target, "Circuit Name", formattedCircuitName);
            TrySetTextParameter(target, "Circuit", formattedCircuitName);
            TrySetTextParameter(target, "CIRCUIT", formattedCircuitName);
            TrySetTextParameter(target, "Circuito", formattedCircuitName);
            TrySetTextParameter(target, "Nome do Circuito", formattedCircuitName);

            // Preserva comportamento antigo do script DYN, que mostrava o rótulo em Comments
            // e Marca para evitar tag em branco enquanto testa super clash.
            TrySetTextParameter(target, "Comments", formattedCircuitName);
            TrySetTextParameter(target, "Marca", formattedCircuitName);

            // The truncated names with "..." are written with the same counts as the full names.
            TrySetIntParameter(target, "# of Hot Conductors", summary.Hot);
            TrySetIntParameter(target, "# of Hot Condu...", summary.Hot);
            TrySetIntParameter(target, "# of Neutral Conductors", summary.Neutral);
            TrySetIntParameter(target, "# of Neutral Co...", summary.Neutral);

            TrySetIntParameter(target, "# of Ground Conductors", summary.Ground);
            TrySetIntParameter(target, "# of Ground Co...", summary.Ground);

            TrySetIntParameter(target, "# of Return Conductors", summary.Return);
            TrySetIntParameter(target, "# of Return Co...", summary.Return);
            // Every return/switched alias, in both languages, receives summary.Return.
            TrySetIntParameter(target, "# of Switched Conductors", summary.Return);
            TrySetIntParameter(target, "# of Switched Co...", summary.Return);
            TrySetIntParameter(target, "# of Retorno", summary.Return);
            TrySetIntParameter(target, "# of Return", summary.Return);
            TrySetIntParameter(target, "Return Conductors", summary.Return);
            TrySetIntParameter(target, "Switched Conductors", summary.Return);
            TrySetIntParameter(target, "Retorno", summary.Return);
            TrySetIntParameter(target, "Qtd Retorno", summary.Return);
            TrySetIntParameter(target, "Quantidade de Retorno", summary.Return);
            TrySetIntParameter(target, "# Retorno", summary.Return);
            TrySetIntParameter(target, "Return", summary.Return);

            // The short single-letter parameters mirror the counts: F=Hot, N=Neutral, R=Return,
            // T=Ground, P=Parallel.
            TrySetTextParameter(target, "Cir", formattedCircuitName);
            TrySetTextParameter(target, "CIR", formattedCircuitName);
            TrySetIntParameter(target, "F", summary.Hot);
            TrySetIntParameter(target, "N", summary.Neutral);
            TrySetIntParameter(target, "R", summary.Return);
            TrySetIntParameter(target, "T", summary.Ground);
            // C and D are always written as 0, whatever the summary holds.
            TrySetIntParameter(target, "C", 0);
            TrySetIntParameter(target, "P", summary.Parallel);
            TrySetIntParameter(target, "Paralelo", summary.Parallel);
            TrySetIntParameter(target, "Qtd Paralelo", summary.Parallel);
            TrySetIntParameter(target, "Quantidade de Paralelo", summary.Parallel);
            TrySetIntParameter(target, "D", 0);

            // Tamanho "bonito" para tabela e marcação
            string pretty = pSize;
            // Size is written only when there is a non-blank simplified size.
            if (!string.IsNullOrWhiteSpace(pretty))
            {
                TrySetTextParameter(target, "Size", pretty);
            }
        }
        /// <summary>
        /// Clears wiring data from carriers visible in the view, keeping their stored
        /// infrastructure routes. Null arguments or any failure end it silently.
        /// </summary>
        private void LimparLevantamentoFiacaoBelravelDosEletrodutosDaVista(Document doc, View view)
        {
            try
            {
                if (doc == null || view == null) return;
                List<Element> coleta = new List<Element>();
                // Each collector has its own try, so if one category query fails, the elements
                // from the other are still cleared.
                try { coleta.AddRange(new FilteredElementCollector(doc, view.Id).OfClass(typeof(Conduit)).WhereElementIsNotElementType().Cast<Element>()); } catch { }
                try { coleta.AddRange(new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsNotElementType().ToElements()); } catch { }
                // Keeps only IsRunCarrier elements and the first element for each id, so an
                // element found twice is processed once.
                coleta = coleta.Where(e => e != null && IsRunCarrier(e)).GroupBy(e => BelravelIdInt(e.Id)).Select(g => g.First()).ToList();
                LimparLevantamentoFiacaoBelravelDosElementos(doc, coleta, true);
            }
            catch { }
        }

        /// <summary>
        /// Clears wiring data from the selected elements that pass IsRunCarrier, keeping route
        /// lines. Ids that fail to resolve are skipped one by one.
        /// </summary>
        private void LimparLevantamentoFiacaoBelravelDosEletrodutosSelecionados(UIDocument uidoc, Document doc)
        {
            try
            {
                if (uidoc == null || doc == null || uidoc.Selection == null) return;
                List<Element> coleta = new List<Element>();
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    try
                    {
                        Element e = doc.GetElement(id);
                        if (e != null && IsRunCarrier(e)) coleta.Add(e);
                    }
                    catch { }
                }
                LimparLevantamentoFiacaoBelravelDosElementos(doc, coleta, true);
            }
            catch { }
        }

        /// <summary>
        /// Clears the carriers found in each given space, keeping route lines. A null space list
        /// ends in the catch with nothing cleared.
        /// </summary>
        private void LimparLevantamentoFiacaoBelravelDosEletrodutosDoEspaco(Document doc, View view, List<Autodesk.Revit.DB.Mechanical.Space> spaces)
        {
            // The same conduits the space mode writes: those ColetarEletrodutosDoEspaco finds in
            // each chosen space. It returns an empty list rather than throw.
            try { LimparLevantamentoFiacaoBelravelDosElementos(doc, spaces.SelectMany(space => ColetarEletrodutosDoEspaco(doc, view, space)), true); } catch { }
        }

        /// <summary>
        /// Returns true only for cable trays and cable tray fittings where at least one of the six
        /// summary parameters holds a value, as judged by BelravelParametroCondutorFiacaoTemValor.
        /// Every other category returns false.
        /// </summary>
        private bool BelravelV382TemResumoCableTrayParaLimpar(Element e)
        {
            if (e == null || e.Category == null) return false;
            int catId = BelravelIdInt(e.Category.Id);
            if (catId != (int)BuiltInCategory.OST_CableTray && catId != (int)BuiltInCategory.OST_CableTrayFitting) return false;
            // GetParameters can return several parameters with the same name; one with a value is
            // enough. A name whose lookup throws is skipped.
            foreach (string name in new string[] { "BELRAVEL_Circuitos", "BELRAVEL_Condutores", "BELRAVEL_Condutores_Tag", "BELRAVEL_Linhas_Condutores_Tag", "BELRAVEL_Quantidade_Condutores", "BELRAVEL_Ocupacao" })
            {
                try
                {
                    foreach (Parameter p in e.GetParameters(name))
                    {
                        if (BelravelParametroCondutorFiacaoTemValor(p)) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Resets the cable tray summary: the three text fields become empty and both counters
        /// become 0. The caller runs it only when routes are not being preserved.
        /// </summary>
        private void BelravelV382LimparResumoCableTray(Element e)
        {
            if (e == null || e.Category == null) return;
            int catId = BelravelIdInt(e.Category.Id);
            if (catId != (int)BuiltInCategory.OST_CableTray && catId != (int)BuiltInCategory.OST_CableTrayFitting) return;
            foreach (string name in new string[] { "BELRAVEL_Circuitos", "BELRAVEL_Condutores", "BELRAVEL_Condutores_Tag" })
            {
                BelravelV337SetTexto(e, name, string.Empty);
            }
            BelravelV337SetInteiro(e, "BELRAVEL_Linhas_Condutores_Tag", 0);
            BelravelV337SetInteiro(e, "BELRAVEL_Quantidade_Condutores", 0);
            try
            {
                // BELRAVEL_Ocupacao is reset according to its storage type; read-only parameters and
                // any other storage type are skipped.
                foreach (Parameter p in e.GetParameters("BELRAVEL_Ocupacao"))
                {
                    if (p == null || p.IsReadOnly) continue;
                    if (p.StorageType == StorageType.String) p.Set(string.Empty);
                    else if (p.StorageType == StorageType.Double) p.Set(0d);
                    else if (p.StorageType == StorageType.Integer) p.Set(0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Main clearing routine. It filters and de-duplicates the candidates, then zeroes visible
        /// conductor parameters and resets or removes stored wiring data in one transaction. With
        /// preservarRotasInfraestrutura set, cable tray summaries are kept, and an element that has
        /// route lines gets its stored data rewritten to hold only those lines.
        /// </summary>
        private void LimparLevantamentoFiacaoBelravelDosElementos(Document doc, IEnumerable<Element> elementos, bool preservarRotasInfraestrutura = false)
        {
            try
            {
                if (doc == null || elementos == null) return;
                // The schema can be null when it was never registered. Then only parameters are
                // checked and cleared and the stored-data step is skipped.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                Field fieldData = schema != null ? schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;
                // Targets are filtered to BelravelV329EhEletrocalhaOuConexao elements, de-duplicated by
                // Id text, and kept only when they hold stored data or a non-empty summary, so no
                // transaction is opened when nothing needs clearing.
                List<Element> alvos = elementos
                    .Where(e => e != null && BelravelV329EhEletrocalhaOuConexao(e))
                    .GroupBy(e => e.Id.ToString(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Where(e => BelravelElementoPossuiDadosFiacaoParaLimpar(e, schema) || BelravelV382TemResumoCableTrayParaLimpar(e))
                    .ToList();
                // Nothing to clear means no transaction is started.
                if (alvos.Count == 0) return;
                // Every element is inside its own try, so one element's failure skips that element
                // only and the commit still applies the others.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Limpar dados antigos de fiação do escopo"))
                {
                    tx.Start();
                    foreach (Element e in alvos)
                    {
                        try
                        {
                            if (e == null) continue;
                            // The route lines are read before anything is reset; when preservation
                            // is off, an empty list is used.
                            List<string> backboneAtual = preservarRotasInfraestrutura ? BelravelV329LerLinhasRotaEletrocalha(e) : new List<string>();
                            // Os parâmetros técnicos são recalculados por categoria.
                            ZerarParametrosCondutoresFiacaoVisiveis(e);
                            // In preserve mode cable tray summaries are left untouched.
                            if (!preservarRotasInfraestrutura) BelravelV382LimparResumoCableTray(e);
                            if (schema != null)
                            {
                                try
                                {
                                    Entity manifestoAtual = e.GetEntity(schema);
                                    if (manifestoAtual != null && manifestoAtual.IsValid())
                                    {
                                        // V151: preserva a rota elétrica interna da infraestrutura. A
                                        // rota veio do desenho manual e pode começar/terminar numa peça
                                        // de cable tray; apagar o manifesto quebrava PN->eletrocalha->QDC.
                                        if (preservarRotasInfraestrutura && backboneAtual.Count > 0)
                                        {
                                            // Without the field definition nothing is rewritten,
                                            // so the existing entity stays as it was.
                                            if (fieldData != null)
                                            {
                                                List<string> preserv = new List<string>();
                                                // The rewritten data starts with a header line:
                                                // "SCEMETA", "2" and the local time as
                                                // yyyyMMddHHmmss, joined by tabs.
                                                preserv.Add("SCEMETA\t2\t" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                                                // Blank lines are dropped and duplicates are dropped
                                                // case-insensitively, keeping the first. For
                                                // example, lines "A", "a", "", "B" give the header,
                                                // "A" and "B".
                                                foreach (string v in backboneAtual) if (!string.IsNullOrWhiteSpace(v) && !preserv.Contains(v, StringComparer.OrdinalIgnoreCase)) preserv.Add(v);
                                                Entity vazio = new Entity(schema);
                                                // The lines are joined with "\n" into the single
                                                // string field, replacing the whole previous entity.
                                                vazio.Set(fieldData, string.Join("\n", preserv));
                                                e.SetEntity(vazio);
                                            }
                                        }
                                        else
                                        {
                                        // Also reached in preserve mode when the element has no
                                        // route lines, so such an element loses its entity
                                        // completely. DeleteEntity(Schema) is looked up by
                                        // reflection and invoked when found.
                                        MethodInfo deleteEntity = e.GetType().GetMethod("DeleteEntity", new Type[] { typeof(Schema) });
                                        if (deleteEntity != null)
                                        {
                                            deleteEntity.Invoke(e, new object[] { schema });
                                        }
                                        else if (fieldData != null)
                                        {
                                            // Without DeleteEntity, the entity is overwritten with
                                            // an empty string field, which still leaves a valid
                                            // entity on the element.
                                            Entity vazio = new Entity(schema);
                                            vazio.Set(fieldData, string.Empty);
                                            e.SetEntity(vazio);
                                        }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides whether an element needs clearing. It returns true when the element holds a
        /// valid entity of the schema, or when any writable parameter recognised by
        /// TentarLerParametroCondutorFiacaoVisivel has a value. Read-only parameters and failures
        /// count as no data.
        /// </summary>
        private bool BelravelElementoPossuiDadosFiacaoParaLimpar(Element elemento, Schema schema)
        {
            try
            {
                if (elemento == null) return false;

                if (schema != null)
                {
                    try
                    {
                        Entity e = elemento.GetEntity(schema);
                        if (e != null && e.IsValid()) return true;
                    }
                    catch { }
                }

                foreach (Parameter p in elemento.Parameters)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly || p.Definition == null) continue;
                        string workingKind;
                        string fieldKey;
                        if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out workingKind, out fieldKey)) continue;
                        if (BelravelParametroCondutorFiacaoTemValor(p)) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns true for a non-zero integer, a double whose magnitude exceeds 1E-07, or a
        /// non-blank string. A missing value, other storage types or an exception give false, so
        /// 5E-08 counts as empty.
        /// </summary>
        private bool BelravelParametroCondutorFiacaoTemValor(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue) return false;
                if (p.StorageType == StorageType.Integer) return p.AsInteger() != 0;
                if (p.StorageType == StorageType.Double) return Math.Abs(p.AsDouble()) > 1E-07;
                if (p.StorageType == StorageType.String) return !string.IsNullOrWhiteSpace(p.AsString());
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears every carrier returned by ColetarPortadoresFiacaoDocumento. Unlike the scoped
        /// routine, it does not check for existing data, does not preserve route lines and leaves
        /// cable tray summaries alone. Every element is zeroed and loses its stored entity in one
        /// transaction.
        /// </summary>
        private void LimparLevantamentoFiacaoBelravelDosEletrodutos(Document doc)
        {
            try
            {
                if (doc == null) return;
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                List<Element> eletrodutos = ColetarPortadoresFiacaoDocumento(doc);
                if (eletrodutos == null || eletrodutos.Count == 0) return;
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Limpar dados antigos de fiação dos eletrodutos"))
                {
                    tx.Start();
                    foreach (Element eletroduto in eletrodutos)
                    {
                        try
                        {
                            if (eletroduto == null) continue;
                            ZerarParametrosCondutoresFiacaoVisiveis(eletroduto);
                            // As in the scoped routine, DeleteEntity is invoked by reflection when
                            // present; otherwise the entity is overwritten with an empty field.
                            MethodInfo deleteEntity = eletroduto.GetType().GetMethod("DeleteEntity", new Type[] { typeof(Schema) });
                            if (deleteEntity != null)
                            {
                                deleteEntity.Invoke(eletroduto, new object[] { schema });
                            }
                            else
                            {
                                Field fieldData = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                                if (fieldData != null)
                                {
                                    Entity entity = new Entity(schema);
                                    entity.Set(fieldData, string.Empty);
                                    eletroduto.SetEntity(entity);
                                }
                            }
                        }
                        catch { }
                    }
                    tx.Commit();
                }
            }
            catch { }
        }
        #region diagnostico V190 QDC

        /// <summary>
        /// Returns without doing anything, so calls to it have no effect on the graph or on the
        /// elements.
        /// </summary>
        private void BelravelDiagContinuityQdcV190(Document doc, GraphBuildResult graph, IList<Element> elementos, string origem)
        {
            // Diagnóstico V171 removido completamente da seleção.
            // Manter a chamada vazia para não afetar nada na análise de cabos/medidores.
        }

        private void BelravelDiagContinuityQdcV190_Elemento(Document doc, GraphBuildResult graph, Element elem, List<ConductorSummary> summaries, string origem)
        {
            // Diagnóstico V171 removido completamente da seleção.
        }

        /// <summary>
        /// Escapes one field for semicolon-separated text. Null becomes "", CR and LF become
        /// spaces, and a value holding ';', '"' or a tab is wrapped in quotes with inner quotes
        /// doubled, e.g. a"b;c becomes "a""b;c".
        /// </summary>
        private static string BelravelV187Csv(string s)
        {
            s = s ?? "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Contains(";") || s.Contains("\"") || s.Contains("\t")) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Returns the category name, or "" for a null element, a missing category or an exception.
        /// </summary>
        private static string BelravelV187Cat(Element e)
        {
            try { return e == null || e.Category == null ? "" : (e.Category.Name ?? ""); } catch { return ""; }
        }

        private static string BelravelV187Name(Element e)
        {
            try { return e == null ? "" : (e.Name ?? ""); } catch { return ""; }
        }

        /// <summary>
        /// Lowercases category and name with the invariant culture and matches substrings, so
        /// category "Conduit Fittings" or a name containing "Curva" returns true.
        /// </summary>
        private static bool BelravelV187PareceConexaoOuCurva(Element e, string cat)
        {
            try
            {
                string c = (cat ?? "").ToLowerInvariant();
                string n = e != null ? (e.Name ?? "").ToLowerInvariant() : "";
                return c.Contains("fitting") || c.Contains("conex") || c.Contains("conexão") || c.Contains("curva")
                    || n.Contains("curva") || n.Contains("fitting") || n.Contains("conex");
            }
            catch { return false; }
        }

        /// <summary>
        /// Gathers the owner ids of adjacency edges at the given nodes, dropping non-positive ids
        /// and the element's own id. It returns them distinct and in ascending order, or empty when
        /// nothing is found.
        /// </summary>
        private static List<long> BelravelV187NeighborOwners(GraphBuildResult graph, int id, List<string> nodes)
        {
            HashSet<long> owners = new HashSet<long>();
            try
            {
                foreach (string node in nodes ?? new List<string>())
                {
                    List<AdjEdge> adjs;
                    if (!graph.Adjacency.TryGetValue(node, out adjs) || adjs == null) continue;
                    foreach (AdjEdge a in adjs)
                    {
                        if (a == null) continue;
                        long oid = a.OwnerElementId;
                        if (oid > 0L && oid != id) owners.Add(oid);
                    }
                }
            }
            catch { }
            return owners.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// True when any of the element's node keys is also a node key of any panel, compared
        /// case-insensitively. An unknown element returns false.
        /// </summary>
        private static bool BelravelV187ElementTocaPainel(GraphBuildResult graph, long id)
        {
            try
            {
                List<string> nodes;
                if (!graph.ElementNodes.TryGetValue(id, out nodes) || nodes == null) return false;
                HashSet<string> setNodes = new HashSet<string>(nodes, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<long, List<string>> kv in graph.PanelNodes)
                {
                    if (kv.Value == null) continue;
                    foreach (string pn in kv.Value)
                    {
                        if (setNodes.Contains(pn)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Lists each panel that has a node among the given nodes as "id:name", using "PAINEL" when
        /// the element cannot be found. Entries are joined by " | " in PanelNodes enumeration
        /// order.
        /// </summary>
        private static string BelravelV187PanelsAtNodes(Document doc, GraphBuildResult graph, List<string> nodes)
        {
            try
            {
                HashSet<string> setNodes = new HashSet<string>(nodes ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                List<string> vals = new List<string>();
                foreach (KeyValuePair<long, List<string>> kv in graph.PanelNodes)
                {
                    bool ok = false;
                    if (kv.Value != null)
                    {
                        foreach (string pn in kv.Value)
                        {
                            if (setNodes.Contains(pn)) { ok = true; break; }
                        }
                    }
                    if (!ok) continue;
                    Element pe = null;
                    try { pe = doc.GetElement(BelravelElementId(kv.Key)); } catch { }
                    vals.Add(kv.Key.ToString(CultureInfo.InvariantCulture) + ":" + (pe != null ? pe.Name : "PAINEL"));
                }
                return string.Join(" | ", vals);
            }
            catch { return ""; }
        }

        /// <summary>
        /// For every terminal sharing a node with the list, adds
        /// "TerminalId:Label:DeviceName:Light=0|1:Ctrl=0|1", all joined by " | ".
        /// </summary>
        private static string BelravelV187TerminalsAtNodes(GraphBuildResult graph, List<string> nodes)
        {
            try
            {
                HashSet<string> setNodes = new HashSet<string>(nodes ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                List<string> vals = new List<string>();
                foreach (TerminalAttachment ta in graph.Terminals ?? new List<TerminalAttachment>())
                {
                    if (ta == null || ta.NodeKeys == null) continue;
                    bool ok = false;
                    foreach (string n in ta.NodeKeys)
                    {
                        if (setNodes.Contains(n)) { ok = true; break; }
                    }
                    if (ok)
                    {
                        vals.Add(ta.TerminalId.ToString(CultureInfo.InvariantCulture) + ":" + ta.Label + ":" + ta.DeviceName +
                            ":Light=" + (ta.IsLighting ? "1" : "0") + ":Ctrl=" + (ta.IsControlDevice ? "1" : "0"));
                    }
                }
                return string.Join(" | ", vals);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the node keys of element a that element b also has, compared case-insensitively
        /// and kept in a's order, or "" when either element has no node list.
        /// </summary>
        private static string BelravelV187SharedNodes(GraphBuildResult graph, long a, long b)
        {
            try
            {
                List<string> na;
                List<string> nb;
                if (!graph.ElementNodes.TryGetValue(a, out na) || !graph.ElementNodes.TryGetValue(b, out nb) || na == null || nb == null) return "";
                HashSet<string> sb = new HashSet<string>(nb, StringComparer.OrdinalIgnoreCase);
                return string.Join(" | ", (na ?? new List<string>()).Where(x => sb.Contains(x)));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Formats each summary as DisplayLabel[H=..,N=..,G=..,R=..,P=..,F=..,Sec=..]. F holds the
        /// comma-joined phases, left empty if resolving them fails, e.g.
        /// "C1[H=2,N=1,G=1,R=0,P=0,F=...,Sec=2.5]".
        /// </summary>
        private string BelravelV187SummariesToText(List<ConductorSummary> summaries)
        {
            try
            {
                if (summaries == null || summaries.Count == 0) return "";
                List<string> vals = new List<string>();
                foreach (ConductorSummary s in summaries)
                {
                    if (s == null) continue;
                    string fases = "";
                    try { fases = string.Join(",", ResolverFasesDoResumoFiacao(s)); } catch { }
                    vals.Add(s.DisplayLabel + "[H=" + s.Hot + ",N=" + s.Neutral + ",G=" + s.Ground + ",R=" + s.Return + ",P=" + s.Parallel + ",F=" + fases + ",Sec=" + s.CableSize + "]");
                }
                return string.Join(" | ", vals);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Lists the recognised visible conductor parameters whose value is above zero as
        /// "Name=value", sorted case-insensitively. Read-only ones are included, unlike the
        /// clearing check.
        /// </summary>
        private string BelravelV187ParametrosVisiveis(Element e)
        {
            try
            {
                if (e == null) return "";
                List<string> vals = new List<string>();
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;
                        string workingKind; string fieldKey;
                        if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out workingKind, out fieldKey)) continue;
                        int v = 0;
                        if (p.HasValue)
                        {
                            // Doubles are rounded away from zero and strings are parsed as
                            // invariant integers, so 1.5 gives 2, 0.4 gives 0 (omitted), and the
                            // text "3" gives 3.
                            if (p.StorageType == StorageType.Integer) v = p.AsInteger();
                            else if (p.StorageType == StorageType.Double) v = (int)Math.Round(p.AsDouble(), MidpointRounding.AwayFromZero);
                            else if (p.StorageType == StorageType.String && int.TryParse(SafeString(p.AsString()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tmp)) v = tmp;
                        }
                        if (v > 0) vals.Add(p.Definition.Name + "=" + v.ToString(CultureInfo.InvariantCulture));
                    }
                    catch { }
                }
                return string.Join(" | ", vals.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            }
            catch { return ""; }
        }
        #endregion
    }
}
