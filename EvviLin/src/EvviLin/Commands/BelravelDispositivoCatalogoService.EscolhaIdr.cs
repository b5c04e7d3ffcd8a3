/*
 * Chooses one catalog device for a short-circuit item by filtering on sensitivity, current, poles,
 * voltage and class type, then taking the smallest fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands;

internal static partial class BelravelDispositivoCatalogoService
{
    /// <summary>
    /// Returns null when origem is null or empty, or when no candidate passes every filter.
    /// </summary>
    private static BelravelDispositivoCatalogoItem? EscolherDispositivoIdrCompativel(
        BelravelCurtoCircuitoItem item,
        IEnumerable<BelravelDispositivoCatalogoItem>? origem,
        double correnteMinima,
        int polosMinimos)
    {
        // A minimum of zero or less disables its check, and unknown voltage passes. The 0.001
        // slack lets 39.9995 A meet 40 A. Exact pole matches come first, then lowest current, then
        // unknown voltage last.
        return (origem ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>())
            .Where(x => Math.Abs(x.SensibilidadeMa - item.SensibilidadeIdrTtMa) <= 0.01 ||
                        (EhIdrVigiAjustavel(x) && SensibilidadeVigiSuportada(x, item.SensibilidadeIdrTtMa)))
            .Where(x => x.CorrenteA > 0 && (correnteMinima <= 0 || x.CorrenteA + 0.001 >= correnteMinima))
            .Where(x => x.Polos > 0 && (polosMinimos <= 0 || x.Polos >= polosMinimos))
            .Where(x => x.TensaoV <= 0 || item.TensaoV <= 0 || x.TensaoV + 0.001 >= item.TensaoV)
            .Where(x => TipoClasseIdrCompativel(x.TipoClasse, item.ClasseIdrTt))
            .OrderBy(x => polosMinimos > 0 && x.Polos == polosMinimos ? 0 : 1)
            .ThenBy(x => x.CorrenteA)
            .ThenBy(x => x.Polos)
            .ThenBy(x => x.TensaoV <= 0 ? double.MaxValue : x.TensaoV)
            .FirstOrDefault();
    }
}
