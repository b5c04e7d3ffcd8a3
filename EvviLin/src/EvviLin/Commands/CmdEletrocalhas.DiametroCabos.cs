/*
 * Resolves the outer diameter of a cable for a given circuit and conductor section. It merges the
 * cable catalogs built from the Revit document with the personal catalog, then walks a fixed order
 * of sources until one gives a positive diameter. Candidates are filtered by a compatibility check
 * against the circuit's technical cable type: multipolar flag, insulation family and voltage
 * class. Static helpers normalize circuit numbers, read values and properties through reflection,
 * derive the real phases and pole count of an electrical system, infer whether a neutral exists
 * and build a conductor description. Many helpers swallow exceptions and return empty, zero or
 * false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        #region Internos - catalogo sempre do Revit + Catálogo Personalizado (PC)

        /// <summary>
        /// Returns the diameter in mm, or 0.0 when no source yields one, and sets fonte to a label
        /// for the rule that won. The order is: adopted model, then saved manufacturer, then saved
        /// catalog name, then conservative mode, then the technical type's own diameter, and
        /// finally the largest compatible diameter.
        /// </summary>
        private static double ResolverDiametroExternoCaboMm(Document doc, long painelId, string circuito, string tipoCabo, double secaoMm2, out string fonte)
        {
            fonte = string.Empty;

            // A section at or below 0.0001 mm² counts as not dimensioned, so nothing is looked up
            // and fonte stays empty.
            if (doc == null || secaoMm2 <= 0.0001)
                return 0.0;

            try
            {
                List<BelravelCaboCatalogoItem> modelos = BelravelCatalogoOcupacaoService.CriarCatalogosCabos(doc)
                    .Where(x => x != null)
                    .ToList();

                try
                {
                    // A failure while loading the personal catalog is ignored, so the
                    // Revit-derived catalogs are still used on their own.
                    modelos.AddRange(BelravelCatalogoCaboPersonalizadoService.CarregarTodos().Where(x => x != null));
                }
                catch { }
                // The returned map is queried below both by a panel-qualified key and by the bare
                // circuit base.
                System.Collections.Generic.Dictionary<string, BelravelCaboCatalogoItem> tiposTecnicosPorCircuito = BelravelTipoCaboDimensionadoLeituraService.LerPorCircuito(doc, modelos);
                string circuitoBase = NormalizarCircuitoBaseLocal(circuito);
                // Example: painelId 12345 and circuito "3; 5" give circuitBase "3,5" and the key
                // "12345::3,5". Without a positive panel id the key is empty and only the bare
                // base is tried.
                string chaveCircuito = painelId > 0 && !string.IsNullOrWhiteSpace(circuitoBase)
                    ? painelId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "::" + circuitoBase
                    : string.Empty;
                // tipoTecnico may remain null after all three lookups. In that case
                // CatalogoCompativelComTipoTecnico accepts every model.
                BelravelCaboCatalogoItem tipoTecnico = null;
                if (!string.IsNullOrWhiteSpace(chaveCircuito))
                    tiposTecnicosPorCircuito.TryGetValue(chaveCircuito, out tipoTecnico);
                if (tipoTecnico == null && !string.IsNullOrWhiteSpace(circuitoBase))
                    tiposTecnicosPorCircuito.TryGetValue(circuitoBase, out tipoTecnico);
                // The last resort matches tipoCabo, trimmed, against catalog names, ignoring case.
                if (tipoTecnico == null && !string.IsNullOrWhiteSpace(tipoCabo))
                    tipoTecnico = modelos.FirstOrDefault(x => x != null && string.Equals(x.Nome ?? string.Empty, tipoCabo.Trim(), StringComparison.OrdinalIgnoreCase));

                BelravelPreferenciaCatalogoEletrodutos prefCatalogo = BelravelPreferenciaCatalogoEletrodutosService.Ler(doc);
                // These are the displayed catalogs. Items that carry a Revit type id, are flagged
                // Conservador or are incompatible are dropped. Duplicates by name, ignoring case,
                // keep the first occurrence, so entries added earlier to modelos win.
                List<BelravelCaboCatalogoItem> catalogosExibidos = modelos
                    .Where(x => x != null && x.TipoRevitId == ElementId.InvalidElementId && !x.Conservador && CatalogoCompativelComTipoTecnico(tipoTecnico, x))
                    .GroupBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                // 1) A opção que o engenheiro viu/selecionou no Verificar é a fonte de verdade.
                if (prefCatalogo != null && !string.IsNullOrWhiteSpace(prefCatalogo.ModeloAdotado) && !prefCatalogo.ModeloAdotado.StartsWith("Conforme modelo sugerido", StringComparison.OrdinalIgnoreCase))
                {
                    // The adopted name must match a displayed, compatible catalog. If it yields no
                    // positive diameter for this section, control falls through to the next rule.
                    // A ModeloAdotado that starts with "Conforme modelo sugerido" skips this rule
                    // entirely.
                    BelravelCaboCatalogoItem preferido = catalogosExibidos.FirstOrDefault(x => string.Equals(x.Nome ?? string.Empty, prefCatalogo.ModeloAdotado.Trim(), StringComparison.OrdinalIgnoreCase));
                    double diPref = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(preferido, secaoMm2);
                    if (diPref > 0.0)
                    {
                        fonte = preferido.Nome + " — modelo adotado no Verificar";
                        return diPref;
                    }
                }

                // 2) Fabricante salvo sem modelo específico.
                if (prefCatalogo != null && !string.IsNullOrWhiteSpace(prefCatalogo.ChaveCatalogo) && prefCatalogo.ChaveCatalogo.StartsWith("FABRICANTE|", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: the key "FABRICANTE|Acme" selects manufacturer "Acme". Its
                    // displayed items are ordered by flexibility score, then by name, and the
                    // first with a positive diameter is taken.
                    string fabricanteSelecionado = prefCatalogo.ChaveCatalogo.Substring("FABRICANTE|".Length).Trim();
                    BelravelCaboCatalogoItem itemFabricante = catalogosExibidos
                        .Where(x => string.Equals(x.Fabricante ?? string.Empty, fabricanteSelecionado, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(PontuacaoModeloFlexivelLocal)
                        .ThenBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault(x => BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(x, secaoMm2) > 0.0);
                    if (itemFabricante != null)
                    {
                        double diFabricante = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(itemFabricante, secaoMm2);
                        if (diFabricante > 0.0)
                        {
                            fonte = itemFabricante.Nome + " — fabricante salvo no Verificar";
                            return diFabricante;
                        }
                    }
                }

                // 3) Usar o nome salvo na lista Catálogo.
                if (prefCatalogo != null && !string.IsNullOrWhiteSpace(prefCatalogo.ChaveCatalogo) && prefCatalogo.ChaveCatalogo.StartsWith("CATALOGO|", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike the other rules, this one searches the full modelos list. A saved
                    // name can therefore resolve to an item with a Revit type id or the
                    // Conservador flag, as long as it is compatible.
                    string nomeCatalogo = prefCatalogo.ChaveCatalogo.Substring("CATALOGO|".Length).Trim();
                    BelravelCaboCatalogoItem catalogoSelecionado = modelos.FirstOrDefault(x => x != null && string.Equals(x.Nome ?? string.Empty, nomeCatalogo, StringComparison.OrdinalIgnoreCase) && CatalogoCompativelComTipoTecnico(tipoTecnico, x));
                    double diMarcado = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(catalogoSelecionado, secaoMm2);
                    if (diMarcado > 0.0)
                    {
                        fonte = catalogoSelecionado.Nome + " — catálogo salvo no Verificar";
                        return diMarcado;
                    }
                }

                // 4) Modo conservador: maior diâmetro compatível, sem alterar a seleção.
                if (prefCatalogo != null && string.Equals(prefCatalogo.ChaveCatalogo ?? string.Empty, "CONSERVADOR", StringComparison.OrdinalIgnoreCase))
                {
                    // Conservative mode takes the largest positive diameter among the displayed
                    // catalogs and leaves the saved selection untouched.
                    var todosConservadores = catalogosExibidos
                        .Select(x => new { Item = x, Diametro = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(x, secaoMm2) })
                        .Where(x => x.Diametro > 0.0)
                        .OrderByDescending(x => x.Diametro)
                        .ToList();
                    if (todosConservadores.Count > 0)
                    {
                        fonte = "Conservador — " + todosConservadores[0].Item.Nome + " (maior diâmetro compatível)";
                        return todosConservadores[0].Diametro;
                    }
                }

                // This runs when no saved preference produced a value, so the technical type from
                // the sizing step only outranks the final fallback.
                double diTipoTecnico = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(tipoTecnico, secaoMm2);
                if (diTipoTecnico > 0.0)
                {
                    // The label falls back from the type name to tipoCabo and then to a fixed
                    // text.
                    fonte = (tipoTecnico.Nome ?? tipoCabo ?? "Tipo dimensionado") + " — tipo técnico do Dimensionamento";
                    return diTipoTecnico;
                }

                // This is the same largest-diameter pick as conservative mode, labelled as a
                // fallback. It is reached when no preference and no technical type gave a
                // diameter.
                var conservador = catalogosExibidos
                    .Select(x => new { Item = x, Diametro = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(x, secaoMm2) })
                    .Where(x => x.Diametro > 0.0)
                    .OrderByDescending(x => x.Diametro)
                    .FirstOrDefault();

                if (conservador != null)
                {
                    fonte = "Fallback conservador — " + conservador.Item.Nome;
                    return conservador.Diametro;
                }
            }
            catch
            {
            }

            // This is reached on an exception or when every rule fails, and fonte is then empty.
            return 0.0;
        }


        /// <summary>
        /// Lower scores sort first in the manufacturer rule: 0 flexible, 1 rigid, 2 solid or wire,
        /// 3 anything else. Checks run in that order, so a name containing both FLEX and RIGIDO
        /// scores 0.
        /// </summary>
        private static int PontuacaoModeloFlexivelLocal(BelravelCaboCatalogoItem item)
        {
            string juntaNome = BelravelCatalogoOcupacaoService.NormalizarComparacao(Safe(item != null ? item.Nome : string.Empty) + " " + Safe(item != null ? item.LinhaProduto : string.Empty));
            if (juntaNome.Contains("FLEXIVEL") || juntaNome.Contains("FLEX")) return 0;
            if (juntaNome.Contains("RIGIDO")) return 1;
            if (juntaNome.Contains("SOLIDO") || juntaNome.Contains("FIO")) return 2;
            return 3;
        }

        /// <summary>
        /// A null model is never compatible, and a null type accepts any model. Insulation family
        /// and voltage class only reject a model when both sides resolve to a value and the values
        /// differ. An unrecognized value on either side does not exclude the model.
        /// </summary>
        private static bool CatalogoCompativelComTipoTecnico(BelravelCaboCatalogoItem tipo, BelravelCaboCatalogoItem modelo)
        {
            if (modelo == null) return false;
            if (tipo == null) return true;
            // Unipolar/multipolar é uma regra rígida. O Verificar pode ter uma
            // preferência antiga/salva, mas o desenho não pode continuar usando
            // um cabo multipolar quando o dimensionamento técnico atual pede unipolar.
            if (tipo.Multipolar != modelo.Multipolar)
                return false;

            // Material and name are joined so the name can supply the family when the material
            // field is blank.
            string familiaTipo = FamiliaIsolacaoLocal(tipo.MaterialIsolacao + " " + tipo.Nome);
            string familiaModelo = FamiliaIsolacaoLocal(modelo.MaterialIsolacao + " " + modelo.Nome);
            if (!string.IsNullOrWhiteSpace(familiaTipo) && !string.IsNullOrWhiteSpace(familiaModelo) && !string.Equals(familiaTipo, familiaModelo, StringComparison.OrdinalIgnoreCase))
                return false;

            int classeTipo = ClasseTensaoLocal(tipo.ClasseTensao + " " + tipo.Nome);
            int classeModelo = ClasseTensaoLocal(modelo.ClasseTensao + " " + modelo.Nome);
            if (classeTipo > 0 && classeModelo > 0 && classeTipo != classeModelo)
                return false;

            return true;
        }

        private static string FamiliaIsolacaoLocal(string texto)
        {
            string n = BelravelCatalogoOcupacaoService.NormalizarComparacao(texto);
            // HEPR markers are tested before PVC, so text containing both "XLPE" and "PVC" is
            // classed as HEPR. The 90C and 70C temperature markers also decide the family.
            if (n.Contains("HEPR") || n.Contains("EPR") || n.Contains("XLPE") || n.Contains("90C")) return "HEPR";
            if (n.Contains("PVC") || n.Contains("70C")) return "PVC";
            return string.Empty;
        }

        private static int ClasseTensaoLocal(string texto)
        {
            string n = BelravelCatalogoOcupacaoService.NormalizarComparacao(texto);
            // 1 kV markers are tested before 750 V, and 0 means the class is unknown.
            if (n.Contains("061KV") || n.Contains("06/1KV") || n.Contains("1000V") || n.Contains("1KV")) return 1000;
            if (n.Contains("750V") || n.Contains("450750")) return 750;
            return 0;
        }

        /// <summary>
        /// Keeps the leading digits of each comma-separated token. Example: " 3; 5A . 7" becomes
        /// "3;5A.7", then "3,5A,7", giving "3,5,7". A token such as "L1" has no leading digit and
        /// is dropped, and a blank input returns empty.
        /// </summary>
        private static string NormalizarCircuitoBaseLocal(string circuito)
        {
            if (string.IsNullOrWhiteSpace(circuito)) return string.Empty;
            string limpo = circuito.Trim().Replace(" ", string.Empty).Replace(";", ",").Replace(".", ",");
            var tokens = new System.Collections.Generic.List<string>();
            foreach (string item in limpo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Match m = System.Text.RegularExpressions.Regex.Match(item, @"^\d+");
                if (m.Success) tokens.Add(m.Value);
            }
            return string.Join(",", tokens);
        }

        /// <summary>
        /// Accepts any enumerable whose items expose Key and Value properties, such as dictionary
        /// entries. It returns the value whose key lies within 0.001 of secao, choosing the nearest
        /// key, and returns 0.0 when nothing matches or conversion throws.
        /// </summary>
        private static double LerValorMapaSecao(object mapaObj, double secao)
        {
            if (mapaObj == null) return 0.0;
            try
            {
                var enumerable = mapaObj as IEnumerable;
                if (enumerable == null) return 0.0;

                double melhorDif = double.MaxValue;
                double melhorValor = 0.0;
                foreach (object rawItem in enumerable)
                {
                    if (rawItem == null) continue;
                    Type t = rawItem.GetType();
                    var keyProp = t.GetProperty("Key");
                    var valueProp = t.GetProperty("Value");
                    if (keyProp == null || valueProp == null) continue;

                    double chave = Convert.ToDouble(keyProp.GetValue(rawItem, null), CultureInfo.InvariantCulture);
                    double valor = Convert.ToDouble(valueProp.GetValue(rawItem, null), CultureInfo.InvariantCulture);
                    double dif = Math.Abs(chave - secao);
                    // The tolerance absorbs floating-point drift. Example: a key of 2.4999999
                    // still matches secao 2.5, while a key of 4.0 does not match 3.9.
                    if (dif < melhorDif && dif <= 0.001)
                    {
                        melhorDif = dif;
                        melhorValor = valor;
                    }
                }
                return melhorValor;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns empty when the property is missing, its value is null or reading it throws.
        /// </summary>
        private static string LerPropriedadeString(object obj, Type t, string nome)
        {
            try
            {
                var p = t.GetProperty(nome);
                object v = p != null ? p.GetValue(obj, null) : null;
                return v != null ? v.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns false when the property is missing or null, or when its value cannot be
        /// converted to a boolean.
        /// </summary>
        private static bool LerPropriedadeBool(object obj, Type t, string nome)
        {
            try
            {
                var p = t.GetProperty(nome);
                object v = p != null ? p.GetValue(obj, null) : null;
                return v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the phase list from three sources: nonzero apparent load per phase, then
        /// phase-label tokens matched against the project's phase names, then generic A/R/L1-style
        /// letters. The generic letters are used only when the first two sources found nothing. The
        /// result is deduplicated, sorted and capped at the pole count.
        /// </summary>
        private static List<string> LerFasesReais(ElectricalSystem sistema)
        {
            var fases = new List<string>();
            if (sistema == null) return fases;

            try
            {
                // Each phase load is read in its own try block, so one failing property does not
                // stop the others.
                try { if (Math.Abs(sistema.ApparentLoadPhaseA) > 1e-9) fases.Add("Fase A"); } catch { }
                try { if (Math.Abs(sistema.ApparentLoadPhaseB) > 1e-9) fases.Add("Fase B"); } catch { }
                try { if (Math.Abs(sistema.ApparentLoadPhaseC) > 1e-9) fases.Add("Fase C"); } catch { }

                string phaseLabel = string.Empty;
                try { phaseLabel = Safe(sistema.PhaseLabel); } catch { }

                if (!string.IsNullOrWhiteSpace(phaseLabel))
                {
                    // The defaults A, B and C are replaced by the document's circuit phase names
                    // when those are not blank.
                    string rotuloA = "A";
                    string rotuloB = "B";
                    string rotuloC = "C";
                    try
                    {
                        ElectricalSetting elecSet = ElectricalSetting.GetElectricalSettings(sistema.Document);
                        if (elecSet != null)
                        {
                            if (!string.IsNullOrWhiteSpace(elecSet.CircuitNamePhaseA)) rotuloA = elecSet.CircuitNamePhaseA;
                            if (!string.IsNullOrWhiteSpace(elecSet.CircuitNamePhaseB)) rotuloB = elecSet.CircuitNamePhaseB;
                            if (!string.IsNullOrWhiteSpace(elecSet.CircuitNamePhaseC)) rotuloC = elecSet.CircuitNamePhaseC;
                        }
                    }
                    catch { }

                    // The tokens are the uppercase-letter and digit runs of the normalized label.
                    // Example: "A,B" yields the tokens A and B.
                    string normal = NormalizarTexto(phaseLabel);
                    List<string> tokens = System.Text.RegularExpressions.Regex.Matches(normal, @"[A-Z0-9]+")
                        .Cast<System.Text.RegularExpressions.Match>()
                        .Select(m => m.Value)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToList();

                    Action<string, string> adicionarFase = (rotuloProjeto, faseCondutor) =>
                    {
                        string r = NormalizarTexto(rotuloProjeto);
                        if (string.IsNullOrWhiteSpace(r)) return;
                        bool encontrado = tokens.Any(t => string.Equals(t, r, StringComparison.OrdinalIgnoreCase));
                        // A match against the whole normalized label also counts. This covers
                        // project names that contain characters the token pattern splits on.
                        if (!encontrado && string.Equals(normal, r, StringComparison.OrdinalIgnoreCase)) encontrado = true;
                        if (encontrado && !fases.Contains(faseCondutor, StringComparer.OrdinalIgnoreCase)) fases.Add(faseCondutor);
                    };

                    adicionarFase(rotuloA, "Fase A");
                    adicionarFase(rotuloB, "Fase B");
                    adicionarFase(rotuloC, "Fase C");

                    // R/S/T and L1/L2/L3 are mapped onto phases A/B/C.
                    if (fases.Count == 0)
                    {
                        if (tokens.Contains("A") || tokens.Contains("R") || tokens.Contains("L1")) fases.Add("Fase A");
                        if (tokens.Contains("B") || tokens.Contains("S") || tokens.Contains("L2")) fases.Add("Fase B");
                        if (tokens.Contains("C") || tokens.Contains("T") || tokens.Contains("L3")) fases.Add("Fase C");
                    }
                }

                int nPolos = LerNumeroPolos(sistema);
                // Sorting puts the phases in A, B, C order, and truncation keeps the first ones.
                // Example: loads on A, B and C with 2 poles give Fase A and Fase B. A pole count
                // of 0 means unknown and imposes no cap.
                fases = fases.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                if (nPolos > 0 && fases.Count > nPolos) fases = fases.Take(nPolos).ToList();
            }
            catch
            {
            }

            return fases;
        }

        /// <summary>
        /// PolesNumber is accepted only between 1 and 3. Otherwise several property names are tried
        /// through reflection, and 0 is returned when none gives a value in range.
        /// </summary>
        private static int LerNumeroPolos(ElectricalSystem sistema)
        {
            if (sistema == null) return 0;

            try
            {
                // Math.Max turns a negative count into 0, which then fails the range check and
                // falls through to reflection.
                int polos = Math.Max(0, sistema.PolesNumber);
                if (polos >= 1 && polos <= 3) return polos;
            }
            catch { }

            foreach (string nomeParametro in new[] { "NumberOfPoles", "Poles", "PoleCount" })
            {
                try
                {
                    var propriedade = sistema.GetType().GetProperty(nomeParametro);
                    object bruto = propriedade != null ? propriedade.GetValue(sistema, null) : null;
                    if (bruto == null) continue;

                    int polos = Convert.ToInt32(bruto, CultureInfo.InvariantCulture);
                    if (polos >= 1 && polos <= 3) return polos;
                }
                catch { }
            }

            return 0;
        }

        /// <summary>
        /// Three-state result: true, false, or null when unknown. The distribution text decides
        /// first, and absence markers are checked before presence markers because "SEM NEUTRO" also
        /// contains "NEUTRO".
        /// </summary>
        private static bool? InferirNeutro(string sistemaDistribuicao, ElectricalSystem sistema)
        {
            string distrib = NormalizarTexto(sistemaDistribuicao);
            if (!string.IsNullOrWhiteSpace(distrib))
            {
                if (distrib.Contains("SEM NEUTRO") || distrib.Contains("WITHOUT NEUTRAL") || distrib.Contains("3F T") || distrib.Contains("2F T") || distrib.Contains("3FT") || distrib.Contains("2FT"))
                    return false;

                if (distrib.Contains("NEUTRO") || distrib.Contains("NEUTRAL") || distrib.Contains("F N") || distrib.Contains("F+N") || distrib.Contains("2F N") || distrib.Contains("2F+N") || distrib.Contains("3F N") || distrib.Contains("3F+N") || distrib.Contains("3P4W") || distrib.Contains("2P3W"))
                    return true;
            }

            // When the distribution text is inconclusive, a parameter value is read. SIM, YES, 1
            // and TRUE mean a neutral is present, NAO, NO, 0 and FALSE mean it is absent, and any
            // other text yields null.
            string direta = NormalizarTexto(LerTextoParametro(sistema, new[] { "BELRAVEL_Neutro", "V8_Neutro", "Neutro", "Neutral" }));
            if (direta == "SIM" || direta == "YES" || direta == "1" || direta == "TRUE") return true;
            if (direta == "NAO" || direta == "NO" || direta == "0" || direta == "FALSE") return false;
            return null;
        }

        /// <summary>
        /// Builds a string such as phases, then neutral, then PE, joined by " + ". Example: 3 phase
        /// labels with 2 parallel conductors per phase give "6F x " followed by the formatted
        /// section.
        /// </summary>
        private static string MontarDescricaoCondutores(CircuitTechnicalData d)
        {
            if (d == null) return string.Empty;
            var partes = new List<string>();
            // Math.Max(1, …) makes zero phase labels or zero parallel conductors still count as
            // one.
            int faseTotal = Math.Max(1, d.PhaseLabels.Count) * Math.Max(1, d.PowerParallelPerPhase);
            if (d.PhaseSectionMm2 > 0.0001)
                partes.Add(faseTotal.ToString(CultureInfo.InvariantCulture) + "F x " + FormatarSecao(d.PhaseSectionMm2));
            else
                partes.Add(faseTotal.ToString(CultureInfo.InvariantCulture) + "F (seção não dimensionada)");

            // A null HasNeutral produces "N ?", and false omits the neutral part.
            if (d.HasNeutral == true)
                partes.Add("N " + FormatarSecao(d.PhaseSectionMm2)); // neutro presumido = mesma seção da fase dimensionada
            else if (!d.HasNeutral.HasValue)
                partes.Add("N ?");

            // The PE part uses its own GroundSectionMm2 rather than the phase section.
            if (d.HasGround)
                partes.Add("PE " + FormatarSecao(d.GroundSectionMm2));
            return string.Join(" + ", partes);
        }

        #endregion
    }
}
