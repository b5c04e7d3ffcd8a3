/*
 * Finds Revit element parameters by tolerant name matching, parses numbers written in Brazilian or
 * invariant format, resolves and writes electrical load classifications, and syncs device items
 * with native Revit circuits. Name matching runs every name through Normalizar and then
 * NormalizarNomeParametro, and tries three stages in order: exact LookupParameter, then an exact
 * normalized match, then a substring match filtered by ParametroAceitavel and
 * ParametroGenericoProibido. AtualizarItensComCircuitosNativosDoRevit copies circuit number,
 * panel, use, voltage and pole count from a matching power ElectricalSystem into each item.
 * RegravarUsosInformadosNosElementos restores recorded uses inside one transaction, writing
 * ElementId classifications and text parameters. Most methods swallow exceptions and return an
 * empty, null, false or invalid result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrawingColor = System.Drawing.Color;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        // ------------------------------------------------------------
        // Helpers novos v30 - leitura flexível de circuitos nativos
        // ------------------------------------------------------------

        private static List<Parameter> EncontrarParametrosFlexiveis(
            Element e,
            string[] nomes,
            bool preferirNumero,
            bool somenteGravavel)
        {
            // Results build up across three passes, so a parameter found by exact lookup comes
            // first and later passes only append.
            List<Parameter> encontrados = new List<Parameter>();

            try
            {
                // Missing element or names yield an empty list, never null.
                if (e == null || nomes == null || nomes.Length == 0)
                    return encontrados;

                // The shared adder rejects unacceptable parameters and skips any already in the
                // list (by List.Contains), so one parameter matched by several passes or several
                // names is kept once.
                Action<Parameter> adicionar = delegate(Parameter p)
                {
                    try
                    {
                        if (ParametroAceitavel(p, preferirNumero, somenteGravavel, false))
                        {
                            if (!encontrados.Contains(p))
                                encontrados.Add(p);
                        }
                    }
                    catch
                    {
                    }
                };

                // 1) Busca exata direta pelos nomes conhecidos.
                for (int i = 0; i < nomes.Length; i++)
                {
                    // Blank names are skipped; a name the element lacks gives a null lookup, which
                    // ParametroAceitavel rejects, so the loop just moves on.
                    if (string.IsNullOrWhiteSpace(nomes[i]))
                        continue;

                    try
                    {
                        Parameter exato = e.LookupParameter(nomes[i]);
                        adicionar(exato);
                    }
                    catch
                    {
                    }
                }

                // 2) Busca por parâmetros realmente presentes na instância.
                List<Parameter> presentes = ObterParametrosInstancia(e);
                // With no readable instance parameters, only exact-lookup hits can be returned.
                if (presentes.Count == 0)
                    return encontrados;

                // Requested names are normalized once for comparison; for example
                // "Tomada_Potência-VA" becomes "tomada potencia va".
                List<string> nomesNormalizados = nomes
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => NormalizarNomeParametro(n))
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                // This pass catches parameters whose display names differ from a requested name
                // only by case, accents or separators.
                foreach (Parameter p in presentes)
                {
                    if (!ParametroAceitavel(p, preferirNumero, somenteGravavel, false))
                        continue;

                    try
                    {
                        string pn = NomeParametroNormalizado(p);
                        if (nomesNormalizados.Any(a => pn == a))
                        {
                            adicionar(p);
                        }
                    }
                    catch
                    {
                    }
                }

                // 3) Busca parcial segura: aceita variações como
                // Tomada_Tensao, Tomada_Potencia_VA, Tomada_Tipo_Carga etc.
                // Evita parâmetros genéricos proibidos.
                foreach (Parameter p in presentes)
                {
                    // Partial matching passes buscaParcial = true, so generic names such as
                    // "familia", "offset" or "conector" are rejected before any substring test.
                    if (!ParametroAceitavel(p, preferirNumero, somenteGravavel, true))
                        continue;

                    string pn = NomeParametroNormalizado(p);
                    if (string.IsNullOrWhiteSpace(pn))
                        continue;

                    foreach (string an in nomesNormalizados)
                    {
                        // Requested names under 3 characters are skipped here, so short names like
                        // "v" or "fp" cannot match every parameter that merely contains that
                        // letter.
                        if (an.Length < 3)
                            continue;

                        if (ParametroGenericoProibido(pn, preferirNumero))
                            continue;

                        // Containment is tested both ways: "tensao" matches "tomada tensao", and a
                        // short parameter name inside a longer requested name also matches.
                        bool parece = pn.Contains(an) || an.Contains(pn);

                        if (!parece)
                        {
                            // These rules catch outlet-prefixed names that containment misses; for
                            // example requested "potencia aparente" and parameter "tomada potencia
                            // va" contain neither each other, but the first rule accepts it.
                            if (an.Contains("potencia") && pn.Contains("tomada") && pn.Contains("potencia"))
                                parece = true;
                            if (an.Contains("tipo") && an.Contains("carga") && pn.Contains("tomada") && pn.Contains("tipo") && pn.Contains("carga"))
                                parece = true;
                            if (an.Contains("fator") && pn.Contains("tomada") && pn.Contains("fator"))
                                parece = true;
                        }

                        if (parece)
                        {
                            adicionar(p);
                        }
                    }
                }
            }
            catch
            {
            }

            // Any exception still returns whatever was collected before it.
            return encontrados;
        }

        /// <summary>
        /// Same three stages as EncontrarParametrosFlexiveis, but it returns the first hit of the
        /// exact stages and, for the partial stage, the single highest-scoring candidate.
        /// </summary>
        private static Parameter EncontrarParametroFlexivel(
            Element e,
            string[] nomes,
            bool preferirNumero,
            bool somenteGravavel)
        {
            try
            {
                if (e == null || nomes == null || nomes.Length == 0)
                    return null;

                // Requested names are tried in array order, so earlier names take priority over
                // later ones.
                for (int i = 0; i < nomes.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(nomes[i]))
                        continue;

                    Parameter exato = null;
                    try
                    {
                        exato = e.LookupParameter(nomes[i]);
                    }
                    catch
                    {
                        exato = null;
                    }

                    // A null lookup fails ParametroAceitavel, so a missing name falls through to
                    // the next one.
                    if (ParametroAceitavel(exato, preferirNumero, somenteGravavel, false))
                        return exato;
                }

                List<Parameter> presentes = ObterParametrosInstancia(e);
                if (presentes.Count == 0)
                    return null;

                List<string> nomesNormalizados = nomes
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => NormalizarNomeParametro(n))
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                // On a normalized exact match, the first parameter in the element's enumeration
                // order wins.
                foreach (Parameter p in presentes)
                {
                    if (!ParametroAceitavel(p, preferirNumero, somenteGravavel, false))
                        continue;

                    string pn = NomeParametroNormalizado(p);
                    if (nomesNormalizados.Any(a => pn == a))
                        return p;
                }

                // Partial candidates are scored; -1 ensures the first contained match is taken
                // even with the lowest possible score.
                Parameter melhor = null;
                int melhorScore = -1;

                foreach (Parameter p in presentes)
                {
                    if (!ParametroAceitavel(p, preferirNumero, somenteGravavel, true))
                        continue;

                    string pn = NomeParametroNormalizado(p);
                    if (string.IsNullOrWhiteSpace(pn))
                        continue;

                    foreach (string an in nomesNormalizados)
                    {
                        // The minimum length here is 2, unlike 3 in the list version.
                        if (an.Length < 2)
                            continue;

                        bool contem = pn.Contains(an) || an.Contains(pn);
                        if (!contem)
                            continue;

                        // Score is the requested name's length plus storage bonuses; for example,
                        // with preferirNumero, requested "tensao" (6) and a Double parameter
                        // "tomada tensao" score 6 + 100 = 106, while a String parameter of the
                        // same name would score 6.
                        int score = an.Length;

                        if (preferirNumero && (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer))
                            score += 100;

                        if (!preferirNumero && (p.StorageType == StorageType.String))
                            score += 80;

                        if (pn == an)
                            score += 200;

                        // The comparison is strictly greater, so on a tie the candidate found
                        // first is kept.
                        if (score > melhorScore)
                        {
                            melhorScore = score;
                            melhor = p;
                        }
                    }
                }

                if (melhor != null)
                    return melhor;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Gathers the element's parameters, dropping null entries and those without a Definition,
        /// so later code can read Definition.Name without checks.
        /// </summary>
        private static List<Parameter> ObterParametrosInstancia(Element e)
        {
            List<Parameter> lista = new List<Parameter>();

            try
            {
                // On an exception the parameters gathered so far are returned.
                if (e == null || e.Parameters == null)
                    return lista;

                foreach (Parameter p in e.Parameters)
                {
                    if (p == null || p.Definition == null)
                        continue;

                    lista.Add(p);
                }
            }
            catch
            {
            }

            return lista;
        }

        /// <summary>
        /// Acceptance rules: null or definition-less parameters fail; read-only ones fail when
        /// somenteGravavel is set; partial searches reject generic names; ElementId and other
        /// non-value storage fail in both modes.
        /// </summary>
        private static bool ParametroAceitavel(Parameter p, bool preferirNumero, bool somenteGravavel, bool buscaParcial)
        {
            try
            {
                if (p == null || p.Definition == null)
                    return false;

                if (somenteGravavel && p.IsReadOnly)
                    return false;

                // The name is normalized once and used by both the generic-name and numeric-name
                // checks.
                string nome = NomeParametroNormalizado(p);

                if (buscaParcial && ParametroGenericoProibido(nome, preferirNumero))
                    return false;

                if (preferirNumero)
                {
                    // Numeric mode accepts Double and Integer storage outright, and String storage
                    // only when the name suggests a number.
                    if (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer)
                        return true;

                    if (p.StorageType == StorageType.String && NomePareceParametroNumerico(nome))
                        return true;

                    return false;
                }

                // Text mode also accepts numeric storage, so a caller asking for text can still
                // read a number.
                return p.StorageType == StorageType.String || p.StorageType == StorageType.Integer || p.StorageType == StorageType.Double;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expects an already normalized name; the tests are substrings except for the exact short
        /// tokens, so "tomada potencia va" qualifies through "potencia".
        /// </summary>
        private static bool NomePareceParametroNumerico(string nome)
        {
            try
            {
                // Blank names never look numeric.
                if (string.IsNullOrWhiteSpace(nome))
                    return false;

                return nome.Contains("potencia") ||
                       nome.Contains("power") ||
                       nome.Contains("load") ||
                       nome.Contains("carga") ||
                       nome.Contains("tensao") ||
                       nome.Contains("voltage") ||
                       nome.Contains("volt") ||
                       nome == "v" ||
                       nome == "va" ||
                       nome.Contains("fator") ||
                       nome.Contains("factor") ||
                       nome == "fp" ||
                       nome == "pf";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for names that must not match loosely; a blank name counts as forbidden, so
        /// it never passes a partial search.
        /// </summary>
        private static bool ParametroGenericoProibido(string nome, bool preferirNumero)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(nome))
                    return true;

                if (nome.Contains("family") ||
                    nome.Contains("familia") ||
                    nome.Contains("type name") ||
                    nome.Contains("manufacturer") ||
                    nome.Contains("fabricante") ||
                    nome.Contains("model") ||
                    nome.Contains("modelo") ||
                    nome.Contains("image") ||
                    nome.Contains("imagem") ||
                    nome.Contains("level") ||
                    nome.Contains("nivel") ||
                    nome.Contains("elevacao") ||
                    nome.Contains("elevation") ||
                    nome.Contains("offset") ||
                    nome.Contains("deslocamento") ||
                    nome.Contains("host") ||
                    nome.Contains("hospedeiro") ||
                    nome.Contains("connector") ||
                    nome.Contains("conector") ||
                    nome.Contains("sistema") ||
                    nome.Contains("system type") ||
                    nome.Contains("calcular") ||
                    nome.Contains("calculate"))
                    return true;

                // For numeric searches, classification and type names are also excluded; for
                // example "tomada tipo carga" is rejected, so a numeric search for "carga" cannot
                // land on the load-type parameter.
                if (preferirNumero)
                {
                    if (nome.Contains("classification") ||
                        nome.Contains("classificacao") ||
                        nome.Contains("tipo"))
                        return true;
                }

                if (preferirNumero && nome.Contains("comments"))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string for null or definition-less parameters, so callers can compare
        /// without null checks.
        /// </summary>
        private static string NomeParametroNormalizado(Parameter p)
        {
            try
            {
                if (p == null || p.Definition == null)
                    return string.Empty;

                return NormalizarNomeParametro(p.Definition.Name);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the comparison key; for example "Tensão_(V)" becomes "tensao (v)" after
        /// lowercasing, accent stripping and replacing _ - / . with spaces.
        /// </summary>
        private static string NormalizarNomeParametro(string texto)
        {
            try
            {
                string s = Normalizar(texto);
                s = s.Replace("_", " ");
                s = s.Replace("-", " ");
                s = s.Replace("/", " ");
                s = s.Replace(".", " ");
                // The loop collapses runs of spaces that replaced separators, so "a__b" ends as "a
                // b".
                while (s.Contains("  "))
                    s = s.Replace("  ", " ");

                return s.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// On any failure the output is 0 and the result is false.
        /// </summary>
        private static bool TryParseDoubleBr(string texto, out double valor)
        {
            valor = 0;

            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                    return false;

                string original = texto.Trim();
                // Unit letters are removed anywhere in the text, "VA" before "V", so "220 V"
                // becomes "220" and "1500VA" becomes "1500".
                string s = original.Replace("VA", "").Replace("va", "").Replace("V", "").Replace("v", "").Trim();

                // Quando tem vírgula, trata como decimal brasileiro.
                if (s.Contains(","))
                {
                    if (double.TryParse(s, NumberStyles.Any, new CultureInfo("pt-BR"), out valor))
                        return true;
                }

                // Quando usa ponto. Ex.: 61000.00.
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
                    return true;

                // Último recurso: remove separadores de milhar e troca vírgula por ponto.
                s = s.Replace(".", "").Replace(",", ".");
                // Dots are dropped as thousands separators and commas become decimal points before
                // a final invariant parse.
                return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims and lowercases with the invariant culture, then replaces the listed accented
        /// vowels and ç; accents not listed, such as "è" or "ü", stay as they are.
        /// </summary>
        private static string Normalizar(string texto)
        {
            try
            {
                // Null or blank input yields an empty string, so callers can chain Replace and
                // Contains safely.
                if (string.IsNullOrWhiteSpace(texto))
                    return string.Empty;

                string s = texto.Trim().ToLowerInvariant();
                s = s
                    .Replace("ç", "c")
                    .Replace("ã", "a")
                    .Replace("á", "a")
                    .Replace("à", "a")
                    .Replace("â", "a")
                    .Replace("é", "e")
                    .Replace("ê", "e")
                    .Replace("í", "i")
                    .Replace("ó", "o")
                    .Replace("ô", "o")
                    .Replace("õ", "o")
                    .Replace("ú", "u");

                return s;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns five fixed names first, then the document's load classification names, sorted.
        /// </summary>
        private static List<string> ColetarNomesClassificacaoCarga(Document doc)
        {
            List<string> resultado = new List<string>();

            try
            {
                // Deduplication ignores case and keeps the first spelling, so a document "tug"
                // does not add a second entry after the fixed "TUG".
                Action<string> add = delegate(string nome)
                {
                    if (string.IsNullOrWhiteSpace(nome))
                        return;

                    string n = nome.Trim();
                    if (!resultado.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                        resultado.Add(n);
                };

                // Fallback seguro caso a API/versão não exponha a lista interna.
                add("TUG");
                add("TUE");
                add("Iluminação");
                add("Força");
                add("Comando");

                if (doc != null)
                {
                    // The classification type is resolved by name through reflection on the Revit
                    // API assembly; when it cannot be resolved, only the fixed names are returned.
                    Type tipoClass = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.Electrical.ElectricalLoadClassification");
                    if (tipoClass != null)
                    {
                        FilteredElementCollector col = new FilteredElementCollector(doc)
                            .OfClass(tipoClass)
                            .WhereElementIsNotElementType();

                        List<Element> lista = col.ToElements().Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name)).ToList();
                        // Document names are trimmed, deduplicated ignoring case and sorted with
                        // the default string comparer before being added.
                        foreach (string n in lista.Select(e => e.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList())
                            add(n);
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Resolves a classification element by name: an exact normalized match first, otherwise
        /// the best substring match, otherwise InvalidElementId.
        /// </summary>
        private static ElementId EncontrarClassificacaoCargaPorNome(Document doc, string nome)
        {
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(nome))
                    return ElementId.InvalidElementId;

                string alvo = NormalizarNomeParametro(nome);
                if (string.IsNullOrWhiteSpace(alvo))
                    return ElementId.InvalidElementId;

                Type tipoClass = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.Electrical.ElectricalLoadClassification");
                if (tipoClass == null)
                    return ElementId.InvalidElementId;

                FilteredElementCollector col = new FilteredElementCollector(doc)
                    .OfClass(tipoClass)
                    .WhereElementIsNotElementType();

                List<Element> lista = col.ToElements().Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name)).ToList();

                // For an exact match, the first element in collector order wins.
                foreach (Element e in lista)
                {
                    if (NormalizarNomeParametro(e.Name) == alvo)
                        return e.Id;
                }

                Element melhor = null;
                int melhorScore = -1;

                foreach (Element e in lista)
                {
                    try
                    {
                        string n = NormalizarNomeParametro(e.Name);
                        if (string.IsNullOrWhiteSpace(n))
                            continue;

                        bool contem = n.Contains(alvo) || alvo.Contains(n);
                        if (!contem)
                            continue;

                        // Score starts at the candidate name's length; for example, target
                        // "iluminacao" with candidates "iluminacao comum" (16) and "tug
                        // iluminacao" (14 - 2000 = -1986) picks "iluminacao comum".
                        int score = n.Length;
                        // A shared residential, commercial or industrial qualifier adds 1000, so
                        // it outweighs any name-length difference.
                        if (alvo.Contains("residencial") && n.Contains("residencial")) score += 1000;
                        if (alvo.Contains("comercial") && n.Contains("comercial")) score += 1000;
                        if (alvo.Contains("industrial") && n.Contains("industrial")) score += 1000;
                        // A lighting target that does not mention TUG strongly avoids TUG
                        // classifications that merely contain the word.
                        if (alvo.Contains("ilumin") && !(alvo.Contains("tug")) && n.Contains("tug")) score -= 2000;

                        if (score > melhorScore)
                        {
                            melhorScore = score;
                            melhor = e;
                        }
                    }
                    catch
                    {
                    }
                }

                if (melhor != null)
                    return melhor.Id;
            }
            catch
            {
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Counts once per element: ok when at least one parameter is set; falha when no
        /// classification id is found, no parameter could be set, or an exception occurs. It
        /// returns without counting when inputs are blank or no target parameter remains.
        /// </summary>
        private static void AplicarClassificacaoCarga(Element e, string nomeClassificacao, ref int ok, ref int falha, string prefixoExcluido = null)
        {
            try
            {
                if (e == null || string.IsNullOrWhiteSpace(nomeClassificacao))
                    return;

                // Only writable ElementId classification parameters are collected.
                List<Parameter> parametros = EncontrarParametrosClassificacaoCarga(e, true);
                // The prefix is compared with the normalized name, so it must be lowercase with
                // spaces; "tomada" excludes "Tomada_Tipo de Carga" because that becomes "tomada
                // tipo de carga".
                if (parametros != null && prefixoExcluido != null)
                    parametros = parametros.Where(p => !NomeParametroNormalizado(p).StartsWith(prefixoExcluido)).ToList();
                if (parametros == null || parametros.Count == 0)
                    return;

                // The classification is looked up only after a target parameter is known to exist,
                // so elements without one are not counted as failures.
                ElementId id = EncontrarClassificacaoCargaPorNome(e.Document, nomeClassificacao);
                if (id == ElementId.InvalidElementId)
                {
                    falha++;
                    return;
                }

                int aplicados = 0;

                foreach (Parameter p in parametros)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly)
                            continue;

                        if (p.StorageType != StorageType.ElementId)
                            continue;

                        // Setting a parameter needs an open transaction, such as the one
                        // RegravarUsosInformadosNosElementos starts.
                        p.Set(id);
                        aplicados++;
                    }
                    catch
                    {
                    }
                }

                if (aplicados > 0)
                    ok++;
                else
                    falha++;
            }
            catch
            {
                falha++;
            }
        }

        /// <summary>
        /// Finds ElementId parameters by name alone; for example "Tomada_Tipo de Carga" normalizes
        /// to "tomada tipo de carga" and matches the "tipo" plus "carga" pair.
        /// </summary>
        private static List<Parameter> EncontrarParametrosClassificacaoCarga(Element e, bool somenteGravavel)
        {
            List<Parameter> lista = new List<Parameter>();

            try
            {
                if (e == null)
                    return lista;

                foreach (Parameter p in ObterParametrosInstancia(e))
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        if (somenteGravavel && p.IsReadOnly)
                            continue;

                        if (p.StorageType != StorageType.ElementId)
                            continue;

                        string n = NomeParametroNormalizado(p);
                        bool parece =
                            (n.Contains("tipo") && n.Contains("carga")) ||
                            (n.Contains("classificacao") && n.Contains("carga")) ||
                            (n.Contains("classificação") && n.Contains("carga")) ||
                            (n.Contains("load") && n.Contains("classification")) ||
                            (n.Contains("tomada") && n.Contains("tipo") && n.Contains("carga"));

                        if (!parece)
                            continue;

                        if (!lista.Contains(p))
                            lista.Add(p);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return lista;
        }

        /// <summary>
        /// Fills each item from native circuits: for each item whose element exists, it scans every
        /// ElectricalSystem and copies fields from the chosen one. Items with no matching system
        /// are left unchanged.
        /// </summary>
        private static void AtualizarItensComCircuitosNativosDoRevit(Document doc, List<CircuitarDispositivoItem> itens, string qdcNome)
        {
            try
            {
                if (doc == null || itens == null || itens.Count == 0)
                    return;

                // Systems are collected once per call and reused for every item.
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null)
                    .ToList();

                if (sistemas == null || sistemas.Count == 0)
                    return;

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        Element elemento = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                        if (elemento == null)
                            continue;

                        ElectricalSystem melhor = null;

                        foreach (ElectricalSystem sistema in sistemas)
                        {
                            try
                            {
                                // A candidate must be a power circuit, contain the item's element
                                // or its matching subcomponent, and be compatible with the item's
                                // lighting or outlet type.
                                if (!SistemaEhCircuitoDePotencia(sistema))
                                    continue;

                                if (!SistemaContemItemLogicoOuSubcomponente(doc, sistema, elemento, item))
                                    continue;

                                if (!SistemaCombinaComItem(doc, sistema, item))
                                    continue;

                                string n = LerParametroTexto(sistema, new string[] {
                                    "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito",
                                    "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" });

                                // The first candidate with a valid named circuit number wins
                                // immediately.
                                if (CircuitoNativoNomeadoValido(n))
                                {
                                    melhor = sistema;
                                    break;
                                }

                                // Otherwise the first compatible candidate is kept as a fallback.
                                if (melhor == null)
                                    melhor = sistema;
                            }
                            catch
                            {
                            }
                        }

                        if (melhor == null)
                            continue;

                        string circuito = LerParametroTexto(melhor, new string[] {
                            "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito",
                            "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" });

                        string painel = LerParametroTexto(melhor, new string[] {
                            "Painel", "Panel", "Panel Name", "Nome do painel", "Nome do Painel",
                            "QDC", "Quadro", "Quadro de Distribuição", "Distribution Board", "Board", "Source Panel" });

                        string uso = LerParametroTexto(melhor, new string[] {
                            "Tipo de Carga", "Tipo Carga", "Load Classification", "Load Type", "Uso", "Use" });

                        double tensao = LerParametroNumeroOuTexto(melhor, new string[] {
                            "Tensão", "Tensao", "Voltage", "Volts", "Tensão (V)", "Voltage (V)" });

                        // The pole count comes from the system first; a result outside 1..3 falls
                        // back to inferring it from the item's phase and voltage.
                        int polos = InferirNumeroPolosDoSistema(melhor, circuito);

                        if (polos < 1 || polos > 3)
                            polos = InferirNumeroFasesCircuito(item.Fase, item.Tensao);

                        // The circuit is overwritten only with a valid number; the panel read from
                        // the system wins, and qdcNome only fills an empty Qdc.
                        if (CircuitoNativoNomeadoValido(circuito))
                            item.Circuito = circuito;

                        if (!string.IsNullOrWhiteSpace(painel))
                            item.Qdc = painel;
                        else if (!string.IsNullOrWhiteSpace(qdcNome) && string.IsNullOrWhiteSpace(item.Qdc))
                            item.Qdc = qdcNome;

                        // The use is filled only when the item has none, so values already set on
                        // the item are kept.
                        if (string.IsNullOrWhiteSpace(item.Uso) && CircuitoNativoNomeadoValido(circuito) && !string.IsNullOrWhiteSpace(uso))
                            item.Uso = uso;

                        // Only a positive voltage reading replaces the item's voltage.
                        if (tensao > 0)
                            item.Tensao = tensao;

                        // Fase is always rewritten as the pole count in invariant digits, e.g.
                        // "2".
                        item.Fase = polos.ToString(CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Classifies the system by keywords in its load and description text plus its name, then
        /// compares with the item's type. Items that are neither lighting nor outlet, and any
        /// exception, give true.
        /// </summary>
        private static bool SistemaCombinaComItem(Document doc, ElectricalSystem sistema, CircuitarDispositivoItem item)
        {
            try
            {
                if (sistema == null || item == null)
                    return false;

                string blob = Normalizar(
                    LerParametroTexto(sistema, new string[] {
                        "Tipo de Carga", "Tipo Carga", "Load Classification", "Load Type", "Uso", "Use",
                        "Descrição", "Descricao", "Description" }) + " " + sistema.Name);

                bool sistemaIlum = blob.Contains("ilumin") ||
                                   blob.Contains("lighting") ||
                                   blob.Contains("comando");

                // "power" counts as outlet, so a system named or classified as power is treated as
                // an outlet circuit.
                bool sistemaTomada = blob.Contains("tug") ||
                                     blob.Contains("tue") ||
                                     blob.Contains("tomada") ||
                                     blob.Contains("outlet") ||
                                     blob.Contains("socket") ||
                                     blob.Contains("receptacle") ||
                                     blob.Contains("power");

                bool itemIlum = ItemEhComandoDeIluminacao(item) || ItemEhIluminacao(item);
                bool itemTomada = ItemEhTomada(item);

                // A lighting item accepts a lighting system, or a system with no outlet keywords
                // when the item is not also an outlet; for example a lighting item and a system
                // named "TUG Cozinha" are rejected.
                if (itemIlum)
                    return sistemaIlum || (!sistemaTomada && !itemTomada);

                // An outlet item accepts an outlet system or any system without lighting keywords.
                if (itemTomada)
                    return sistemaTomada || !sistemaIlum;
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Checks whether the system holds the element. Only combined outlet-and-switch items,
        /// whose category and family text contains both "tomada" and "interruptor", with a function
        /// set, get a subcomponent check; all others use the plain element-or-subcomponent test.
        /// </summary>
        private static bool SistemaContemItemLogicoOuSubcomponente(Document doc, ElectricalSystem sistema, Element elemento, CircuitarDispositivoItem item)
        {
            try
            {
                if (doc == null || sistema == null || elemento == null)
                    return false;

                string funcao = item == null ? string.Empty : Normalizar(item.FuncaoCircuito);
                bool itemInterruptor = item != null && (Normalizar(item.Categoria + " " + item.FamiliaTipo).Contains("tomada") && Normalizar(item.Categoria + " " + item.FamiliaTipo).Contains("interruptor"));

                if (!itemInterruptor || string.IsNullOrWhiteSpace(funcao))
                    return SistemaContemElementoOuSubcomponente(doc, sistema, elemento);

                HashSet<int> ids = ObterIdsElementosDoSistema(sistema);
                FamilyInstance fi = elemento as FamilyInstance;

                // Non-family instances can only match by their own id.
                if (fi == null)
                    return ids.Contains(BelravelIdInt(elemento.Id));

                ICollection<ElementId> subIds = null;
                try
                {
                    subIds = fi.GetSubComponentIds();
                }
                catch
                {
                    subIds = null;
                }

                // Without subcomponents, only the host element's own id can match.
                if (subIds == null || subIds.Count == 0)
                    return ids.Contains(BelravelIdInt(elemento.Id));

                // Conjunto tomada + interruptor: aceita o sistema que contenha o
                // subcomponente correspondente à função do item (tomada ou comando).
                foreach (ElementId sid in subIds)
                {
                    try
                    {
                        Element sub = doc.GetElement(sid);
                        if (sub == null)
                            continue;

                        // Each subcomponent is classed by keywords in its name, family type and
                        // category.
                        string subBlob = Normalizar(ObterNomeElemento(sub) + " " + ObterFamiliaTipo(sub) + " " + ObterCategoriaLegivel(sub));
                        bool subEhTomada = subBlob.Contains("tomada") || subBlob.Contains("outlet") || subBlob.Contains("socket") || subBlob.Contains("receptacle") || subBlob.Contains("tug") || subBlob.Contains("tue");
                        bool subEhComando = subBlob.Contains("interruptor") || subBlob.Contains("tecla") || subBlob.Contains("switch") || subBlob.Contains("command") || subBlob.Contains("comando");

                        if (funcao == "tomada")
                        {
                            if (subEhTomada && ids.Contains(BelravelIdInt(sid)))
                                return true;
                        }
                        else if (funcao == "comando")
                        {
                            // A command match requires switch keywords and no outlet keywords, so
                            // an outlet subcomponent whose family text also mentions a switch is
                            // not taken as the command part.
                            if (subEhComando && !subEhTomada && ids.Contains(BelravelIdInt(sid)))
                                return true;
                        }
                    }
                    catch
                    {
                    }
                }

                // When no subcomponent matches the function, or the function is neither "tomada"
                // nor "comando", the host element's own id decides.
                if (ids.Contains(BelravelIdInt(elemento.Id)))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Builds the key "id|function|family type", trimmed and lowercased; for example element
        /// 123 with function "Tomada" gives "123|tomada|" followed by the lowercased family type.
        /// It must match the keys of usosInformados.
        /// </summary>
        private static string ChaveUsoItem(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null)
                    return string.Empty;

                return item.ElementIdInt.ToString(CultureInfo.InvariantCulture)
                    + "|" + (item.FuncaoCircuito ?? string.Empty).Trim().ToLowerInvariant()
                    + "|" + (item.FamiliaTipo ?? string.Empty).Trim().ToLowerInvariant();
            }
            catch
            {
                // On an exception the key falls back to the id alone.
                return item == null ? string.Empty : item.ElementIdInt.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Restores recorded uses in one transaction: each item whose key has a nonblank use gets
        /// item.Uso back, and its element gets the use written according to the item's function.
        /// </summary>
        private static void RegravarUsosInformadosNosElementos(
            Document doc,
            List<CircuitarDispositivoItem> itens,
            Dictionary<string, string> usosInformados)
        {
            Transaction t = null;

            try
            {
                // Nothing is opened when there is nothing to restore.
                if (doc == null || itens == null || usosInformados == null || usosInformados.Count == 0)
                    return;

                t = new Transaction(doc, "BELRAVEL - Preservar Uso Informado");
                t.Start();
                // Failure handling is set up right after Start and before any write.
                ConfigurarFalhasParaRollbackSeguro(t);

                foreach (CircuitarDispositivoItem item in itens)
                {
                    // Per-item exceptions are swallowed so one bad element does not stop the rest.
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        string usoOriginal;
                        if (!usosInformados.TryGetValue(ChaveUsoItem(item), out usoOriginal) || string.IsNullOrWhiteSpace(usoOriginal))
                            continue;

                        // The item's use is restored even when its element no longer exists.
                        item.Uso = usoOriginal;

                        Element e = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                        if (e == null)
                            continue;

                        // The counters are local and discarded; they only satisfy the ref
                        // parameters.
                        int foco = 0;
                        int falha = 0;
                        string funcao = Normalizar(item.FuncaoCircuito);

                        // Outlet items write only to the outlet-side parameters, plus the
                        // "Tomada_" text parameters.
                        if (funcao == "tomada")
                        {
                            AplicarClassificacaoCargaComFiltro(e, usoOriginal, "tomada", ref foco, ref falha);
                            AplicarParametroTexto(e, new string[] {
                                "Tomada_Tipo de Carga", "Tomada_Tipo da Carga", "Tomada_Load Classification", "Tomada_Load Type", "Tomada_Uso", "Tomada_Use"
                            }, usoOriginal, ref foco, ref falha);
                        }
                        else if (funcao == "comando")
                        {
                            AplicarClassificacaoCargaComFiltro(e, usoOriginal, "interruptor", ref foco, ref falha);
                            // Command items also get a wider classification write, so ElementId
                            // load parameters without an "interruptor" prefix are set too, except
                            // the "tomada" prefixed ones.
                            AplicarClassificacaoCarga(e, usoOriginal, ref foco, ref falha, "tomada");
                            AplicarParametroTexto(e, new string[] {
                                "Interruptor_Tipo de Carga", "Interruptor_Tipo da Carga", "Interruptor_Load Classification", "Interruptor_Load Type", "Interruptor_Uso", "Interruptor_Use"
                            }, usoOriginal, ref foco, ref falha);
                        }
                        else
                        {
                            // Items with any other function write every classification parameter
                            // plus the generic text names.
                            AplicarClassificacaoCarga(e, usoOriginal, ref foco, ref falha);
                            AplicarParametroTexto(e, new string[] {
                                "BELRAVEL_Tipo_Carga", "V8_Tipo_Carga", "Tipo de Carga", "Tipo Carga", "Tipo da Carga", "Uso", "Use", "Utilização", "Utilizacao", "Service Type", "Load Type"
                            }, usoOriginal, ref foco, ref falha);
                        }
                    }
                    catch
                    {
                    }
                }

                // Commit happens once, after all items, so the restored values are saved together.
                t.Commit();
            }
            catch
            {
                // Rollback runs only for a transaction that started and has not ended, so a commit
                // that already completed is not rolled back.
                try { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
            }
        }
    }
}
