/*
 * Builds a semicolon-separated diagnostic log for the room circuiting command and appends it to
 * the file at the current diagnostic path. BelravelDiagCircuitarAppend adds four fixed columns
 * (session, sequence, local timestamp, elapsed ms) before the caller's values and buffers the row
 * in a shared StringBuilder under _belravelDiagCircuitarLock. BelravelDiagCircuitarFlush drains
 * that buffer to disk. The event, item, group-item and panel-system loggers each fill one wide
 * column layout through BelravelDiagCircuitarEscreverRegistro. The item and group loggers also
 * report what changed since the last row with the same key, using snapshots kept in a shared
 * dictionary. Exceptions inside the loggers are swallowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente
    {
        /// <summary>
        /// Formats one row and adds it to the in-memory buffer. The path, session and a new
        /// sequence number are read together under the lock, so every row receives its own
        /// increasing number.
        /// </summary>
        private static void BelravelDiagCircuitarAppend(params string[] valores)
        {
            try
            {
                string caminho;
                int seq;
                string sessao;
                lock (_belravelDiagCircuitarLock)
                {
                    caminho = _belravelDiagCircuitarPath;
                    sessao = _belravelDiagCircuitarSessao;
                    // The increment happens before the blank-path check below, so the sequence
                    // also advances for rows that are then dropped.
                    seq = ++_belravelDiagCircuitarSeq;
                }
                // A blank path means diagnostics are off. The row is discarded, but its sequence
                // number was already used.
                if (string.IsNullOrWhiteSpace(caminho))
                    return;

                // The first four columns are identical on every row: session, sequence, local time
                // with milliseconds, and elapsed milliseconds. Caller values follow in the order
                // they were given.
                List<string> colunas = new List<string>();
                colunas.Add(CsvDiag(sessao));
                colunas.Add(seq.ToString(CultureInfo.InvariantCulture));
                colunas.Add(CsvDiag(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
                colunas.Add(BelravelDiagCircuitarElapsedMs().ToString(CultureInfo.InvariantCulture));
                // With a null array the row has only the four fixed columns. A null entry becomes
                // an empty column, so later columns keep their positions.
                if (valores != null)
                    foreach (string valor in valores)
                        colunas.Add(CsvDiag(valor ?? string.Empty));

                // Rows are only buffered here; nothing reaches disk until
                // BelravelDiagCircuitarFlush runs.
                lock (_belravelDiagCircuitarLock)
                {
                    // Columns are joined with ';' and each row ends with CRLF. The lock is taken
                    // again only for this append, so formatting happens outside it.
                    _belravelDiagCircuitarBuffer.Append(string.Join(";", colunas.ToArray())).Append("\r\n");
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes all buffered rows to the file in one append. Rows are queued by the Append path
        /// and written only here.
        /// </summary>
        private static void BelravelDiagCircuitarFlush()
        {
            try
            {
                string caminho;
                string texto;
                lock (_belravelDiagCircuitarLock)
                {
                    caminho = _belravelDiagCircuitarPath;
                    // Returns with nothing written when logging is off or nothing is queued. In
                    // both cases the buffer is left untouched.
                    if (string.IsNullOrWhiteSpace(caminho) || _belravelDiagCircuitarBuffer.Length == 0)
                        return;
                    // The text is copied and the buffer cleared inside the same lock. A row
                    // appended concurrently therefore lands either in this write or in the next
                    // one, and is never written twice.
                    texto = _belravelDiagCircuitarBuffer.ToString();
                    _belravelDiagCircuitarBuffer.Clear();
                }
                // The file write runs outside the lock so other threads can keep buffering. If it
                // throws, the rows drained above are not put back into the buffer.
                File.AppendAllText(caminho, texto, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Maps the typed diagnostic fields onto the fixed column order. The panel name and id come
        /// from the shared _belravelDiagCircuitarQdcNome and _belravelDiagCircuitarQdcId fields
        /// rather than from parameters.
        /// </summary>
        private static void BelravelDiagCircuitarEscreverRegistro(
            string etapa,
            string tipoRegistro,
            string fonte,
            string grupoIndice,
            string grupoAmbiente,
            string grupoNome,
            string grupoTipo,
            string grupoUso,
            string grupoCircuito,
            string grupoTensao,
            string grupoFase,
            string grupoPotencia,
            string grupoIdComando,
            string grupoDescricao,
            CircuitarDispositivoItem item,
            string nivel,
            string revitSystemId,
            string revitCircuito,
            string revitNomeSistema,
            string revitTipoCarga,
            string revitTensao,
            string revitPotencia,
            string revitBaseEquipment,
            string revitQtdElementos,
            string mudancas,
            string evento,
            string detalhe)
        {
            // After the four prefix columns this array always has 45 entries, so every row has 49
            // columns. A negative panel id and a null item both yield empty strings rather than
            // missing columns. Reordering or removing an entry shifts every later column for all
            // row types.
            BelravelDiagCircuitarAppend(new string[] {
                etapa,
                tipoRegistro,
                fonte,
                _belravelDiagCircuitarQdcNome,
                _belravelDiagCircuitarQdcId >= 0 ? _belravelDiagCircuitarQdcId.ToString(CultureInfo.InvariantCulture) : string.Empty,
                grupoIndice,
                grupoAmbiente,
                grupoNome,
                grupoTipo,
                grupoUso,
                grupoCircuito,
                grupoTensao,
                grupoFase,
                grupoPotencia,
                grupoIdComando,
                grupoDescricao,
                item != null ? item.Linha.ToString(CultureInfo.InvariantCulture) : string.Empty,
                item != null ? item.ElementIdInt.ToString(CultureInfo.InvariantCulture) : string.Empty,
                item != null ? item.ElementoPrincipalIdInt.ToString(CultureInfo.InvariantCulture) : string.Empty,
                nivel,
                item != null ? item.Ambiente : string.Empty,
                item != null ? item.Categoria : string.Empty,
                item != null ? item.FamiliaTipo : string.Empty,
                item != null ? item.FuncaoCircuito : string.Empty,
                item != null ? item.Uso : string.Empty,
                item != null ? item.Circuito : string.Empty,
                item != null ? NumeroDiag(item.Tensao) : string.Empty,
                item != null ? item.Fase : string.Empty,
                item != null ? NumeroDiag(item.PotenciaVa) : string.Empty,
                item != null ? item.IdComando : string.Empty,
                item != null ? item.Qdc : string.Empty,
                item != null ? item.Descricao : string.Empty,
                item != null ? item.ClassificacaoCargaBelravel : string.Empty,
                item != null ? item.TipoCargaBelravel : string.Empty,
                revitSystemId,
                revitCircuito,
                revitNomeSistema,
                revitTipoCarga,
                revitTensao,
                revitPotencia,
                revitBaseEquipment,
                revitQtdElementos,
                mudancas,
                evento,
                detalhe
            });
        }

        /// <summary>
        /// Returns the fields that differ from the last snapshot stored under the same key, then
        /// stores the current values as the new snapshot. The first call for a key returns an empty
        /// string. For example, a previous Circuito of "3" and Fase of "A" followed by "5" and "B"
        /// yield "Circuito:3-&gt;5 | Fase:A-&gt;B".
        /// </summary>
        private static string BelravelDiagCircuitarMudancas(string chave, CircuitarDispositivoItem item)
        {
            try
            {
                // A null item or a blank key returns empty without storing anything, so that key's
                // history is unaffected.
                if (item == null || string.IsNullOrWhiteSpace(chave))
                    return string.Empty;

                // Nulls are stored as empty strings, so a value going from null to "" is not
                // reported as a change.
                BelravelDiagCircuitarEstado atual = new BelravelDiagCircuitarEstado
                {
                    Circuito = item.Circuito ?? string.Empty,
                    Uso = item.Uso ?? string.Empty,
                    Qdc = item.Qdc ?? string.Empty,
                    Fase = item.Fase ?? string.Empty,
                    IdComando = item.IdComando ?? string.Empty,
                    Descricao = item.Descricao ?? string.Empty,
                    Tensao = item.Tensao,
                    Potencia = item.PotenciaVa
                };

                List<string> mudancas = new List<string>();
                // The read, compare and overwrite steps share one lock. Two concurrent calls with
                // the same key therefore each compare against a complete snapshot.
                lock (_belravelDiagCircuitarLock)
                {
                    BelravelDiagCircuitarEstado anterior;
                    if (_belravelDiagCircuitarUltimosEstados.TryGetValue(chave, out anterior) && anterior != null)
                    {
                        // Text comparisons ignore case, so "c1" becoming "C1" is not listed.
                        if (!string.Equals(anterior.Circuito, atual.Circuito, StringComparison.OrdinalIgnoreCase))
                            mudancas.Add("Circuito:" + anterior.Circuito + "->" + atual.Circuito);
                        if (!string.Equals(anterior.Uso, atual.Uso, StringComparison.OrdinalIgnoreCase))
                            mudancas.Add("Uso:" + anterior.Uso + "->" + atual.Uso);
                        if (!string.Equals(anterior.Qdc, atual.Qdc, StringComparison.OrdinalIgnoreCase))
                            mudancas.Add("QDC:" + anterior.Qdc + "->" + atual.Qdc);
                        if (!string.Equals(anterior.Fase, atual.Fase, StringComparison.OrdinalIgnoreCase))
                            mudancas.Add("Fase:" + anterior.Fase + "->" + atual.Fase);
                        if (!string.Equals(anterior.IdComando, atual.IdComando, StringComparison.OrdinalIgnoreCase))
                            mudancas.Add("IdComando:" + anterior.IdComando + "->" + atual.IdComando);
                        if (!string.Equals(anterior.Descricao, atual.Descricao, StringComparison.OrdinalIgnoreCase))
                            mudancas.Add("Descricao:" + anterior.Descricao + "->" + atual.Descricao);
                        // Numbers count as changed only when they differ by more than 0.001.
                        // Tensao 220 versus 220.0005 is not reported.
                        if (Math.Abs(anterior.Tensao - atual.Tensao) > 0.001d)
                            mudancas.Add("Tensao:" + NumeroDiag(anterior.Tensao) + "->" + NumeroDiag(atual.Tensao));
                        if (Math.Abs(anterior.Potencia - atual.Potencia) > 0.001d)
                            mudancas.Add("Potencia:" + NumeroDiag(anterior.Potencia) + "->" + NumeroDiag(atual.Potencia));
                    }
                    // The snapshot is replaced even when nothing changed, so each call compares
                    // only against the immediately preceding one.
                    _belravelDiagCircuitarUltimosEstados[chave] = atual;
                }
                return string.Join(" | ", mudancas.ToArray());
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Wraps loose group-level values in a temporary item so group changes go through the same
        /// comparison and snapshot store. The caller's key prefix keeps group snapshots apart from
        /// item snapshots.
        /// </summary>
        private static string BelravelDiagCircuitarMudancasGrupo(
            string chave,
            string circuito,
            string uso,
            string qdc,
            string fase,
            string idComando,
            string descricao,
            double tensao,
            double potencia)
        {
            try
            {
                CircuitarDispositivoItem item = new CircuitarDispositivoItem
                {
                    Circuito = circuito ?? string.Empty,
                    Uso = uso ?? string.Empty,
                    Qdc = qdc ?? string.Empty,
                    Fase = fase ?? string.Empty,
                    IdComando = idComando ?? string.Empty,
                    Descricao = descricao ?? string.Empty,
                    Tensao = tensao,
                    PotenciaVa = potencia
                };
                return BelravelDiagCircuitarMudancas(chave, item);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Resolves a level name for the item's element. It tries ElementIdInt first and falls back
        /// to ElementoPrincipalIdInt when the first id is not positive, its lookup throws, or it
        /// finds no element.
        /// </summary>
        private static string BelravelDiagCircuitarNivelElemento(Document doc, CircuitarDispositivoItem item)
        {
            try
            {
                if (doc == null || item == null)
                    return string.Empty;
                Element elemento = null;
                try
                {
                    if (item.ElementIdInt > 0)
                        elemento = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                }
                catch { elemento = null; }
                if (elemento == null && item.ElementoPrincipalIdInt > 0)
                {
                    try { elemento = doc.GetElement(CriarElementIdCompat(item.ElementoPrincipalIdInt)); }
                    catch { elemento = null; }
                }
                // Returns empty when neither id resolves. The level column is then blank, but the
                // row is still written.
                return elemento != null ? ObterNivelNomeElementoDiag(elemento) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Writes a single EVENTO row with source CMD and no item data. It is flushed immediately
        /// so the event reaches the file even if later steps fail.
        /// </summary>
        private static void BelravelDiagCircuitarLogEvento(string etapa, string evento, string detalhe)
        {
            // Checking the path first skips building the 27-argument record when diagnostics are
            // off.
            if (string.IsNullOrWhiteSpace(BelravelDiagCircuitarCaminhoAtual()))
                return;
            try
            {
                BelravelDiagCircuitarEscreverRegistro(
                    etapa,
                    "EVENTO",
                    "CMD",
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    null,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    evento,
                    detalhe);
                BelravelDiagCircuitarFlush();
            }
            catch { }
        }

        /// <summary>
        /// Writes one ITEM row per non-null item, each carrying the changes since that item was
        /// last logged under the same key. All rows are flushed together at the end.
        /// </summary>
        private static void BelravelDiagCircuitarLogItens(Document doc, IEnumerable<CircuitarDispositivoItem> itens, string etapa, string fonte)
        {
            if (string.IsNullOrWhiteSpace(BelravelDiagCircuitarCaminhoAtual()))
                return;
            try
            {
                if (itens == null)
                    return;
                foreach (CircuitarDispositivoItem item in itens)
                {
                    if (item == null)
                        continue;
                    // The key combines source, element id, principal element id and circuit
                    // function. The same element logged from another source or with another
                    // function is therefore tracked separately. Example: "ITEM|X|1234|0|F".
                    string chave = "ITEM|" + (fonte ?? string.Empty) + "|" + item.ElementIdInt.ToString(CultureInfo.InvariantCulture) + "|" + item.ElementoPrincipalIdInt.ToString(CultureInfo.InvariantCulture) + "|" + (item.FuncaoCircuito ?? string.Empty);
                    // Changes are computed before the row is written, so the row describes the
                    // shift from the previous call to this one.
                    string mudancas = BelravelDiagCircuitarMudancas(chave, item);
                    BelravelDiagCircuitarEscreverRegistro(
                        etapa,
                        "ITEM",
                        fonte,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        item,
                        BelravelDiagCircuitarNivelElemento(doc, item),
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        mudancas,
                        string.Empty,
                        string.Empty);
                }
                // If an exception stops the loop early, the rows already buffered are not flushed
                // here and stay queued until a later flush.
                BelravelDiagCircuitarFlush();
            }
            catch { }
        }

        /// <summary>
        /// Logs one item inside a group together with the group's own values. Changes are tracked
        /// separately for the group values and for the item. Unlike the other loggers it does not
        /// flush, so its rows wait for the next flush from another logger.
        /// </summary>
        private static void BelravelDiagCircuitarLogGrupoItem(
            Document doc,
            string etapa,
            string fonte,
            int grupoIndice,
            string grupoAmbiente,
            string grupoNome,
            string grupoTipo,
            string grupoUso,
            string grupoCircuito,
            string grupoQdc,
            double grupoTensao,
            string grupoFase,
            double grupoPotencia,
            string grupoIdComando,
            string grupoDescricao,
            CircuitarDispositivoItem item)
        {
            if (string.IsNullOrWhiteSpace(BelravelDiagCircuitarCaminhoAtual()))
                return;
            try
            {
                // The key base uses the element id and function only, not the principal element
                // id. Without an item it falls back to the group index, for example "SEM_ITEM|4".
                string chaveBase = item != null
                    ? item.ElementIdInt.ToString(CultureInfo.InvariantCulture) + "|" + (item.FuncaoCircuito ?? string.Empty)
                    : "SEM_ITEM|" + grupoIndice.ToString(CultureInfo.InvariantCulture);
                // Both snapshot keys share the base and source but differ in prefix. Group and
                // item histories for the same element therefore never overwrite each other.
                string chaveGrupo = "GRUPO_ESTADO|" + (fonte ?? string.Empty) + "|" + chaveBase;
                string mudancasGrupo = BelravelDiagCircuitarMudancasGrupo(chaveGrupo, grupoCircuito, grupoUso, grupoQdc, grupoFase, grupoIdComando, grupoDescricao, grupoTensao, grupoPotencia);
                string mudancasItem = item != null
                    ? BelravelDiagCircuitarMudancas("GRUPO_ITEM_ESTADO|" + (fonte ?? string.Empty) + "|" + chaveBase, item)
                    : string.Empty;
                // The two summaries are joined with " || " and empty parts are dropped. If only
                // the group circuit changed, the result is "GRUPO[Circuito:3->5]". If nothing
                // changed, it is an empty string.
                string mudancas = string.Join(" || ", new string[] {
                    string.IsNullOrWhiteSpace(mudancasGrupo) ? string.Empty : "GRUPO[" + mudancasGrupo + "]",
                    string.IsNullOrWhiteSpace(mudancasItem) ? string.Empty : "ITEM[" + mudancasItem + "]"
                }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());

                // The record has no column of its own for the group's panel, so it is carried in
                // the detail column as "GrupoQdc=<name>". Group voltage and power are formatted
                // with NumeroDiag.
                BelravelDiagCircuitarEscreverRegistro(
                    etapa,
                    "GRUPO_ITEM",
                    fonte,
                    grupoIndice.ToString(CultureInfo.InvariantCulture),
                    grupoAmbiente,
                    grupoNome,
                    grupoTipo,
                    grupoUso,
                    grupoCircuito,
                    NumeroDiag(grupoTensao),
                    grupoFase,
                    NumeroDiag(grupoPotencia),
                    grupoIdComando,
                    grupoDescricao,
                    item,
                    BelravelDiagCircuitarNivelElemento(doc, item),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    mudancas,
                    string.Empty,
                    "GrupoQdc=" + (grupoQdc ?? string.Empty));
            }
            catch { }
        }

        /// <summary>
        /// Dumps the Revit electrical systems that feed the selected panel. Each system gets a
        /// REVIT_SYSTEM row followed by one REVIT_MEMBRO row per connected element. This lets the
        /// file compare the model's circuits against the items the command logged.
        /// </summary>
        private static void BelravelDiagCircuitarLogSistemasQdc(Document doc, Element qdcSelecionado, string etapa)
        {
            if (string.IsNullOrWhiteSpace(BelravelDiagCircuitarCaminhoAtual()))
                return;
            try
            {
                if (doc == null || qdcSelecionado == null)
                    return;
                string qdcNome = ObterNomeElemento(qdcSelecionado);
                List<ElectricalSystem> sistemas = new List<ElectricalSystem>();
                try
                {
                    // Keeps only power circuits that belong to the selected panel. They are
                    // ordered by the first circuit number read from the listed parameter names.
                    sistemas = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElectricalSystem))
                        .Cast<ElectricalSystem>()
                        .Where(x => x != null && SistemaEhCircuitoDePotencia(x))
                        .Where(x => SistemaPertenceAoPainel(x, qdcSelecionado, qdcNome))
                        .OrderBy(x => ObterPrimeiroNumeroCircuito(LerParametroTexto(x,
                            new string[] { "Número do Circuito", "Numero do Circuito", "Circuit Number", "Circuito", "Circuit" })))
                        .ToList();
                }
                catch
                {
                    // If collecting or sorting throws, the list is empty. No system rows are
                    // written, but the flush at the end still runs.
                    sistemas = new List<ElectricalSystem>();
                }

                foreach (ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        // Each reader receives Portuguese and English parameter names to try. The
                        // resulting circuit, load type, voltage and power are shared by the system
                        // row and all of its member rows.
                        string circuito = LerParametroTexto(sistema, new string[] { "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" });
                        string uso = LerParametroTexto(sistema, new string[] { "Tipo de Carga", "Tipo Carga", "Uso", "Load Classification", "Load Type", "Classificação de Carga", "Classificacao de Carga" });
                        double tensao = LerParametroNumeroOuTexto(sistema, new string[] { "Tensão", "Tensao", "Voltage", "Volts", "V" });
                        double potencia = LerParametroNumeroOuTexto(sistema, new string[] { "Potência Total (VA)", "Potencia Total (VA)", "Potência Aparente", "Potencia Aparente", "Apparent Load", "Apparent Power", "Carga Aparente", "VA" });
                        // A null id set is treated as empty. The system row then reports 0
                        // elements and no member rows follow.
                        HashSet<int> ids = ObterIdsElementosDoSistema(sistema) ?? new HashSet<int>();

                        BelravelDiagCircuitarEscreverRegistro(
                            etapa,
                            "REVIT_SYSTEM",
                            "REVIT",
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            null,
                            string.Empty,
                            BelravelIdInt(sistema.Id).ToString(CultureInfo.InvariantCulture),
                            circuito,
                            sistema.Name ?? string.Empty,
                            uso,
                            NumeroDiag(tensao),
                            NumeroDiag(potencia),
                            ObterBaseEquipmentNomeDiag(sistema),
                            ids.Count.ToString(CultureInfo.InvariantCulture),
                            string.Empty,
                            string.Empty,
                            string.Empty);

                        // Members are visited in ascending id order, so repeated dumps of an
                        // unchanged model list them identically.
                        foreach (int id in ids.OrderBy(x => x))
                        {
                            Element membro = null;
                            // An id that no longer resolves still gets a row. Its category,
                            // family/type and level columns are left empty.
                            try { membro = doc.GetElement(CriarElementIdCompat(id)); }
                            catch { membro = null; }
                            CircuitarDispositivoItem item = new CircuitarDispositivoItem
                            {
                                ElementIdInt = id,
                                ElementoPrincipalIdInt = 0,
                                Ambiente = string.Empty,
                                Categoria = membro != null ? ObterCategoriaLegivel(membro) : string.Empty,
                                FamiliaTipo = membro != null ? ObterFamiliaTipo(membro) : string.Empty,
                                Circuito = circuito,
                                Uso = uso,
                                Qdc = qdcNome,
                                Tensao = tensao,
                                PotenciaVa = 0d
                            };
                            // Member rows repeat the system id, name, circuit and counts. Each
                            // member row can therefore be matched to its system without the
                            // preceding REVIT_SYSTEM row.
                            BelravelDiagCircuitarEscreverRegistro(
                                etapa,
                                "REVIT_MEMBRO",
                                "REVIT",
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                item,
                                membro != null ? ObterNivelNomeElementoDiag(membro) : string.Empty,
                                BelravelIdInt(sistema.Id).ToString(CultureInfo.InvariantCulture),
                                circuito,
                                sistema.Name ?? string.Empty,
                                uso,
                                NumeroDiag(tensao),
                                NumeroDiag(potencia),
                                ObterBaseEquipmentNomeDiag(sistema),
                                ids.Count.ToString(CultureInfo.InvariantCulture),
                                string.Empty,
                                string.Empty,
                                string.Empty);
                        }
                    }
                    catch { }
                }
                // A single flush writes every system and member row. If one system throws, its
                // remaining rows are skipped, but the other systems are still logged.
                BelravelDiagCircuitarFlush();
            }
            catch { }
        }

    }
}
