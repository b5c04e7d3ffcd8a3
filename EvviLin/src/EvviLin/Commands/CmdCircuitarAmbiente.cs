/*
 * Maintains the spare-circuit ("reserva") list of a panel element, plus a static per-level cache
 * of spaces for the command. The spare list is stored as text in one extensible-storage string
 * field on the panel, with one tagged line per spare. LerReservasPainel parses and validates that
 * text, and GravarReservasPainel serializes a list and overwrites it in its own transaction.
 * SincronizarReservasNativasPainel mirrors the list into the panel schedule: it first clears
 * existing spares, then adds each spare in its own transaction, and reports partial results in a
 * Portuguese message. The space cache lives in static fields shared by every call, so
 * PrepararCacheSpacesCircuitar must run for a document before the cache is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// 1 mm equals 1/304.8 ft, and Revit's internal length unit is the foot. Multiplying a
        /// millimetre value by this gives internal units, e.g. 1000 mm becomes about 3.2808 ft.
        /// </summary>
        private const double MM_TO_FEET = 0.0032808398950131233;


        internal const string BELRAVEL_GRUPOS_SPACES_FIELD = "Dados";


        private const string BELRAVEL_USO_STORAGE_SCHEMA_NAME = "BELRAVEL_CircuitarAmbiente_Usos";
        private const string BELRAVEL_USO_STORAGE_FIELD = "Dados";
        private const string BELRAVEL_TIPO_CARGA_STORAGE_PREFIX = "TIPO_CARGA_REVISAO|";

        private static Stopwatch _belravelDiagCircuitarCronometro;
        /// <summary>
        /// Records which document the static space cache was last built from. Being static, the
        /// cache is shared by all calls until the next rebuild.
        /// </summary>
        private static Document _belravelSpaceCacheDoc;

        /// <summary>
        /// Schema name for the panel's spare list; the schema itself is found and created through
        /// BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID.
        /// </summary>
        private const string BELRAVEL_RESERVAS_PAINEL_SCHEMA_NAME = "BELRAVEL_CircuitosReserva_Painel";
        private const string BELRAVEL_RESERVAS_PAINEL_FIELD = "Dados";
        /// <summary>
        /// Every stored line must begin with this tag, and lines with any other first part are
        /// skipped when reading.
        /// </summary>
        private const string BELRAVEL_RESERVAS_PAINEL_META = "BELRAVEL_RESERVAS_V1";
        /// <summary>
        /// Written into the comments parameter of each spare circuit created in the schedule.
        /// </summary>
        private const string BELRAVEL_RESERVA_NATIVA_NOTA = "BELRAVEL_RESERVA_V1";

        /// <summary>
        /// Rebuilds both space caches from scratch: a flat list of the spaces that
        /// SpaceValidoParaLista accepts, and a dictionary from the level id as int to that level's
        /// spaces. The fields are reset before the null check, so a null document leaves empty
        /// caches rather than those of an earlier document.
        /// </summary>
        private static void PrepararCacheSpacesCircuitar(Document doc)
        {
            _belravelSpaceCacheDoc = doc;
            _belravelSpaceCacheTodos = new List<Space>();
            _belravelSpaceCachePorNivel = new Dictionary<int, List<Space>>();
            if (doc == null) return;

            try
            {
                _belravelSpaceCacheTodos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_MEPSpaces)
                    .WhereElementIsNotElementType()
                    .Cast<Space>()
                    .Where(s => SpaceValidoParaLista(s))
                    .ToList();

                foreach (Space s in _belravelSpaceCacheTodos)
                {
                    try
                    {
                        // Spaces without a level, or whose level id cannot become a non-negative
                        // int, stay in the flat list but are left out of the per-level dictionary.
                        if (s == null || s.LevelId == ElementId.InvalidElementId) continue;
                        int nivelId = BelravelIdInt(s.LevelId);
                        if (nivelId < 0) continue;
                        List<Space> lista;
                        // Lists are created on first use per level. For example, three spaces on
                        // level 311 and one on level 694 give two keys holding 3 and 1 entries.
                        if (!_belravelSpaceCachePorNivel.TryGetValue(nivelId, out lista))
                        {
                            lista = new List<Space>();
                            _belravelSpaceCachePorNivel[nivelId] = lista;
                        }
                        lista.Add(s);
                    }
                    catch { }
                }
            }
            catch
            {
                // Any failure during collection resets both caches to empty, so a partly built
                // dictionary is never left paired with a list.
                _belravelSpaceCacheTodos = new List<Space>();
                _belravelSpaceCachePorNivel = new Dictionary<int, List<Space>>();
            }
        }

        /// <summary>
        /// Converts an ElementId to int through reflection, so the same code works whether the API
        /// exposes Value, IntegerValue or both. Value is tried first. If Convert.ToInt32 overflows
        /// on a value outside the int range, that exception is swallowed and IntegerValue is tried
        /// next. Null, invalid or unconvertible ids give -1.
        /// </summary>
        private static int BelravelIdInt(ElementId id)
        {
            try
            {
                if (id == null || id == ElementId.InvalidElementId) return -1;

                try
                {
                    PropertyInfo pValue = typeof(ElementId).GetProperty("Value");
                    if (pValue != null)
                    {
                        object raw = pValue.GetValue(id, null);
                        if (raw != null) return Convert.ToInt32(raw);
                    }
                }
                catch { }

                try
                {
                    PropertyInfo pInt = typeof(ElementId).GetProperty("IntegerValue");
                    if (pInt != null)
                    {
                        object raw = pInt.GetValue(id, null);
                        if (raw != null) return Convert.ToInt32(raw);
                    }
                }
                catch { }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Returns the registered spare-list schema, or builds it on first use with public read and
        /// write access and one string field. Any failure returns null, which GravarReservasPainel
        /// turns into a storage error message.
        /// </summary>
        private static Schema ObterOuCriarSchemaReservasPainel()
        {
            try
            {
                Schema schema = Schema.Lookup(BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID);
                if (schema != null) return schema;

                SchemaBuilder builder = new SchemaBuilder(BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID);
                builder.SetSchemaName(BELRAVEL_RESERVAS_PAINEL_SCHEMA_NAME);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(BELRAVEL_RESERVAS_PAINEL_FIELD, typeof(string));
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the four fields into new objects and skips null entries, so callers can edit the
        /// copy without touching the source. A null source gives an empty list.
        /// </summary>
        private static List<BelravelReservaCircuito> ClonarReservasPainel(IEnumerable<BelravelReservaCircuito> origem)
        {
            List<BelravelReservaCircuito> lista = new List<BelravelReservaCircuito>();
            try
            {
                foreach (BelravelReservaCircuito r in origem ?? Enumerable.Empty<BelravelReservaCircuito>())
                {
                    if (r == null) continue;
                    lista.Add(new BelravelReservaCircuito
                    {
                        Circuito = r.Circuito,
                        Polos = r.Polos,
                        DisjuntorA = r.DisjuntorA,
                        Descricao = r.Descricao
                    });
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Produces the text stored in the panel's field, with lines joined by "\n". Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string SerializarReservasPainel(IEnumerable<BelravelReservaCircuito> reservas)
        {
            List<string> linhas = new List<string>();
            try
            {
                // Lines are written sorted by the lowest circuit number; poles are clamped to 1–3,
                // the rating to at least 0 with up to two decimals, and the description is
                // URI-escaped so '|' and newlines cannot break the format. Example line:
                // "BELRAVEL_RESERVAS_V1|5,6|2|32.5|RESERVA".
                foreach (BelravelReservaCircuito r in (reservas ?? Enumerable.Empty<BelravelReservaCircuito>())
                    .Where(x => x != null)
                    .OrderBy(x => PrimeiroNumeroReserva(x.Circuito)))
                {
                    // A blank description is stored as "RESERVA", the same default
                    // LerReservasPainel applies when reading.
                    string desc = string.IsNullOrWhiteSpace(r.Descricao) ? "RESERVA" : r.Descricao.Trim();
                    linhas.Add(BELRAVEL_RESERVAS_PAINEL_META
                        + "|" + (r.Circuito ?? string.Empty).Trim()
                        + "|" + Math.Max(1, Math.Min(3, r.Polos)).ToString(CultureInfo.InvariantCulture)
                        + "|" + Math.Max(0.0, r.DisjuntorA).ToString("0.##", CultureInfo.InvariantCulture)
                        + "|" + Uri.EscapeDataString(desc));
                }
            }
            catch { }
            return string.Join("\n", linhas.ToArray());
        }

        /// <summary>
        /// Parses the stored text back into spares. A missing panel, schema, entity or field each
        /// yield an empty list. Each line is parsed in its own try block, so a malformed line is
        /// dropped without affecting the others.
        /// </summary>
        private static List<BelravelReservaCircuito> LerReservasPainel(Element qdc)
        {
            List<BelravelReservaCircuito> lista = new List<BelravelReservaCircuito>();
            try
            {
                if (qdc == null) return lista;
                Schema schema = Schema.Lookup(BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID);
                if (schema == null) return lista;
                Entity entity = qdc.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return lista;

                string raw = string.Empty;
                try { raw = entity.Get<string>(BELRAVEL_RESERVAS_PAINEL_FIELD) ?? string.Empty; }
                catch { raw = string.Empty; }
                if (string.IsNullOrWhiteSpace(raw)) return lista;

                // RemoveEmptyEntries skips blank lines, such as one left by a trailing newline.
                string[] linhas = raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string linhaRaw in linhas)
                {
                    try
                    {
                        string[] p = linhaRaw.Split('|');
                        // Lines with fewer than five parts or a different tag are ignored; parts
                        // after the fifth are ignored. Because the description is escaped on
                        // write, a stored description cannot add extra '|' separators.
                        if (p.Length < 5 || !string.Equals(p[0], BELRAVEL_RESERVAS_PAINEL_META, StringComparison.OrdinalIgnoreCase)) continue;
                        int polos;
                        // An unparseable pole count defaults to 1 and an unparseable rating to 0.
                        // The poles are then clamped to 1–3, as on write.
                        if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out polos)) polos = 1;
                        double dj;
                        if (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out dj)) dj = 0.0;
                        string desc = "RESERVA";
                        try { desc = Uri.UnescapeDataString(p[4] ?? string.Empty); } catch { }
                        if (string.IsNullOrWhiteSpace(desc)) desc = "RESERVA";

                        BelravelReservaCircuito r = new BelravelReservaCircuito
                        {
                            Circuito = (p[1] ?? string.Empty).Trim(),
                            Polos = Math.Max(1, Math.Min(3, polos)),
                            DisjuntorA = dj,
                            Descricao = desc.Trim()
                        };

                        string normalizado;
                        string primeiro;
                        // Only entries that ValidarCircuitoSequencialParaFases accepts for their
                        // pole count are kept, and the circuit text is replaced by the normalized
                        // form that call returns.
                        if (ValidarCircuitoSequencialParaFases(r.Circuito, r.Polos, out normalizado, out primeiro))
                        {
                            r.Circuito = normalizado;
                            lista.Add(r);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Sorted by lowest circuit number, the same order used when writing.
            return lista.OrderBy(r => PrimeiroNumeroReserva(r.Circuito)).ToList();
        }

        /// <summary>
        /// Returns the smallest number in a circuit text, used as a sort key; for example "7,9,8"
        /// gives 7. A text with no numbers, or one that throws, gives 9999, so it sorts after real
        /// positions.
        /// </summary>
        private static int PrimeiroNumeroReserva(string circuito)
        {
            try
            {
                List<int> nums = ExtrairNumerosCircuito(circuito);
                if (nums != null && nums.Count > 0) return nums.Min();
            }
            catch { }
            return 9999;
        }

        /// <summary>
        /// Collects the union of positive circuit numbers across all spares, with duplicates
        /// merged. For example, "1,2" and "2,3" give {1,2,3}.
        /// </summary>
        private static HashSet<int> NumerosReservasPainel(IEnumerable<BelravelReservaCircuito> reservas)
        {
            HashSet<int> nums = new HashSet<int>();
            try
            {
                foreach (BelravelReservaCircuito r in reservas ?? Enumerable.Empty<BelravelReservaCircuito>())
                {
                    if (r == null) continue;
                    foreach (int n in ExtrairNumerosCircuito(r.Circuito))
                        if (n > 0) nums.Add(n);
                }
            }
            catch { }
            return nums;
        }

        /// <summary>
        /// Builds a consecutive circuit text from a starting slot. A start below 1 becomes 1 and
        /// poles are clamped to 1–3. For example, (5,3) gives "5,6,7" and (0,1) gives "1".
        /// </summary>
        private static string GerarCircuitoReservaPorInicio(int inicio, int polos)
        {
            if (inicio < 1) inicio = 1;
            polos = Math.Max(1, Math.Min(3, polos));
            if (polos == 1) return inicio.ToString(CultureInfo.InvariantCulture);
            return string.Join(",", Enumerable.Range(inicio, polos).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>
        /// Overwrites the panel's stored spare text inside a transaction it starts itself, so no
        /// other transaction may be open on the document. It returns false, with a message in erro,
        /// when the panel is missing, the schema cannot be prepared, the commit does not report
        /// Committed, or any exception occurs.
        /// </summary>
        private static bool GravarReservasPainel(Document doc, Element qdc, IEnumerable<BelravelReservaCircuito> reservas, out string erro)
        {
            erro = string.Empty;
            Transaction t = null;
            try
            {
                if (doc == null || qdc == null)
                {
                    erro = "QDC/Painel não disponível para gravar os circuitos reserva.";
                    return false;
                }

                Schema schema = ObterOuCriarSchemaReservasPainel();
                if (schema == null)
                {
                    erro = "Não foi possível preparar o armazenamento dos circuitos reserva.";
                    return false;
                }

                t = new Transaction(doc, "BELRAVEL - Gravar Circuitos Reserva");
                t.Start();
                // Failure handling is configured right after Start, before the entity is changed,
                // so it covers this change.
                ConfigurarFalhasParaRollbackSeguro(t);
                Entity entity = new Entity(schema);
                entity.Set<string>(BELRAVEL_RESERVAS_PAINEL_FIELD, SerializarReservasPainel(reservas));
                // SetEntity replaces any earlier entity of this schema on the element, so the
                // whole list is rewritten on each call rather than appended.
                qdc.SetEntity(entity);

                if (t.Commit() != TransactionStatus.Committed)
                {
                    erro = "O Revit não confirmou a gravação dos circuitos reserva no QDC/Painel.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Rolls back only if the transaction is still open, so an exception raised
                    // after it has ended does not try to end it a second time.
                    if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack();
                }
                catch { }
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps a panel slot number to one schedule cell. GetCellsBySlotNumber can return several
        /// cells; the first pair with non-negative indices whose GetCircuitIdByCell call does not
        /// throw is used. A null table, a slot of 0 or less, or no usable cell returns false with
        /// row and col left at -1.
        /// </summary>
        private static bool ObterCelulaDoSlotPainel(PanelScheduleView tabela, int slot, out int row, out int col)
        {
            row = -1;
            col = -1;
            try
            {
                if (tabela == null || slot <= 0) return false;
                IList<int> rows;
                IList<int> cols;
                tabela.GetCellsBySlotNumber(slot, out rows, out cols);
                if (rows == null || cols == null || rows.Count == 0 || cols.Count == 0) return false;

                int limite = Math.Min(rows.Count, cols.Count);
                for (int i = 0; i < limite; i++)
                {
                    try
                    {
                        int r = rows[i];
                        int c = cols[i];
                        if (r < 0 || c < 0) continue;
                        try { tabela.GetCircuitIdByCell(r, c); } catch { continue; }
                        row = r;
                        col = c;
                        return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A slot is free when its cell holds no circuit (a null or invalid id, or one converting
        /// to 0 or less). A slot that cannot be resolved, or any error, counts as occupied, so
        /// callers will not place a spare there.
        /// </summary>
        private static bool SlotPainelEstaLivre(PanelScheduleView tabela, int slot)
        {
            try
            {
                int row, col;
                if (!ObterCelulaDoSlotPainel(tabela, slot, out row, out col)) return false;
                ElementId id = tabela.GetCircuitIdByCell(row, col);
                return id == null || id == ElementId.InvalidElementId || BelravelIdInt(id) <= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds one spare to the schedule and sets its poles, rating, name and comment. The caller
        /// must already have a transaction open. The circuit text must contain exactly as many
        /// numbers as the clamped pole count.
        /// </summary>
        private static bool TentarAdicionarReservaNativa(PanelScheduleView tabela, Document doc, BelravelReservaCircuito reserva, out string erro)
        {
            erro = string.Empty;
            try
            {
                if (tabela == null || doc == null || reserva == null)
                {
                    erro = "Dados insuficientes para criar a reserva na tabela do painel.";
                    return false;
                }

                List<int> nums = ExtrairNumerosCircuito(reserva.Circuito);
                int polos = Math.Max(1, Math.Min(3, reserva.Polos));
                if (nums == null || nums.Count != polos)
                {
                    erro = "Circuito reserva inválido: " + (reserva.Circuito ?? string.Empty) + ".";
                    return false;
                }

                // After sorting, each number must equal the first number plus its index: "5,6,7"
                // passes, while "5,7,9" fails at 7. Every slot is also checked as free before
                // anything is changed, so a failure here leaves the table untouched.
                nums = nums.OrderBy(n => n).ToList();
                for (int i = 0; i < nums.Count; i++)
                {
                    if (nums[i] != nums[0] + i)
                    {
                        erro = "Os polos da reserva precisam ocupar posições consecutivas: " + reserva.Circuito + ".";
                        return false;
                    }
                    if (!SlotPainelEstaLivre(tabela, nums[i]))
                    {
                        erro = "A posição " + nums[i].ToString(CultureInfo.InvariantCulture) + " já está ocupada no painel.";
                        return false;
                    }
                }

                int row, col;
                if (!ObterCelulaDoSlotPainel(tabela, nums[0], out row, out col))
                {
                    erro = "Não foi possível localizar a posição " + nums[0].ToString(CultureInfo.InvariantCulture) + " na tabela do painel.";
                    return false;
                }

                // The spare is added only at the lowest slot's cell; the other slots of a
                // multi-pole spare are only referred to through the pole count set below.
                tabela.AddSpare(row, col);
                // Regenerates so the new spare can be read back from its cell.
                try { doc.Regenerate(); } catch { }

                ElectricalSystem circuito = null;
                try { circuito = tabela.GetCircuitByCell(row, col); }
                catch { circuito = null; }
                // If GetCircuitByCell fails or returns null, the code falls back to reading the
                // cell's circuit id and fetching that element.
                if (circuito == null)
                {
                    ElementId cid = ElementId.InvalidElementId;
                    try { cid = tabela.GetCircuitIdByCell(row, col); } catch { cid = ElementId.InvalidElementId; }
                    if (cid != null && cid != ElementId.InvalidElementId)
                        circuito = doc.GetElement(cid) as ElectricalSystem;
                }
                if (circuito == null)
                {
                    // Returning false makes the caller roll back its transaction, which also
                    // undoes the AddSpare above.
                    erro = "A reserva foi criada na tabela, mas o circuito de reserva não pôde ser acessado para configurar polos e disjuntor.";
                    return false;
                }

                try
                {
                    Parameter p = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                    if (p != null && !p.IsReadOnly) p.Set(polos);
                }
                catch { }

                // A second regenerate, so the rating is written only after the new pole count has
                // been applied.
                try { doc.Regenerate(); } catch { }

                try
                {
                    Parameter dj = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM);
                    // A rating of 0 or less leaves the circuit's existing rating unchanged.
                    if (dj != null && !dj.IsReadOnly && reserva.DisjuntorA > 0.0) dj.Set(reserva.DisjuntorA);
                }
                catch { }

                try
                {
                    Parameter loadName = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME);
                    if (loadName != null && !loadName.IsReadOnly)
                        loadName.Set(string.IsNullOrWhiteSpace(reserva.Descricao) ? "RESERVA" : reserva.Descricao.Trim());
                }
                catch { }

                try
                {
                    Parameter comments = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_COMMENTS_PARAM);
                    // Each parameter step swallows its own errors, so a missing or read-only
                    // parameter does not fail the spare. Only an unreachable circuit or an
                    // exception outside these blocks does.
                    if (comments != null && !comments.IsReadOnly) comments.Set(BELRAVEL_RESERVA_NATIVA_NOTA);
                }
                catch { }

                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Removes spare cells from the schedule through reflection, using the first IsSpare and
        /// RemoveSpare methods that MetodoRowColInt accepts. If no RemoveSpare is found, nothing is
        /// done and 0 is returned. The result counts RemoveSpare calls that did not throw. It must
        /// run inside an open transaction.
        /// </summary>
        private static int LimparSomenteSparesDaTabelaPorReflexao(PanelScheduleView tabela)
        {
            int removidos = 0;
            try
            {
                if (tabela == null) return 0;
                MethodInfo[] metodos = tabela.GetType().GetMethods();
                MethodInfo mSpare = metodos.FirstOrDefault(m => MetodoRowColInt(m, "IsSpare"));
                MethodInfo mLimpar = metodos.FirstOrDefault(m => MetodoRowColInt(m, "RemoveSpare"));
                if (mLimpar == null) return 0;

                // Up to eight passes over rows 1–180 and columns 1–40, reversing direction each
                // time, catch spares still reported after an earlier pass. This caps the work at 8
                // × 180 × 40 cell checks.
                for (int onda = 0; onda < 8; onda++)
                {
                    bool houveRemocao = false;
                    IEnumerable<int> rows = (onda % 2 == 0)
                        ? Enumerable.Range(1, 180).Reverse()
                        : Enumerable.Range(1, 180);
                    foreach (int r in rows)
                    {
                        for (int c = 1; c <= 40; c++)
                        {
                            try
                            {
                                // Without an IsSpare method, every cell is a candidate and
                                // RemoveSpare is attempted on it. If IsSpare exists but throws or
                                // returns anything other than true, the cell is skipped.
                                bool ehSpare = true;
                                if (mSpare != null)
                                {
                                    try
                                    {
                                        object raw = mSpare.Invoke(tabela, new object[] { r, c });
                                        ehSpare = (raw is bool) && (bool)raw;
                                    }
                                    catch { ehSpare = false; }
                                }
                                if (!ehSpare) continue;

                                mLimpar.Invoke(tabela, new object[] { r, c });
                                removidos++;
                                houveRemocao = true;
                            }
                            catch { }
                        }
                    }
                    // A pass that removes nothing ends the loop early; otherwise the document is
                    // regenerated before the next pass.
                    if (!houveRemocao) break;
                    try { tabela.Document.Regenerate(); } catch { }
                }
            }
            catch { }
            return removidos;
        }


        /// <summary>
        /// Mirrors the spare list into the panel's native schedule without touching the stored
        /// list. It returns true only when every spare is created, or when the list is empty and
        /// the cleanup commits. Otherwise aviso explains the outcome and reservasCriadasNaTabela
        /// holds the number of committed spares. The caller must have no open transaction, since
        /// several are started here.
        /// </summary>
        private static bool SincronizarReservasNativasPainel(Document doc, Element qdc, IEnumerable<BelravelReservaCircuito> reservas, out string aviso, out int reservasCriadasNaTabela)
        {
            aviso = string.Empty;
            reservasCriadasNaTabela = 0;
            try
            {
                FamilyInstance qdcInst = qdc as FamilyInstance;
                if (doc == null || qdcInst == null)
                {
                    aviso = "QDC/Painel inválido para sincronizar as reservas na tabela nativa.";
                    return false;
                }

                List<BelravelReservaCircuito> lista = (reservas ?? Enumerable.Empty<BelravelReservaCircuito>())
                    .Where(r => r != null)
                    .OrderBy(r => PrimeiroNumeroReserva(r.Circuito))
                    .ToList();

                // If no schedule is found, nothing is changed and false is returned.
                PanelScheduleView tabela = EncontrarTabelaPainelDoQdc(doc, qdcInst);
                if (tabela == null)
                {
                    aviso = "A tabela nativa do painel não foi encontrada. As reservas continuam gravadas no QDC pelo BELRAVEL e serão consideradas pelo Diagrama Unifilar.";
                    return false;
                }

                Transaction tPrep = null;
                try
                {
                    tPrep = new Transaction(doc, "BELRAVEL - Preparar Circuitos Reserva");
                    tPrep.Start();
                    ConfigurarFalhasParaRollbackSeguro(tPrep);
                    // The cleanup removes every spare it finds, not only those carrying
                    // BELRAVEL_RESERVA_NATIVA_NOTA, so spares missing from the list do not survive
                    // the sync.
                    LimparSomenteSparesDaTabelaPorReflexao(tabela);
                    try { doc.Regenerate(); } catch { }
                    if (tPrep.Commit() != TransactionStatus.Committed)
                    {
                        aviso = "O Revit não permitiu preparar a tabela do painel para recriar os circuitos reserva. As reservas continuam gravadas no QDC pelo BELRAVEL e serão consideradas pelo Diagrama Unifilar.";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    try { if (tPrep != null && tPrep.HasStarted() && !tPrep.HasEnded()) tPrep.RollBack(); } catch { }
                    aviso = "Não foi possível preparar a tabela do painel para os circuitos reserva." + "\n\n" + ex.Message;
                    return false;
                }

                // An empty list still has its spares cleared from the schedule, and the call
                // reports success.
                if (lista.Count == 0) return true;

                List<string> falhas = new List<string>();
                // Each spare gets its own transaction, in order of lowest circuit number, so one
                // rejected spare does not undo those already committed.
                foreach (BelravelReservaCircuito rAdd in lista)
                {
                    Transaction t = null;
                    try
                    {
                        t = new Transaction(doc, "BELRAVEL - Criar Reserva " + (rAdd.Circuito ?? string.Empty).Trim());
                        t.Start();
                        ConfigurarFalhasParaRollbackSeguro(t);
                        string falhaInterna;
                        if (!TentarAdicionarReservaNativa(tabela, doc, rAdd, out falhaInterna))
                        {
                            // On an internal failure the transaction is rolled back and the reason
                            // is recorded, with a generic text if none was given.
                            try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                            falhas.Add((rAdd.Circuito ?? "-") + ": " + (string.IsNullOrWhiteSpace(falhaInterna) ? "o Revit não permitiu criar esta reserva na tabela." : falhaInterna));
                            continue;
                        }

                        // A spare is counted only when the commit reports Committed; any other
                        // status is recorded as a failure.
                        if (t.Commit() == TransactionStatus.Committed)
                        {
                            reservasCriadasNaTabela += 1;
                        }
                        else
                        {
                            falhas.Add((rAdd.Circuito ?? "-") + ": o Revit rejeitou esta reserva ao confirmar a alteração na tabela.");
                        }
                    }
                    catch (Exception ex)
                    {
                        try { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                        falhas.Add((rAdd.Circuito ?? "-") + ": " + (string.IsNullOrWhiteSpace(ex.Message) ? "falha ao criar a reserva na tabela." : ex.Message));
                    }
                }

                if (falhas.Count > 0)
                {
                    // For example, 3 created out of 4 gives "Foram criados 3 de 4 ...", followed
                    // by one "- circuit: reason" line per failure.
                    aviso = "Foram criados " + reservasCriadasNaTabela.ToString(CultureInfo.InvariantCulture) + " de " + lista.Count.ToString(CultureInfo.InvariantCulture) + " circuito(s) reserva na tabela nativa do painel." + "\n\n" + "Pendências:" + "\n" + string.Join("\n", falhas.Select(x => "- " + x).ToArray()) + "\n\n" + "As reservas permanecem gravadas no QDC pelo BELRAVEL e continuam disponíveis para o Diagrama Unifilar.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                aviso = ex.Message;
                return false;
            }
        }
    }
}
