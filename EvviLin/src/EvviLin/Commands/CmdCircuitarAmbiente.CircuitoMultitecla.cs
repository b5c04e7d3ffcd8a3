/*
 * Supports a multi-key lighting switch flow in Revit. It detects when one physical device carries
 * more than one command id, and gathers candidate lighting fixtures. It finds a group's power
 * circuit by panel name and circuit number. Then it either adds uncircuited fixtures to that
 * existing circuit in one transaction, or moves the chosen fixtures into a new power circuit on
 * the same panel, at a free number proposed by SugerirNovoCircuitoLivreMultitecla and checked
 * again before creation. The load, voltage and VA-limit helpers give the figures a caller can
 * compare. The document is the only shared state, and `grupo.Circuito` is rewritten only when a
 * new circuit is fully created and verified.
 */
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Returns true when some device has two or more distinct, non-blank sanitized command ids,
        /// compared case-insensitively. For example, two items sharing main element 500 with ids
        /// "a" and "B" give true, while "a" and "A" count as one id and give false. Null or empty
        /// input, or any exception, gives false.
        /// </summary>
        private static bool PossuiGrupoMultiteclaComIds(System.Collections.Generic.List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return false;

                // Only items that pass the lighting-command check and have a positive element id
                // are considered.
                return itens
                    .Where(i => i != null && ItemEhComandoDeIluminacao(i))
                    .Where(i => i.ElementIdInt > 0)
                    .GroupBy(i => i.ElementoPrincipalIdInt > 0 ? i.ElementoPrincipalIdInt : i.ElementIdInt)
                    .Any(g =>
                        g.Select(i => BelravelSanitizarIdComando(i.IdComando))
                         .Where(v => !string.IsNullOrWhiteSpace(v))
                         .Distinct(System.StringComparer.OrdinalIgnoreCase)
                         .Count() > 1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects every non-type lighting fixture instance accepted by ElementoEhLuminariaReal.
        /// It skips ids in idsExcluir, and skips fixtures already holding a native command link
        /// unless their id is in idsPermitirMesmoComSwitchId. A failure on one element skips only
        /// that element, and an outer failure returns whatever was gathered so far.
        /// </summary>
        private static System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ColetarLuminariasGlobaisAssistenteMultitecla(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.IEnumerable<int> idsExcluir,
            System.Collections.Generic.IEnumerable<int> idsPermitirMesmoComSwitchId)
        {
            var lista = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
            try
            {
                if (doc == null)
                    return lista;

                // Null sequences become empty sets and non-positive ids are dropped, so a zero or
                // negative id can never exclude or allow anything.
                var excluir = new System.Collections.Generic.HashSet<int>((idsExcluir ?? System.Linq.Enumerable.Empty<int>()).Where(x => x > 0));
                var permitirSwitch = new System.Collections.Generic.HashSet<int>((idsPermitirMesmoComSwitchId ?? System.Linq.Enumerable.Empty<int>()).Where(x => x > 0));

                foreach (Autodesk.Revit.DB.Element e in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures)
                    .WhereElementIsNotElementType()
                    .ToElements())
                {
                    try
                    {
                        if (e == null || !ElementoEhLuminariaReal(e))
                            continue;

                        int id = BelravelIdInt(e.Id);
                        if (id <= 0 || excluir.Contains(id))
                            continue;

                        // Já possui vínculo nativo? Para ser comandado por outra tecla só entra quando
                        // já está nesta seleção. Isso permite selecionar no mesmo passo.
                        var vincNativo = BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(e));
                        if (!string.IsNullOrWhiteSpace(vincNativo) && !permitirSwitch.Contains(id))
                            continue;

                        // Keeps each integer id at most once in the result, using a linear scan of
                        // the list.
                        if (!lista.Any(x => BelravelIdInt(x) == id))
                            lista.Add(e.Id);
                    }
                    catch { }
                }
            }
            catch { }

            return lista;
        }

        /// <summary>
        /// Apparent power of one fixture, taken from the listed parameter names as
        /// LerParametroNumeroOuTexto resolves them, in Portuguese and English variants. A null
        /// element gives 0.
        /// </summary>
        private static double LerPotenciaAparenteLuminariaMultitecla(Autodesk.Revit.DB.Element e)
        {
            try
            {
                if (e == null)
                    return 0d;

                double va = LerParametroNumeroOuTexto(e, new[]
                {
                    "BELRAVEL_Potencia_VA","V8_Potencia_VA","Potência VA","Potencia VA","Potência aparente","Potencia aparente","Carga aparente",
                    "Potência Aparente (VA)","Potencia Aparente (VA)","Power VA","Apparent Load","Apparent Power","Apparent VA","VA",
                    "Potência","Potencia","Power","Wattage"
                });

                // A missing, zero or negative reading, or any exception, counts as 100 VA. A
                // fixture with none of these parameters therefore still adds 100 VA to a load sum.
                return va > 0d ? va : 100d;
            }
            catch
            {
                return 100d;
            }
        }

        /// <summary>
        /// Finds the first power circuit, in collector order, whose circuit number matches
        /// `circuito`, optionally limited to the panel named `qdc`. It returns null for a null
        /// document, a blank circuit, no match, or an outer failure.
        /// </summary>
        private static Autodesk.Revit.DB.Electrical.ElectricalSystem EncontrarSistemaDoGrupoMultitecla(
            Autodesk.Revit.DB.Document doc,
            string qdc,
            string circuito)
        {
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(circuito))
                    return null;

                string alvo = NormalizarCircuitoParaComparacao(circuito);
                var numsAlvo = ExtrairNumerosCircuito(circuito);

                foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem sys in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>())
                {
                    try
                    {
                        if (sys == null)
                            continue;

                        if (!SistemaEhCircuitoDePotencia(sys))
                            continue;

                        // The panel filter only rejects a system whose base equipment has a
                        // non-blank name that differs after trimming and case-insensitive
                        // comparison. Systems without base equipment, or with a blank equipment
                        // name, are still considered.
                        if (!string.IsNullOrWhiteSpace(qdc))
                        {
                            Autodesk.Revit.DB.Element baseEq = null;
                            try { baseEq = sys.BaseEquipment; } catch { baseEq = null; }
                            if (baseEq != null)
                            {
                                var eqName = ObterNomeElemento(baseEq);
                                if (!string.IsNullOrWhiteSpace(eqName) && !string.Equals(eqName.Trim(), qdc.Trim(), System.StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }
                        }

                        var val = LerParametroTexto(sys, new[]
                        {
                            "Número do Circuito","Numero do Circuito","Nº Circuito","N° Circuito","Circuit Number","Circuito","Circuit","Circuit Name","Number"
                        });

                        // The first test compares both circuit texts after
                        // NormalizarCircuitoParaComparacao.
                        if (string.Equals(NormalizarCircuitoParaComparacao(val), alvo, System.StringComparison.OrdinalIgnoreCase))
                            return sys;

                        // Fallback: any shared circuit number is a match. For instance, if the
                        // target yields {3,5} and a system yields {5}, that system is returned.
                        var numsSistema = ExtrairNumerosCircuito(val);
                        if (numsAlvo != null && numsAlvo.Count > 0 && numsSistema != null && numsSistema.Count > 0 &&
                            numsAlvo.Any(n => numsSistema.Contains(n)))
                            return sys;
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds the set of positive element ids that belong to any power circuit in the document.
        /// A system that throws is skipped and does not stop the scan.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> ObterIdsEmCircuitosDePotenciaMultitecla(Autodesk.Revit.DB.Document doc)
        {
            var ids = new System.Collections.Generic.HashSet<int>();
            try
            {
                if (doc == null)
                    return ids;

                foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem sys in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>())
                {
                    try
                    {
                        if (sys == null || !SistemaEhCircuitoDePotencia(sys))
                            continue;

                        var ids2 = ObterIdsElementosDoSistema(sys);
                        if (ids2 == null)
                            continue;

                        foreach (int id in ids2)
                        {
                            if (id > 0)
                                ids.Add(id);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// Attaches chosen fixtures that are in no power circuit to the group's existing circuit.
        /// It returns true when there is nothing to do or every candidate ends up in the circuit.
        /// Otherwise it returns false and explains why in `aviso`, with `adicionadas` holding how
        /// many actually joined.
        /// </summary>
        private static bool AdicionarLuminariasSemCircuitoAoCircuitoDoGrupoMultitecla(
            Autodesk.Revit.DB.Document doc,
            AssistenteGrupoVinculoNativo grupo,
            System.Collections.Generic.IList<Autodesk.Revit.DB.ElementId> escolhidas,
            out int adicionadas,
            out string aviso)
        {
            adicionadas = 0;
            aviso = string.Empty;

            try
            {
                // Missing document, group or selection is treated as nothing to do, which counts
                // as success.
                if (doc == null || grupo == null || escolhidas == null || escolhidas.Count == 0)
                    return true;

                Autodesk.Revit.DB.Electrical.ElectricalSystem sistema = EncontrarSistemaDoGrupoMultitecla(doc, grupo.Qdc, grupo.Circuito);
                if (sistema == null)
                {
                    aviso = "Não foi possível localizar o circuito de potência " + (grupo.Circuito ?? "-") + " no QDC/Painel " + (string.IsNullOrWhiteSpace(grupo.Qdc) ? "-" : grupo.Qdc) + ". As luminárias sem circuito permaneceram sem circuito.";
                    return false;
                }

                // Both id sets are read before the transaction opens, so the filtering below
                // reflects the circuit state before any change.
                var idsNoCircuito = ObterIdsElementosDoSistema(sistema) ?? new System.Collections.Generic.HashSet<int>();
                var idsJaComPotencia = ObterIdsEmCircuitosDePotenciaMultitecla(doc);
                var sem = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();

                foreach (Autodesk.Revit.DB.ElementId id in escolhidas)
                {
                    try
                    {
                        if (id == null || id == Autodesk.Revit.DB.ElementId.InvalidElementId)
                            continue;

                        int idInt = BelravelIdInt(id);
                        if (idInt <= 0)
                            continue;

                        // Não mexer em elemento já dentro do mesmo sistema nem em outro circuito de potência.
                        if (idsNoCircuito.Contains(idInt))
                            continue;
                        if (idsJaComPotencia.Contains(idInt))
                            continue;

                        Autodesk.Revit.DB.Element e = doc.GetElement(id);
                        // Only elements that ElementoPodeEntrarCircuitoNativoIluminacao accepts
                        // are attached. Duplicated ids in `escolhidas` are added once.
                        if (e == null || !ElementoPodeEntrarCircuitoNativoIluminacao(e))
                            continue;

                        if (!sem.Any(x => BelravelIdInt(x) == idInt))
                            sem.Add(id);
                    }
                    catch { }
                }

                // When every chosen fixture was filtered out, no transaction is opened.
                if (sem.Count == 0)
                    return true;

                Autodesk.Revit.DB.Transaction trans = null;
                try
                {
                    trans = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Associar luminárias sem circuito ao comando");
                    trans.Start();
                    // The transaction's failure handling is set through
                    // ConfigurarFalhasParaRollbackSeguro before any model change.
                    ConfigurarFalhasParaRollbackSeguro(trans);

                    // Success is not taken from this call. It is measured after the commit by
                    // reading the circuit's members again.
                    TentarAdicionarElementosAoCircuito(sistema, sem, doc);

                    try { doc.Regenerate(); } catch { }

                    // A commit that returns any status other than Committed is reported as a
                    // failure.
                    var st = trans.Commit();
                    if (st != Autodesk.Revit.DB.TransactionStatus.Committed)
                    {
                        aviso = "O Revit não confirmou a inclusão das luminárias sem circuito no circuito " + (grupo.Circuito ?? "-") + ".";
                        return false;
                    }
                }
                catch (System.Exception ex)
                {
                    // Rollback is attempted only while the transaction is started and not yet
                    // ended, because an exception may come after the commit has already closed it.
                    try { if (trans != null && trans.HasStarted() && !trans.HasEnded()) trans.RollBack(); } catch { }
                    aviso = "Não foi possível incluir as luminárias sem circuito no circuito " + (grupo.Circuito ?? "-") + ".\n\n" + ex.Message;
                    return false;
                }

                try { doc.Regenerate(); } catch { }

                // Recalcula o resultado real, mas a operação já foi transacionada.
                var idsPosterior = ObterIdsElementosDoSistema(sistema) ?? new System.Collections.Generic.HashSet<int>();
                // Each candidate is counted as added or not added against the members read after
                // the commit. For example, 4 candidates with 3 found gives adicionadas 3, an aviso
                // reading "3 de 4", and false, while the 3 that joined stay committed.
                var naoFicaram = new System.Collections.Generic.List<int>();
                foreach (Autodesk.Revit.DB.ElementId id in sem)
                {
                    int idInt = BelravelIdInt(id);
                    if (idInt > 0 && idsPosterior.Contains(idInt))
                        adicionadas++;
                    else if (idInt > 0)
                        naoFicaram.Add(idInt);
                }

                if (naoFicaram.Count > 0)
                {
                    aviso = "Foram associadas " + adicionadas.ToString(System.Globalization.CultureInfo.InvariantCulture) + " de " + sem.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " luminária(s) sem circuito ao circuito " + (grupo.Circuito ?? "-") + ".\n\nNão foi possível incluir os elementos: " + string.Join(", ", naoFicaram.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()) + ".";
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                aviso = "Falha ao associar automaticamente as luminárias sem circuito ao circuito do comando.\n\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Current load of a circuit in VA. It first uses the circuit's own load parameters, and if
        /// none is positive it sums the apparent power of its members that pass
        /// ElementoEhLuminariaReal. Members that are not fixtures add nothing. For example, one
        /// fixture at 60 VA and two without power parameters sum to 60 + 100 + 100 = 260.
        /// </summary>
        private static double ObterCargaAtualSistemaMultitecla(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Electrical.ElectricalSystem sistema)
        {
            try
            {
                if (doc == null || sistema == null)
                    return 0d;

                double va = LerParametroNumeroOuTexto(sistema, new[]
                {
                    "BELRAVEL_Potencia_VA","V8_Potencia_VA","Potência Total (VA)","Potencia Total (VA)",
                    "Potência Aparente","Potencia Aparente","Apparent Load","Apparent Power",
                    "True Load","Carga Aparente","VA"
                });
                if (va > 0d)
                    return va;

                var ids = ObterIdsElementosDoSistema(sistema);
                // A circuit with no readable members gives 0, as does any exception.
                if (ids == null || ids.Count == 0)
                    return 0d;

                double soma = 0d;
                foreach (int id in ids)
                {
                    try
                    {
                        Autodesk.Revit.DB.Element e = doc.GetElement(CriarElementIdCompat(id));
                        if (e != null && ElementoEhLuminariaReal(e))
                            soma += LerPotenciaAparenteLuminariaMultitecla(e);
                    }
                    catch { }
                }

                return soma;
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Voltage is read from the circuit first. If that gives nothing positive, it takes the
        /// first fixture, in enumeration order, with a positive voltage parameter. It returns 0
        /// when nothing is found.
        /// </summary>
        private static double ObterTensaoGrupoMultitecla(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> luminarias)
        {
            try
            {
                if (sistema != null)
                {
                    double v = LerParametroNumeroOuTexto(sistema, new[]
                    {
                        "Tensão","Tensao","Tensão (V)","Tensao (V)","Voltage","Volts","V"
                    });
                    if (v > 0d)
                        return v;
                }

                foreach (Autodesk.Revit.DB.ElementId id in luminarias ?? System.Linq.Enumerable.Empty<Autodesk.Revit.DB.ElementId>())
                {
                    try
                    {
                        double v = LerParametroNumeroOuTexto(doc != null ? doc.GetElement(id) : null, new[]
                        {
                            "BELRAVEL_Tensao","V8_Tensao","Tensão","Tensao","Tensão (V)","Tensao (V)","Voltage","Volts","V"
                        });
                        if (v > 0d)
                            return v;
                    }
                    catch { }
                }
            }
            catch { }

            return 0d;
        }

        /// <summary>
        /// Maps voltage to a VA ceiling: above 0 and below 180 V gives 1270, 180 V or more gives
        /// 2200, and zero, negative or NaN gives 0. For example, 127 V gives 1270 and 220 V gives
        /// 2200.
        /// </summary>
        private static double LimiteSugestaoIluminacaoVa(double tensao)
        {
            if (tensao > 0d && tensao < 180d)
                return 1270d;
            if (tensao >= 180d)
                return 2200d;
            return 0d;
        }

        /// <summary>
        /// The panel is the circuit's BaseEquipment. A null circuit, or a read that throws, gives
        /// null.
        /// </summary>
        private static Autodesk.Revit.DB.FamilyInstance ObterPainelDoSistemaMultitecla(Autodesk.Revit.DB.Electrical.ElectricalSystem sistema)
        {
            try
            {
                return sistema != null ? sistema.BaseEquipment : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Proposes the lowest free run of consecutive positions on the current circuit's panel.
        /// The run has as many slots as the group's current circuit has numbers, limited to 1 to 3.
        /// It returns an empty string when an input is missing, the panel is unknown, nothing is
        /// free up to position 500, or anything throws.
        /// </summary>
        private static string SugerirNovoCircuitoLivreMultitecla(
            Autodesk.Revit.DB.Document doc,
            AssistenteGrupoVinculoNativo grupo,
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistemaAtual,
            System.Collections.Generic.IEnumerable<string> circuitosJaPlanejados)
        {
            try
            {
                if (doc == null || grupo == null || sistemaAtual == null)
                    return string.Empty;

                Autodesk.Revit.DB.FamilyInstance painel = ObterPainelDoSistemaMultitecla(sistemaAtual);
                if (painel == null)
                    return string.Empty;

                var numerosSelecionados = ExtrairNumerosCircuito(grupo.Circuito);
                // The slot count follows the current circuit, so a circuit yielding two numbers
                // gets a two-slot proposal. An unparseable circuit gets one slot.
                int span = numerosSelecionados != null && numerosSelecionados.Count > 0
                    ? System.Math.Max(1, System.Math.Min(3, numerosSelecionados.Count))
                    : 1;

                // Positions count as taken if the panel already uses them, reserves them, or
                // another proposal in the same run has already claimed them.
                var ocupados = ObterCircuitosOcupadosDoPainel(doc, painel, grupo.Qdc);
                foreach (int n in NumerosReservasPainel(LerReservasPainel(painel)))
                    ocupados.Add(n);

                // Planned circuits are included so that several suggestions made in one pass do
                // not propose the same numbers. A planned entry that fails to parse is ignored.
                foreach (string c in circuitosJaPlanejados ?? System.Linq.Enumerable.Empty<string>())
                {
                    try
                    {
                        foreach (int n in ExtrairNumerosCircuito(c))
                        {
                            if (n > 0)
                                ocupados.Add(n);
                        }
                    }
                    catch { }
                }

                // Tries each start position from 1 to 500, and a start is accepted only when all
                // `span` positions from it are unused. For example, with span 2 and {1,2,4} taken,
                // starts 1 to 4 fail and "5,6" is returned.
                for (int inicio = 1; inicio <= 500; inicio++)
                {
                    bool livre = true;
                    for (int k = 0; k < span; k++)
                    {
                        if (ocupados.Contains(inicio + k))
                        {
                            livre = false;
                            break;
                        }
                    }

                    if (livre)
                    {
                        if (span == 1)
                            return inicio.ToString(System.Globalization.CultureInfo.InvariantCulture);

                        return string.Join(",", System.Linq.Enumerable.Range(inicio, span).Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Returns false when any selected element already belongs to a power circuit other than
        /// `sistemaAtual`. Elements that are only in `sistemaAtual` are allowed, since they are the
        /// ones being moved out. An exception while checking one id skips that id, and an outer
        /// exception returns false with a message.
        /// </summary>
        private static bool SelecionadasPodemVirarNovoCircuitoMultitecla(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistemaAtual,
            System.Collections.Generic.IList<Autodesk.Revit.DB.ElementId> escolhidas,
            out string motivo)
        {
            motivo = string.Empty;
            try
            {
                if (doc == null || sistemaAtual == null || escolhidas == null || escolhidas.Count == 0)
                {
                    motivo = "Não foi possível validar as luminárias selecionadas.";
                    return false;
                }

                int idAtual = BelravelIdInt(sistemaAtual.Id);
                foreach (Autodesk.Revit.DB.ElementId id in escolhidas)
                {
                    try
                    {
                        if (id == null || id == Autodesk.Revit.DB.ElementId.InvalidElementId)
                            continue;

                        // Each id is looked up separately, so the first conflicting circuit found
                        // decides the message.
                        var sistemasDoElemento = EncontrarSistemasDePotenciaContendoIds(doc, new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> { id })
                            ?? new System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem>();

                        foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem sys in sistemasDoElemento)
                        {
                            if (sys == null)
                                continue;
                            int idSys = BelravelIdInt(sys.Id);
                            if (idSys <= 0 || idSys == idAtual)
                                continue;

                            string c = LerParametroTexto(sys, new[]
                            {
                                "Número do Circuito","Numero do Circuito","Nº Circuito","N° Circuito","Circuit Number","Circuito","Circuit","Circuit Name","Number"
                            });
                            // The message names the conflicting circuit number when it can be
                            // read.
                            motivo = "Há luminária(s) selecionada(s) que já pertencem a outro circuito de potência" + (string.IsNullOrWhiteSpace(c) ? "." : " (" + c + ").") + " Para segurança, o BELRAVEL não moverá automaticamente cargas de outro circuito.";
                            return false;
                        }
                    }
                    catch { }
                }

                return true;
            }
            catch
            {
                motivo = "Não foi possível confirmar a origem elétrica das luminárias selecionadas.";
                return false;
            }
        }

        /// <summary>
        /// Moves the chosen fixtures into a new power circuit numbered `circuitoNovo` on the
        /// current circuit's panel. All checks run before any change, and every change happens
        /// inside one transaction group that is rolled back if a later step or the final check
        /// fails. On success the group is merged into one undo step and `grupo.Circuito` takes the
        /// new number.
        /// </summary>
        private static bool CriarNovoCircuitoParaGrupoMultitecla(
            Autodesk.Revit.DB.Document doc,
            AssistenteGrupoVinculoNativo grupo,
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistemaAtual,
            System.Collections.Generic.IList<Autodesk.Revit.DB.ElementId> escolhidas,
            string circuitoNovo,
            double tensao,
            out string detalhe)
        {
            detalhe = string.Empty;
            Autodesk.Revit.DB.TransactionGroup tg = null;

            try
            {
                if (doc == null || grupo == null || sistemaAtual == null || escolhidas == null || escolhidas.Count == 0 || string.IsNullOrWhiteSpace(circuitoNovo))
                {
                    detalhe = "Dados insuficientes para criar o novo circuito.";
                    return false;
                }

                Autodesk.Revit.DB.FamilyInstance painel = ObterPainelDoSistemaMultitecla(sistemaAtual);
                if (painel == null)
                {
                    detalhe = "Não foi possível identificar o QDC/Painel do circuito atual.";
                    return false;
                }

                // The number is checked again here because it was suggested earlier and the panel
                // may have changed since.
                if (EncontrarSistemaExistentePorCircuito(doc, painel, circuitoNovo) != null)
                {
                    detalhe = "O circuito sugerido " + circuitoNovo + " deixou de estar livre. Refaça a operação para o BELRAVEL buscar outro número.";
                    return false;
                }

                var ocupados = ObterCircuitosOcupadosDoPainel(doc, painel, grupo.Qdc);
                foreach (int n in NumerosReservasPainel(LerReservasPainel(painel)))
                    ocupados.Add(n);

                // Every position of a multi-slot number is checked against used and reserved
                // positions, so a single clash rejects the whole number.
                foreach (int n in ExtrairNumerosCircuito(circuitoNovo))
                {
                    if (ocupados.Contains(n))
                    {
                        detalhe = "O circuito " + circuitoNovo + " já possui posição ocupada/reservada no QDC/Painel.";
                        return false;
                    }
                }

                string motivoBloqueio;
                if (!SelecionadasPodemVirarNovoCircuitoMultitecla(doc, sistemaAtual, escolhidas, out motivoBloqueio))
                {
                    detalhe = motivoBloqueio;
                    return false;
                }

                // Removes null, invalid and repeated ids, keeping the first ElementId for each
                // integer id.
                var idsSelecionados = escolhidas
                    .Where(id => id != null && id != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    .GroupBy(id => BelravelIdInt(id))
                    .Select(g => g.First())
                    .ToList();

                if (idsSelecionados.Count == 0)
                {
                    detalhe = "Nenhuma luminária válida foi encontrada para o novo circuito.";
                    return false;
                }

                var idsAtual = ObterIdsElementosDoSistema(sistemaAtual) ?? new System.Collections.Generic.HashSet<int>();
                // Only selected fixtures that are currently in `sistemaAtual` need to be detached
                // before the new circuit is created.
                var removidosDoAtual = idsSelecionados.Where(id => idsAtual.Contains(BelravelIdInt(id))).ToList();

                // Removal, creation and renumbering are separate transactions, and the group lets
                // all of them be undone together.
                tg = new Autodesk.Revit.DB.TransactionGroup(doc, "BELRAVEL - Criar novo circuito para multitecla");
                tg.Start();

                if (removidosDoAtual.Count > 0)
                {
                    Autodesk.Revit.DB.Transaction trRemove = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Separar luminárias do circuito atual");
                    trRemove.Start();
                    ConfigurarFalhasParaRollbackSeguro(trRemove);
                    bool remOk = TentarRemoverElementosDoCircuito(sistemaAtual, removidosDoAtual, doc);
                    Autodesk.Revit.DB.TransactionStatus remSt = trRemove.Commit();
                    // Removal counts as done only when the helper reports success and the
                    // transaction commits.
                    if (!remOk || remSt != Autodesk.Revit.DB.TransactionStatus.Committed)
                    {
                        try { tg.RollBack(); } catch { }
                        detalhe = "O Revit não permitiu retirar as luminárias selecionadas do circuito " + (grupo.Circuito ?? "-") + ".";
                        return false;
                    }

                    try { doc.Regenerate(); } catch { }
                }

                Autodesk.Revit.DB.Electrical.ElectricalSystem novoSistema = null;
                Autodesk.Revit.DB.Transaction trCreate = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Criar circuito " + circuitoNovo);
                trCreate.Start();
                ConfigurarFalhasParaRollbackSeguro(trCreate);

                try
                {
                    // Creation failures, whether an exception or a null result, are handled alike
                    // by the null check below.
                    novoSistema = Autodesk.Revit.DB.Electrical.ElectricalSystem.Create(
                        doc,
                        idsSelecionados,
                        Autodesk.Revit.DB.Electrical.ElectricalSystemType.PowerCircuit);
                }
                catch
                {
                    novoSistema = null;
                }

                if (novoSistema == null)
                {
                    try { if (trCreate.HasStarted() && !trCreate.HasEnded()) trCreate.RollBack(); } catch { }
                    try { tg.RollBack(); } catch { }
                    detalhe = "O Revit não conseguiu criar um PowerCircuit com as luminárias selecionadas.";
                    return false;
                }

                var circInfo = new CircuitarDispositivoItem();
                circInfo.Circuito = circuitoNovo;
                circInfo.Qdc = grupo.Qdc;
                circInfo.Uso = "Iluminação (Residencial)";
                // An unknown voltage falls back to 220 V.
                circInfo.Tensao = tensao > 0d ? tensao : 220d;
                var numsNovo = ExtrairNumerosCircuito(circuitoNovo);
                // Fase holds the number of positions in the new number, limited to 1 to 3. For
                // example, a number yielding two positions gives "2".
                int spanNovo = numsNovo != null && numsNovo.Count > 0
                    ? System.Math.Max(1, System.Math.Min(3, numsNovo.Count))
                    : 1;
                circInfo.Fase = spanNovo.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Circuit data and panel assignment are applied inside trCreate, so they commit or
                // fail together with the creation.
                AplicarDadosNoCircuitoNativo(novoSistema, circInfo, painel);
                TentarSelecionarPainel(novoSistema, painel);

                Autodesk.Revit.DB.TransactionStatus createStatus = trCreate.Commit();
                if (createStatus != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    try { tg.RollBack(); } catch { }
                    detalhe = "O Revit não confirmou a criação do novo circuito " + circuitoNovo + ".";
                    return false;
                }

                try { doc.Regenerate(); } catch { }
                // Renumbering happens after trCreate commits but still inside the group, so the
                // final check can still undo it.
                TentarMoverCircuitoParaNumeroDesejado(doc, novoSistema, painel, circuitoNovo);
                try { doc.Regenerate(); } catch { }

                Autodesk.Revit.DB.Electrical.ElectricalSystem criado = EncontrarSistemaExistentePorCircuito(doc, painel, circuitoNovo);
                // The circuit found at the requested number must be the one just created,
                // otherwise the whole group is rolled back.
                if (criado == null || BelravelIdInt(criado.Id) != BelravelIdInt(novoSistema.Id))
                {
                    try { tg.RollBack(); } catch { }
                    detalhe = "O circuito foi criado, mas o Revit não conseguiu posicioná-lo em " + circuitoNovo + ". Nenhuma alteração foi mantida.";
                    return false;
                }

                var idsNovo = ObterIdsElementosDoSistema(criado) ?? new System.Collections.Generic.HashSet<int>();
                // Every selected fixture must be a member of the new circuit, or nothing is kept.
                bool todosNoAlvo = idsSelecionados.All(id => idsNovo.Contains(BelravelIdInt(id)));
                if (!todosNoAlvo)
                {
                    try { tg.RollBack(); } catch { }
                    detalhe = "Nem todas as luminárias selecionadas entraram no novo circuito. Nenhuma alteração foi mantida.";
                    return false;
                }

                // Assimilate merges the group's transactions into a single undo entry.
                tg.Assimilate();
                // The group is updated only after every verification has passed.
                grupo.Circuito = circuitoNovo;
                detalhe = "Novo circuito " + circuitoNovo + " criado no " + (string.IsNullOrWhiteSpace(grupo.Qdc) ? "QDC/Painel" : grupo.Qdc) +
                    " para as " + idsSelecionados.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " luminária(s) desta tecla. A tecla física selecionada na próxima etapa também será transferida para este circuito.";
                return true;
            }
            catch (System.Exception ex)
            {
                // Any unexpected exception rolls back the group if it was started, discarding all
                // changes made here.
                try { if (tg != null && tg.HasStarted()) tg.RollBack(); } catch { }
                detalhe = "Não foi possível criar o novo circuito automaticamente.\n\n" + ex.Message;
                return false;
            }
        }

    }
}
