/*
 * Prepares and builds native Revit power circuits for the items listed in the circuiting window.
 * PreLimparElectricalSystemsDaSelecaoAntesRecriar first gathers the selected element ids,
 * including each parent's subcomponents, and finds the power systems that hold them. A system made
 * up only of selected elements is deleted; otherwise just the selected members are removed from it
 * through a reflected RemoveFromCircuit call. CriarCircuitosNativosIluminacaoDoRevit then groups
 * lighting items by circuit, voltage and phase, reuses a matching existing circuit or writes
 * parameters and creates a new one, and counts successes and failures through out parameters.
 * Snapshot helpers copy item circuit data out and back by ElementIdInt, and almost every step
 * catches and ignores its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using Color = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouse = System.Windows.Input.Mouse;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfFont = System.Drawing.Font;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxIcon = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPen = System.Windows.Media.Pen;
using WpfButton = System.Windows.Controls.Button;
using WpfDrawingContext = System.Windows.Media.DrawingContext;
using WpfDrawingVisual = System.Windows.Media.DrawingVisual;
using WpfFormattedText = System.Windows.Media.FormattedText;
using WpfFontFamily = System.Windows.Media.FontFamily;

using EvviLin.Updates;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Detaches the chosen items from the circuits they are on so they can be circuited again.
        /// It returns without changes when the document is null, the list is empty, no item passes
        /// the filter, or no candidate system is found. The panel filter is applied only when
        /// qdcSelecionado is a FamilyInstance.
        /// </summary>
        private static void PreLimparElectricalSystemsDaSelecaoAntesRecriar(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itensJanela,
            bool recriarIluminacao,
            bool recriarTomadas)
        {
            // Declared outside the try so the outer catch can still roll it back.
            Transaction tx = null;

            try
            {
                if (doc == null || itensJanela == null || itensJanela.Count == 0)
                    return;

                FamilyInstance qdcFonte = qdcSelecionado as FamilyInstance;
                // The panel name is passed along with the instance to SistemaPertenceAoPainel; it
                // is empty when no panel was given.
                string nomeQdcSelecionado = qdcSelecionado != null ? ObterNomeElemento(qdcSelecionado) : string.Empty;

                // Keeps items that have a non-blank circuit and match the flags. For example, with
                // recriarIluminacao true and recriarTomadas false, lighting fixtures and lighting
                // command items stay in the list and outlets are dropped.
                List<CircuitarDispositivoItem> itensOriginaisRecriar = itensJanela
                    .Where(i => i != null)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .Where(i => (recriarTomadas && ItemEhTomada(i)) || (recriarIluminacao && (ItemEhIluminacao(i) || ItemEhComandoDeIluminacao(i))))
                    .ToList();

                if (itensOriginaisRecriar.Count == 0)
                    return;

                // Integer ids that count as selected: each item's own id, its main element id, and
                // the subcomponents of its parent instance.
                HashSet<int> idsSelecionados = new HashSet<int>();

                foreach (CircuitarDispositivoItem item in itensOriginaisRecriar)
                {
                    try
                    {
                        if (item == null)
                            continue;

                        if (item.ElementIdInt > 0)
                            idsSelecionados.Add(item.ElementIdInt);

                        if (item.ElementoPrincipalIdInt > 0)
                            idsSelecionados.Add(item.ElementoPrincipalIdInt);

                        // The main element is preferred as the parent. With ElementIdInt 500 and
                        // ElementoPrincipalIdInt 300, the subcomponents of 300 are collected.
                        int idPai = item.ElementoPrincipalIdInt > 0 ? item.ElementoPrincipalIdInt : item.ElementIdInt;

                        if (idPai > 0)
                        {
                            FamilyInstance inst = doc.GetElement(CriarElementIdCompat(idPai)) as FamilyInstance;
                            if (inst != null)
                            {
                                ICollection<ElementId> subs = inst.GetSubComponentIds();
                                if (subs != null)
                                {
                                    foreach (ElementId subId in subs)
                                    {
                                        int subInt = BelravelIdInt(subId);
                                        if (subInt > 0)
                                            idsSelecionados.Add(subInt);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                if (idsSelecionados.Count == 0)
                    return;

                // Converts the ids back to ElementId. Any id that CriarElementIdCompat could not
                // build comes back as InvalidElementId and is filtered out here.
                List<ElementId> idsElementos = idsSelecionados
                    .Where(id => id > 0)
                    .Select(id => CriarElementIdCompat(id))
                    .Where(id => id != null && id != ElementId.InvalidElementId)
                    .ToList();

                if (idsElementos.Count == 0)
                    return;

                // The candidates can include circuits fed by other panels; those are screened out
                // inside the loop below.
                List<ElectricalSystem> sistemasCandidatos = EncontrarSistemasDePotenciaContendoIds(doc, idsElementos);
                if (sistemasCandidatos == null || sistemasCandidatos.Count == 0)
                    return;

                // One transaction covers every deletion and removal, and its failure handling is
                // set right after Start.
                tx = new Transaction(doc, "BELRAVEL - Recircuitar Limpo");
                tx.Start();
                ConfigurarFalhasParaRollbackSeguro(tx);

                // Distinct skips entries repeated under the type's default equality, so the same
                // system is not processed twice.
                foreach (ElectricalSystem sistema in sistemasCandidatos.Distinct())
                {
                    try
                    {
                        if (sistema == null)
                            continue;

                        // With no panel instance, systems on any panel are handled.
                        if (qdcFonte != null && !SistemaPertenceAoPainel(sistema, qdcFonte, nomeQdcSelecionado))
                            continue;

                        HashSet<int> idsSistema = ObterIdsElementosDoSistema(sistema);
                        if (idsSistema == null)
                            idsSistema = new HashSet<int>();

                        // Circuits with no selected member are left untouched.
                        bool sistemaContemSelecionados = idsSistema.Any(id => idsSelecionados.Contains(id));
                        if (!sistemaContemSelecionados)
                            continue;

                        // Decides between deleting and trimming the circuit. For a system holding
                        // {10, 11, 12}: if all three are selected, the whole system is deleted; if
                        // only {10, 11} are selected, those two are removed and 12 stays on the
                        // circuit.
                        bool sistemaTambemContemForaDaTransacao = idsSistema.Any(id => !idsSelecionados.Contains(id));

                        if (!sistemaTambemContemForaDaTransacao)
                        {
                            try
                            {
                                // A failed delete is ignored, and the loop moves on to the next
                                // system.
                                doc.Delete(sistema.Id);
                            }
                            catch
                            {
                            }

                            continue;
                        }

                        // Only the selected ids that belong to this circuit are passed, so the remove
                        // call gets just this circuit's chosen members.
                        TentarRemoverElementosDoElectricalSystemPorReflexao(doc, sistema, idsElementos.Where(id => idsSistema.Contains(BelravelIdInt(id))).ToList());
                    }
                    catch
                    {
                    }
                }

                // The commit comes after the loop, so an error on one system does not undo the
                // work already done on the others.
                tx.Commit();

                try
                {
                    // Regenerates the model after the commit so that later reads of the circuits
                    // see the changes.
                    doc.Regenerate();
                }
                catch
                {
                }
            }
            catch
            {
                // Rolls back only when the transaction was started and has not yet ended, for
                // example when the commit itself throws.
                try
                {
                    if (tx != null && tx.HasStarted() && !tx.HasEnded())
                        tx.RollBack();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes the given elements from a circuit by finding a public ElectricalSystem method
        /// named RemoveFromCircuit that takes a single ElementSet, then invoking it. It returns
        /// true only when that method is found and the call does not throw. It returns false on
        /// null or empty input, when none of the ids resolve to elements, or when no such method
        /// exists.
        /// </summary>
        private static bool TentarRemoverElementosDoElectricalSystemPorReflexao(
            Document doc,
            ElectricalSystem sistema,
            List<ElementId> idsElementos)
        {
            try
            {
                if (doc == null || sistema == null || idsElementos == null || idsElementos.Count == 0)
                    return false;

                // Ids that do not resolve to an element are skipped silently, so the set can be
                // smaller than the list.
                ElementSet conjunto = new ElementSet();
                foreach (ElementId id in idsElementos)
                {
                    try
                    {
                        Element elemento = doc.GetElement(id);
                        if (elemento != null)
                            conjunto.Insert(elemento);
                    }
                    catch
                    {
                    }
                }

                if (conjunto.IsEmpty)
                    return false;

                // The first public method that matches both the name and the one-ElementSet
                // signature is used.
                System.Reflection.MethodInfo mRemover = typeof(ElectricalSystem)
                    .GetMethods()
                    .FirstOrDefault(m =>
                    {
                        try
                        {
                            if (m == null || m.Name != "RemoveFromCircuit")
                                return false;

                            System.Reflection.ParameterInfo[] ps = m.GetParameters();
                            return ps != null
                                && ps.Length == 1
                                && ps[0].ParameterType == typeof(ElementSet);
                        }
                        catch
                        {
                            return false;
                        }
                    });

                if (mRemover != null)
                {
                    // An exception thrown by the invoked method ends up in the catch below, and
                    // the method returns false.
                    mRemover.Invoke(sistema, new object[] { conjunto });
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static void GerarDiagnosticoCsvFinalRecircuitacaoBelravel(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itensJanela)
        {
        
        }

        /// <summary>
        /// Cleans a value for a semicolon-separated CSV field: CR and LF become spaces and
        /// semicolons become commas. For example, "A;B\nC" becomes "A,B C", and null becomes an
        /// empty string.
        /// </summary>
        private static string BelravelCsvFinalRecirc(string valor)
        {
            try
            {
                valor = valor ?? string.Empty;
                return valor
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Replace(";", ",");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the circuit fields of each item into a dictionary keyed by ElementIdInt. Null
        /// items and ids of zero or less are skipped, and a later item with the same id replaces an
        /// earlier one. The result is never null; it is empty on null input.
        /// </summary>
        private static Dictionary<int, BelravelSnapshotCircuitacaoJanela> CapturarSnapshotCircuitacaoJanela(List<CircuitarDispositivoItem> itens)
        {
            Dictionary<int, BelravelSnapshotCircuitacaoJanela> snapshot = new Dictionary<int, BelravelSnapshotCircuitacaoJanela>();

            try
            {
                if (itens == null)
                    return snapshot;

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        snapshot[item.ElementIdInt] = new BelravelSnapshotCircuitacaoJanela
                        {
                            Circuito = item.Circuito,
                            Tensao = item.Tensao,
                            Fase = item.Fase,
                            PotenciaVa = item.PotenciaVa,
                            FatorPotencia = item.FatorPotencia,
                            Uso = item.Uso,
                            Qdc = item.Qdc,
                            IdComando = item.IdComando,
                            Descricao = item.Descricao
                        };
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return snapshot;
        }

        /// <summary>
        /// Writes snapshot values back onto items with the same ElementIdInt. Only non-blank
        /// strings and positive numbers overwrite a field, so a blank or zero value in the snapshot
        /// leaves the item's current value in place.
        /// </summary>
        private static void RestaurarSnapshotCircuitacaoJanela(
            List<CircuitarDispositivoItem> itens,
            Dictionary<int, BelravelSnapshotCircuitacaoJanela> snapshot)
        {
            try
            {
                if (itens == null || snapshot == null || snapshot.Count == 0)
                    return;

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        BelravelSnapshotCircuitacaoJanela s;
                        if (!snapshot.TryGetValue(item.ElementIdInt, out s) || s == null)
                            continue;

                        if (!string.IsNullOrWhiteSpace(s.Circuito))
                            item.Circuito = s.Circuito;

                        if (s.Tensao > 0)
                            item.Tensao = s.Tensao;

                        // When the snapshot phase is blank but the voltage is 190 or more, the
                        // phase count is taken from InferirNumeroFasesCircuito, called with an
                        // empty circuit string, and written in invariant culture.
                        if (!string.IsNullOrWhiteSpace(s.Fase))
                            item.Fase = s.Fase;
                        else if (s.Tensao >= 190)
                            item.Fase = InferirNumeroFasesCircuito(string.Empty, s.Tensao).ToString(CultureInfo.InvariantCulture);

                        if (s.PotenciaVa > 0)
                            item.PotenciaVa = s.PotenciaVa;

                        if (s.FatorPotencia > 0)
                            item.FatorPotencia = s.FatorPotencia;

                        if (!string.IsNullOrWhiteSpace(s.Uso))
                            item.Uso = s.Uso;

                        if (!string.IsNullOrWhiteSpace(s.Qdc))
                            item.Qdc = s.Qdc;

                        if (!string.IsNullOrWhiteSpace(s.IdComando))
                            item.IdComando = s.IdComando;

                        if (!string.IsNullOrWhiteSpace(s.Descricao))
                            item.Descricao = s.Descricao;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds an ElementId from an int through the long constructor; any exception returns
        /// InvalidElementId, which callers filter out or treat as a missing element.
        /// </summary>
        private static ElementId CriarElementIdCompat(int value)
        {
            try
            {
                return new ElementId((long)value);
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Attaches BelravelCircuitarFailurePreprocessor to the transaction and clears failures
        /// after a rollback. The callers in this file apply it right after Start. A null
        /// transaction or any error leaves the default failure handling in place.
        /// </summary>
        private static void ConfigurarFalhasParaRollbackSeguro(Transaction tx)
        {
            try
            {
                if (tx == null)
                    return;

                FailureHandlingOptions opts = tx.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new BelravelCircuitarFailurePreprocessor());
                opts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(opts);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the smallest positive circuit number among lighting items (iluminacao true) or
        /// outlet items (false), or int.MaxValue when there are none. Lighting command items are
        /// not counted. For example, if ExtrairNumerosCircuito gives 3 for one item and 1 and 5 for
        /// another, the result is 1.
        /// </summary>
        private static int ObterMenorCircuitoSolicitado(
            List<CircuitarDispositivoItem> itens,
            bool iluminacao)
        {
            int menor = int.MaxValue;

            try
            {
                if (itens == null || itens.Count == 0)
                    return int.MaxValue;

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.Circuito))
                            continue;

                        bool itemDoTipo = iluminacao ? ItemEhIluminacao(item) : ItemEhTomada(item);
                        if (!itemDoTipo)
                            continue;

                        List<int> numeros = ExtrairNumerosCircuito(item.Circuito);
                        if (numeros == null || numeros.Count == 0)
                            continue;

                        foreach (int n in numeros)
                        {
                            if (n > 0 && n < menor)
                                menor = n;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return menor;
        }

        /// <summary>
        /// Creates native power circuits for lighting items and reports counts through
        /// circuitosCriados and circuitosFalhas, which start at zero. Items are grouped by trimmed
        /// circuit, voltage rounded to two decimals, and normalized phase. For example, "L1 " at
        /// 127.004 V and "L1" at 127.0 V fall in the same group when their phases normalize to the
        /// same value.
        /// </summary>
        private static void CriarCircuitosNativosIluminacaoDoRevit(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itens,
            out int circuitosCriados,
            out int circuitosFalhas)
        {
            circuitosCriados = 0;
            circuitosFalhas = 0;

            try
            {
                if (doc == null || itens == null || itens.Count == 0)
                    return;
                FamilyInstance qdcFonte = qdcSelecionado as FamilyInstance;

                List<System.Linq.IGrouping<Tuple<string, double, string>, CircuitarDispositivoItem>> grupos = itens
                    .Where(i => i != null)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .Where(i => ItemEhIluminacao(i))
                    .GroupBy(i => new Tuple<string, double, string>((i.Circuito ?? string.Empty).Trim(), Math.Round(i.Tensao, 2), Normalizar(i.Fase)))
                    .ToList();

                foreach (System.Linq.IGrouping<Tuple<string, double, string>, CircuitarDispositivoItem> grupo in grupos)
                {
                    Transaction txCriar = null;

                    try
                    {
                        // When a circuit with this number already exists for the panel, fixtures
                        // and switches are added to it and its description is updated. The group
                        // is then counted as neither created nor failed.
                        ElectricalSystem sistemaExistente = EncontrarSistemaExistentePorCircuito(doc, qdcFonte, grupo.Key.Item1);
                        if (sistemaExistente != null)
                        {
                            TentarAdicionarLuminariasAoCircuitoIluminacaoExistente(doc, sistemaExistente, qdcFonte, grupo);
                            TentarAdicionarInterruptoresAoCircuitoIluminacao(doc, sistemaExistente, qdcFonte, itens, grupo.Key.Item1, grupo.Key.Item2, grupo.Key.Item3);
                            TentarAtualizarDescricaoCircuitoExistente(doc, sistemaExistente, grupo.FirstOrDefault(), qdcFonte);
                            continue;
                        }

                        List<ElementId> ids = new List<ElementId>();

                        // Collects only elements that ElementoPodeEntrarCircuitoNativoIluminacao
                        // accepts, with duplicates removed by integer id.
                        foreach (CircuitarDispositivoItem item in grupo)
                        {
                            try
                            {
                                ElementId elementId = CriarElementIdCompat(item.ElementIdInt);
                                Element el = doc.GetElement(elementId);

                                if (!ElementoPodeEntrarCircuitoNativoIluminacao(el))
                                    continue;

                                if (!ids.Any(x => BelravelIdInt(x) == BelravelIdInt(elementId)))
                                    ids.Add(elementId);
                            }
                            catch
                            {
                            }
                        }

                        // A group with no eligible element counts as a failure, and no transaction
                        // is opened for it.
                        if (ids.Count == 0)
                        {
                            circuitosFalhas++;
                            continue;
                        }

                        // Circuit parameters are written to each element in their own transaction,
                        // committed before the circuit is created. An error here is ignored and
                        // creation still goes ahead.
                        try
                        {
                            Transaction txPrepararParametros = new Transaction(doc, "BELRAVEL - Preparar Luminárias Para Circuito");
                            txPrepararParametros.Start();
                            ConfigurarFalhasParaRollbackSeguro(txPrepararParametros);

                            foreach (CircuitarDispositivoItem item in grupo)
                            {
                                try
                                {
                                    ElementId baseId = CriarElementIdCompat(item.ElementIdInt);
                                    Element elBase = doc.GetElement(baseId);

                                    if (elBase == null)
                                        continue;

                                    // The written and failed counts from
                                    // AplicarDadosCircuitacaoNoElemento are local and are not used
                                    // afterward.
                                    int gravados = 0;
                                    int falhas = 0;
                                    AplicarDadosCircuitacaoNoElemento(elBase, item, ref gravados, ref falhas);
                                }
                                catch
                                {
                                }
                            }

                            txPrepararParametros.Commit();
                        }
                        catch
                        {
                        }

                        txCriar = new Transaction(doc, "BELRAVEL - Criar Circuito Nativo Iluminação");
                        txCriar.Start();
                        ConfigurarFalhasParaRollbackSeguro(txCriar);

                        ElectricalSystem sistema = null;

                        try
                        {
                            // If Create throws, sistema stays null; the transaction is still
                            // committed, and the group is counted as a failure below.
                            sistema = ElectricalSystem.Create(doc, ids, ElectricalSystemType.PowerCircuit);
                        }
                        catch
                        {
                            sistema = null;
                        }

                        if (sistema != null)
                        {
                            CircuitarDispositivoItem primeiro = grupo.FirstOrDefault();

                            // Circuit data and the panel assignment are applied inside the same
                            // transaction that created the circuit, using the group's first item.
                            AplicarDadosNoCircuitoNativo(sistema, primeiro, qdcFonte);

                            if (qdcFonte != null)
                                TentarSelecionarPainel(sistema, qdcFonte);
                        }

                        // A group counts as created only when the commit reports Committed and a
                        // system exists.
                        TransactionStatus status = txCriar.Commit();

                        if (status == TransactionStatus.Committed && sistema != null)
                        {
                            circuitosCriados++;
                            // Renumbering and adding switches happen after the commit and do not
                            // change the counters. The switch step gets the full item list along
                            // with the group's circuit, voltage and phase.
                            TentarMoverCircuitoParaNumeroDesejado(doc, sistema, qdcFonte, grupo.Key.Item1);
                            TentarAdicionarInterruptoresAoCircuitoIluminacao(doc, sistema, qdcFonte, itens, grupo.Key.Item1, grupo.Key.Item2, grupo.Key.Item3);
                        }
                        else
                        {
                            circuitosFalhas++;
                        }
                    }
                    catch
                    {
                        // Any exception for this group counts as a failure, and the creation
                        // transaction is rolled back if it is still open.
                        circuitosFalhas++;

                        try
                        {
                            if (txCriar != null && txCriar.HasStarted() && !txCriar.HasEnded())
                                txCriar.RollBack();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
