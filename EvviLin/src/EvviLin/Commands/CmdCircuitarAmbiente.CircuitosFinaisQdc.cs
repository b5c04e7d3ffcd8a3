/*
 * Reassigns circuit numbers for the devices selected in the command window when they clash with
 * circuits already fed by the chosen panel. It reads the panel's power circuits from the model and
 * turns those that are not made only of selected devices into accepted groups. It also collects
 * the numbers those circuits use as reserved. The selected items are then grouped by circuit, load
 * type, room class, phase count and voltage. Groups in turn are either kept or moved to the next
 * free run of numbers, and each kept group joins the accepted list so later groups are checked
 * against it. The helpers below parse circuit strings and classify text into load types and room
 * classes, and every one returns a default instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Builds one group with an empty item list for each power circuit on the panel that the
        /// current selection does not fully own. Each group carries its circuit string, load type,
        /// room class, phase count and rounded voltage. The caller uses these only for conflict
        /// checks, so any failure on one system skips that system, and a failure outside the loop
        /// returns what was gathered so far.
        /// </summary>
        private static List<BelravelGrupoItemCircuitoFinal> ColetarCircuitosExistentesQdcComoAceitosFinal(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itensSelecao)
        {
            List<BelravelGrupoItemCircuitoFinal> resultado = new List<BelravelGrupoItemCircuitoFinal>();

            try
            {
                if (doc == null || qdcSelecionado == null)
                    return resultado;

                // Holds both the element id and the main element id of each selected item, so a
                // circuit member counts as selected if it matches either one.
                HashSet<int> selecionadosIds = new HashSet<int>();

                if (itensSelecao != null)
                {
                    foreach (CircuitarDispositivoItem it in itensSelecao)
                    {
                        try
                        {
                            if (it == null)
                                continue;

                            if (it.ElementIdInt > 0)
                                selecionadosIds.Add(it.ElementIdInt);

                            if (it.ElementoPrincipalIdInt > 0)
                                selecionadosIds.Add(it.ElementoPrincipalIdInt);
                        }
                        catch { }
                    }
                }

                string painelNome = ObterNomeElemento(qdcSelecionado);
                FamilyInstance qdcFamily = qdcSelecionado as FamilyInstance;

                // Every electrical system in the document is read, and the power-circuit and panel
                // filters below pick the ones fed by the chosen panel.
                var systems = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                foreach (ElectricalSystem system in systems)
                {
                    try
                    {
                        if (!SistemaEhCircuitoDePotencia(system))
                            continue;

                        if (!SistemaPertenceAoPainel(system, qdcFamily, painelNome))
                            continue;

                        HashSet<int> ids = ObterIdsElementosDoSistema(system);
                        double apparentCheck =
                            LerParametroNumeroOuTexto(system, new string[]
                            {
                                "Potência Total (VA)",
                                "Potencia Total (VA)",
                                "Potência Aparente",
                                "Potencia Aparente",
                                "Apparent Load",
                                "Apparent Power",
                                "True Load",
                                "Carga Aparente",
                                "VA"
                            });

                        // A circuit with no member elements is kept only if it still reports an
                        // apparent load above 0.01 VA; otherwise it is treated as empty and
                        // ignored.
                        if ((ids == null || ids.Count == 0) && apparentCheck <= 0.01)
                            continue;

                        bool possuiEscolhido = false;
                        bool possuiNaoEscolhido = false;

                        if (ids != null && ids.Count > 0)
                        {
                            foreach (int id in ids)
                            {
                                if (selecionadosIds.Contains(id))
                                    possuiEscolhido = true;
                                else
                                    possuiNaoEscolhido = true;
                            }
                        }

                        // A circuit whose members all belong to the selection is part of the
                        // current request and will be renumbered with it, so it is not treated as
                        // an existing circuit. A circuit with no members leaves both flags false
                        // and is kept.
                        if (possuiEscolhido && !possuiNaoEscolhido)
                            continue;

                        string circuito =
                            LerParametroTexto(system, new string[]
                            {
                                "Número do Circuito",
                                "Numero do Circuito",
                                "Nº Circuito",
                                "N° Circuito",
                                "Circuit Number",
                                "Circuito",
                                "Circuit",
                                "Circuit Name",
                                "Number"
                            });

                        if (string.IsNullOrWhiteSpace(circuito))
                            continue;

                        // The number of numeric parts becomes the phase count, so "1,3" is a
                        // two-phase circuit; a circuit string with no positive number is skipped.
                        List<int> nums = BelravelFinalNumerosCircuito(circuito);
                        if (nums == null || nums.Count == 0)
                            continue;

                        string textoCircuitoExistente =
                            Normalizar(LerParametroTexto(system, new string[]
                            {
                                "Tipo de Carga",
                                "Tipo Carga",
                                "Tipo da Carga",
                                "Uso",
                                "Use",
                                "Load Classification",
                                "Load Type",
                                "Classificação de Carga",
                                "Classificacao de Carga"
                            }));

                        // The load classification text is extended with the room, name, family
                        // type and category of every member element, so the type and room class
                        // below are judged from the whole circuit and not only from its own
                        // parameters.
                        if (ids != null)
                        {
                            foreach (int id in ids)
                            {
                                try
                                {
                                    Element el = doc.GetElement(CriarElementIdCompat(id));
                                    if (el == null)
                                        continue;

                                    string ambienteEl = ObterTextoAmbienteElementoParaCircuitoExistenteRapido(el);
                                    textoCircuitoExistente += " " + Normalizar(
                                        ambienteEl + " " +
                                        ObterNomeElemento(el) + " " +
                                        ObterFamiliaTipo(el) + " " +
                                        ObterCategoriaLegivel(el)
                                    );
                                }
                                catch { }
                            }
                        }

                        string tipo = BelravelFinalTipoCircuitoPorTexto(textoCircuitoExistente);
                        // Lighting circuits always get class COMUM, matching
                        // ClasseAmbienteItemFinal, so lighting groups are never split by room.
                        string classe = string.Equals(tipo, "ILUMINACAO", StringComparison.OrdinalIgnoreCase)
                            ? "COMUM"
                            : BelravelFinalClasseAmbienteCircuito(textoCircuitoExistente);

                        // An outlet circuit whose text names none of the listed room words gets
                        // class DESCONHECIDO. Item groups only ever get COMUM or a DR_ class, so a
                        // selected outlet group that shares a number with such a circuit can never
                        // share it and is moved.
                        if (string.Equals(tipo, "TOMADA", StringComparison.OrdinalIgnoreCase))
                        {
                            string baseT = Normalizar(textoCircuitoExistente);
                            bool s =
                                baseT.Contains("loja") ||
                                baseT.Contains("sala") ||
                                baseT.Contains("quarto") ||
                                baseT.Contains("escritorio") || baseT.Contains("escritório") ||
                                baseT.Contains("banheiro") ||
                                baseT.Contains("cozinha") ||
                                baseT.Contains("lavanderia") ||
                                baseT.Contains("servico") || baseT.Contains("serviço") ||
                                baseT.Contains("extern") ||
                                baseT.Contains("garagem") ||
                                baseT.Contains("varanda") || baseT.Contains("sacada") || baseT.Contains("jardim");

                            if (!s)
                                classe = "DESCONHECIDO";
                        }

                        double tensao =
                            LerParametroNumeroOuTexto(system, new string[] { "Tensão", "Tensao", "Voltage", "Volts", "V" });
                        // A missing or zero voltage becomes 220 here. Selected items without a
                        // voltage are grouped at 127, so such an item group and such a circuit
                        // differ in voltage and cannot share a number.
                        if (tensao <= 0) tensao = 220;

                        resultado.Add(new BelravelGrupoItemCircuitoFinal()
                        {
                            Circuito = circuito,
                            Tipo = tipo,
                            ClasseAmbiente = classe,
                            Fases = nums.Count,
                            Tensao = Math.Round(tensao, 0),
                            Itens = new List<CircuitarDispositivoItem>()
                        });
                    }
                    catch { }
                }
            }
            catch { }

            return resultado;
        }
        /// <summary>
        /// Renumbers the selected items in place so that no circuit number mixes incompatible loads
        /// with each other or with the panel's existing circuits. Only each item's Circuito is
        /// written, and only for groups that conflict; items with a blank circuit are left
        /// untouched. Exceptions are swallowed, so a failure leaves any changes already made to
        /// earlier groups.
        /// </summary>
        private static void SanearCircuitosItensJanelaContraMisturas(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return;

                // Reserved numbers are consulted only while a replacement number is being
                // searched; a group that keeps its own number is checked only against the accepted
                // groups.
                HashSet<int> reservados = ObterCircuitosOcupadosNoQdcParaAplicacao(doc, qdcSelecionado, itens);

                // Items with the same trimmed circuit but a different type, class, phase count or
                // voltage land in separate groups, which is how a mixed circuit is split.
                // Non-lighting groups are handled first and lighting groups last, each set ordered
                // by lowest circuit number. A circuit with no number sorts at 9999.
                List<BelravelGrupoItemCircuitoFinal> grupos = itens
                    .Where(i => i != null)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .GroupBy(i => new
                    {
                        Circuito = (i.Circuito ?? string.Empty).Trim(),
                        Tipo = TipoCompatibilidadeItemFinal(i),
                        Classe = ClasseAmbienteItemFinal(i),
                        Fases = FasesItemFinal(i),
                        Tensao = Math.Round(i.Tensao > 0 ? i.Tensao : 127d, 0)
                    })
                    .Select(g => new BelravelGrupoItemCircuitoFinal()
                    {
                        Circuito = g.Key.Circuito,
                        Tipo = g.Key.Tipo,
                        ClasseAmbiente = g.Key.Classe,
                        Fases = g.Key.Fases,
                        Tensao = g.Key.Tensao,
                        Itens = g.Where(x => x != null).ToList()
                    })
                    .Where(g => g.Itens != null && g.Itens.Count > 0)
                    .OrderBy(g => string.Equals(g.Tipo, "ILUMINACAO", StringComparison.OrdinalIgnoreCase) ? 2 : 1)
                    .ThenBy(g => BelravelFinalObterPrimeiroNumeroCircuitoLocal(g.Circuito))
                    .ToList();

                List<BelravelGrupoItemCircuitoFinal> aceitos = ColetarCircuitosExistentesQdcComoAceitosFinal(doc, qdcSelecionado, itens);
                HashSet<int> ocupados = new HashSet<int>();
                // Replacement numbers start just above the highest number used by any existing
                // circuit. For example, existing "1" and "2,4" give occupied {1,2,4} and a
                // starting point of 5.
                int inicioLivre = 1;

                foreach (BelravelGrupoItemCircuitoFinal ativo in aceitos)
                {
                    try
                    {
                        foreach (int n in BelravelFinalNumerosCircuito(ativo.Circuito))
                            if (n > 0) ocupados.Add(n);

                        int maxAtivo = BelravelFinalObterMaiorNumeroCircuitoLocal(ativo.Circuito);
                        if (maxAtivo >= inicioLivre)
                            inicioLivre = maxAtivo + 1;
                    }
                    catch { }
                }

                foreach (BelravelGrupoItemCircuitoFinal g in grupos)
                {
                    try
                    {
                        if (g == null || g.Itens == null || g.Itens.Count == 0)
                            continue;

                        // Phase counts are clamped to 1–3, the same range that number generation
                        // accepts.
                        if (g.Fases <= 0) g.Fases = 1;
                        if (g.Fases > 3) g.Fases = 3;

                        if (CircuitoConflitaComAceitosFinal(g, aceitos))
                        {
                            // A copy of the occupied set is taken for this group, so the search
                            // below works on a snapshot, while inicioLivre itself keeps the
                            // increments made during the search for later groups.
                            var ocupadosGroup = new HashSet<int>();
                            foreach (int n in ocupados)
                                ocupadosGroup.Add(n);

                            // Example: occupied {1,2}, start 3, one phase gives "3". If 3 is
                            // reserved, the start moves to 4 and "4" is tried, up to 200 attempts.
                            // If no attempt passes, the last candidate is kept.
                            string circuitoNovo = BelravelFinalGerarCircuitoLivreSemConflito(inicioLivre, g.Fases, ocupadosGroup);
                            for (int guard = 0; guard < 200; guard++)
                            {
                                g.Circuito = circuitoNovo;
                                if (!CircuitoTemNumeroReservadoFinal(g.Circuito, reservados) &&
                                    !CircuitoConflitaComAceitosFinal(g, aceitos))
                                {
                                    break;
                                }
                                inicioLivre++;
                                circuitoNovo = BelravelFinalGerarCircuitoLivreSemConflito(inicioLivre, g.Fases, ocupadosGroup);
                            }

                            foreach (CircuitarDispositivoItem item in g.Itens)
                            {
                                try
                                {
                                    if (item != null)
                                        item.Circuito = g.Circuito;
                                }
                                catch { }
                            }
                        }

                        // Kept or replaced, the group's numbers are marked occupied and the start
                        // is pushed past its highest number, so later groups cannot be given these
                        // numbers.
                        List<int> nums = BelravelFinalNumerosCircuito(g.Circuito);
                        foreach (int n in nums)
                            if (n > 0)
                                ocupados.Add(n);

                        int maxLocal = BelravelFinalObterMaiorNumeroCircuitoLocal(g.Circuito);
                        if (maxLocal >= inicioLivre)
                            inicioLivre = maxLocal + 1;

                        // Adding the group to the accepted list lets a later group sharing its
                        // number be compared with it by GruposItensFinaisPodemCompartilhar.
                        aceitos.Add(g);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when any number parsed from the circuit string, such as 3 in "3,5", is in
        /// the reserved set. It returns false for an empty or null set or an unparsable string.
        /// </summary>
        private static bool CircuitoTemNumeroReservadoFinal(string circuito, HashSet<int> reservados)
        {
            try
            {
                if (reservados == null || reservados.Count == 0)
                    return false;

                foreach (int n in BelravelFinalNumerosCircuito(circuito))
                {
                    if (reservados.Contains(n))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reports a conflict only when the group shares at least one number with an accepted group
        /// and the two cannot share a circuit. Overlaps with compatible groups are allowed. A group
        /// whose circuit has no number never conflicts.
        /// </summary>
        private static bool CircuitoConflitaComAceitosFinal(
            BelravelGrupoItemCircuitoFinal g,
            List<BelravelGrupoItemCircuitoFinal> aceitos)
        {
            try
            {
                if (g == null || aceitos == null || aceitos.Count == 0)
                    return false;

                List<int> mine = BelravelFinalNumerosCircuito(g.Circuito);
                if (mine == null || mine.Count == 0)
                    return false;

                foreach (BelravelGrupoItemCircuitoFinal other in aceitos)
                {
                    try
                    {
                        if (other == null)
                            continue;

                        List<int> numsA = BelravelFinalNumerosCircuito(other.Circuito);
                        if (numsA == null || numsA.Count == 0)
                            continue;

                        // An overlap on any single phase counts, so "1,3" and "3,5" overlap on 3.
                        bool conflita = mine.Any(n => numsA.Contains(n));
                        if (!conflita)
                            continue;

                        bool compativel = GruposItensFinaisPodemCompartilhar(g, other);
                        if (!compativel)
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Two groups may share a circuit number only if they have the same type, the same phase
        /// count and voltages within 0.5 V, and neither is FORCA. So a FORCA circuit is never
        /// shared.
        /// </summary>
        private static bool GruposItensFinaisPodemCompartilhar(
            BelravelGrupoItemCircuitoFinal a,
            BelravelGrupoItemCircuitoFinal b)
        {
            try
            {
                if (a == null || b == null)
                    return false;

                if (!string.Equals(a.Tipo, b.Tipo, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (a.Fases != b.Fases)
                    return false;

                if (Math.Abs(a.Tensao - b.Tensao) > 0.5)
                    return false;

                if (string.Equals(a.Tipo, "FORCA", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(b.Tipo, "FORCA", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // FORCA has already returned false above, so in practice this room-class match
                // applies to outlet groups, with a null class read as COMUM. Lighting, OUTROS and
                // MISTO groups share without a class check.
                if (string.Equals(a.Tipo, "TOMADA", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a.Tipo, "FORCA", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(a.ClasseAmbiente ?? "COMUM", b.ClasseAmbiente ?? "COMUM", StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Classifies an item for grouping from its category, family type, use and description. The
        /// checks run in order of precedence FORCA, then TOMADA, then ILUMINACAO, then OUTROS, and
        /// MISTO is never returned. For example, an outlet of 1200 VA is FORCA through
        /// BelravelFinalItemEhPontoForca.
        /// </summary>
        private static string TipoCompatibilidadeItemFinal(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return "OUTROS";

                string full = Normalizar(
                    (item.Categoria ?? string.Empty) + " " +
                    (item.FamiliaTipo ?? string.Empty) + " " +
                    (item.Uso ?? string.Empty) + " " +
                    (item.Descricao ?? string.Empty));

                if (BelravelFinalItemEhPontoForca(item) ||
                    full.Contains("tue") || full.Contains("uso especifico") || full.Contains("uso específico") ||
                    full.Contains("forca") || full.Contains("força"))
                    return "FORCA";

                if (ItemEhTomada(item) || full.Contains("tomada") || full.Contains("tug") || full.Contains("outlet") ||
                    full.Contains("socket") || full.Contains("receptacle"))
                    return "TOMADA";

                if (ItemEhIluminacao(item) || ItemEhComandoDeIluminacao(item) ||
                    full.Contains("ilumin") || full.Contains("comando"))
                    return "ILUMINACAO";
            }
            catch { }

            return "OUTROS";
        }

        /// <summary>
        /// Lighting items always get COMUM. Other items are classed from their room text together
        /// with category, family type, use and description, so a room name alone can place an item
        /// in a DR_ class.
        /// </summary>
        private static string ClasseAmbienteItemFinal(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return "COMUM";

                if (TipoCompatibilidadeItemFinal(item) == "ILUMINACAO")
                    return "COMUM";

                return BelravelFinalClasseAmbienteCircuito(
                    (item.Ambiente ?? string.Empty) + " " +
                    (item.Categoria ?? string.Empty) + " " +
                    (item.FamiliaTipo ?? string.Empty) + " " +
                    (item.Uso ?? string.Empty) + " " +
                    (item.Descricao ?? string.Empty));
            }
            catch
            {
                return "COMUM";
            }
        }

        /// <summary>
        /// Reads the item's Fase text as an integer clamped to 1–3: "2" gives 2, "5" gives 3, "0"
        /// gives 1, and blank or non-numeric text gives 1.
        /// </summary>
        private static int FasesItemFinal(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return 1;

                int fases;
                if (!string.IsNullOrWhiteSpace(item.Fase) && int.TryParse(item.Fase.Trim(), out fases))
                {
                    if (fases < 1) fases = 1;
                    if (fases > 3) fases = 3;
                    return fases;
                }
            }
            catch { }

            return 1;
        }

        /// <summary>
        /// Collects every number used by the panel's power circuits that are not made only of
        /// selected devices, using the same panel, empty-circuit and selection filters as
        /// ColetarCircuitosExistentesQdcComoAceitosFinal. A circuit without a readable number adds
        /// nothing. Any failure returns the numbers gathered so far.
        /// </summary>
        private static HashSet<int> ObterCircuitosOcupadosNoQdcParaAplicacao(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itensSelecao)
        {
            HashSet<int> reservados = new HashSet<int>();

            try
            {
                if (doc == null || qdcSelecionado == null)
                    return reservados;

                HashSet<int> selecionadosIds = new HashSet<int>();

                try
                {
                    if (itensSelecao != null)
                    {
                        foreach (CircuitarDispositivoItem it in itensSelecao)
                        {
                            try
                            {
                                if (it == null) continue;

                                if (it.ElementIdInt > 0)
                                    selecionadosIds.Add(it.ElementIdInt);

                                if (it.ElementoPrincipalIdInt > 0)
                                    selecionadosIds.Add(it.ElementoPrincipalIdInt);
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                string painelNome = ObterNomeElemento(qdcSelecionado);
                FamilyInstance qdcFamily = qdcSelecionado as FamilyInstance;

                var systems = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem system in systems)
                {
                    try
                    {
                        if (!SistemaEhCircuitoDePotencia(system))
                            continue;

                        if (!SistemaPertenceAoPainel(system, qdcFamily, painelNome))
                            continue;

                        HashSet<int> ids = ObterIdsElementosDoSistema(system);
                        double apparentCheck =
                            LerParametroNumeroOuTexto(system, new string[]
                            {
                                "Potência Total (VA)",
                                "Potencia Total (VA)",
                                "Potência Aparente",
                                "Potencia Aparente",
                                "Apparent Load",
                                "Apparent Power",
                                "True Load",
                                "Carga Aparente",
                                "VA"
                            });

                        if ((ids == null || ids.Count == 0) && apparentCheck <= 0.01)
                            continue;

                        bool possuiEscolhido = false;
                        bool possuiNaoEscolhido = false;

                        if (ids != null && ids.Count > 0)
                        {
                            foreach (int id in ids)
                            {
                                if (selecionadosIds.Contains(id))
                                    possuiEscolhido = true;
                                else
                                    possuiNaoEscolhido = true;
                            }
                        }

                        // Se o circuito inteiro pertence apenas aos dispositivos selecionados na janela,
                        // ele é um circuito do próprio pedido e não deve ser reservado como ocupado.
                        if (possuiEscolhido && !possuiNaoEscolhido)
                            continue;

                        string circuito =
                            LerParametroTexto(system, new string[]
                            {
                                "Número do Circuito",
                                "Numero do Circuito",
                                "Nº Circuito",
                                "N° Circuito",
                                "Circuit Number",
                                "Circuito",
                                "Circuit",
                                "Circuit Name",
                                "Number"
                            });

                        // Only positive numbers are reserved.
                        List<int> nums = ExtrairNumerosCircuito(circuito);
                        foreach (int n in nums)
                            if (n > 0)
                                reservados.Add(n);
                    }
                    catch { }
                }
            }
            catch { }

            return reservados;
        }

        /// <summary>
        /// Splits a circuit string into its positive integers, taking each run of digits as one
        /// number. For example, "1,3,5" gives [1,3,5], "A-02" gives [2] and "0" gives an empty
        /// list.
        /// </summary>
        private static List<int> BelravelFinalNumerosCircuito(string circuito)
        {
            List<int> nums = new List<int>();

            try
            {
                if (string.IsNullOrWhiteSpace(circuito))
                    return nums;

                string atual = string.Empty;

                foreach (char ch in circuito)
                {
                    if (char.IsDigit(ch))
                    {
                        atual += ch;
                    }
                    else
                    {
                        int n;
                        if (int.TryParse(atual, out n) && n > 0)
                            nums.Add(n);
                        atual = string.Empty;
                    }
                }

                int last;
                // The last run is parsed after the loop because a string ending in a digit never
                // reaches the non-digit branch that flushes it.
                if (int.TryParse(atual, out last) && last > 0)
                    nums.Add(last);
            }
            catch { }

            return nums;
        }

        /// <summary>
        /// Returns the smallest number in the circuit string, or 9999 when there is none, which
        /// places such groups after numbered ones when sorting.
        /// </summary>
        private static int BelravelFinalObterPrimeiroNumeroCircuitoLocal(string circuito)
        {
            try
            {
                List<int> nums = BelravelFinalNumerosCircuito(circuito);
                if (nums != null && nums.Count > 0)
                    return nums.Min();
            }
            catch { }

            return 9999;
        }

        /// <summary>
        /// Returns the largest number in the circuit string, or 0 when there is none, so a
        /// numberless circuit never moves the next free start.
        /// </summary>
        private static int BelravelFinalObterMaiorNumeroCircuitoLocal(string circuito)
        {
            try
            {
                List<int> nums = BelravelFinalNumerosCircuito(circuito);
                if (nums != null && nums.Count > 0)
                    return nums.Max();
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Formats consecutive numbers from the start: start 4 with 3 phases gives "4,5,6", and one
        /// phase or fewer gives "4". A start of zero or less becomes 1.
        /// </summary>
        private static string BelravelFinalGerarCircuitoRapido(int inicio, int fases)
        {
            try
            {
                if (inicio <= 0) inicio = 1;
                if (fases <= 1)
                    return inicio.ToString(CultureInfo.InvariantCulture);

                List<string> partes = new List<string>();
                for (int i = 0; i < fases; i++)
                    partes.Add((inicio + i).ToString(CultureInfo.InvariantCulture));

                return string.Join(",", partes);
            }
            catch
            {
                return inicio.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Scans upward from the start for the first cursor whose whole run of consecutive numbers
        /// is free. For example, start 1, two phases and reserved {1,2,4} reject 1, 2, 3 and 4,
        /// then return "5,6". If no cursor below 500 works, the unchecked run at the start is
        /// returned.
        /// </summary>
        private static string BelravelFinalGerarCircuitoLivreSemConflito(int inicio, int fases, HashSet<int> reservados)
        {
            try
            {
                if (inicio <= 0) inicio = 1;
                if (fases <= 0) fases = 1;
                if (fases > 3) fases = 3;

                for (int cursor = inicio; cursor < 500; cursor++)
                {
                    bool conflita = false;

                    for (int i = 0; i < fases; i++)
                    {
                        if (reservados != null && reservados.Contains(cursor + i))
                        {
                            conflita = true;
                            break;
                        }
                    }

                    if (!conflita)
                        return BelravelFinalGerarCircuitoRapido(cursor, fases);
                }

                return BelravelFinalGerarCircuitoRapido(inicio, fases);
            }
            catch
            {
                return BelravelFinalGerarCircuitoRapido(inicio, fases);
            }
        }

        /// <summary>
        /// Treats an item as a FORCA point when its text names any of the listed equipment words or
        /// when its apparent power is at least 1000 VA. For example, 999 VA with no keyword is
        /// false.
        /// </summary>
        private static bool BelravelFinalItemEhPontoForca(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null)
                    return false;

                string full = Normalizar(
                    (item.Categoria ?? string.Empty) + " " +
                    (item.FamiliaTipo ?? string.Empty) + " " +
                    (item.Uso ?? string.Empty) + " " +
                    (item.Descricao ?? string.Empty));

                if (full.Contains("tue") ||
                    full.Contains("uso especifico") ||
                    full.Contains("uso específico") ||
                    full.Contains("forca") ||
                    full.Contains("força") ||
                    full.Contains("equipamento") ||
                    full.Contains("motor") ||
                    full.Contains("chuveiro") ||
                    full.Contains("ar condicionado") ||
                    full.Contains("ar-condicionado") ||
                    full.Contains("maquina") ||
                    full.Contains("máquina") ||
                    full.Contains("forno") ||
                    full.Contains("cooktop") ||
                    full.Contains("bomba"))
                {
                    return true;
                }

                if (item.PotenciaVa >= 1000) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Classifies circuit text into a load type. Lighting words together with outlet or force
        /// words give MISTO; otherwise force wins over outlet and outlet wins over lighting. For
        /// example, "tomada chuveiro" gives FORCA, and "iluminacao tomada" gives MISTO.
        /// </summary>
        private static string BelravelFinalTipoCircuitoPorTexto(string texto)
        {
            try
            {
                string full = Normalizar(texto ?? string.Empty);

                bool isIll =
                    full.Contains("ilumin") ||
                    full.Contains("lighting") ||
                    full.Contains("luminaria") || full.Contains("luminária") ||
                    full.Contains("comando");

                bool isTug =
                    full.Contains("tomada") ||
                    full.Contains("tug") ||
                    full.Contains("outlet") ||
                    full.Contains("socket") ||
                    full.Contains("receptacle");

                bool isForce =
                    full.Contains("tue") ||
                    full.Contains("uso especifico") || full.Contains("uso específico") ||
                    full.Contains("forca") || full.Contains("força") ||
                    full.Contains("equipamento") ||
                    full.Contains("motor") ||
                    full.Contains("chuveiro") ||
                    full.Contains("forno") ||
                    full.Contains("cooktop") ||
                    full.Contains("bomba") ||
                    full.Contains("ar condicionado") ||
                    full.Contains("ar-condicionado");

                if (isIll && (isTug || isForce))
                    return "MISTO";

                if (isForce) return "FORCA";
                if (isTug) return "TOMADA";
                if (isIll) return "ILUMINACAO";
            }
            catch { }

            return "OUTROS";
        }

        /// <summary>
        /// Maps room text to a class, checking bathroom, kitchen, service area and external area in
        /// that order, with COMUM for blank text or no match. Because of the order, "varanda
        /// gourmet" gives DR_COZINHA and not DR_EXTERNA.
        /// </summary>
        private static string BelravelFinalClasseAmbienteCircuito(string texto)
        {
            try
            {
                string full = Normalizar(texto ?? string.Empty);
                if (string.IsNullOrWhiteSpace(full))
                    return "COMUM";

                // The compact form drops spaces, hyphens, underscores and slashes, so "area-de
                // servico" becomes "areadeservico" and matches the joined tokens.
                string compact = full
                    .Replace(" ", "")
                    .Replace("-", "")
                    .Replace("_", "")
                    .Replace("/", "");

                string[] banhoTokens = new string[]
                {
            "banheiro", "banho", "bwc", "wc", "lavabo", "sanitario", "sanitário",
            "banhosocial", "banho social",
            "bathroom", "restroom", "washroom", "toilet"
                };

                string[] cozinhaTokens = new string[]
                {
            "cozinha", "copa", "gourmet", "espacogourmet", "espaçogourmet",
            "varandagourmet", "churrasqueira", "area gourmet", "área gourmet",
            "kitchen", "pantry"
                };

                string[] servicoTokens = new string[]
                {
            "areadeservico", "areaservico", "area de servico", "área de serviço",
            "a.s.", "as", "servico", "serviço", "lavanderia", "lav.", "lav",
            "tanque", "utilidades",
            "servicearea", "utilityroom", "utility", "laundry", "laundryroom"
                };

                string[] externaTokens = new string[]
                {
            "areaexterna", "area externa", "área externa", "externa", "externo",
            "quintal", "jardim", "varanda", "sacada", "garagem", "abrigo",
            "cobertura", "terraco", "terraço",
            "outdoor", "external", "exterior", "outside", "balcony", "veranda",
            "porch", "garage", "garden", "yard"
                };

                if (BelravelTextoContemAlgumTermoClasse(full, compact, banhoTokens))
                    return "DR_BANHEIRO";

                if (BelravelTextoContemAlgumTermoClasse(full, compact, cozinhaTokens))
                    return "DR_COZINHA";

                if (BelravelTextoContemAlgumTermoClasse(full, compact, servicoTokens))
                    return "DR_SERVICO";

                if (BelravelTextoContemAlgumTermoClasse(full, compact, externaTokens))
                    return "DR_EXTERNA";
            }
            catch { }

            return "COMUM";
        }

        /// <summary>
        /// Matches terms against text in two ways. A term whose compact form has three characters
        /// or fewer must stand as a whole word, equal the whole compact text, or touch a 0 at the
        /// compact text's start or end. Longer terms may match anywhere in the normalized or
        /// compact text. So "as" does not match "casa", while "wc" matches "sala wc 2".
        /// </summary>
        private static bool BelravelTextoContemAlgumTermoClasse(string texto, string compact, string[] termos)
        {
            try
            {
                if (termos == null) return false;

                texto = Normalizar(texto ?? string.Empty);
                compact = compact ?? string.Empty;

                // Punctuation and separators become spaces and the text is padded at both ends, so
                // a short term wrapped in spaces can only match a whole word, including at the
                // first or last position.
                string baseSep = " " + texto
                    .Replace(".", " ")
                    .Replace(",", " ")
                    .Replace(";", " ")
                    .Replace(":", " ")
                    .Replace("-", " ")
                    .Replace("_", " ")
                    .Replace("/", " ")
                    .Replace("\\", " ") + " ";

                foreach (string termoBruto in termos)
                {
                    string termo = Normalizar(termoBruto ?? string.Empty);
                    string termoCompact = termo.Replace(" ", "").Replace(".", "").Replace("-", "").Replace("_", "").Replace("/", "");

                    if (string.IsNullOrWhiteSpace(termo) && string.IsNullOrWhiteSpace(termoCompact))
                        continue;

                    if (termoCompact.Length <= 3)
                    {
                        if (!string.IsNullOrWhiteSpace(termo))
                        {
                            string termoSep = " " + termo
                                .Replace(".", " ")
                                .Replace("-", " ")
                                .Replace("_", " ")
                                .Replace("/", " ") + " ";

                            if (baseSep.Contains(termoSep))
                                return true;
                        }

                        if (string.IsNullOrWhiteSpace(termoCompact))
                            continue;

                        // The 0 rules accept a short term joined directly to a number, for example
                        // "wc01" with "wc" or "01wc", but not "wc1".
                        if (compact == termoCompact ||
                            compact.StartsWith(termoCompact + "0") ||
                            compact.EndsWith("0" + termoCompact))
                        {
                            return true;
                        }

                        // This second spaced form keeps commas, semicolons, colons and
                        // backslashes, and it is tested against the compact term. This lets a
                        // dotted term such as "a.s." match a standalone "as".
                        string baseSep2 = " " + texto
                            .Replace(".", " ")
                            .Replace("-", " ")
                            .Replace("_", " ")
                            .Replace("/", " ") + " ";

                        if (baseSep2.Contains(" " + termoCompact + " "))
                            return true;
                    }
                    else
                    {
                        // For longer terms, a plain substring hit in either form is enough, so
                        // "lavanderia" also matches "lavanderia2".
                        if (!string.IsNullOrWhiteSpace(termo) && texto.Contains(termo))
                            return true;

                        if (!string.IsNullOrWhiteSpace(termoCompact) && compact.Contains(termoCompact))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }
    }
}
