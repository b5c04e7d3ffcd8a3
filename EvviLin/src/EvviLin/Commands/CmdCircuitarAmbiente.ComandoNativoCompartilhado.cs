/*
 * Three static predicates decide whether a luminaire and a set of switches are already linked in
 * the document, each answering true as soon as one switch matches. The first looks for a shared
 * system or for a switch acting as base equipment of the luminaire's systems. The other two
 * compare a sanitized, case-insensitive command id against the one read from each switch, either
 * from its own stored value or from Revit's native switch id. Any exception inside a check is
 * swallowed, so a failure reads as no match rather than stopping the caller.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Returns false at once when the luminaire has no systems from
        /// BelravelV6135ObterSistemasNaoPotenciaDoElemento, since neither test below can then
        /// succeed.
        /// </summary>
        private static bool BelravelV6135CompartilhaSistemaComandoNativo(Document doc, ElementId luminariaId, IEnumerable<ElementId> interruptorIds)
        {
            try
            {
                if (doc == null || luminariaId == null || luminariaId == ElementId.InvalidElementId || interruptorIds == null) return false;
                var sistemasLuminaria = BelravelV6135ObterSistemasNaoPotenciaDoElemento(doc, luminariaId);
                if (sistemasLuminaria.Count == 0) return false;

                foreach (var interruptorId in interruptorIds)
                {
                    try
                    {
                        if (interruptorId == null || interruptorId == ElementId.InvalidElementId) continue;
                        // The switch id is converted once here so each base equipment in the inner
                        // loop is compared as an integer.
                        int interruptorIdInt = BelravelIdInt(interruptorId);
                        var sistemasInterruptor = BelravelV6135ObterSistemasNaoPotenciaDoElemento(doc, interruptorId);
                        // Both helper results are keyed by system id, so any shared key means the
                        // two elements are in the same system.
                        if (sistemasInterruptor.Keys.Any(sid => sistemasLuminaria.ContainsKey(sid))) return true;

                        foreach (var sistemaLuminaria in sistemasLuminaria.Values)
                        {
                            try
                            {
                                var be = sistemaLuminaria?.BaseEquipment;
                                // Also counts as linked when a luminaire system's base equipment
                                // is this switch, even if the switch's own system list lacks that
                                // system.
                                if (be != null && BelravelIdInt(be.Id) == interruptorIdInt) return true;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Both sides pass through BelravelSanitizarIdComando, so ids that differ only in what
        /// sanitizing removes or in letter case still match.
        /// </summary>
        private static bool BelravelV6135TeclaPossuiIdLogicoEsperado(Document doc, IEnumerable<ElementId> interruptorIds, string idComando)
        {
            try
            {
                if (doc == null || interruptorIds == null || string.IsNullOrWhiteSpace(idComando)) return false;
                string esperado = BelravelSanitizarIdComando(idComando);
                foreach (var eid in interruptorIds)
                {
                    try
                    {
                        var e = doc.GetElement(eid);
                        if (e == null) continue;
                        string atual = BelravelSanitizarIdComando(LerIdComando(e));
                        if (string.Equals(atual, esperado, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
        private static bool BelravelInterruptorPossuiSwitchIdNativoEsperado(Document doc, IEnumerable<ElementId> interruptorIds, string idComandoEsperado)
        {
            try
            {
                if (doc == null || interruptorIds == null || string.IsNullOrWhiteSpace(idComandoEsperado)) return false;
                string esperado = BelravelSanitizarIdComando(idComandoEsperado);
                // Guards against an input that sanitizes to blank, which would otherwise be
                // compared against blank ids read from switches.
                if (string.IsNullOrWhiteSpace(esperado)) return false;
                foreach (var eid in interruptorIds)
                {
                    try
                    {
                        if (eid == null || eid == ElementId.InvalidElementId) continue;
                        var e = doc.GetElement(eid);
                        if (e == null) continue;

                        // Reads the native switch id, extracts the logical command part from it,
                        // then sanitizes it like the expected value.
                        string nativo = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(e)));
                        if (string.Equals(nativo, esperado, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
    }
}
