/*
 * Builds catalogs of cable outer diameters and conduit inner diameters for a conduit-fill
 * calculation. Cable catalogs come from built-in manufacturer tables, keyed by cross-section in
 * mm² or by a formation key such as "3x2.5". Cable and wire types found in the Revit document are
 * matched to one of those tables by normalized name text, or else given a conservative envelope.
 * Conduit catalogs come from the document's conduit size settings, whose groups are matched to
 * each conduit type by name. No state is kept between calls: each public method reads the document
 * again and rebuilds the manufacturer tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Catálogo de cabos LV dos fabricantes cadastrados e dos tamanhos de eletrodutos do template.
    ///
    /// Quando um tipo do Revit não corresponde a uma linha cadastrada, aplica-se o
    /// modo conservador por maior envelope dimensional dos catálogos disponíveis.
    /// </summary>
    internal static class BelravelCatalogoOcupacaoService
    {
        /// <summary>
        /// Builds the full cable list in a fixed order: manufacturer tables, then document types,
        /// then the three conservative envelopes. A null document yields only the manufacturer
        /// tables, with no deduplication and no conservative entries. Otherwise the result lists
        /// every non-conservative item first, sorted by manufacturer and then by name. Conservative
        /// items follow, including document types that fell back to the envelope.
        /// </summary>
        public static List<BelravelCaboCatalogoItem> CriarCatalogosCabos(Document doc)
        {
            List<BelravelCaboCatalogoItem> catalogos = new List<BelravelCaboCatalogoItem>();

            // 1) Fabricantes embutidos. Sempre presentes, independentemente do template.
            catalogos.AddRange(CriarCatalogosFabricantes());

            // 2) Tipos do Revit 2026+ / WireType 2024-2025, quando existirem. Cada tipo recebe
            // a melhor linha do fabricante compatível pelo nome + material; se não houver linha
            // específica, usa o envelope conservador.
            if (doc == null) return catalogos;

            // Resolving the type by name through reflection lets this run on API versions that
            // lack CableType. GetType with throwOnError false returns null there, so the block is
            // skipped. Any failure while collecting is swallowed and leaves the manufacturer list
            // as it was.
            try
            {
                Type tipoCableType = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.Electrical.CableType", false);
                if (tipoCableType != null)
                {
                    // WhereElementIsElementType keeps only type definitions, so placed cable
                    // instances are not turned into catalog entries.
                    foreach (Element elemento in new FilteredElementCollector(doc)
                        .OfClass(tipoCableType)
                        .WhereElementIsElementType()
                        .ToElements()
                        .Where(x => x != null))
                    {
                        BelravelCaboCatalogoItem item = CriarCatalogoDoTipoRevit(elemento, "CableType — Revit 2026+");
                        if (item != null) catalogos.Add(item);
                    }
                }
            }
            catch { }

            // Same pattern for WireType, in its own try block, so a failure with one class does
            // not stop the other from being read.
            try
            {
                Type tipoWireType = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.Electrical.WireType", false);
                if (tipoWireType != null)
                {
                    foreach (Element elemento in new FilteredElementCollector(doc)
                        .OfClass(tipoWireType)
                        .WhereElementIsElementType()
                        .ToElements()
                        .Where(x => x != null))
                    {
                        BelravelCaboCatalogoItem item = CriarCatalogoDoTipoRevit(elemento, "WireType — Revit 2024/2025");
                        if (item != null) catalogos.Add(item);
                    }
                }
            }
            catch { }

            // This first deduplication keeps the first item per name, compared case-insensitively,
            // so items added earlier win. A manufacturer entry wins over a document type of the
            // same name, and a CableType wins over a WireType. It runs before the conservative
            // entries are added.
            catalogos = catalogos
                .GroupBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The boolean arguments are the HEPR flag and the multipolar flag, in that order.
            catalogos.Add(CriarCatalogoConservador(
                "Conservador — unipolar PVC 450/750 V",
                false,
                false));

            catalogos.Add(CriarCatalogoConservador(
                "Conservador — unipolar HEPR/EPR 0,6/1 kV",
                true,
                false));

            catalogos.Add(CriarCatalogoConservador(
                "Conservador — multipolar 0,6/1 kV",
                true,
                true));

            // The second deduplication keeps a document type literally named like one of the three
            // conservative entries in place of the built-in envelope, because it was added first.
            // Sorting on Conservador puts every item with that flag set after the rest.
            return catalogos
                .GroupBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Conservador ? 1 : 0)
                .ThenBy(x => x.Fabricante ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns a new list on each call, built from literal tables: section in mm² mapped to
        /// outer diameter in mm, and formation keys mapped to outer diameter in mm. Order matters:
        /// SelecionarCatalogoFabricante takes the first entry that fits a manufacturer, so within
        /// each manufacturer the first unipolar PVC line listed is the one chosen for PVC document
        /// types.
        /// </summary>
        private static List<BelravelCaboCatalogoItem> CriarCatalogosFabricantes()
        {
            List<BelravelCaboCatalogoItem> catalogos = new List<BelravelCaboCatalogoItem>();

            // CORFIO
            Dictionary<double, double> corfioPvcFlex = CriarMapa(
                Par(1.5, 2.95), Par(2.5, 3.55), Par(4.0, 4.05), Par(6.0, 4.65),
                Par(10.0, 6.00), Par(16.0, 7.00), Par(25.0, 8.60), Par(35.0, 10.15),
                Par(50.0, 11.80), Par(70.0, 13.50), Par(95.0, 15.70), Par(120.0, 17.20),
                Par(150.0, 19.10), Par(185.0, 21.40), Par(240.0, 24.20));
            Dictionary<double, double> corfioPvcFixo = CriarMapa(
                Par(1.5, 2.78), Par(2.5, 3.35), Par(4.0, 3.81),
                Par(6.0, 4.31), Par(10.0, 5.52), Par(16.0, 6.47));
            Dictionary<double, double> corfioPvcFixoClasse2 = CriarMapa(
                Par(6.0, 4.78), Par(10.0, 6.06), Par(16.0, 7.08), Par(25.0, 8.79),
                Par(35.0, 9.92), Par(50.0, 11.8), Par(70.0, 13.5), Par(95.0, 15.77),
                Par(120.0, 17.48), Par(150.0, 19.28), Par(185.0, 21.60), Par(240.0, 24.56));
            Dictionary<double, double> corfioHepr = CriarMapa(
                Par(1.5, 4.95), Par(2.5, 5.35), Par(4.0, 5.85), Par(6.0, 6.45),
                Par(10.0, 7.60), Par(16.0, 8.60), Par(25.0, 10.40), Par(35.0, 11.95),
                Par(50.0, 13.60), Par(70.0, 15.50), Par(95.0, 17.50), Par(120.0, 19.20),
                Par(150.0, 21.30), Par(185.0, 23.60), Par(240.0, 26.40));
            // Formation tables are keyed by CriarChaveFormacao. For example, Form(3,2.5,9.54)
            // stores 9.54 mm under "3x2.5", and Form(2,10,13.5) stores 13.5 mm under "2x10".
            Dictionary<string, double> corfioMulti = CriarMapaFormacoes(
                Form(2,1.5,8.2), Form(2,2.5,9.0), Form(2,4.0,10.2), Form(2,6.0,11.4),
                Form(2,10,13.5), Form(2,16,15.5), Form(2,25,18.9),
                Form(3,1.5,8.67), Form(3,2.5,9.54), Form(3,4.0,10.82), Form(3,6.0,12.11),
                Form(3,10,14.36), Form(3,16,16.52), Form(3,25,20.38), Form(3,35,23.73), Form(3,50,27.26),
                Form(4,1.5,9.41), Form(4,2.5,10.57), Form(4,4.0,11.78), Form(4,6.0,13.42),
                Form(4,10,15.71), Form(4,16,18.32), Form(4,25,22.38), Form(4,35,26.32), Form(4,50,30.01));

            // Each product line becomes one item named "manufacturer — line", with an invalid
            // ElementId because it does not come from the document.
            catalogos.Add(CriarCatalogoFabricante("Corfio", "Flexível BWF 750 V", "PVC 70 °C", "450/750 V", false,
                corfioPvcFlex, null, "Catálogo oficial Corfio — classe 4/5"));
            catalogos.Add(CriarCatalogoFabricante("Corfio", "Fio Sólido BWF 750 V", "PVC 70 °C", "450/750 V", false,
                corfioPvcFixo, null, "Catálogo oficial Corfio — classe 1"));
            catalogos.Add(CriarCatalogoFabricante("Corfio", "Cabo BWF 750 V Rígido", "PVC 70 °C", "450/750 V", false,
                corfioPvcFixoClasse2, null, "Catálogo oficial Corfio — classe 2"));
            catalogos.Add(CriarCatalogoFabricante("Corfio", "Flexível HEPR 90 °C", "HEPR 90 °C", "0,6/1 kV", false,
                corfioHepr, null, "Catálogo oficial Corfio"));
            // The multipolar entry reuses the unipolar HEPR table for single cores and adds the
            // formation table. CriarCatalogoFabricante copies both maps, so the two items sharing
            // corfioHepr do not share the same dictionary.
            catalogos.Add(CriarCatalogoFabricante("Corfio", "Flexível HEPR 90 °C Multipolar", "HEPR 90 °C", "0,6/1 kV", true,
                corfioHepr, corfioMulti, "Catálogo oficial Corfio"));

            // PRYSMIAN
            Dictionary<double, double> prysmianFlex750 = CriarMapa(
                Par(1.5, 2.9), Par(2.5, 3.5), Par(4,4), Par(6,4.6), Par(10,5.9), Par(16,7.5),
                Par(25,8.6), Par(35,10.6), Par(50,12), Par(70,13.7), Par(95,15.8),
                Par(120,17.3), Par(150,19.6), Par(185,21.5), Par(240,24.4));
            Dictionary<double, double> prysmianFlex1 = CriarMapa(
                Par(1.5,5.0), Par(2.5,5.4), Par(4,6.5), Par(6,7.1), Par(10,8.0), Par(16,9.6),
                Par(25,11.0), Par(35,13.1), Par(50,14.7), Par(70,16.4), Par(95,18.7),
                Par(120,21.1), Par(150,22.7), Par(185,24.8), Par(240,29.1));
            Dictionary<string, double> prysmianMulti = CriarMapaFormacoes(
                Form(2,1.5,8.6), Form(2,2.5,9.7), Form(2,4,11.5), Form(2,6,12.8), Form(2,10,14.7),
                Form(2,16,18.3), Form(2,25,20.7), Form(2,35,26.3), Form(2,50,30.1), Form(2,70,33.8),
                Form(2,95,38.2), Form(2,120,42.0), Form(2,150,46.5), Form(2,185,51.1), Form(2,240,57.9),
                Form(3,1.5,9.3), Form(3,2.5,10.2), Form(3,4,12.4), Form(3,6,13.6), Form(3,10,15.8),
                Form(3,16,19.4), Form(3,25,22), Form(3,35,27.4), Form(3,50,32.1), Form(3,70,36.3),
                Form(3,95,41.1), Form(3,120,45.2), Form(3,150,49.8), Form(3,185,54.9), Form(3,240,62.2),
                Form(4,1.5,10.4), Form(4,2.5,11.5), Form(4,4,14.1), Form(4,6,15.4), Form(4,10,18.4),
                Form(4,16,22.9), Form(4,25,25.9), Form(4,35,31), Form(4,50,35.6), Form(4,70,40.3),
                Form(4,95,45.6), Form(4,120,50.5), Form(4,150,55.9), Form(4,185,61.1), Form(4,240,69.3));

            // Prysmian's 0,6/1 kV lines are marked PVC 70 °C, not HEPR. They still count in the
            // HEPR conservative envelope, because that envelope selects by voltage class.
            catalogos.Add(CriarCatalogoFabricante("Prysmian", "Superastic Flex 450/750 V", "PVC 70 °C", "450/750 V",
                false, prysmianFlex750, null, "Ficha técnica oficial Prysmian — Superastic Flex 750 V"));
            catalogos.Add(CriarCatalogoFabricante("Prysmian", "Sintenax Flex Unipolar 0,6/1 kV", "PVC 70 °C", "0,6/1 kV",
                false, prysmianFlex1, null, "Ficha técnica oficial Prysmian — Sintenax Flex 1 kV"));
            catalogos.Add(CriarCatalogoFabricante("Prysmian", "Sintenax Flex Multipolar", "PVC 70 °C", "0,6/1 kV",
                true, prysmianFlex1, prysmianMulti, "Ficha técnica oficial Prysmian"));

            // SIL
            Dictionary<double, double> silFlex = CriarMapa(
                Par(1.5,2.9), Par(2.5,3.4), Par(4,4), Par(6,4.5), Par(10,5.9), Par(16,7),
                Par(25,8.8), Par(35,9.9), Par(50,11.8), Par(70,13.7), Par(95,16.2),
                Par(120,17.6), Par(150,19.9), Par(185,22.3), Par(240,24.7));
            // This table lists only 6 and 10 mm². A lookup for any other section in this item
            // gives 0 from ObterDiametroExternoMm.
            Dictionary<double, double> silFixo = CriarMapa(Par(6,4.3), Par(10,5.5));
            Dictionary<double, double> silRigido = CriarMapa(Par(10,6), Par(16,7), Par(25,8.8),
                Par(35,9.6), Par(50,11.5), Par(70,13.2), Par(95,15.6), Par(120,17.3),
                Par(150,19.3), Par(185,21.6), Par(240,24.2));
            Dictionary<double, double> silHepr = CriarMapa(Par(1.5,4.5), Par(2.5,5.2), Par(4,5.5),
                Par(6,6.1), Par(10,7.6), Par(16,8.4), Par(25,10.3), Par(35,11.4), Par(50,13.3),
                Par(70,15.7), Par(95,17.6), Par(120,19.5), Par(150,21.8), Par(185,23.8), Par(240,26.8));
            Dictionary<string, double> silMulti = CriarMapaFormacoes(
                Form(2,1.5,8.0), Form(2,2.5,9.2), Form(2,4,9.9), Form(2,6,10.9), Form(2,10,13.3), Form(2,16,15.1),
                Form(2,25,19.2), Form(2,35,21.4), Form(2,50,25.0),
                Form(3,1.5,8.1), Form(3,2.5,9.4), Form(3,4,10.4), Form(3,6,11.5), Form(3,10,14.1), Form(3,16,16.3),
                Form(3,25,19.9), Form(3,35,22.8), Form(3,50,28.0), Form(3,70,31.3), Form(3,95,36.4), Form(3,120,41.1),
                Form(4,1.5,9.1), Form(4,2.5,10.4), Form(4,4,11.3), Form(4,6,12.6), Form(4,10,15.9), Form(4,16,18.5),
                Form(4,25,22.5), Form(4,35,25.4), Form(4,50,29.9), Form(4,70,36.0), Form(4,95,41.6), Form(4,120,46.3),
                Form(5,1.5,10.6), Form(5,2.5,12.2), Form(5,4,12.8), Form(5,6,14.4), Form(5,10,17.7), Form(5,16,20.0));

            catalogos.Add(CriarCatalogoFabricante("SIL", "FlexSil 750 V", "PVC 70 °C", "450/750 V", false,
                silFlex, null, "Lâmina oficial SIL — FlexSil 750 V"));
            catalogos.Add(CriarCatalogoFabricante("SIL", "Fio Sólido SIL 750 V", "PVC 70 °C", "450/750 V", false,
                silFixo, null, "Lâmina oficial SIL — classe 1"));
            catalogos.Add(CriarCatalogoFabricante("SIL", "Cabo Rígido SIL 750 V", "PVC 70 °C", "450/750 V", false,
                silRigido, null, "Lâmina oficial SIL — classe 2"));
            catalogos.Add(CriarCatalogoFabricante("SIL", "Silnax Flex HEPR 90 °C", "HEPR 90 °C", "0,6/1 kV", false,
                silHepr, null, "Lâmina oficial SIL — Silnax 0,6/1 kV"));
            catalogos.Add(CriarCatalogoFabricante("SIL", "Silnax Flex HEPR 90 °C Multipolar", "HEPR 90 °C", "0,6/1 kV", true,
                silHepr, silMulti, "Lâmina oficial SIL — Silnax multipolar"));

            // COBRECOM — PVC 70 °C e HEPR 90 °C.
            Dictionary<double, double> cobrecomPvcFlex = CriarMapa(
                Par(1.5,2.8), Par(2.5,3.45), Par(4,3.9), Par(6,4.55), Par(10,5.9), Par(16,6.8), Par(25,8.9),
                Par(35,10.0), Par(50,12.3), Par(70,14.0), Par(95,16.0), Par(120,17.8), Par(150,19.8),
                Par(185,22.0), Par(240,24.4));
            Dictionary<double, double> cobrecomPvcFixo = CriarMapa(
                Par(1.5,2.8), Par(2.5,3.3), Par(4,3.7), Par(6,4.3), Par(10,5.4));
            Dictionary<double, double> cobrecomPvcRigido = CriarMapa(
                Par(6,4.7), Par(10,6.1), Par(16,6.9), Par(25,8.7), Par(35,9.8), Par(50,11.6),
                Par(70,13.3), Par(95,15.3), Par(120,17.0), Par(150,19.4), Par(185,21.0), Par(240,24.0));
            Dictionary<double, double> cobrecomHeprFlex = CriarMapa(
                Par(1.5,4.7), Par(2.5,5.1), Par(4,5.7), Par(6,6.2), Par(10,7.4), Par(16,8.6), Par(25,10.6),
                Par(35,11.8), Par(50,13.4), Par(70,15.4), Par(95,17.3), Par(120,19.2), Par(150,21.6),
                Par(185,23.4), Par(240,27.0));
            Dictionary<double, double> cobrecomHeprRigido = CriarMapa(
                Par(6,6.4), Par(10,7.2), Par(16,8.4), Par(25,10.4), Par(35,11.6), Par(50,13.2),
                Par(70,15.0), Par(95,17.2), Par(120,19.1), Par(150,21.2), Par(185,23.3), Par(240,26.4));
            Dictionary<string, double> cobrecomHeprMulti = CriarMapaFormacoes(
                Form(2,1.5,7.6), Form(2,2.5,8.6), Form(2,4,9.8), Form(2,6,11.2), Form(2,10,13.4), Form(2,16,15.8),
                Form(3,1.5,8.1), Form(3,2.5,9.2), Form(3,4,10.6), Form(3,6,11.6), Form(3,10,14.0), Form(3,16,17.0),
                Form(3,25,21.8), Form(3,35,25.0), Form(3,50,28.0));

            catalogos.Add(CriarCatalogoFabricante("Cobrecom", "Flexicom Antichama 450/750 V", "PVC 70 °C", "450/750 V", false,
                cobrecomPvcFlex, null, "Catálogo oficial Cobrecom — Flexicom"));
            catalogos.Add(CriarCatalogoFabricante("Cobrecom", "Fio Plasticom Antichama 450/750 V", "PVC 70 °C", "450/750 V", false,
                cobrecomPvcFixo, null, "Catálogo oficial Cobrecom — classe 1"));
            catalogos.Add(CriarCatalogoFabricante("Cobrecom", "Cabo Plasticom Antichama 450/750 V", "PVC 70 °C", "450/750 V", false,
                cobrecomPvcRigido, null, "Catálogo oficial Cobrecom — classe 2"));
            catalogos.Add(CriarCatalogoFabricante("Cobrecom", "GTEPROM Flex HEPR 90 °C", "HEPR 90 °C", "0,6/1 kV", false,
                cobrecomHeprFlex, null, "Catálogo oficial Cobrecom — GTEPROM Flex"));
            catalogos.Add(CriarCatalogoFabricante("Cobrecom", "GTEPROM Rígido HEPR 90 °C", "HEPR 90 °C", "0,6/1 kV", false,
                cobrecomHeprRigido, null, "Catálogo oficial Cobrecom — GTEPROM Rígido"));
            catalogos.Add(CriarCatalogoFabricante("Cobrecom", "Multinax Flex HEPR 90 °C Multipolar", "HEPR 90 °C", "0,6/1 kV", true,
                cobrecomHeprFlex, cobrecomHeprMulti, "Catálogo oficial Cobrecom — Multinax"));

            // Nambei
            Dictionary<double, double> nambeiPvcFlex = CriarMapa(
                Par(1.5,2.91), Par(2.5,3.52), Par(4,4.03), Par(6,4.58), Par(10,5.93), Par(16,7.06), Par(25,8.95), Par(35,10.15),
                Par(50,12.06), Par(70,13.85), Par(95,15.88), Par(120,17.4), Par(150,19.54), Par(185,21.72), Par(240,23.9));
            Dictionary<double, double> nambeiPvcFixo = CriarMapa(Par(10,5.74), Par(16,6.74), Par(25,8.25), Par(35,9.35));
            Dictionary<double, double> nambeiHeprFlex = CriarMapa(
                Par(1.5,4.7), Par(2.5,5.12), Par(4,5.63), Par(6,6.18), Par(10,7.32), Par(16,8.46), Par(25,10.55),
                Par(35,11.76), Par(50,13.67), Par(70,15.66), Par(95,17.48), Par(120,19.2), Par(150,21.53),
                Par(185,23.73), Par(240,25.84));
            Dictionary<double, double> nambeiHeprRigido = CriarMapa(
                Par(6,6.3), Par(10,7.14), Par(16,8.14), Par(25,9.85), Par(35,10.95), Par(50,12.45), Par(70,15.3),
                Par(95,17.3), Par(120,18.9), Par(150,21.0), Par(185,23.46), Par(240,26.2));
            Dictionary<string, double> nambeiHeprMulti = CriarMapaFormacoes(
                Form(2,1.5,7.82), Form(2,2.5,8.65), Form(2,4,9.86), Form(2,6,10.95), Form(2,10,13.06), Form(2,16,17.13),
                Form(3,1.5,8.27), Form(3,2.5,9.18), Form(3,4,10.47), Form(3,6,11.66), Form(3,10,13.91), Form(3,16,18.17),
                Form(3,25,22.84), Form(3,35,25.82), Form(4,1.5,9.01), Form(4,2.5,10.2), Form(4,4,11.44), Form(4,6,12.95),
                Form(4,10,15.24), Form(4,16,19.98), Form(4,25,25.11), Form(4,35,28.4), Form(4,50,32.93), Form(4,70,38.35),
                Form(5,1.5,10.1), Form(5,2.5,11.2), Form(5,4,12.7), Form(5,6,14.2), Form(5,10,17.0));

            catalogos.Add(CriarCatalogoFabricante("Nambei", "Nambeiflex 450/750 V", "PVC 70 °C", "450/750 V", false,
                nambeiPvcFlex, null, "Ficha técnica oficial Nambei — Nambeiflex"));
            catalogos.Add(CriarCatalogoFabricante("Nambei", "Nambeiplast Rígido 450/750 V", "PVC 70 °C", "450/750 V", false,
                nambeiPvcFixo, null, "Ficha técnica oficial Nambei — classe 2"));
            catalogos.Add(CriarCatalogoFabricante("Nambei", "Nambeinax Flex HEPR 90 °C", "HEPR 90 °C", "0,6/1 kV", false,
                nambeiHeprFlex, null, "Ficha técnica oficial Nambei — Nambeinax Flex"));
            catalogos.Add(CriarCatalogoFabricante("Nambei", "Nambeinax HEPR 90 °C Rígido", "HEPR 90 °C", "0,6/1 kV", false,
                nambeiHeprRigido, null, "Ficha técnica oficial Nambei — Nambeinax classe 2"));
            catalogos.Add(CriarCatalogoFabricante("Nambei", "Nambeinax Flex HEPR 90 °C Multipolar", "HEPR 90 °C", "0,6/1 kV", true,
                nambeiHeprFlex, nambeiHeprMulti, "Ficha técnica oficial Nambei — Nambeinax multipolar"));

            return catalogos;
        }

        /// <summary>
        /// Copies both maps into new dictionaries, so items never share mutable tables, and turns a
        /// null map into an empty one. The formation map is case-insensitive, so "3X2.5" and
        /// "3x2.5" find the same entry. Conservador becomes true only if the source text contains
        /// "conservador" in any case. None of the sources passed in CriarCatalogosFabricantes
        /// contains it.
        /// </summary>
        private static BelravelCaboCatalogoItem CriarCatalogoFabricante(
            string fabricante,
            string linha,
            string isolacao,
            string tensao,
            bool multipolar,
            Dictionary<double, double> unipolar,
            Dictionary<string, double> formacoes,
            string fonte)
        {
            return new BelravelCaboCatalogoItem
            {
                TipoRevitId = ElementId.InvalidElementId,
                Nome = fabricante + " — " + linha,
                Fabricante = fabricante,
                LinhaProduto = linha,
                MaterialIsolacao = isolacao,
                ClasseTensao = tensao,
                Multipolar = multipolar,
                Conservador = fonte.IndexOf("conservador", StringComparison.OrdinalIgnoreCase) >= 0,
                FonteRevit = fonte,
                DiametroExternoPorSecaoMm = new Dictionary<double, double>(unipolar ?? new Dictionary<double, double>()),
                DiametroExternoMultipolarPorFormacaoMm = formacoes != null
                    ? new Dictionary<string, double>(formacoes, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Builds one formation entry, with the key text produced by CriarChaveFormacao so that
        /// lookups built the same way hit it.
        /// </summary>
        private static KeyValuePair<string, double> Form(int veias, double secao, double diametro)
        {
            return new KeyValuePair<string, double>(CriarChaveFormacao(veias, secao), diametro);
        }

        /// <summary>
        /// Unlike CriarMapa, duplicate formation keys do not throw: keys are grouped
        /// case-insensitively and the last value listed wins.
        /// </summary>
        private static Dictionary<string, double> CriarMapaFormacoes(params IEnumerable<KeyValuePair<string, double>> pares)
        {
            return pares
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks a manufacturer from the normalized text by checking brand and line names in a
        /// fixed priority, Corfio first and SIL last. Because normalization strips spaces and
        /// punctuation, the SIL regex matches only where neither neighbour of SIL is a letter. For
        /// example, "SIL 750" becomes "SIL750" and matches. With no brand found the manufacturer is
        /// empty, no entry normalizes to empty, and null is returned.
        /// </summary>
        private static BelravelCaboCatalogoItem SelecionarCatalogoFabricante(string texto, bool hepr, bool multipolar)
        {
            string t = NormalizarComparacao(texto);
            string fabricante =
                t.Contains("CORFIO") ? "CORFIO" :
                (t.Contains("PRYSMIAN") || t.Contains("SINTENAX") || t.Contains("SUPERASTIC")) ? "PRYSMIAN" :
                (t.Contains("COBRECOM") || t.Contains("GTEPROM") || t.Contains("FLEXICOM") || t.Contains("MULTINAX")) ? "COBRECOM" :
                (t.Contains("NAMBEI") || t.Contains("NAMBEINAX") || t.Contains("NAMBEIFLEX")) ? "NAMBEI" :
                (t.Contains("SILNAX") || t.Contains("FLEXSIL") || System.Text.RegularExpressions.Regex.IsMatch(t, "(^|[^A-Z])SIL([^A-Z]|$)")) ? "SIL" : string.Empty;
            // The match also requires the same multipolar flag and the same insulation class. The
            // class is derived from the entry's insulation text with the same HEPR test used on
            // the document text. For example, Corfio with PVC and unipolar selects "Flexível BWF
            // 750 V", the first Corfio line that fits.
            BelravelCaboCatalogoItem catalogo = CriarCatalogosFabricantes().FirstOrDefault(x =>
                NormalizarComparacao(x.Fabricante) == fabricante &&
                x.Multipolar == multipolar &&
                (hepr ? EhHeprOuXlpe(x.MaterialIsolacao) : !EhHeprOuXlpe(x.MaterialIsolacao)));
            if (catalogo == null) return null;
            // Returns a new item built from the selected entry, which the caller then overwrites
            // field by field.
            return CriarCatalogoFabricante(catalogo.Fabricante, catalogo.LinhaProduto, catalogo.MaterialIsolacao,
                catalogo.ClasseTensao, catalogo.Multipolar, catalogo.DiametroExternoPorSecaoMm,
                catalogo.DiametroExternoMultipolarPorFormacaoMm, catalogo.FonteRevit);
        }

        /// <summary>
        /// Builds one text from the type name and the names of its insulation and conductor
        /// materials, skipping blank parts. The HEPR flag, the multipolar flag and the manufacturer
        /// are all derived from that combined text. If no manufacturer line fits, the conservative
        /// envelope is used, named after the type.
        /// </summary>
        private static BelravelCaboCatalogoItem CriarCatalogoDoTipoRevit(Element tipo, string fonte)
        {
            if (tipo == null) return null;

            string nome = string.IsNullOrWhiteSpace(tipo.Name) ? "Tipo de cabo" : tipo.Name.Trim();
            string materialIsolacao = ObterNomePropriedadeElemento(tipo, "InsulationMaterial");
            string materialCondutor = ObterNomePropriedadeElemento(tipo, "ConductorMaterial");
            string tudo = string.Join(" ", new[] { nome, materialIsolacao, materialCondutor }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

            bool hepr = EhHeprOuXlpe(tudo);
            bool multipolar = EhMultipolar(tudo);

            BelravelCaboCatalogoItem catalogo = SelecionarCatalogoFabricante(tudo, hepr, multipolar) ??
                                           CriarCatalogoConservador(nome, hepr, multipolar);

            // Every descriptive field is then replaced with what the document type says. The type
            // name becomes Nome, which CriarCatalogosCabos uses for deduplication. The table of
            // diameters stays as selected.
            catalogo.Nome = nome;
            catalogo.TipoRevitId = tipo.Id;
            catalogo.Multipolar = multipolar;
            catalogo.LinhaProduto = catalogo.Multipolar
                ? "Multipolar identificado no tipo do Revit"
                : "Unipolar identificado no tipo do Revit";
            // Prefixes the collector label, for example "CableType — Revit 2026+ + Ficha técnica
            // oficial Prysmian".
            catalogo.FonteRevit = fonte + " + " + (catalogo.FonteRevit ?? "catálogo dimensional BELRAVEL");
            catalogo.MaterialIsolacao = string.Join(" / ", new[]
            {
                materialCondutor,
                materialIsolacao,
                hepr ? "HEPR/EPR 90 °C" : "PVC 70 °C"
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            string nomeNormalizado = NormalizarComparacao(tudo);
            // Tested on normalized text. "0,6/1 kV" becomes "061KV", which contains "1KV". "750 V"
            // becomes "750V". If neither is present, the class of the selected table is kept.
            catalogo.ClasseTensao = nomeNormalizado.Contains("061KV") || nomeNormalizado.Contains("06/1KV") || nomeNormalizado.Contains("1KV") || nomeNormalizado.Contains("1000V")
                ? "0,6/1 kV"
                : nomeNormalizado.Contains("750V") ? "450/750 V" : catalogo.ClasseTensao;

            return catalogo;
        }

        /// <summary>
        /// Reads a property by name through reflection on the element's runtime type, so it also
        /// works for properties that only some API versions have. An ElementId that resolves to an
        /// element, or an Element value, gives that element's name. An ElementId that does not
        /// resolve falls through to ToString. Any exception gives an empty string.
        /// </summary>
        private static string ObterNomePropriedadeElemento(Element elemento, string nomePropriedade)
        {
            try
            {
                if (elemento == null || string.IsNullOrWhiteSpace(nomePropriedade)) return string.Empty;
                var prop = elemento.GetType().GetProperty(nomePropriedade);
                object valor = prop != null ? prop.GetValue(elemento, null) : null;
                if (valor == null) return string.Empty;

                if (valor is ElementId id && id != ElementId.InvalidElementId)
                {
                    Element relacionado = elemento.Document.GetElement(id);
                    if (relacionado != null) return relacionado.Name ?? string.Empty;
                }

                if (valor is Element relacionadoDireto)
                    return relacionadoDireto.Name ?? string.Empty;

                return valor.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Substring tests on normalized text. The degree sign is dropped, so "HEPR 90 °C" becomes
        /// "HEPR90C", and "90C" matches any text giving 90 °C. "EPR" also matches inside "HEPR".
        /// </summary>
        private static bool EhHeprOuXlpe(string valor)
        {
            string t = NormalizarComparacao(valor);
            return t.Contains("HEPR") || t.Contains("EPR") || t.Contains("XLPE") ||
                   t.Contains("90C") || t.Contains("90GRAUS");
        }

        /// <summary>
        /// Same as CriarCatalogoConservador, with the multipolar flag taken from the name text.
        /// </summary>
        private static BelravelCaboCatalogoItem CriarCatalogoFallback(string nome, bool heprXlpe)
        {
            return CriarCatalogoConservador(nome, heprXlpe, EhMultipolar(nome));
        }

        /// <summary>
        /// Starts from a literal base table for the class, then raises each section to the largest
        /// outer diameter among manufacturer entries of the same voltage class. Sections missing
        /// from the base table are added. For example, HEPR 6 mm² starts at 6.5 and is raised to
        /// 7.1 by Prysmian's 0,6/1 kV table. PVC 1.5 mm² keeps 3.4, which is above every
        /// manufacturer value.
        /// </summary>
        private static BelravelCaboCatalogoItem CriarCatalogoConservador(string nome, bool heprXlpe, bool multipolar)
        {
            // Maior envelope dos fabricantes cadastrados na mesma classe.
            Dictionary<double, double> unipolar = heprXlpe
                ? CriarMapa(Par(1.5,5.0), Par(2.5,5.4), Par(4,5.9), Par(6,6.5), Par(10,8.0),
                            Par(16,8.8), Par(25,10.5), Par(35,12.0), Par(50,13.7), Par(70,15.6),
                            Par(95,17.7), Par(120,19.4), Par(150,21.5), Par(185,23.8), Par(240,29.1))
                : CriarMapa(Par(1.5,3.4), Par(2.5,3.8), Par(4,4.4), Par(6,5.0), Par(10,6.2), Par(16,7.3),
                            Par(25,8.9), Par(35,10.2), Par(50,11.9), Par(70,13.7), Par(95,15.8),
                            Par(120,17.4), Par(150,19.3), Par(185,21.6), Par(240,24.4));
            // Entries are selected by exact voltage-class text, not by insulation. A change to the
            // ClasseTensao strings in the manufacturer tables changes which tables feed the
            // envelope.
            string classeEnvelope = heprXlpe ? "0,6/1 kV" : "450/750 V";
            foreach (BelravelCaboCatalogoItem fab in CriarCatalogosFabricantes().Where(x => x.ClasseTensao == classeEnvelope))
            {
                foreach (KeyValuePair<double, double> kv in fab.DiametroExternoPorSecaoMm)
                {
                    if (!unipolar.TryGetValue(kv.Key, out double atual) || kv.Value > atual) unipolar[kv.Key] = kv.Value;
                }
            }
            // The multipolar formations are computed from the final unipolar envelope, not taken
            // from any manufacturer formation table. Conservador is set explicitly here.
            return new BelravelCaboCatalogoItem
            {
                TipoRevitId = ElementId.InvalidElementId,
                Nome = nome,
                Fabricante = "Corfio / Prysmian / SIL / Cobrecom / Nambei",
                LinhaProduto = multipolar ? "Multipolar - modo conservador" : "Unipolar - modo conservador",
                FonteRevit = "Maior envelope dimensional cadastrado - verificar ficha do produto especificado",
                MaterialIsolacao = heprXlpe ? "HEPR/EPR/XLPE 90 °C" : "PVC 70 °C",
                ClasseTensao = heprXlpe ? "0,6/1 kV" : "450/750 V",
                Multipolar = multipolar,
                Conservador = true,
                DiametroExternoPorSecaoMm = unipolar,
                DiametroExternoMultipolarPorFormacaoMm = CriarMapaMultipolarConservador(unipolar)
            };
        }

        /// <summary>
        /// For each section and for 2 to 5 cores, the estimate is core diameter times the square
        /// root of the core count, plus twice a sheath thickness. The thickness is the larger of 2
        /// mm and 22% of the core diameter. The result is rounded up to 0.1 mm. For example, with a
        /// 5.0 mm core and 3 cores: 5 × 1.732 = 8.66, plus 2 × 2 = 4, gives 12.66, rounded up to
        /// 12.7 under "3x1.5".
        /// </summary>
        private static Dictionary<string, double> CriarMapaMultipolarConservador(Dictionary<double, double> diametrosVeias)
        {
            Dictionary<string, double> mapa = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (diametrosVeias == null) return mapa;

            foreach (KeyValuePair<double, double> item in diametrosVeias)
            {
                foreach (int veias in new[] { 2, 3, 4, 5 })
                {
                    double espessuraMedia = Math.Max(2.0, item.Value * 0.22);
                    double forro = item.Value * Math.Sqrt(veias) + 2.0 * espessuraMedia;
                    mapa[CriarChaveFormacao(veias, item.Key)] = Math.Ceiling(forro * 10.0) / 10.0;
                }
            }

            return mapa;
        }

        /// <summary>
        /// Invariant culture with format "0.##" gives keys that do not depend on the machine locale
        /// and have no trailing zeros. For example, (4, 10.0) gives "4x10" and (3, 2.5) gives
        /// "3x2.5". Sections are rounded to two decimals, so table keys and lookups must both be
        /// built here to match.
        /// </summary>
        public static string CriarChaveFormacao(int numeroVeias, double secaoMm2)
        {
            return numeroVeias.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" +
                   secaoMm2.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks for keywords or a formation pattern in normalized text. For example, "3x2,5"
        /// becomes "3X25", which the regex matches.
        /// </summary>
        private static bool EhMultipolar(string valor)
        {
            string t = NormalizarComparacao(valor);
            return t.Contains("MULTIPOLAR") || t.Contains("MULTICONDUTOR") || t.Contains("MULTICONDUTORES") ||
                   t.Contains("CABOPP") || System.Text.RegularExpressions.Regex.IsMatch(t, "[2345]X[0-9]");
        }

        /// <summary>
        /// A null document yields an empty list. Each conduit type, in name order, gets the size
        /// group matched to it, or the union of all groups when none is found. A type whose chosen
        /// sizes are empty is skipped, and an exception for one type skips only that type. When the
        /// template has no size groups at all, no item is produced, not even the "all types" item.
        /// </summary>
        public static List<BelravelEletrodutoCatalogoItem> CriarCatalogosEletrodutos(Document doc)
        {
            List<BelravelEletrodutoCatalogoItem> catalogos = new List<BelravelEletrodutoCatalogoItem>();
            if (doc == null) return catalogos;

            var gruposDoTemplate = LerTamanhosPorGrupoDoTemplate(doc);

            // Cada ConduitType do projeto pode ter um conjunto diferente de tamanhos disponíveis.
            // O item com ElementId.InvalidElementId representa a união de todos os tamanhos.
            foreach (ConduitType tipo in new FilteredElementCollector(doc)
                .OfClass(typeof(ConduitType))
                .Cast<ConduitType>()
                .Where(x => x != null)
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                try
                {
                    string nome = string.IsNullOrWhiteSpace(tipo.Name) ? "Tipo de eletroduto" : tipo.Name.Trim();
                    // The group key comes from the type's StandardType property when it exists,
                    // and is tried before the type name.
                    string chaveGrupo = ObterChaveGrupoTamanhosDoTipo(tipo);
                    var grupoEscolhido = EscolherGrupoTamanhos(gruposDoTemplate, nome, chaveGrupo);
                    // Copying keeps the catalog item from sharing a dictionary with the group map
                    // read from the template.
                    var dimensoes = grupoEscolhido.Value != null
                        ? new Dictionary<double, double>(grupoEscolhido.Value)
                        : UnirTodosOsTamanhos(gruposDoTemplate);

                    if (dimensoes.Count == 0) continue;

                    catalogos.Add(new BelravelEletrodutoCatalogoItem
                    {
                        ConduitTypeId = tipo.Id,
                        TodosOsTipos = false,
                        Nome = nome,
                        GrupoTamanhos = grupoEscolhido.Key ?? string.Empty,
                        DiametroInternoPorNominalMm = dimensoes
                    });
                }
                catch { }
            }

            // The "all types" item is added only when at least one type produced sizes, and it is
            // inserted at index 0. Its map keeps, for each nominal size, the inner diameter of the
            // first item in name order that has it.
            if (catalogos.Count > 0)
            {
                // Keys are the item positions, so conduit types that share a name stay separate.
                var dimensoesGerais = UnirTodosOsTamanhos(
                    catalogos.Where(x => x != null && x.DiametroInternoPorNominalMm != null)
                             .Select((x, i) => new { Posicao = i, x.DiametroInternoPorNominalMm })
                             .ToDictionary(x => x.Posicao.ToString(System.Globalization.CultureInfo.InvariantCulture), x => x.DiametroInternoPorNominalMm));

                catalogos.Insert(0, new BelravelEletrodutoCatalogoItem
                {
                    ConduitTypeId = ElementId.InvalidElementId,
                    TodosOsTipos = true,
                    Nome = "Todos os tipos de infraestrutura",
                    GrupoTamanhos = "Todos os tamanhos cadastrados",
                    DiametroInternoPorNominalMm = dimensoesGerais
                });
            }

            return catalogos;
        }

        /// <summary>
        /// Returns group name mapped to a table of nominal diameter to inner diameter, in mm. Revit
        /// internal lengths are converted to mm and rounded to 3 decimals. Sizes with a
        /// non-positive nominal are skipped, and a non-positive inner diameter is replaced by the
        /// nominal. When two sizes round to the same nominal, the later one wins. Group names are
        /// trimmed and compared case-insensitively, so a later group whose name differs only in
        /// case replaces an earlier one. Empty groups are left out.
        /// </summary>
        private static Dictionary<string, Dictionary<double, double>> LerTamanhosPorGrupoDoTemplate(Document doc)
        {
            Dictionary<string, Dictionary<double, double>> grupos =
                new Dictionary<string, Dictionary<double, double>>(StringComparer.OrdinalIgnoreCase);

            try
            {
                ConduitSizeSettings settings = ConduitSizeSettings.GetConduitSizeSettings(doc);
                if (settings == null) return grupos;

                foreach (KeyValuePair<string, ConduitSizes> kv in settings)
                {
                    // Separate try blocks at the group level and at the size level mean one bad
                    // entry drops only itself, not the whole setting.
                    try
                    {
                        string nomeGrupo = string.IsNullOrWhiteSpace(kv.Key) ? "Padrão de tamanhos" : kv.Key.Trim();
                        Dictionary<double, double> dimensoes = new Dictionary<double, double>();

                        if (kv.Value != null)
                        {
                            foreach (ConduitSize tamanho in kv.Value)
                            {
                                try
                                {
                                    if (tamanho == null) continue;
                                    double nominal = UnitUtils.ConvertFromInternalUnits(tamanho.NominalDiameter, UnitTypeId.Millimeters);
                                    double interno = UnitUtils.ConvertFromInternalUnits(tamanho.InnerDiameter, UnitTypeId.Millimeters);
                                    if (nominal <= 0.0) continue;
                                    if (interno <= 0.0) interno = nominal;
                                    dimensoes[Math.Round(nominal, 3)] = Math.Round(interno, 3);
                                }
                                catch { }
                            }
                        }

                        if (dimensoes.Count > 0) grupos[nomeGrupo] = dimensoes;
                    }
                    catch { }
                }
            }
            catch { }

            return grupos;
        }

        /// <summary>
        /// Returns the StandardType value as text, or empty if the property is absent, null, or
        /// throws.
        /// </summary>
        private static string ObterChaveGrupoTamanhosDoTipo(ConduitType tipo)
        {
            if (tipo == null) return string.Empty;
            try
            {
                var prop = tipo.GetType().GetProperty("StandardType");
                object valor = prop != null ? prop.GetValue(tipo, null) : null;
                if (valor != null) return valor.ToString();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// With no groups it returns an empty key and a null table, which callers treat as "nothing
        /// found". With exactly one group, that group is returned whatever its name. Otherwise
        /// groups are scanned in the dictionary's enumeration order. For each group, containment in
        /// either direction with the preferred key is checked first, then with the type name. An
        /// earlier group matching only by name therefore beats a later group matching by key.
        /// </summary>
        private static KeyValuePair<string, Dictionary<double, double>> EscolherGrupoTamanhos(
            Dictionary<string, Dictionary<double, double>> grupos,
            string nomeTipo,
            string chavePreferida)
        {
            if (grupos == null || grupos.Count == 0)
                return new KeyValuePair<string, Dictionary<double, double>>(string.Empty, null);

            if (grupos.Count == 1) return grupos.First();

            string nTipo = NormalizarComparacao(nomeTipo);
            string nPref = NormalizarComparacao(chavePreferida);

            foreach (var kv in grupos)
            {
                string nGrupo = NormalizarComparacao(kv.Key);
                if (!string.IsNullOrWhiteSpace(nPref) && (nGrupo.Contains(nPref) || nPref.Contains(nGrupo))) return kv;
                if (!string.IsNullOrWhiteSpace(nTipo) && (nGrupo.Contains(nTipo) || nTipo.Contains(nGrupo))) return kv;
            }

            // Quando não há correspondência clara, oferece a união dos tamanhos do template.
            return new KeyValuePair<string, Dictionary<double, double>>(
                "Tamanhos cadastrados no template",
                UnirTodosOsTamanhos(grupos));
        }

        /// <summary>
        /// The first group in enumeration order that has a nominal size sets its inner diameter,
        /// and later groups do not overwrite it. For example, if group A maps 25 to 21.6 and group
        /// B maps 25 to 20.0, the result keeps 21.6.
        /// </summary>
        private static Dictionary<double, double> UnirTodosOsTamanhos(Dictionary<string, Dictionary<double, double>> grupos)
        {
            Dictionary<double, double> resultado = new Dictionary<double, double>();
            if (grupos == null) return resultado;

            foreach (Dictionary<double, double> grupo in grupos.Values)
            {
                if (grupo == null) continue;
                foreach (KeyValuePair<double, double> kv in grupo)
                {
                    if (!resultado.ContainsKey(kv.Key)) resultado[kv.Key] = kv.Value;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Decomposes accented characters, drops the accent marks, keeps only letters and digits,
        /// and uppercases. For example, "Rígido PVC 0,6/1 kV" becomes "RIGIDOPVC061KV". Null or
        /// blank input gives an empty string. All name matching in this class compares strings
        /// produced here.
        /// </summary>
        internal static string NormalizarComparacao(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
            string normalizado = valor.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in normalizado)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark &&
                    char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collects distinct nominal sizes of at least 19.99 mm from every group and returns them
        /// in ascending order. The inner diameter is set equal to the nominal; the groups' inner
        /// values are not used here.
        /// </summary>
        public static List<BelravelDiametroComercialItem> CriarTodosDiametrosDoTemplate(Document doc)
        {
            var grupos = LerTamanhosPorGrupoDoTemplate(doc);
            HashSet<double> diametros = new HashSet<double>();

            foreach (Dictionary<double, double> grupo in grupos.Values)
            {
                if (grupo == null) continue;
                foreach (double nominal in grupo.Keys)
                {
                    if (nominal >= 19.99) diametros.Add(Math.Round(nominal, 3));
                }
            }

            return diametros
                .OrderBy(x => x)
                .Select(x => new BelravelDiametroComercialItem
                {
                    DiametroNominalMm = x,
                    DiametroInternoMm = x
                })
                .ToList();
        }

        /// <summary>
        /// Finds the size group that best fits the type of a placed element. Each group name is
        /// scored by the tokens it shares with the type name, and the highest positive score wins,
        /// with ties broken by group name. For example, type "Corrugado Reforçado" against group
        /// "Corrugado Reforçado" scores 10 + 10 + 20 = 40. If nothing scores, EscolherGrupoTamanhos
        /// is tried, but its union fallback is refused. The result is then an empty table.
        /// </summary>
        internal static Dictionary<double, double> ObterTamanhosDoGrupoMaisCompativelComTipo(Document doc, Element representante)
        {
            var vazio = new Dictionary<double, double>();
            if (doc == null || representante == null) return vazio;

            var grupos = LerTamanhosPorGrupoDoTemplate(doc);
            if (grupos == null || grupos.Count == 0) return vazio;

            ConduitType tipo = doc.GetElement(representante.GetTypeId()) as ConduitType;
            string nomeTipo = tipo != null ? tipo.Name : string.Empty;
            string nTipo = NormalizarComparacao(nomeTipo);

            // Tests are substring checks on normalized names. A Tigreflex type against a Tigreflex
            // group earns 3 for TIGRE, 3 for TIGREFLEX and 4 for the extra rule, 10 in total.
            Func<string, int> pontuar = delegate (string nomeGrupo)
            {
                string nGrupo = NormalizarComparacao(nomeGrupo);
                int score = 0;
                string[] tokensFortes = { "KANALEX", "KANADUTO", "CONDULETE", "ELECON", "RIGIDO", "ROSCAVEL", "CORRUGADO", "REFORCADO", "AMARELO", "GALVANIZADO", "5598" };
                foreach (string tk in tokensFortes)
                {
                    if (nTipo.Contains(tk) && nGrupo.Contains(tk)) score += 10;
                }

                string[] tokensFracos = { "TIGRE", "TIGREFLEX", "PVC", "PEAD", "ACO" };
                foreach (string tk in tokensFracos)
                {
                    if (nTipo.Contains(tk) && nGrupo.Contains(tk)) score += 3;
                }

                if (nTipo.Contains("TIGREFLEX") && nGrupo.Contains("TIGRE")) score += 4;
                if (nTipo.Contains("RIGIDO") && nTipo.Contains("PVC") && nGrupo.Contains("RIGIDO") && nGrupo.Contains("PVC")) score += 12;
                if (nTipo.Contains("CORRUGADO") && nTipo.Contains("REFORCADO") && nGrupo.Contains("CORRUGADO") && nGrupo.Contains("REFORCADO")) score += 20;
                if (nTipo.Contains("CORRUGADO") && nTipo.Contains("AMARELO") && nGrupo.Contains("CORRUGADO") && nGrupo.Contains("AMARELO")) score += 20;

                return score;
            };

            var melhor = grupos
                .Select(x => new { Grupo = x, Pontos = pontuar(x.Key) })
                .Where(x => x.Pontos > 0)
                .OrderByDescending(x => x.Pontos)
                .ThenBy(x => x.Grupo.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Grupo)
                .FirstOrDefault();

            // When no group scored, melhor is the default pair, whose Value is null, so this check
            // falls through.
            if (melhor.Value != null && melhor.Value.Count > 0)
                return new Dictionary<double, double>(melhor.Value);

            if (tipo != null)
            {
                string chavePreferida = ObterChaveGrupoTamanhosDoTipo(tipo);
                var grupoEscolhido = EscolherGrupoTamanhos(grupos, nomeTipo, chavePreferida);
                if (grupoEscolhido.Value != null && grupoEscolhido.Value.Count > 0 &&
                    !string.Equals(grupoEscolhido.Key, "Tamanhos cadastrados no template", StringComparison.OrdinalIgnoreCase))
                {
                    return new Dictionary<double, double>(grupoEscolhido.Value);
                }
            }

            return vazio;
        }

        /// <summary>
        /// A null catalog or null table gives an empty list. Sizes of at least 19.99 mm are
        /// returned in ascending order, each with its inner diameter.
        /// </summary>
        public static List<BelravelDiametroComercialItem> CriarDiametrosComerciais(BelravelEletrodutoCatalogoItem catalogo)
        {
            if (catalogo?.DiametroInternoPorNominalMm == null)
                return new List<BelravelDiametroComercialItem>();

            return catalogo.DiametroInternoPorNominalMm
                .Where(x => x.Key >= 19.99)
                .OrderBy(x => x.Key)
                .Select(x => new BelravelDiametroComercialItem
                {
                    DiametroNominalMm = x.Key,
                    DiametroInternoMm = x.Value
                })
                .ToList();
        }

        /// <summary>
        /// Scans the table with a tolerance of 0.01 mm², so 2.499 still finds the 2.5 entry. The
        /// first match in enumeration order is returned. A missing catalog, a non-positive section,
        /// or no match all give 0.
        /// </summary>
        public static double ObterDiametroExternoMm(BelravelCaboCatalogoItem catalogo, double secaoMm2)
        {
            if (catalogo?.DiametroExternoPorSecaoMm == null || secaoMm2 <= 0.0) return 0.0;

            foreach (KeyValuePair<double, double> kv in catalogo.DiametroExternoPorSecaoMm)
            {
                if (Math.Abs(kv.Key - secaoMm2) <= 0.01)
                    return kv.Value;
            }

            return 0.0;
        }

        /// <summary>
        /// A null catalog gives 0. Otherwise the result is whatever the item's own multipolar
        /// lookup returns.
        /// </summary>
        public static double ObterDiametroExternoMultipolarMm(BelravelCaboCatalogoItem catalogo, int numeroVeias, double secaoMm2)
        {
            if (catalogo == null) return 0.0;
            return catalogo.ObterDiametroMultipolar(numeroVeias, secaoMm2);
        }

        /// <summary>
        /// Builds one section-to-diameter pair, in mm² and mm.
        /// </summary>
        private static KeyValuePair<double, double> Par(double secao, double diametro)
        {
            return new KeyValuePair<double, double>(secao, diametro);
        }

        /// <summary>
        /// ToDictionary throws on a repeated section, so each table may list a given section only
        /// once.
        /// </summary>
        private static Dictionary<double, double> CriarMapa(params IEnumerable<KeyValuePair<double, double>> pares)
        {
            return pares.ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
