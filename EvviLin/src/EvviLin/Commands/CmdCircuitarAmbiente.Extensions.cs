/*
 * Links existing Revit electrical systems to a chosen panel and writes generated descriptions and
 * item data into those native circuits. TentarSelecionarPainelEmSistemasExistentes and
 * AtualizarDescricoesAutomaticasDosCircuitos first scan the document's ElectricalSystem elements
 * without changing anything. They open a Transaction only when at least one system needs work, and
 * roll it back if an exception escapes the loop. Systems are matched to device items by shared
 * integer element ids, and in the description path also by circuit numbers. The text comes from
 * MontarDescricaoAutomaticaCircuito, built from room names and load kinds of both the items and
 * the system's own elements. AplicarDadosNoCircuitoNativo and the native load-name writer open no
 * transaction of their own, so callers must already have one open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;



namespace EvviLin.Commands
{
    /// <summary>
    /// Rotinas auxiliares do comando CmdCircuitarAmbiente.
    /// Vinculam Sistemas Elétricos existentes ao painel e gravam descrições e dados nos circuitos nativos.
    /// </summary>
    public partial class CmdCircuitarAmbiente : Autodesk.Revit.UI.IExternalCommand
    {
        // Assinaturas esperadas por chamadas internas do comando principal.
        private static void TentarSelecionarPainelEmSistemasExistentes(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids,
            Autodesk.Revit.DB.FamilyInstance painel)
        {
            // Declared outside the try so the catch block can still reach it and roll back a
            // transaction that started but never reached Commit.
            Autodesk.Revit.DB.Transaction transacaoSegura = null;

            try
            {
                // Any missing input ends the method before a collector or transaction is created,
                // so the model is left untouched.
                if (doc == null || ids == null || ids.Count == 0 || painel == null)
                {
                    return;
                }

                // All electrical systems in the document, of any system type; nothing here narrows
                // the list to power circuits, so every system is a candidate.
                System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem> sistemas =
                    new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                        .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                        .Where(s => s != null)
                        .ToList();

                System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem> alvos =
                    new System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem>();

                foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        // Each system's element ids come back as plain ints, so the ElementId list
                        // from the caller is turned into ints the same way before the membership
                        // test below.
                        System.Collections.Generic.HashSet<int> idsSistema =
                            ObterIdsElementosDoSistema(sistema);

                        // A single shared id is enough to count the system as belonging to the
                        // room's devices; if none of the ids match, the system is skipped.
                        bool pertenceAoAmbiente =
                            ids.Any(id => idsSistema.Contains(BelravelIdInt(id)));

                        if (!pertenceAoAmbiente)
                        {
                            continue;
                        }

                        // The circuit number is looked up under several Portuguese and English
                        // parameter names, because the parameter's display name depends on the
                        // Revit language and template.
                        string numeroAtual = LerParametroTexto(
                            sistema,
                            new string[]
                            {
                                "Número do Circuito",
                                "Numero do Circuito",
                                "Circuit Number",
                                "Circuito",
                                "Circuit"
                            });

                        // Panel text is read the same way, trying each of the listed panel-related
                        // names.
                        string painelAtual = LerParametroTexto(
                            sistema,
                            new string[]
                            {
                                "Painel",
                                "Panel",
                                "Panel Name",
                                "QDC",
                                "Quadro"
                            });

                        // A system is left alone only when both its number passes
                        // CircuitoNativoNomeadoValido and its panel text is non-blank; if either
                        // check fails, it becomes a target for SelectPanel.
                        bool jaTemPadrao = CircuitoNativoNomeadoValido(numeroAtual)
                                            && !string.IsNullOrWhiteSpace(painelAtual);

                        if (!jaTemPadrao)
                        {
                            alvos.Add(sistema);
                        }
                    }
                    catch
                    {
                    }
                }

                if (alvos.Count == 0)
                {
                    return;
                }

                // The transaction is created only after the read-only scan has found targets, so a
                // pass with nothing to link adds no entry to the undo history.
                transacaoSegura = new Autodesk.Revit.DB.Transaction(
                    doc,
                    "BELRAVEL - Vincular Sistema Existente ao Painel");

                transacaoSegura.Start();

                // Called right after Start and before any edit, so whatever failure handling it
                // sets on the transaction is already in place for the SelectPanel calls.
                ConfigurarFalhasParaRollbackSeguro(transacaoSegura);

                foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem sistemaAlvo in alvos)
                {
                    // TentarSelecionarPainel swallows its own exceptions, so one system that
                    // cannot take the panel does not stop the others or block the commit.
                    TentarSelecionarPainel(sistemaAlvo, painel);
                }

                // Reached only when the loop completes; an exception thrown by Start, the failure
                // setup or Commit itself jumps to the rollback below.
                transacaoSegura.Commit();
            }
            catch
            {
                try
                {
                    // RollBack is legal only on a transaction that was started and has not yet
                    // ended, which is why both states are checked; the surrounding catch keeps a
                    // failed rollback from propagating to the command.
                    if (transacaoSegura != null &&
                        transacaoSegura.HasStarted() &&
                        !transacaoSegura.HasEnded())
                    {
                        transacaoSegura.RollBack();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the power-circuit systems that contain at least one of the given element ids,
        /// each system listed once. It returns an empty list for null or empty input, or when no id
        /// converts to a positive int.
        /// </summary>
        private static System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem> EncontrarSistemasDePotenciaContendoIds(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids)
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem> resultado =
                new System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem>();

            try
            {
                if (doc == null || ids == null || ids.Count == 0)
                {
                    return resultado;
                }

                // Ids are converted once into a set of positive ints, so ids that yield zero,
                // negative values or exceptions drop out instead of failing the whole search.
                System.Collections.Generic.HashSet<int> destino =
                    new System.Collections.Generic.HashSet<int>();

                foreach (Autodesk.Revit.DB.ElementId id in ids)
                {
                    try
                    {
                        int valor = BelravelIdInt(id);
                        // For example, ids whose integer values are 0, 512 and 512 leave only
                        // {512} in the set.
                        if (valor > 0)
                        {
                            destino.Add(valor);
                        }
                    }
                    catch
                    {
                    }
                }

                if (destino.Count == 0)
                {
                    return resultado;
                }

                System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem> sistemas =
                    new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                        .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                        .Where(s => s != null)
                        .ToList();

                foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        // Non-power systems are skipped before their element ids are gathered.
                        if (!SistemaEhCircuitoDePotencia(sistema))
                        {
                            continue;
                        }

                        System.Collections.Generic.HashSet<int> idsSistema =
                            ObterIdsElementosDoSistema(sistema);

                        if (idsSistema == null || idsSistema.Count == 0)
                        {
                            continue;
                        }

                        // The system qualifies as soon as any requested id appears among its
                        // element ids.
                        bool pertence = destino.Any(id => idsSistema.Contains(id));

                        if (!pertence)
                        {
                            continue;
                        }

                        // Duplicates are detected by comparing the integer ids, so a system
                        // already in the result is not added twice.
                        bool jaIncluido = resultado.Any(
                            s => BelravelIdInt(s.Id) == BelravelIdInt(sistema.Id));

                        if (!jaIncluido)
                        {
                            resultado.Add(sistema);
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

            // Every exception inside is swallowed, so callers always get a list, possibly partial
            // or empty, and never an exception.
            return resultado;
        }

        /// <summary>
        /// Assigns the panel through a SelectPanel(FamilyInstance) method found by reflection on
        /// the runtime type. If no method with exactly that signature exists, nothing happens, and
        /// any exception thrown by the invoked call is swallowed. It needs an open transaction from
        /// the caller.
        /// </summary>
        private static void TentarSelecionarPainel(
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            Autodesk.Revit.DB.FamilyInstance painel)
        {
            try
            {
                if (sistema == null || painel == null)
                {
                    return;
                }

                var selectPanelMethod = sistema.GetType().GetMethod(
                    "SelectPanel",
                    new[] { typeof(Autodesk.Revit.DB.FamilyInstance) });

                if (selectPanelMethod != null)
                {
                    // Invoke wraps exceptions from SelectPanel in TargetInvocationException, which
                    // the empty catch below discards, so the caller never learns whether the
                    // assignment worked.
                    selectPanelMethod.Invoke(sistema, new object[] { painel });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups items by normalized circuit, finds the existing power system for each group, and
        /// writes a generated description to it. It also copies that description back into each
        /// item's Descricao. All writes share one transaction, which is opened only when there is
        /// both a system to search and a group to process.
        /// </summary>
        private static void AtualizarDescricoesAutomaticasDosCircuitos(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Element qdcSelecionado,
            System.Collections.Generic.List<CircuitarDispositivoItem> itens)
        {
            Autodesk.Revit.DB.Transaction transacaoSegura = null;

            try
            {
                if (doc == null || itens == null || itens.Count == 0)
                {
                    return;
                }

                // A selected element that is not a FamilyInstance leaves painel null, and the
                // panel filter in both matching passes is then switched off.
                Autodesk.Revit.DB.FamilyInstance painel =
                    qdcSelecionado as Autodesk.Revit.DB.FamilyInstance;

                // The panel's name is passed along with the panel to SistemaPertenceAoPainel,
                // presumably so ownership can also be checked by name.
                string qdcNome =
                    qdcSelecionado != null
                        ? ObterNomeElemento(qdcSelecionado)
                        : string.Empty;

                // Only power circuits are kept; if the document has none, the method returns
                // before any grouping work.
                System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem> sistemasExistentes =
                    new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                        .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                        .Where(s => s != null && SistemaEhCircuitoDePotencia(s))
                        .ToList();

                if (sistemasExistentes.Count == 0)
                {
                    return;
                }

                // Four filters feed the grouping, applied innermost first: null items are removed,
                // then items whose circuit fails CircuitoNativoNomeadoValido, then items that
                // ItemEhComandoDeIluminacao flags.
                System.Collections.Generic.List<IGrouping<string, CircuitarDispositivoItem>> grupos =
                    System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.GroupBy(
                                System.Linq.Enumerable.Where(
                                    System.Linq.Enumerable.Where(
                                        System.Linq.Enumerable.Where(
                                            itens,
                                            delegate (CircuitarDispositivoItem i)
                                            {
                                                return i != null;
                                            }),
                                        delegate (CircuitarDispositivoItem i)
                                        {
                                            return CircuitoNativoNomeadoValido(i.Circuito);
                                        }),
                                    delegate (CircuitarDispositivoItem i)
                                    {
                                        return !ItemEhComandoDeIluminacao(i);
                                    }),
                                delegate (CircuitarDispositivoItem i)
                                {
                                    // Grouping uses OrdinalIgnoreCase on the normalized circuit,
                                    // so two items whose normalized circuit texts differ only in
                                    // letter case land in the same group.
                                    return CmdCircuitarAmbiente.NormalizarCircuitoParaComparacao(i.Circuito);
                                },
                                System.StringComparer.OrdinalIgnoreCase),
                            delegate (global::System.Linq.IGrouping<string, CircuitarDispositivoItem> g)
                            {
                                // Groups whose normalized key is blank are dropped, so items whose
                                // circuit normalizes to nothing never reach a system.
                                return !string.IsNullOrWhiteSpace(g.Key);
                            }));

                if (grupos.Count == 0)
                {
                    return;
                }

                // One transaction covers every group; a group that throws is skipped by the inner
                // catch and does not undo the groups already written.
                transacaoSegura = new Autodesk.Revit.DB.Transaction(
                    doc,
                    "BELRAVEL - Atualizar descrições automáticas dos circuitos");

                transacaoSegura.Start();

                ConfigurarFalhasParaRollbackSeguro(transacaoSegura);

                foreach (IGrouping<string, CircuitarDispositivoItem> grupo in grupos)
                {
                    try
                    {
                        List<CircuitarDispositivoItem> itensGrupo =
                            System.Linq.Enumerable.ToList(
                                System.Linq.Enumerable.Where(
                                    grupo,
                                    delegate (CircuitarDispositivoItem i)
                                    {
                                        return i != null;
                                    }));

                        // Both the item's own element id and its main element id are collected, so
                        // a system that holds either the nested device or its parent instance
                        // counts as a match.
                        HashSet<int> idsGrupo = new System.Collections.Generic.HashSet<int>();

                        foreach (CircuitarDispositivoItem item in itensGrupo)
                        {
                            if (item == null)
                            {
                                continue;
                            }

                            if (item.ElementIdInt > 0)
                            {
                                idsGrupo.Add(item.ElementIdInt);
                            }

                            if (item.ElementoPrincipalIdInt > 0)
                            {
                                idsGrupo.Add(item.ElementoPrincipalIdInt);
                            }
                        }

                        // First matching pass: the first system, in collector order, that passes
                        // the panel filter and shares at least one element id with the group.
                        Autodesk.Revit.DB.Electrical.ElectricalSystem sistemaNoPainel =
                            System.Linq.Enumerable.FirstOrDefault(
                                sistemasExistentes,
                                s =>
                                {
                                    try
                                    {
                                        if (s == null)
                                        {
                                            return false;
                                        }

                                        // When painel is null this check is skipped, so systems on
                                        // any panel may match.
                                        if (painel != null && !SistemaPertenceAoPainel(s, painel, qdcNome))
                                        {
                                            return false;
                                        }

                                        HashSet<int> idsSistema =
                                            ObterIdsElementosDoSistema(s);

                                        return idsSistema != null &&
                                               System.Linq.Enumerable.Any(
                                                   idsSistema,
                                                   delegate (int idSistemaElemento)
                                                   {
                                                       return idsGrupo.Contains(idSistemaElemento);
                                                   });
                                    }
                                    catch
                                    {
                                        return false;
                                    }
                                });

                        // Second pass, used only when no system shares an element id: match by
                        // circuit numbers instead, still under the same panel filter.
                        if (sistemaNoPainel == null)
                        {
                            sistemaNoPainel =
                                System.Linq.Enumerable.FirstOrDefault(
                                    sistemasExistentes,
                                    s =>
                                    {
                                        try
                                        {
                                            if (s == null)
                                            {
                                                return false;
                                            }

                                            if (painel != null && !SistemaPertenceAoPainel(s, painel, qdcNome))
                                            {
                                                return false;
                                            }

                                            // The system's number text is read under a broader
                                            // list of names than in the linking method, including
                                            // "Nº", "N°", "Circuit Name" and "Number".
                                            List<int> numerosSistema =
                                                ExtrairNumerosCircuito(
                                                    LerParametroTexto(
                                                        s,
                                                        new string[]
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
                                                        }));

                                            List<int> numerosGrupo =
                                                ExtrairNumerosCircuito(grupo.Key);

                                            // A single shared number is enough: if the system's
                                            // list and the group key's list both contain 3, the
                                            // system is chosen. If either list is null, the system
                                            // is rejected.
                                            return numerosSistema != null &&
                                                   numerosGrupo != null &&
                                                   System.Linq.Enumerable.Any(
                                                       numerosSistema,
                                                       delegate (int n)
                                                       {
                                                           return numerosGrupo.Contains(n);
                                                       });
                                        }
                                        catch
                                        {
                                            return false;
                                        }
                                    });
                        }

                        // A group with no matching system is skipped silently, and its items keep
                        // their old Descricao.
                        if (sistemaNoPainel == null)
                        {
                            continue;
                        }

                        // An empty description comes back both when there is nothing to say and
                        // when building it threw, and in either case nothing is written for the
                        // group.
                        string descricao =
                            MontarDescricaoAutomaticaCircuito(
                                sistemaNoPainel,
                                itensGrupo);

                        if (string.IsNullOrWhiteSpace(descricao))
                        {
                            continue;
                        }

                        // The native load name is tried first; its result decides below whether
                        // the fallback parameters are written.
                        bool gravouNomeCargaNativo =
                            TentarGravarNomeCargaNativoCircuito(sistemaNoPainel, descricao);

                        int aplicados = 0;
                        int falhas = 0;

                        // The plugin's own description parameters are always written, whether or
                        // not the native write succeeded. The counters are filled by
                        // AplicarParametroTexto.
                        AplicarParametroTexto(
                            sistemaNoPainel,
                            new string[]
                            {
                                "BELRAVEL_Descricao_Circuito",
                                "V8_Descricao_Circuito"
                            },
                            descricao,
                            ref aplicados,
                            ref falhas);

                        // Load-name-like parameters are written only when the native write could
                        // not be confirmed, so a confirmed native write is not overwritten through
                        // another name.
                        if (!gravouNomeCargaNativo)
                        {
                            AplicarParametroTexto(
                                sistemaNoPainel,
                                new string[]
                                {
                                    "Circuit Description",
                                    "Load Name",
                                    "Nome da Carga",
                                    "Nome Carga",
                                    "Descrição da Carga",
                                    "Descricao da Carga"
                                },
                                descricao,
                                ref aplicados,
                                ref falhas);
                        }

                        // Items are updated in memory even if none of the parameter writes stuck,
                        // so callers see the same text that was attempted on the model.
                        foreach (CircuitarDispositivoItem itemDescricao in itensGrupo)
                        {
                            if (itemDescricao != null)
                            {
                                itemDescricao.Descricao = descricao;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Regenerate has its own try, so a failure there does not skip the commit of the
                // edits already made.
                try
                {
                    doc.Regenerate();
                }
                catch
                {
                }

                // An exception from Commit lands in the outer catch, which rolls back the
                // transaction if it is still open.
                transacaoSegura.Commit();
            }
            catch
            {
                try
                {
                    // Same guard as in the linking method: rollback only for a transaction that
                    // started and has not ended.
                    if (transacaoSegura != null &&
                        transacaoSegura.HasStarted() &&
                        !transacaoSegura.HasEnded())
                    {
                        transacaoSegura.RollBack();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes the description as the circuit's native load name and returns true only if
        /// reading the value back, trimmed and compared ordinally, gives the same text. It tries
        /// the LoadName property first, then the RBS_ELEC_CIRCUIT_NAME built-in parameter. It needs
        /// an open transaction.
        /// </summary>
        private static bool TentarGravarNomeCargaNativoCircuito(
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            string descricao)
        {
            try
            {
                if (sistema == null || string.IsNullOrWhiteSpace(descricao))
                {
                    return false;
                }

                string texto = descricao.Trim();

                try
                {
                    // Reflection is used, so if the runtime type has no public instance LoadName
                    // property, or it has no setter, this step is skipped without error.
                    PropertyInfo propLoadName = sistema.GetType().GetProperty(
                        "LoadName",
                        BindingFlags.Instance | BindingFlags.Public);

                    if (propLoadName != null && propLoadName.CanWrite)
                    {
                        propLoadName.SetValue(sistema, texto, null);

                        // Reading back checks that the setter kept the value. If the property has
                        // no getter, valorLido stays null and the code falls through to the
                        // parameter route.
                        object valorLido = propLoadName.CanRead
                            ? propLoadName.GetValue(sistema, null)
                            : null;

                        // The read-back value is trimmed before an ordinal comparison, so padding
                        // added by the model does not count as a mismatch, but a change in case
                        // does.
                        if (valorLido != null &&
                            string.Equals(valorLido.ToString().Trim(), texto, System.StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    Autodesk.Revit.DB.BuiltInParameter parametroNativo;

                    // The built-in parameter is resolved from its name with ignoreCase true, so if
                    // the installed enum has no such member, this route is skipped instead of
                    // failing to compile or throwing.
                    if (System.Enum.TryParse<Autodesk.Revit.DB.BuiltInParameter>(
                            "RBS_ELEC_CIRCUIT_NAME",
                            true,
                            out parametroNativo))
                    {
                        Autodesk.Revit.DB.Parameter parametro = sistema.get_Parameter(parametroNativo);

                        // Only a writable string parameter is set; a missing, read-only or
                        // non-string parameter leaves the result false.
                        if (parametro != null &&
                            !parametro.IsReadOnly &&
                            parametro.StorageType == Autodesk.Revit.DB.StorageType.String)
                        {
                            parametro.Set(texto);

                            // A null AsString is treated as empty, so a write that did not stick
                            // compares unequal and the method goes on to return false.
                            if (string.Equals(
                                    (parametro.AsString() ?? string.Empty).Trim(),
                                    texto,
                                    System.StringComparison.Ordinal))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            // Reached when every route failed, was unavailable, or could not be confirmed; the
            // caller then writes the fallback description parameters.
            return false;
        }

        /// <summary>
        /// Builds a description in the form "usage — room + room" from the group's items and from
        /// the elements inside the matched system. The usage part prefers specific-use names, then
        /// "Iluminação", then "TUGs". Room names and usage names are deduplicated, keeping the
        /// first spelling seen. Any exception returns an empty string.
        /// </summary>
        private static string MontarDescricaoAutomaticaCircuito(
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            System.Collections.Generic.List<CircuitarDispositivoItem> itensGrupo)
        {
            try
            {
                System.Collections.Generic.List<string> ambientes = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> usosEspecificos = new System.Collections.Generic.List<string>();

                bool temUsoEspecifico = false;
                bool temTomada = false;
                bool temIluminacao = false;

                // Room texts are cleaned, and one is added only if no existing entry has the same
                // Normalizar result, compared ignoring case; the first spelling seen is the one
                // kept.
                System.Action<string> adicionarAmbiente = delegate (string valor)
                {
                    string limpo = LimparTextoDescricaoAutomatica(valor);

                    if (string.IsNullOrWhiteSpace(limpo))
                    {
                        return;
                    }

                    // For example, if "Sala" is already in the list, a later "SALA" is not added,
                    // provided Normalizar gives both the same text apart from case.
                    if (!ambientes.Any(x => string.Equals(Normalizar(x), Normalizar(limpo), System.StringComparison.OrdinalIgnoreCase)))
                    {
                        ambientes.Add(limpo);
                    }
                };

                System.Action<string> adicionarUsoEspecifico = delegate (string valor)
                {
                    string limpo = LimparUsoEspecificoDescricao(valor);

                    if (string.IsNullOrWhiteSpace(limpo))
                    {
                        return;
                    }

                    if (!usosEspecificos.Any(x => string.Equals(Normalizar(x), Normalizar(limpo), System.StringComparison.OrdinalIgnoreCase)))
                    {
                        usosEspecificos.Add(limpo);
                    }
                };

                // A null item list counts as empty, so only the system's elements feed the
                // description.
                foreach (CircuitarDispositivoItem item in itensGrupo ?? new System.Collections.Generic.List<CircuitarDispositivoItem>())
                {
                    try
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        adicionarAmbiente(item.Ambiente);

                        bool ehIluminacao = ItemEhIluminacao(item);
                        bool ehTomada = ItemEhTomada(item);

                        temIluminacao |= ehIluminacao;
                        temTomada |= ehTomada;

                        // Classification and usage are joined with a space so that a keyword found
                        // in either field counts; null fields become empty strings.
                        string classificacao = Normalizar((item.ClassificacaoCargaBelravel ?? string.Empty) + " " + (item.Uso ?? string.Empty));

                        // The test is a plain substring search, so any normalized text containing
                        // "tue" counts as specific use. Items can also qualify through the
                        // power-point check even when no keyword matches.
                        bool ehUsoEspecifico =
                            classificacao.Contains("tue") ||
                            classificacao.Contains("uso especifico") ||
                            classificacao.Contains("uso específico") ||
                            BelravelFinalItemEhPontoForca(item);

                        temUsoEspecifico |= ehUsoEspecifico;

                        if (ehUsoEspecifico)
                        {
                            // The load type is the preferred specific-use name; the item's current
                            // Descricao is used only when the type is blank. Both pass through
                            // LimparUsoEspecificoDescricao, which drops generic labels.
                            adicionarUsoEspecifico(item.TipoCargaBelravel);

                            if (string.IsNullOrWhiteSpace(item.TipoCargaBelravel))
                            {
                                adicionarUsoEspecifico(item.Descricao);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // The system's own elements are scanned as well, so rooms and specific loads
                    // of devices outside the item list still appear in the description.
                    Autodesk.Revit.DB.ElementSet elementos = sistema != null ? sistema.Elements : null;

                    if (elementos != null)
                    {
                        foreach (Autodesk.Revit.DB.Element elemento in elementos)
                        {
                            try
                            {
                                if (elemento == null)
                                {
                                    continue;
                                }

                                // Each element adds its room text through the same dedup delegate
                                // as the items.
                                adicionarAmbiente(ObterTextoAmbienteElementoParaCircuitoExistenteRapido(elemento));

                                string classificacaoCarga = LerParametroTexto(
                                    elemento,
                                    new string[]
                                    {
                                        "BELRAVEL_Classificacao_Carga",
                                        "Classificação da Carga BELRAVEL",
                                        "Classificacao da Carga BELRAVEL"
                                    });

                                string tipoCarga = LerParametroTexto(
                                    elemento,
                                    new string[]
                                    {
                                        "BELRAVEL_Tipo_Carga",
                                        "V8_Tipo_Carga"
                                    });

                                string textoCarga = Normalizar(classificacaoCarga + " " + tipoCarga);

                                // For elements, a set of known appliance words also marks a
                                // specific-use load. Items rely on BelravelFinalItemEhPontoForca
                                // instead.
                                bool ehUsoEspecifico =
                                    textoCarga.Contains("tue") ||
                                    textoCarga.Contains("uso especifico") ||
                                    textoCarga.Contains("uso específico") ||
                                    textoCarga.Contains("chuveiro") ||
                                    textoCarga.Contains("ar condicionado") ||
                                    textoCarga.Contains("ar-condicionado") ||
                                    textoCarga.Contains("forno") ||
                                    textoCarga.Contains("cooktop") ||
                                    textoCarga.Contains("motor") ||
                                    textoCarga.Contains("bomba");

                                temUsoEspecifico |= ehUsoEspecifico;

                                if (ehUsoEspecifico)
                                {
                                    adicionarUsoEspecifico(tipoCarga);
                                }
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

                // Rooms are joined in first-seen order; for items in "Sala" and then "Cozinha" the
                // text is "Sala + Cozinha".
                string textoAmbientes = ambientes.Count > 0 ? string.Join(" + ", ambientes) : string.Empty;
                string textoUso;

                // Specific use wins over lighting and sockets. If every specific-use name was
                // dropped as generic, the plain label "TUEs" is used.
                if (temUsoEspecifico)
                {
                    textoUso = usosEspecificos.Count > 0 ? string.Join(" + ", usosEspecificos) : "TUEs";
                }
                else if (temIluminacao && !temTomada)
                {
                    // Chosen only when lighting was seen and no socket was; a mix of lighting and
                    // sockets falls to "TUGs", as does a group where no kind was recognised at
                    // all.
                    textoUso = "Iluminação";
                }
                else
                {
                    textoUso = "TUGs";
                }

                // With no room names, only the usage label is returned, for example "TUGs".
                if (string.IsNullOrWhiteSpace(textoAmbientes))
                {
                    return textoUso;
                }

                // For example, a specific load typed "Chuveiro" in room "Banho" gives "Chuveiro —
                // Banho".
                return textoUso + " — " + textoAmbientes;
            }
            catch
            {
                // An empty result makes the caller skip the group without writing anything.
                return string.Empty;
            }
        }

        /// <summary>
        /// Cleans a candidate specific-use name and returns empty for generic labels. Those labels
        /// are then never listed as a specific use, and the description falls back to "TUEs"
        /// instead.
        /// </summary>
        private static string LimparUsoEspecificoDescricao(
            string valor)
        {
            try
            {
                string limpo = LimparTextoDescricaoAutomatica(valor);
                string normalizado = Normalizar(limpo);

                // Exact matches reject only the bare labels, while the Contains checks reject any
                // text holding those phrases; for example, a load type of "TUE" returns empty, but
                // "Chuveiro" comes through cleaned.
                if (string.IsNullOrWhiteSpace(normalizado) ||
                    normalizado == "tug" ||
                    normalizado.Contains("tugs residencial") ||
                    normalizado == "tue" ||
                    normalizado.Contains("tues residencial") ||
                    normalizado == "outro tue" ||
                    normalizado == "tomada" ||
                    normalizado == "tomadas" ||
                    normalizado.Contains("uso especifico") ||
                    normalizado.Contains("uso específico"))
                {
                    return string.Empty;
                }

                return limpo;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Trims the text and collapses every run of whitespace to one space; null gives an empty
        /// string. For example, "  Sala   de  Estar " becomes "Sala de Estar".
        /// </summary>
        private static string LimparTextoDescricaoAutomatica(
            string valor)
        {
            try
            {
                // If the regex call throws, the catch returns the text only trimmed, without
                // collapsing inner spaces.
                return System.Text.RegularExpressions.Regex.Replace((valor ?? string.Empty).Trim(), "\\s+", " ");
            }
            catch
            {
                return (valor ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Builds a short panel description from one item by priority: usage plus room, then
        /// description plus room, then usage, description or room alone. If all three are blank it
        /// returns an empty string.
        /// </summary>
        private static string MontarDescricaoCircuitoParaPainel(
            CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null)
                {
                    return string.Empty;
                }

                string uso = (item.Uso ?? string.Empty).Trim();
                string ambiente = (item.Ambiente ?? string.Empty).Trim();
                string descricao = (item.Descricao ?? string.Empty).Trim();

                // For example, Uso "TUG" and Ambiente "Sala" give "TUG Sala"; Descricao is ignored
                // whenever Uso is present.
                if (!string.IsNullOrWhiteSpace(uso) && !string.IsNullOrWhiteSpace(ambiente))
                {
                    return (uso + " " + ambiente).Trim();
                }

                if (!string.IsNullOrWhiteSpace(descricao) && !string.IsNullOrWhiteSpace(ambiente))
                {
                    return (descricao + " " + ambiente).Trim();
                }

                // When the room is blank, a non-blank usage is returned before the description is
                // considered.
                if (!string.IsNullOrWhiteSpace(uso))
                {
                    return uso;
                }

                if (!string.IsNullOrWhiteSpace(descricao))
                {
                    return descricao;
                }

                if (!string.IsNullOrWhiteSpace(ambiente))
                {
                    return ambiente;
                }
            }
            catch
            {
            }

            // Also reached when the item is null (handled earlier) or when an exception is
            // swallowed, so callers always get a string.
            return string.Empty;
        }

        /// <summary>
        /// Copies one item's circuit, usage, description, panel, phase and electrical values into
        /// the system's parameters. Each value is tried under several Portuguese, English and
        /// plugin-prefixed parameter names. It opens no transaction, so the caller must have one
        /// open. The success and failure counters are kept only within this method.
        /// </summary>
        private static void AplicarDadosNoCircuitoNativo(
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            CircuitarDispositivoItem item,
            Autodesk.Revit.DB.FamilyInstance painel)
        {
            try
            {
                if (sistema == null || item == null)
                {
                    return;
                }

                int aplicados = 0;
                int falhas = 0;

                // The circuit number is written first under the same family of names that the
                // linking method reads, so later reads there can find it.
                AplicarParametroTexto(
                    sistema,
                    new string[] { "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito", "Número do Circuito", "Numero do Circuito", "Circuit Number", "Circuito", "Circuit" },
                    item.Circuito,
                    ref aplicados,
                    ref falhas);

                // Usage is written twice: once through AplicarClassificacaoCarga and once as plain
                // text under the load-type names.
                AplicarClassificacaoCarga(sistema, item.Uso, ref aplicados, ref falhas);

                AplicarParametroTexto(
                    sistema,
                    new string[] { "BELRAVEL_Tipo_Carga", "V8_Tipo_Carga", "Tipo de Carga", "Tipo Carga", "Tipo da Carga", "Load Classification", "Load Type", "Uso", "Use" },
                    item.Uso,
                    ref aplicados,
                    ref falhas);

                string descricaoPainel = MontarDescricaoCircuitoParaPainel(item);

                AplicarParametroTexto(
                    sistema,
                    new string[] { "BELRAVEL_Descricao_Circuito", "V8_Descricao_Circuito", "Descrição", "Descricao", "Description", "Comments", "Comentários", "Comentarios", "Circuit Description", "Load Name", "Nome da Carga", "Nome Carga", "Load Name/Description", "Load Description", "Descrição da Carga", "Descricao da Carga" },
                    descricaoPainel,
                    ref aplicados,
                    ref falhas);

                AplicarParametroTexto(
                    sistema,
                    new string[] { "BELRAVEL_QDC", "V8_QDC", "QDC", "Quadro", "Painel", "Panel", "Panel Name" },
                    item.Qdc,
                    ref aplicados,
                    ref falhas);

                AplicarParametroTexto(
                    sistema,
                    new string[] { "BELRAVEL_Fase", "V8_Fase", "Fase", "Fases", "Phase", "Phases" },
                    item.Fase,
                    ref aplicados,
                    ref falhas);

                // Numeric values go through AplicarParametroNumeroOuTexto with a unit hint: "V"
                // for voltage, "VA" for apparent power, and empty for the unitless power factor
                // and phase count.
                AplicarParametroNumeroOuTexto(
                    sistema,
                    new string[] { "BELRAVEL_Tensao", "V8_Tensao", "Tensão", "Tensao", "Tensão (V)", "Tensao (V)", "Voltage", "Volts", "V" },
                    item.Tensao,
                    "V",
                    ref aplicados,
                    ref falhas);

                AplicarParametroNumeroOuTexto(
                    sistema,
                    new string[] { "BELRAVEL_Potencia_VA", "V8_Potencia_VA", "Potência VA", "Potencia VA", "Potência Total (VA)", "Potencia Total (VA)", "Potência aparente", "Potencia aparente", "Carga aparente", "Apparent Load", "Apparent Power", "VA" },
                    item.PotenciaVa,
                    "VA",
                    ref aplicados,
                    ref falhas);

                AplicarParametroNumeroOuTexto(
                    sistema,
                    new string[] { "BELRAVEL_Fator_Potencia", "V8_Fator_Potencia", "Fator de Potência", "Fator de Potencia", "FP", "Power Factor", "PF" },
                    item.FatorPotencia,
                    string.Empty,
                    ref aplicados,
                    ref falhas);

                // "Phases" is also in the phase list above; if both calls reach a parameter with
                // that name, the later write of FasesItemFinal is the value that remains.
                AplicarParametroNumeroOuTexto(
                    sistema,
                    new string[] { "BELRAVEL_Numero_Fases", "V8_Numero_Fases", "Nº Fases", "N° Fases", "Numero de Fases", "Número de Fases", "Number of Poles", "Poles", "Phases" },
                    FasesItemFinal(item),
                    string.Empty,
                    ref aplicados,
                    ref falhas);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the parent element of an item's device. The item's stored main element id is tried
        /// first, then the SuperComponent of the given element when it is a nested FamilyInstance.
        /// It returns null when neither gives an element or when doc or item is null.
        /// </summary>
        private static Autodesk.Revit.DB.Element ObterElementoPrincipalDoModulo(
            Autodesk.Revit.DB.Document doc,
            CircuitarDispositivoItem item,
            Autodesk.Revit.DB.Element elementoAtual)
        {
            try
            {
                if (doc == null || item == null)
                {
                    return null;
                }

                // A stored id that no longer resolves, for example because the element was
                // deleted, falls through to the SuperComponent route instead of returning null.
                if (item.ElementoPrincipalIdInt > 0)
                {
                    Autodesk.Revit.DB.Element principal =
                        doc.GetElement(CriarElementIdCompat(item.ElementoPrincipalIdInt));

                    if (principal != null)
                    {
                        return principal;
                    }
                }

                // Elements that are not FamilyInstance cannot have a SuperComponent, so they go
                // straight to the null result.
                Autodesk.Revit.DB.FamilyInstance instancia =
                    elementoAtual as Autodesk.Revit.DB.FamilyInstance;

                if (instancia != null)
                {
                    Autodesk.Revit.DB.FamilyInstance super = null;

                    try
                    {
                        // SuperComponent is null for a top-level instance; a parent that is not a
                        // FamilyInstance is also treated as null by the cast.
                        super = instancia.SuperComponent as Autodesk.Revit.DB.FamilyInstance;
                    }
                    catch
                    {
                        super = null;
                    }

                    if (super != null)
                    {
                        return super;
                    }
                }
            }
            catch
            {
            }

            // Null here means neither route produced a parent; callers must handle it.
            return null;
        }
    }
}
