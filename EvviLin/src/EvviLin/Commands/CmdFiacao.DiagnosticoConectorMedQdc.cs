/*
 * Builds diagnostic text for electrical connectors: position in millimetres, direction vector, and
 * a sorted list of linked owners and connector keys. It also computes the distance, angle and
 * angular penalty for passing through a device from an entry connector to an exit connector. Every
 * helper catches its own exceptions and falls back to an empty string or zeroed outputs, so
 * diagnostics never stop the caller.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        private string BelravelV306DiagConectorPosicaoMm(Connector conector)
        {
            try
            {
                if (conector == null) return string.Empty;
                XYZ p = conector.Origin;
                if (p == null) return string.Empty;
                // Origin is in Revit's internal feet, and 304.8 converts it to millimetres, so X =
                // 1.5 ft becomes "457.2". The invariant culture keeps a dot as the decimal mark,
                // which keeps the comma-separated fields unambiguous.
                return (p.X * 304.8).ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + (p.Y * 304.8).ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + (p.Z * 304.8).ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }

        private string BelravelV306DiagConectorDirecao(Connector conector)
        {
            try
            {
                XYZ d = BelravelMedQdcDirecaoConector(conector);
                if (d == null) return string.Empty;
                // Direction components are written with up to six decimals in the same
                // comma-separated invariant format as the position.
                return d.X.ToString("0.######", CultureInfo.InvariantCulture)
                    + "," + d.Y.ToString("0.######", CultureInfo.InvariantCulture)
                    + "," + d.Z.ToString("0.######", CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }

        private string BelravelV306DiagRefsConector(Connector conector)
        {
            try
            {
                if (conector == null || conector.AllRefs == null) return string.Empty;
                List<string> itens = new List<string>();
                foreach (Connector r in conector.AllRefs)
                {
                    try
                    {
                        if (r == null || r.Owner == null) continue;
                        // Each entry reads "ownerId@connectorKey". A reference that throws is
                        // skipped without dropping the rest of the list.
                        itens.Add(BelravelIdInt(r.Owner.Id).ToString(CultureInfo.InvariantCulture) + "@" + BelravelMedQdcChaveConector(r));
                    }
                    catch { }
                }
                // Blank entries are dropped, duplicates removed and the rest sorted ordinally, so
                // the same connections give the same string in any enumeration order. Ordinal
                // order puts "12@a" before "7@b".
                return string.Join("|", itens.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal));
            }
            catch { return string.Empty; }
        }

        private void BelravelV306MetricasTransicaoInterna(Connector entrada, Connector saida, int quantidadeConectores,
            out double distanciaFt, out double anguloGraus, out double penalidadeAngularFt)
        {
            // Outputs are zeroed first so every early return or caught exception leaves defined
            // values.
            distanciaFt = 0.0;
            anguloGraus = 0.0;
            penalidadeAngularFt = 0.0;

            try
            {
                if (entrada == null || saida == null) return;

                XYZ pEntrada = null;
                XYZ pSaida = null;
                try { pEntrada = entrada.Origin; } catch { }
                try { pSaida = saida.Origin; } catch { }

                // Nunca usar desvio lateral/Y do espelho como custo fisico de caminho.
                distanciaFt = MmToFeet(1.0);
                if (pEntrada != null && pSaida != null)
                    distanciaFt = Math.Max(MmToFeet(1.0), pEntrada.DistanceTo(pSaida));

                // Dispositivos unipolares com apenas entrada/saida atravessam ao longo do eixo local.
                // Se os conectores estiverem rebatidos/espelhados por simetria, isso e aceitavel.
                if (quantidadeConectores <= 2) return;

                XYZ dirEntrada = BelravelMedQdcDirecaoConector(entrada);
                XYZ dirSaida = BelravelMedQdcDirecaoConector(saida);
                if (dirEntrada == null || dirSaida == null)
                {
                    // On a device with more than two connectors, an unknown direction gets a fixed
                    // 3000 mm penalty.
                    penalidadeAngularFt = MmToFeet(3000.0);
                    return;
                }

                // Negating the entry direction makes a straight pass-through, where the exit faces
                // opposite the entry, give cosine 1 and angle 0.
                double cosseno = (-dirEntrada.X * dirSaida.X) + (-dirEntrada.Y * dirSaida.Y) + (-dirEntrada.Z * dirSaida.Z);
                // Rounding can push the dot product just outside [-1, 1], where Acos would return
                // NaN.
                cosseno = Math.Max(-1.0, Math.Min(1.0, cosseno));
                double angulo = Math.Acos(cosseno);
                anguloGraus = angulo * 180.0 / Math.PI;
                // The penalty grows linearly at 15000 mm per 90 degrees: 45° costs 7500 mm and a
                // full 180° reversal costs 30000 mm.
                penalidadeAngularFt = MmToFeet(15000.0) * (angulo / (Math.PI / 2.0));
            }
            catch { }
        }

        private void BelravelV306DiagMedQdcTrace(string busca, string evento, Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            Element medidor, Element qdc, Element alvo, Connector atual, Connector proximo,
            string tipoAresta, double custoAtualFt, double custoArestaFt, double custoNovoFt,
            int sequencia, string decisao, string detalhe)
        {
        }
    }
}
