/*
 * Keeps a set of tab-separated text lines in one string field of an extensible-storage entity on
 * cable tray elements. TRAYREG lines describe a circuit's conductors, and TRAYSEG lines mark which
 * fraction of a run a circuit occupies. TRAYSEGDATA and TRAYOCC lines are derived from those two.
 * Writing a circuit removes its earlier lines and the derived lines, then appends a fresh TRAYREG.
 * The cleanup routines strip lines whose system id is stale or matches a given system, save the
 * result and trigger occupancy recalculation; the segmented recalculation splits a run at every
 * TRAYSEG boundary and writes one TRAYSEGDATA line per occupied sub-interval.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        // Recalcula as linhas TRAYSEGDATA de um trecho de eletrocalha a partir dos
        // registros TRAYSEG e TRAYREG gravados nele e regrava o conteúdo.
        private static void RecalcularDadosSegmentadosDoTrecho(Element elemento)
        {
            // Only cable tray runs get segmented data; a null element or any other element is left
            // untouched.
            if (elemento == null || !EhTrechoCableTray(elemento))
                return;

            // A missing schema or field means nothing was ever stored, so there is nothing to
            // recompute.
            Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
            if (schema == null)
                return;

            Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
            if (field == null)
                return;

            try
            {
                Entity entity = elemento.GetEntity(schema);
                // GetEntity returns an invalid entity when the element carries no data for this
                // schema.
                if (!entity.IsValid())
                    return;

                string conteudo = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(conteudo))
                    return;

                // Line order is preserved, and every line other than TRAYSEGDATA is written back
                // unchanged at the end.
                List<string> linhas = SepararLinhas(conteudo);

                // Remove TRAYSEGDATA antigos para não deixar rastros
                linhas.RemoveAll(l =>
                    (l ?? string.Empty).StartsWith("TRAYSEGDATA\t", StringComparison.OrdinalIgnoreCase));

                // Monta registros de segmento válidos
                List<TraySegRecord> segs = new List<TraySegRecord>();
                // Keyed by system id, so when two TRAYREG lines share an id the later one
                // overwrites the earlier one.
                Dictionary<long, TrayRegResumo> regPorSistema = new Dictionary<long, TrayRegResumo>();

                foreach (string linha in linhas)
                {
                    // A TRAYSEG line holds the tag, system id, circuit, panel id, start fraction
                    // and end fraction.
                    string[] partes = (linha ?? string.Empty).Split('\t');

                    if (partes.Length >= 6 &&
                        string.Equals(partes[0], "TRAYSEG", StringComparison.OrdinalIgnoreCase))
                    {
                        long systemId2 = 0;
                        long painelId3 = 0;
                        double s = 0.0;
                        double e = 0.0;

                        // A failed parse leaves the value at zero, so a bad system id makes the
                        // record fail the check below and be dropped.
                        long.TryParse(Safe(partes[1]), NumberStyles.Integer, CultureInfo.InvariantCulture, out systemId2);
                        long.TryParse(Safe(partes[3]), NumberStyles.Integer, CultureInfo.InvariantCulture, out painelId3);
                        double.TryParse(Safe(partes[4]), NumberStyles.Float, CultureInfo.InvariantCulture, out s);
                        double.TryParse(Safe(partes[5]), NumberStyles.Float, CultureInfo.InvariantCulture, out e);

                        // Clamping and swapping turn start 1.2 and end -0.1 into 1.0 and 0.0, then
                        // into s = 0 and e = 1.
                        s = Math.Max(0.0, Math.Min(1.0, s));
                        e = Math.Max(0.0, Math.Min(1.0, e));
                        if (e < s)
                        {
                            double tmp = s;
                            s = e;
                            e = tmp;
                        }

                        // Records with a non-positive id or a zero-length span are discarded.
                        if (systemId2 > 0 && e - s > 1e-8)
                        {
                            segs.Add(new TraySegRecord
                            {
                                SystemId = systemId2,
                                Circuito = Safe(partes[2]).Trim(),
                                PainelId = painelId3,
                                Start = s,
                                End = e
                            });
                        }
                    }
                    else if (partes.Length >= 16 &&
                        string.Equals(partes[0], "TRAYREG", StringComparison.OrdinalIgnoreCase))
                    {
                        long systemId2 = 0;
                        long painelId3 = 0;
                        int quantidadeFases = 0;
                        // A failed TryParse sets this to 0, not 1; the Math.Max(1, …) below
                        // restores the minimum of one.
                        int paralelos = 1;
                        double area = 0.0;

                        // TRAYREG fields read here are 1 id, 2 circuit, 3 panel id, 4 panel name,
                        // 6 phase section, 7 ground section, 8 phase count, 9 neutral flag, 10
                        // ground flag, 11 parallels, 12 cable area and 13 description.
                        long.TryParse(Safe(partes[1]), NumberStyles.Integer, CultureInfo.InvariantCulture, out systemId2);
                        long.TryParse(Safe(partes[3]), NumberStyles.Integer, CultureInfo.InvariantCulture, out painelId3);
                        int.TryParse(Safe(partes[8]), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantidadeFases);
                        int.TryParse(Safe(partes[11]), NumberStyles.Integer, CultureInfo.InvariantCulture, out paralelos);
                        double.TryParse(Safe(partes[12]), NumberStyles.Float, CultureInfo.InvariantCulture, out area);

                        // A system appears in the output only when it has both a TRAYREG line and
                        // at least one valid TRAYSEG line.
                        if (systemId2 > 0)
                        {
                            regPorSistema[systemId2] = new TrayRegResumo
                            {
                                SystemId = systemId2,
                                Circuito = Safe(partes[2]).Trim(),
                                PainelId = painelId3,
                                PainelNome = Safe(partes[4]).Trim(),
                                SecaoFase = Safe(partes[6]).Trim(),
                                SecaoTerra = Safe(partes[7]).Trim(),
                                QuantidadeFases = Math.Max(1, quantidadeFases),
                                TemNeutro = string.Equals(Safe(partes[9]).Trim(), "1", StringComparison.OrdinalIgnoreCase),
                                TemTerra = string.Equals(Safe(partes[10]).Trim(), "1", StringComparison.OrdinalIgnoreCase),
                                Paralelos = Math.Max(1, paralelos),
                                AreaCabosMm2 = Math.Max(0.0, area),
                                Descricao = Safe(partes[13]).Trim()
                            };
                        }
                    }
                }

                // Sem segmentos: apenas re-grava o conteúdo limpo (sem TRAYSEGDATA)
                if (segs.Count == 0)
                {
                    // The stripped lines are saved so that stale TRAYSEGDATA does not survive once
                    // every segment is gone.
                    SalvarLinhasStorage(elemento, schema, field, linhas);
                    return;
                }

                // Constrói os limites dos pontos divisores de segmento
                List<double> limites = segs
                    .SelectMany(s => new[] { s.Start, s.End })
                    .Where(x => x >= 0.0 && x <= 1.0)
                    .OrderBy(x => x)
                    .ToList();

                // Boundaries closer than 1e-7 merge, so 0, 0.5, 0.50000005 and 1 become 0, 0.5 and
                // 1.
                List<double> limitesUnicos = new List<double>();
                foreach (double x in limites)
                {
                    if (limitesUnicos.Count == 0 || Math.Abs(limitesUnicos[limitesUnicos.Count - 1] - x) > 1e-7)
                        limitesUnicos.Add(x);
                }

                // Para cada intervalo entre limites consecutivos, determina quais circuitos
                // ocupam aquele trecho.
                double largura = LerDimensaoElementoMm(elemento, "Width", "Largura");
                // Occupancy divides the summed cable area by width times height, so these
                // dimensions must be in the same units as AreaCabosMm2.
                double altura = LerDimensaoElementoMm(elemento, "Height", "Altura");
                double areaInterna = largura * altura;

                // n unique boundaries give n-1 intervals, and segments are at least 1e-8 long, so
                // at least two boundaries exist here.
                for (int i = 0; i < limitesUnicos.Count - 1; i++)
                {
                    double t0 = limitesUnicos[i];
                    double t1 = limitesUnicos[i + 1];
                    if (t1 - t0 < 1e-8) continue;

                    // A circuit occupies an interval when its segment covers the midpoint. With A
                    // on [0, 0.6] and B on [0.4, 1], the midpoints 0.2, 0.5 and 0.8 give A, then A
                    // and B, then B.
                    double meio = (t0 + t1) / 2.0;

                    // GroupBy keeps one entry per system when several of its TRAYSEG lines cover
                    // the same point. Sorting is by the natural circuit key, then by the
                    // case-insensitive circuit text.
                    List<TrayRegResumo> ocupantes = segs
                        .Where(s => meio >= s.Start - 1e-8 && meio <= s.End + 1e-8)
                        .Select(s => regPorSistema.TryGetValue(s.SystemId, out TrayRegResumo res) ? res : null)
                        .Where(x => x != null)
                        .GroupBy(x => x.SystemId)
                        .Select(g => g.First())
                        .OrderBy(x => NaturalCircuitSortKey(x.Circuito))
                        .ThenBy(x => x.Circuito, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // An interval with no registered occupant gets no TRAYSEGDATA line, so gaps
                    // simply have no row.
                    if (ocupantes.Count == 0) continue;

                    string circuitos = string.Join(" | ", ocupantes.Select(x => x.Circuito));
                    int qtd = ocupantes.Sum(QuantidadeCondutoresTrayReg);
                    double areaOcup = ocupantes.Sum(x => Math.Max(0.0, x.AreaCabosMm2));
                    // The result is a fraction, not a percentage: 3000 of cable area in a 300 ×
                    // 100 tray gives 3000 / 30000 = 0.1.
                    double ocup = areaInterna > 0.0001 ? areaOcup / areaInterna : 0.0;
                    string condutores = string.Join("¦", ocupantes.Select(FormatarCondutoresTrayReg));
                    string ids = string.Join("|", ocupantes.Select(x =>
                        x.SystemId.ToString(CultureInfo.InvariantCulture)));

                    // The line holds the tag, t0, t1, circuits joined by " | ", conductor count,
                    // occupancy fraction, conductor texts joined by "¦" and ids joined by "|".
                    // Numbers are written in invariant culture with up to six decimals.
                    linhas.Add(string.Join("\t",
                        "TRAYSEGDATA",
                        t0.ToString("0.######", CultureInfo.InvariantCulture),
                        t1.ToString("0.######", CultureInfo.InvariantCulture),
                        LimparCampo(circuitos),
                        qtd.ToString(CultureInfo.InvariantCulture),
                        ocup.ToString("0.######", CultureInfo.InvariantCulture),
                        LimparCampo(condutores),
                        ids));
                }

                // Any exception above falls into the empty catch, so the stored content stays as
                // it was before this call.
                SalvarLinhasStorage(elemento, schema, field, linhas);
            }
            catch
            {
                // Silencia falhas para não bloquear o fluxo do usuário.
            }
        }

        /// <summary>
        /// Only phases multiply by parallels, so 3 phases with 2 parallels plus neutral and ground
        /// gives 3×2+1+1 = 8.
        /// </summary>
        private static int QuantidadeCondutoresTrayReg(TrayRegResumo x)
        {
            if (x == null) return 0;
            int fases = Math.Max(1, x.QuantidadeFases) * Math.Max(1, x.Paralelos);
            int neutro = x.TemNeutro ? 1 : 0;
            int terra = x.TemTerra ? 1 : 0;
            return fases + neutro + terra;
        }

        /// <summary>
        /// Builds text shaped like "circuit: 3F #phase x2 + N #phase + PE #ground", where the "x"
        /// suffix appears only with more than one parallel.
        /// </summary>
        private static string FormatarCondutoresTrayReg(TrayRegResumo x)
        {
            if (x == null) return string.Empty;

            string secaoFase = FormatarSecaoStorage(ExtrairPrimeiroNumero(x.SecaoFase));
            // A blank ground section falls back to the phase section.
            string secaoTerra = FormatarSecaoStorage(ExtrairPrimeiroNumero(string.IsNullOrWhiteSpace(x.SecaoTerra) ? x.SecaoFase : x.SecaoTerra));

            List<string> grupos = new List<string>();
            int fases = Math.Max(1, x.QuantidadeFases);
            int paralelos = Math.Max(1, x.Paralelos);
            string grupoFases = fases.ToString(CultureInfo.InvariantCulture) + "F #" + secaoFase;
            if (paralelos > 1)
                grupoFases = grupoFases + " x" + paralelos.ToString(CultureInfo.InvariantCulture);

            grupos.Add(grupoFases);
            // The neutral uses the phase section, not the ground section.
            if (x.TemNeutro) grupos.Add("N #" + secaoFase);
            if (x.TemTerra) grupos.Add("PE #" + secaoTerra);

            return (x.Circuito ?? string.Empty) + ": " + string.Join(" + ", grupos);
        }

        // Varre todas as eletrocalhas do documento e remove registros TRAYREG e TRAYSEG
        // cujo SystemId já não corresponde a nenhum ElectricalSystem vivo no modelo.
        private static void LimparRegistrosTrayDeSistemasExcluidos(Document doc)
        {
            if (doc == null)
                return;

            Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
            if (schema == null)
                return;

            Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
            if (field == null)
                return;

            // Holds the ids of every electrical system now in the model, so a stored id can be
            // checked against it.
            HashSet<long> sistemasExistentes = new HashSet<long>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Select(x => IdLong(x.Id))
                    .Where(id => id > 0));

            // With no electrical systems in the model, the method returns before touching any
            // tray.
            if (sistemasExistentes.Count == 0)
                return;

            foreach (Element eletrocalha in ColetarElementosInfraestruturaRoteavel(doc))
            {
                if (eletrocalha == null)
                    continue;

                Entity entity = eletrocalha.GetEntity(schema);
                if (!entity.IsValid())
                    continue;

                string conteudo = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(conteudo))
                    continue;

                List<string> linhas = SepararLinhas(conteudo);

                // Only TRAYREG or TRAYSEG lines with a positive, parseable id missing from the
                // model are removed. Unparseable or non-positive ids are kept, and the returned
                // value is the number of lines removed.
                int antes = linhas.RemoveAll(linha =>
                {
                    string[] partes = (linha ?? string.Empty).Split('\t');
                    if (partes.Length < 2)
                        return false;

                    bool ehReg = string.Equals(partes[0], "TRAYREG", StringComparison.OrdinalIgnoreCase);
                    bool ehSeg = string.Equals(partes[0], "TRAYSEG", StringComparison.OrdinalIgnoreCase);
                    if (!ehReg && !ehSeg)
                        return false;

                    long sysId;
                    return long.TryParse(partes[1], NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out sysId)
                           && sysId > 0
                           && !sistemasExistentes.Contains(sysId);
                });

                // Trays with nothing removed are not saved again.
                if (antes == 0)
                    continue;

                // Remove também TRAYSEGDATA antigos
                linhas.RemoveAll(l =>
                    (l ?? string.Empty).StartsWith("TRAYSEGDATA\t", StringComparison.OrdinalIgnoreCase));
                SalvarLinhasStorage(eletrocalha, schema, field, linhas);

                // Here only occupancy is recalculated; the removed TRAYSEGDATA lines are not
                // rebuilt by this method.
                if (EhElementoCableTray(eletrocalha))
                    RecalcularEGravarOcupacao(eletrocalha);
            }
        }

        // Varre todas as eletrocalhas do documento e remove registros TRAYREG e TRAYSEG
        // cujo SystemId bate com o sistema informado, recalculando a ocupação das
        // eletrocalhas afetadas.
        private static void LimparCircuitoAnteriorDasEletrocalhas(
            Document doc,
            ElectricalSystem sistema,
            string circuito,
            long painelId)
        {
            if (doc == null || sistema == null) return;

            long systemId = IdLong(sistema.Id);
            // A non-positive id could not match any stored record, so the scan is skipped.
            if (systemId <= 0) return;

            Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
            if (schema == null) return;

            Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
            if (field == null) return;

            List<Element> eletrocalhas = ColetarElementosInfraestruturaRoteavel(doc);
            foreach (Element eletrocalha in eletrocalhas)
            {
                try
                {
                    Entity entity = eletrocalha.GetEntity(schema);
                    if (!entity.IsValid()) continue;

                    string conteudo = entity.Get<string>(field);
                    if (string.IsNullOrWhiteSpace(conteudo)) continue;

                    List<string> linhas = SepararLinhas(conteudo);

                    // Busca registros pelo SystemId
                    bool temRegistro = linhas.Any(l =>
                    {
                        // The id is compared as text against its invariant-culture form, so the
                        // stored field must be written the same way, as
                        // GravarCircuitoNoElementoDeEletrocalha does.
                        string[] partes = l.Split('\t');
                        if (partes.Length >= 2)
                        {
                            bool ehReg = string.Equals(partes[0], "TRAYREG", StringComparison.OrdinalIgnoreCase);
                            bool ehSeg = string.Equals(partes[0], "TRAYSEG", StringComparison.OrdinalIgnoreCase);
                            if (ehReg || ehSeg)
                                return string.Equals(partes[1], systemId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                        }
                        return false;
                    });

                    if (!temRegistro) continue;

                    // Remove todos os registros do circuito desta eletrocalha
                    linhas = RemoverLinhasCircuito(linhas, systemId, circuito, painelId);

                    // Saving comes first because the recalculations that follow read the stored
                    // content back from the element.
                    SalvarLinhasStorage(eletrocalha, schema, field, linhas);

                    if (EhElementoCableTray(eletrocalha))
                    {
                        RecalcularEGravarOcupacao(eletrocalha);
                        // Segmented data is rebuilt only for runs, after occupancy, from the
                        // TRAYSEG lines that remain.
                        if (EhTrechoCableTray(eletrocalha))
                            RecalcularDadosSegmentadosDoTrecho(eletrocalha);
                    }
                }
                catch { continue; }
            }
        }

        private static void GravarCircuitoNoElementoDeEletrocalha(
            Element elemento,
            ElectricalSystem sistema,
            Element painel,
            CircuitTechnicalData d,
            long ownerOrigemValidada = 0,
            XYZ pontoOrigemValidada = null)
        {
            // All four inputs are required; any null leaves the element unchanged.
            if (elemento == null || sistema == null || painel == null || d == null) return;

            // Unlike the cleanup routines, this path creates the schema when it does not exist
            // yet.
            Schema schema = ObterOuCriarSchemaFiacao();
            if (schema == null) return;

            Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
            if (field == null) return;

            List<string> linhas = new List<string>();
            // An unreadable entity is treated as empty content, so the write below starts from a
            // fresh list.
            try
            {
                Entity entityAtual = elemento.GetEntity(schema);
                if (entityAtual.IsValid())
                {
                    string conteudoAtual = entityAtual.Get<string>(field);
                    if (!string.IsNullOrWhiteSpace(conteudoAtual))
                        linhas = SepararLinhas(conteudoAtual);
                }
            }
            catch { }

            // These ids go into field 1 and field 3 of the new TRAYREG line and also select which
            // earlier lines are removed.
            long systemId = IdLong(sistema.Id);
            long painelId = IdLong(painel.Id);

            // Remove registros anteriores deste circuito
            linhas = RemoverLinhasCircuito(linhas, systemId, d.CircuitNumber, painelId);

            // Invalida dados derivados (TRAYOCC) para forçar recálculo
            linhas.RemoveAll(l => l.StartsWith("TRAYOCC\t", StringComparison.OrdinalIgnoreCase));

            // Insere o SCEMETA quando ausente
            bool temMeta = linhas.Any(l => l.StartsWith("SCEMETA\t", StringComparison.OrdinalIgnoreCase));
            // The SCEMETA line is placed first, with the value 2 and the local time as
            // yyyyMMddHHmmss.
            if (!temMeta)
                linhas.Insert(0, "SCEMETA\t2\t" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));

            // The phase count written to field 8 is the number of labels, defaulting to one when
            // none are given.
            List<string> listaFases = (d.PhaseLabels == null || d.PhaseLabels.Count <= 0) ? new List<string> { "Fase A" } : d.PhaseLabels;

            string secaoFase = FormatarSecaoStorage(d.PhaseSectionMm2);
            string secaoTerra = FormatarSecaoStorage(d.GroundSectionMm2);

            // Fields 0–15 follow the layout read by RecalcularDadosSegmentadosDoTrecho, and 16–20
            // carry the origin data. The marker and owner are written only when both owner > 0 and
            // a point are given, while the coordinates are written whenever a point exists, using
            // round-trip "R" formatting.
            linhas.Add(string.Join("\t",
                "TRAYREG",
                systemId.ToString(CultureInfo.InvariantCulture),
                LimparCampo(d.CircuitNumber),
                painelId.ToString(CultureInfo.InvariantCulture),
                LimparCampo(d.PanelName),
                LimparCampo(d.CableTypeName),
                secaoFase,
                secaoTerra,
                Math.Max(1, listaFases.Count).ToString(CultureInfo.InvariantCulture),
                d.HasNeutral == true ? "1" : "0",
                d.HasGround ? "1" : "0",
                Math.Max(1, d.PowerParallelPerPhase).ToString(CultureInfo.InvariantCulture),
                d.CableAreaMm2.ToString("0.###", CultureInfo.InvariantCulture),
                LimparCampo(d.ConductorDescription),
                LimparCampo(d.ExternalDiameterSource),
                d.State,
                ownerOrigemValidada > 0 && pontoOrigemValidada != null
                    ? "BELRAVEL_ROOT_V380" : string.Empty,
                ownerOrigemValidada > 0 && pontoOrigemValidada != null
                    ? ownerOrigemValidada.ToString(CultureInfo.InvariantCulture) : string.Empty,
                pontoOrigemValidada?.X.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
                pontoOrigemValidada?.Y.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
                pontoOrigemValidada?.Z.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty));


            // The new TRAYREG is appended after the kept lines, so each system ends up with one
            // TRAYREG line on this element.
            SalvarLinhasStorage(elemento, schema, field, linhas);
        }

        /// <summary>
        /// Returns a new list and leaves the input list unmodified; a null input yields an empty
        /// list.
        /// </summary>
        private static List<string> RemoverLinhasCircuito(List<string> linhas, long systemId, string circuito, long painelId)
        {
            if (linhas == null) return new List<string>();
            // The id is formatted once in invariant culture and matched as text against field 1 of
            // each line.
            string sys = systemId.ToString(CultureInfo.InvariantCulture);

            List<string> final = new List<string>();
            foreach (string linha in linhas)
            {
                // Blank or whitespace-only lines are dropped from the result.
                if (string.IsNullOrWhiteSpace(linha)) continue;
                string[] partes = linha.Split('\t');
                string tag = partes.Length > 0 ? partes[0] : string.Empty;

                // Remove registros do MESMO sistema (SystemId)
                if (string.Equals(tag, "TRAYREG", StringComparison.OrdinalIgnoreCase) && partes.Length >= 2 && string.Equals(partes[1], sys, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Remove segmentos do MESMO sistema
                if (string.Equals(tag, "TRAYSEG", StringComparison.OrdinalIgnoreCase) && partes.Length >= 2 && string.Equals(partes[1], sys, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Remove dados segmentados antigos para forçar recálculo completo
                if (string.Equals(tag, "TRAYSEGDATA", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Remove tags derivadas recalculáveis (TRAYOCC)
                if (string.Equals(tag, "TRAYOCC", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Lines with any other tag, including SCEMETA and other circuits' records, are
                // kept in their original order.
                final.Add(linha);
            }

            return final;
        }
    }
}
