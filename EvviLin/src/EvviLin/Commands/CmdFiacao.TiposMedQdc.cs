/*
 * Holds system data read during wiring (phase count, optional neutral flag, system text and
 * origin) and orders connector queue items by lowest cost first, then by key.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        private class BelravelV269DadosSistemaMed
        {
            public int Fases { get; set; }
            public bool? Neutro { get; set; }
            public string TextoSistema { get; set; } = "";
            public string Origem { get; set; } = "";
        }

        private sealed class BelravelMedQdcFilaConectorComparer :
            System.Collections.Generic.IComparer<BelravelMedQdcFilaConectorItem>
        {
            /// <summary>
            /// Null items sort before any non-null item, and a null key counts as an empty string,
            /// so this never throws on missing data.
            /// </summary>
            public int Compare(BelravelMedQdcFilaConectorItem a, BelravelMedQdcFilaConectorItem b)
            {
                if (ReferenceEquals(a, b))
                    return 0;

                if (a == null)
                    return -1;

                if (b == null)
                    return 1;

                int custoCompare = a.Custo.CompareTo(b.Custo);
                if (custoCompare != 0)
                    return custoCompare;

                // Equal costs are tie-broken by ordinal key order, so two items with cost 3 and
                // keys "b" and "a" put "a" first.
                return string.Compare(
                    a.Chave ?? string.Empty,
                    b.Chave ?? string.Empty,
                    StringComparison.Ordinal);
            }
        }
    }
}
