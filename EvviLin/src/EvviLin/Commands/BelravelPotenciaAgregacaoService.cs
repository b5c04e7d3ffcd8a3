/*
 * Computes electrical loads in VA for Revit elements, circuits and panels, and adds them up
 * according to the document's circuit load calculation method. Under SumApparentLoad, apparent
 * loads are simply added. Under any other method, each item's apparent load is split into a true
 * part and a reactive part. The reactive part takes a sign from the power factor state, and the
 * result is the magnitude of the summed (true, reactive) vector. Values come from built-in
 * parameters first, then from named parameters, and finally from true load and power factor; reads
 * catch exceptions and fall back to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    internal static class BelravelPotenciaAgregacaoService
    {
        /// <summary>
        /// Reads the method from the document's electrical settings. A null document, missing
        /// settings or any exception falls back to SumApparentLoad, so aggregation defaults to
        /// plain addition.
        /// </summary>
        public static CircuitLoadCalculationMethod ObterMetodo(Document doc)
        {
            try
            {
                ElectricalSetting eletricaSetting = doc != null ? ElectricalSetting.GetElectricalSettings(doc) : null;
                if (eletricaSetting != null)
                {
                    return eletricaSetting.CircuitLoadCalculationMethod;
                }
            }
            catch
            {
            }

            return CircuitLoadCalculationMethod.SumApparentLoad;
        }

        public static bool UsaSomaPotenciaAparente(Document doc)
        {
            return ObterMetodo(doc) == CircuitLoadCalculationMethod.SumApparentLoad;
        }

        /// <summary>
        /// Display label for the active method; any method other than SumApparentLoad gets the
        /// true-plus-reactive text.
        /// </summary>
        public static string ObterMetodoTexto(Document doc)
        {
            return UsaSomaPotenciaAparente(doc)
                ? "Soma da potência aparente"
                : "Soma da potência verdadeira e da potência reativa";
        }

        /// <summary>
        /// Prefers the ApparentLoad property converted from internal units to VA. If that value is
        /// zero, negative or throws, the RBS_ELEC_APPARENT_LOAD parameter is read instead; a null
        /// circuit gives 0.
        /// </summary>
        public static double ObterPotenciaAparenteCircuitoNativaVA(ElectricalSystem circuito)
        {
            if (circuito == null)
            {
                return 0.0;
            }

            try
            {
                double valorInterno = circuito.ApparentLoad;
                if (valorInterno > 0.0)
                {
                    try
                    {
                        return UnitUtils.ConvertFromInternalUnits(valorInterno, UnitTypeId.VoltAmperes);
                    }
                    catch
                    {
                        // A failed unit conversion returns the raw internal value unconverted.
                        return valorInterno;
                    }
                }
            }
            catch
            {
            }

            return LerPotencia(circuito, BuiltInParameter.RBS_ELEC_APPARENT_LOAD, UnitTypeId.VoltAmperes);
        }

        public static double ObterPotenciaAtivaCircuitoNativaW(ElectricalSystem circuito)
        {
            return LerPotencia(circuito, BuiltInParameter.RBS_ELEC_TRUE_LOAD, UnitTypeId.Watts);
        }

        /// <summary>
        /// Tries the built-in apparent load, then the listed parameter names in order, then derives
        /// the load from true load and power factor; values at or below 0.0001 count as absent.
        /// Example: 800 W with fp 0.8 gives 1000 VA, and 800 W with no power factor returns 800.
        /// </summary>
        public static double ObterPotenciaAparenteElementoVA(Element elemento)
        {
            double aparente = LerPotencia(elemento, BuiltInParameter.RBS_ELEC_APPARENT_LOAD, UnitTypeId.VoltAmperes);
            if (aparente > 0.0001)
            {
                return aparente;
            }

            string[] nomesAparentes = new[]
            {
                "Carga aparente",
                "Potência aparente",
                "Potencia aparente",
                "Apparent Load",
                "Apparent Power"
            };

            foreach (string nome in nomesAparentes)
            {
                aparente = LerPotenciaPorNome(elemento, nome, UnitTypeId.VoltAmperes);
                if (aparente > 0.0001)
                {
                    return aparente;
                }
            }

            double ativa = ObterPotenciaAtivaElementoW(elemento);
            if (ativa <= 0.0001)
            {
                return 0.0;
            }

            double fp = ObterFatorPotencia(elemento);
            if (fp > 0.0001)
            {
                // The clamp keeps the divisor inside [0.0001, 1], so the result is never smaller
                // than the true load.
                return ativa / Math.Max(0.0001, Math.Min(1.0, fp));
            }

            return ativa;
        }

        /// <summary>
        /// Built-in true load first, then the named parameters in order; returns 0 when none holds
        /// a positive value.
        /// </summary>
        public static double ObterPotenciaAtivaElementoW(Element elemento)
        {
            double ativa = LerPotencia(elemento, BuiltInParameter.RBS_ELEC_TRUE_LOAD, UnitTypeId.Watts);
            if (ativa > 0.0001)
            {
                return ativa;
            }

            string[] nomesAtivos = new[]
            {
                "Potência real",
                "Potencia real",
                "Potência ativa",
                "Potencia ativa",
                "True Load",
                "True Power",
                "Real Power"
            };

            foreach (string nome in nomesAtivos)
            {
                ativa = LerPotenciaPorNome(elemento, nome, UnitTypeId.Watts);
                if (ativa > 0.0001)
                {
                    return ativa;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Null items are dropped and an empty list gives 0. Example in vector mode: A has s=1000
        /// and p=800, so q=600 with a positive sign. B has s=500 and p=300, so q=400 with a
        /// negative sign. That gives P=1100 and Q=200, and the result is sqrt(1100²+200²) ≈ 1118 VA
        /// instead of the plain sum of 1500.
        /// </summary>
        public static double AgregarElementosVA(Document doc, IEnumerable<Element> elementos)
        {
            List<Element> lista = (elementos ?? Enumerable.Empty<Element>()).Where(x => x != null).ToList();
            if (lista.Count == 0)
            {
                return 0.0;
            }

            if (UsaSomaPotenciaAparente(doc))
            {
                return lista.Sum(x => Math.Max(0.0, ObterPotenciaAparenteElementoVA(x)));
            }

            double somaAtiva = 0.0;
            double somaReativa = 0.0;
            bool temPotencia = false;

            foreach (Element elemento in lista)
            {
                // Items without a usable apparent load contribute nothing to either sum.
                double s = ObterPotenciaAparenteElementoVA(elemento);
                if (s <= 0.0001)
                {
                    continue;
                }

                // With no true load, p is derived from the power factor; without a power factor
                // the item is treated as purely active (p=s, q=0).
                double p = ObterPotenciaAtivaElementoW(elemento);
                if (p <= 0.0001)
                {
                    double fp = ObterFatorPotencia(elemento);
                    p = fp > 0.0001 ? s * Math.Min(1.0, fp) : s;
                }

                // Clamping p into [0, s] keeps s²−p² non-negative; the Max inside the root also
                // absorbs rounding below zero.
                p = Math.Min(s, Math.Max(0.0, p));
                double q = Math.Sqrt(Math.Max(0.0, (s * s) - (p * p)));

                somaAtiva += p;
                // The sign lets reactive parts of opposite state cancel each other instead of
                // always adding.
                somaReativa += ObterSinalPotenciaReativa(elemento) * q;
                temPotencia = true;
            }

            // Every item was skipped, so the total is 0 rather than the magnitude of an empty
            // vector.
            if (!temPotencia)
            {
                return 0.0;
            }

            return Math.Sqrt((somaAtiva * somaAtiva) + (somaReativa * somaReativa));
        }

        /// <summary>
        /// Same algorithm as AgregarElementosVA, using circuit readings. Apparent load comes from
        /// the ApparentLoad property or its parameter, and true load only from RBS_ELEC_TRUE_LOAD,
        /// with no named-parameter fallbacks. The power factor and its sign are read from the
        /// circuit element itself.
        /// </summary>
        public static double AgregarCircuitosVA(Document doc, IEnumerable<ElectricalSystem> circuitos)
        {
            List<ElectricalSystem> lista = (circuitos ?? Enumerable.Empty<ElectricalSystem>()).Where(x => x != null).ToList();
            if (lista.Count == 0)
            {
                return 0.0;
            }

            if (UsaSomaPotenciaAparente(doc))
            {
                return lista.Sum(x => Math.Max(0.0, ObterPotenciaAparenteCircuitoNativaVA(x)));
            }

            double somaAtiva = 0.0;
            double somaReativa = 0.0;
            bool temPotencia = false;

            foreach (ElectricalSystem sistema in lista)
            {
                double s = ObterPotenciaAparenteCircuitoNativaVA(sistema);
                if (s <= 0.0001)
                {
                    continue;
                }

                double p = ObterPotenciaAtivaCircuitoNativaW(sistema);
                if (p <= 0.0001)
                {
                    double fp = ObterFatorPotencia(sistema);
                    p = fp > 0.0001 ? s * Math.Min(1.0, fp) : s;
                }

                p = Math.Min(s, Math.Max(0.0, p));
                double q = Math.Sqrt(Math.Max(0.0, (s * s) - (p * p)));

                somaAtiva += p;
                somaReativa += ObterSinalPotenciaReativa(sistema) * q;
                temPotencia = true;
            }

            if (!temPotencia)
            {
                return 0.0;
            }

            return Math.Sqrt((somaAtiva * somaAtiva) + (somaReativa * somaReativa));
        }

        /// <summary>
        /// Total panel load from RBS_ELEC_PANEL_TOTALLOAD_PARAM in VA; 0 when the panel is null,
        /// the value is missing or it is not positive.
        /// </summary>
        public static double ObterPotenciaTotalPainelNativaVA(Element painel)
        {
            if (painel == null)
            {
                return 0.0;
            }

            return LerPotencia(painel, BuiltInParameter.RBS_ELEC_PANEL_TOTALLOAD_PARAM, UnitTypeId.VoltAmperes);
        }

        /// <summary>
        /// Scans electrical equipment instances and compares each trimmed name with the trimmed
        /// target, ignoring case. The name comes from the panel name parameter, or from the element
        /// name when that is blank. The first match with a positive total load wins; matches with
        /// zero load keep the scan going. An exception ends the scan and returns 0.
        /// </summary>
        public static double ObterPotenciaTotalPainelPorNomeVA(Document doc, string nomePainel)
        {
            if (doc == null || String.IsNullOrWhiteSpace(nomePainel))
            {
                return 0.0;
            }

            string alvo = nomePainel.Trim();

            try
            {
                FilteredElementCollector coletor = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType();

                foreach (Element item in coletor)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    string nome = String.Empty;

                    try
                    {
                        nome = item.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
                    }
                    catch
                    {
                    }

                    if (String.IsNullOrWhiteSpace(nome))
                    {
                        try
                        {
                            nome = item.Name;
                        }
                        catch
                        {
                            nome = String.Empty;
                        }
                    }

                    if (!String.Equals((nome ?? String.Empty).Trim(), alvo, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    double potenciaPainel = ObterPotenciaTotalPainelNativaVA(item);
                    if (potenciaPainel > 0.0001)
                    {
                        return potenciaPainel;
                    }
                }
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// Only a positive double-stored RBS_ELEC_POWER_FACTOR is accepted, clamped to [0, 1]; 0
        /// means unknown, and callers test for it.
        /// </summary>
        private static double ObterFatorPotencia(Element elemento)
        {
            try
            {
                Parameter parametroFp = elemento?.get_Parameter(BuiltInParameter.RBS_ELEC_POWER_FACTOR);
                if (parametroFp != null && parametroFp.StorageType == StorageType.Double && parametroFp.HasValue)
                {
                    double fp = parametroFp.AsDouble();
                    if (fp > 0.0001)
                    {
                        return Math.Max(0.0, Math.Min(1.0, fp));
                    }
                }
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// An integer state of 0 maps to −1, so that reactive part is subtracted; any other stored
        /// value maps to +1.
        /// </summary>
        private static double ObterSinalPotenciaReativa(Element elemento)
        {
            try
            {
                Parameter parametroSinal = elemento?.get_Parameter(BuiltInParameter.RBS_ELEC_POWER_FACTOR_STATE);
                if (parametroSinal != null &&
                    parametroSinal.StorageType == StorageType.Integer &&
                    parametroSinal.HasValue)
                {
                    return parametroSinal.AsInteger() == 0 ? -1.0 : 1.0;
                }
            }
            catch
            {
            }

            // Quando a API/Revit não expõe o estado de fator de potência,
            // usar o sinal positivo preserva a interpretação nativa de magnitude.
            return 1.0;
        }

        /// <summary>
        /// Returns the value in the requested unit. It gives 0 for a null element, a missing,
        /// non-double or unset parameter, a non-positive value, or any exception; if only the
        /// conversion throws, the raw internal value is returned.
        /// </summary>
        private static double LerPotencia(Element elemento, BuiltInParameter parametro, ForgeTypeId unidade)
        {
            try
            {
                Parameter parametroExistente = elemento?.get_Parameter(parametro);
                if (parametroExistente == null || parametroExistente.StorageType != StorageType.Double || !parametroExistente.HasValue)
                {
                    return 0.0;
                }

                double valorInterno = parametroExistente.AsDouble();
                if (valorInterno <= 0.0)
                {
                    return 0.0;
                }

                try
                {
                    return UnitUtils.ConvertFromInternalUnits(valorInterno, unidade);
                }
                catch
                {
                    return valorInterno;
                }
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Same rules as LerPotencia, but the parameter is found by name through LookupParameter,
        /// which covers shared and project parameters without a built-in id.
        /// </summary>
        private static double LerPotenciaPorNome(Element elemento, string nome, ForgeTypeId unidade)
        {
            try
            {
                Parameter parametroExistente = elemento?.LookupParameter(nome);
                if (parametroExistente == null || parametroExistente.StorageType != StorageType.Double || !parametroExistente.HasValue)
                {
                    return 0.0;
                }

                double valorInterno = parametroExistente.AsDouble();
                if (valorInterno <= 0.0)
                {
                    return 0.0;
                }

                try
                {
                    return UnitUtils.ConvertFromInternalUnits(valorInterno, unidade);
                }
                catch
                {
                    return valorInterno;
                }
            }
            catch
            {
                return 0.0;
            }
        }
    }
}
