/*
 * Builds the list of conductor cross-sections available in a Revit document. It finds the
 * CableSize and WireSize classes by name through reflection, collects their elements, and reads a
 * section in mm² from each through reflected properties or, failing that, the first number in the
 * element name. Values are rounded, de-duplicated and sorted in a SortedSet. Element types whose
 * class name contains those words are scanned only when the first pass finds nothing, and the
 * result comes back as labelled items in ascending order.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    internal sealed class BelravelSecaoCaboProjetoItem
    {
        public double SecaoMm2 { get; set; }
        public string Nome { get; set; }

        /// <summary>
        /// When Nome is blank, the section is shown with up to two decimals and the mm² unit, with
        /// the decimal separator taken from the current culture.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(Nome))
                return SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²";

            return Nome;
        }
    }

    internal static class BelravelSecaoCaboProjetoService
    {
        public static List<BelravelSecaoCaboProjetoItem> LerTamanhosDisponiveis(Document doc)
        {
            // SortedSet orders and de-duplicates at once. Rounding to three decimals before adding
            // makes near-equal readings such as 2.5 and 2.5000001 count as one.
            SortedSet<double> secoes = new SortedSet<double>();

            if (doc == null)
                return new List<BelravelSecaoCaboProjetoItem>();

            string[] nomesClasses = new[]
            {
                "Autodesk.Revit.DB.Electrical.CableSize",
                "Autodesk.Revit.DB.Electrical.WireSize"
            };

            foreach (string nomeClasse in nomesClasses)
            {
                // Errors for one class are swallowed so the other class and the fallback pass
                // still run.
                try
                {
                    // GetType with false returns null instead of throwing when the class is absent
                    // from the Revit API assembly, so that class is just skipped.
                    Type tipo = typeof(Element).Assembly.GetType(nomeClasse, false);
                    if (tipo == null)
                        continue;

                    List<Element> elementos = new FilteredElementCollector(doc)
                        .OfClass(tipo)
                        .ToElements()
                        .Where(x => x != null)
                        .ToList();

                    foreach (Element elemento in elementos)
                    {
                        double secao = LerSecaoDoElemento(elemento);
                        if (secao > 0.0001)
                            secoes.Add(Math.Round(secao, 3));
                    }
                }
                catch
                {
                }
            }

            // The fallback runs only when the class-based pass added nothing.
            if (secoes.Count == 0)
            {
                try
                {
                    List<ElementType> tipos = new FilteredElementCollector(doc)
                        .WhereElementIsElementType()
                        .Cast<ElementType>()
                        .Where(x =>
                            x != null &&
                            (x.GetType().Name.IndexOf("CableSize", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             x.GetType().Name.IndexOf("WireSize", StringComparison.OrdinalIgnoreCase) >= 0))
                        .ToList();

                    foreach (ElementType tipo in tipos)
                    {
                        double secao = LerSecaoDoElemento(tipo);
                        if (secao > 0.0001)
                            secoes.Add(Math.Round(secao, 3));
                    }
                }
                catch
                {
                }
            }

            return secoes
                .Select(x => new BelravelSecaoCaboProjetoItem
                {
                    SecaoMm2 = x,
                    Nome = x.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
                })
                .ToList();
        }

        /// <summary>
        /// Tries the property names in order and returns the first value strictly between 0.0001
        /// and 10000, and parses the element name if none qualifies. A double is first converted
        /// from Revit internal units to mm² and used raw only when the converted value is out of
        /// range. Any other value is parsed from its text, with a comma read as the decimal point.
        /// </summary>
        private static double LerSecaoDoElemento(Element elemento)
        {
            if (elemento == null)
                return 0.0;

            string[] candidatos =
            {
                "Size",
                "ConductorSize",
                "CrossSectionArea",
                "NominalSize",
                "SectionArea"
            };

            foreach (string candidato in candidatos)
            {
                try
                {
                    PropertyInfo propriedade = elemento.GetType().GetProperty(candidato);
                    object valor = propriedade?.GetValue(elemento, null);
                    if (valor == null)
                        continue;

                    double valorDouble;
                    if (valor is double valorInterno)
                    {
                        valorDouble = valorInterno;

                        try
                        {
                            double emMm2 = UnitUtils.ConvertFromInternalUnits(
                                valorDouble,
                                UnitTypeId.SquareMillimeters);

                            if (emMm2 > 0.0001 && emMm2 < 10000.0)
                                return emMm2;
                        }
                        catch
                        {
                        }

                        if (valorDouble > 0.0001 && valorDouble < 10000.0)
                            return valorDouble;
                    }

                    if (double.TryParse(valor.ToString().Replace(",", "."),
                                        NumberStyles.Float,
                                        CultureInfo.InvariantCulture,
                                        out valorDouble) &&
                        valorDouble > 0.0001 &&
                        valorDouble < 10000.0)
                    {
                        return valorDouble;
                    }
                }
                catch
                {
                }
            }

            // The name result has no range check here. Callers keep only values above 0.0001.
            return ExtrairPrimeiraSecao(elemento.Name);
        }

        private static double ExtrairPrimeiraSecao(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return 0.0;

            // Takes the first run of digits, with an optional dot or comma decimal part. Example:
            // a name like Cabo 2,5 mm² yields 2,5, which is parsed below as 2.5.
            Match match = Regex.Match(
                texto,
                @"(?<!\d)(\d+(?:[\.,]\d+)?)",
                RegexOptions.CultureInvariant);

            if (!match.Success)
                return 0.0;

            double valor;
            if (!double.TryParse(match.Groups[1].Value.Replace(",", "."),
                                 NumberStyles.Float,
                                 CultureInfo.InvariantCulture,
                                 out valor))
                return 0.0;

            return valor;
        }
    }
}
