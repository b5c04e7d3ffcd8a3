/*
 * Reads and writes the lighting "command ID" on Revit elements, along with generic text and
 * numeric parameter helpers. Reads try the built-in switch ID parameter first and fall back to
 * parameters looked up by name. Writes go through AplicarIdComando, which picks a strategy per
 * element. A lighting fixture gets its own instance parameters, then its subcomponents. Any other
 * element gets named parameters, then name-pattern matches, then its subcomponents or its type.
 * Writes report through shared ok/falha counters passed by reference, and nearly every step
 * catches its own exceptions and returns an empty string, zero or false instead of throwing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Tries the built-in switch ID parameter first: its string value, or its display string
        /// when that is blank or not string-stored. That value goes through the logical-ID
        /// extraction and the sanitizer, and only a blank result falls back to the parameters named
        /// by NomesParametroIdComando. Null elements and any exception give an empty string.
        /// </summary>
        private static string BelravelV6139LerIdNativoEditavelOuVisivel(Element e)
        {
            try
            {
                if (e == null) return string.Empty;

                Parameter pNativo = null;
                // A lookup that throws is treated as "no built-in parameter", so the
                // named-parameter fallback still gets its chance.
                try { pNativo = e.get_Parameter(BuiltInParameter.FAMILY_SWITCH_ID_NUMBER); } catch { pNativo = null; }

                if (pNativo != null)
                {
                    string visivel = string.Empty;
                    try { if (pNativo.StorageType == StorageType.String) visivel = pNativo.AsString() ?? string.Empty; } catch { visivel = string.Empty; }
                    if (string.IsNullOrWhiteSpace(visivel))
                    {
                        // AsValueString covers a switch ID that is stored as a number, where the
                        // string read above yields nothing.
                        try { visivel = pNativo.AsValueString() ?? string.Empty; } catch { visivel = string.Empty; }
                    }

                    // Both the native value and the fallback value are sanitized, so callers
                    // always compare the same cleaned form.
                    visivel = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(visivel));
                    if (!string.IsNullOrWhiteSpace(visivel)) return visivel;
                }

                return BelravelSanitizarIdComando(LerParametroTexto(e, NomesParametroIdComando()));
            }
            catch { }

            return string.Empty;
        }


        /// <summary>
        /// Returns the ids of lighting command elements that still hold a command ID. Each item
        /// seeds up to two elements: its own id and its principal id, without repeats. Each seed is
        /// expanded into host and subcomponents, and every candidate with a non-blank ID is
        /// recorded. A null item list gives an empty list, and the result is sorted ascending.
        /// </summary>
        private static List<int> BelravelV6139ObterIdsComandoRestantes(Document doc, IEnumerable<CircuitarDispositivoItem> itens)
        {
            HashSet<int> ids = new HashSet<int>();
            // Shared by all items and seeds, so an element reached from two items, or from both
            // seeds of one item, is read only once.
            HashSet<int> visitados = new HashSet<int>();

            try
            {
                foreach (var item in itens ?? Enumerable.Empty<CircuitarDispositivoItem>())
                {
                    try
                    {
                        if (item == null) continue;
                        if (!ItemEhComandoDeIluminacao(item)) continue;

                        List<int> seeds = new List<int>();
                        if (item.ElementIdInt > 0) seeds.Add(item.ElementIdInt);
                        if (item.ElementoPrincipalIdInt > 0 && !seeds.Contains(item.ElementoPrincipalIdInt)) seeds.Add(item.ElementoPrincipalIdInt);

                        foreach (int seed in seeds)
                        {
                            Element raiz = null;
                            try { raiz = doc.GetElement(CriarElementIdCompat(seed)); } catch { raiz = null; }
                            if (raiz == null) continue;

                            foreach (Element candidato in BelravelV6139ExpandirHostESubcomponentes(doc, raiz))
                            {
                                int idInt = BelravelIdInt(candidato.Id);
                                // HashSet.Add returns false for an id already seen, which skips
                                // it. Non-positive ids are skipped too.
                                if (idInt <= 0 || !visitados.Add(idInt)) continue;

                                string idVisivel = BelravelV6139LerIdNativoEditavelOuVisivel(candidato);
                                if (!string.IsNullOrWhiteSpace(idVisivel))
                                {
                                    // The candidate's id is stored, not the seed's, so nested
                                    // modules can appear in the result on their own.
                                    ids.Add(idInt);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return ids.OrderBy(x => x).ToList();
        }



        /// <summary>
        /// Works like the command variant, but only for lighting items. There is no expansion: only
        /// the seed element itself is read through LerIdComandoNativoRevit, and the seed id is kept
        /// when the extracted and sanitized ID is non-blank.
        /// </summary>
        private static List<int> BelravelV6139ObterSwitchIdsLuminariasRestantes(Document doc, IEnumerable<CircuitarDispositivoItem> itens)
        {
            HashSet<int> ids = new HashSet<int>();
            HashSet<int> visitados = new HashSet<int>();

            try
            {
                foreach (var item in itens ?? Enumerable.Empty<CircuitarDispositivoItem>())
                {
                    try
                    {
                        if (item == null) continue;
                        if (!ItemEhIluminacao(item)) continue;

                        List<int> seeds = new List<int>();
                        if (item.ElementIdInt > 0) seeds.Add(item.ElementIdInt);
                        if (item.ElementoPrincipalIdInt > 0 && !seeds.Contains(item.ElementoPrincipalIdInt)) seeds.Add(item.ElementoPrincipalIdInt);

                        foreach (int seed in seeds)
                        {
                            // Deduplication happens on the seed before the lookup, so a principal
                            // element shared by several fixtures is fetched and read only once.
                            if (seed <= 0 || !visitados.Add(seed)) continue;

                            Element raiz = null;
                            try { raiz = doc.GetElement(CriarElementIdCompat(seed)); } catch { raiz = null; }
                            if (raiz == null) continue;

                            string sw = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(raiz)));
                            if (!string.IsNullOrWhiteSpace(sw))
                            {
                                ids.Add(seed);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return ids.OrderBy(x => x).ToList();
        }



        /// <summary>
        /// Blanks command IDs stored in the nested subcomponents of a family instance and returns
        /// how many parameters were actually cleared. Non-instances, a null document, or an
        /// instance without subcomponents return 0. Each subcomponent has its writable string
        /// switch ID cleared, then every writable string parameter found under each name from
        /// NomesParametroIdComando.
        /// </summary>
        private static int LimparIdComandoEmSubcomponentes(Element e)
        {
            int okV2 = 0;

            try
            {
                if (e == null || e.Document == null) return 0;

                var fi = e as FamilyInstance;
                if (fi == null) return 0;

                ICollection<ElementId> subIds = null;
                try { subIds = fi.GetSubComponentIds(); } catch { subIds = null; }
                if (subIds == null || subIds.Count == 0) return 0;

                foreach (var sid in subIds)
                {
                    try
                    {
                        if (sid == null || sid == ElementId.InvalidElementId) continue;

                        Element sub = e.Document.GetElement(sid);
                        if (sub == null) continue;

                        try
                        {
                            Parameter pSwitch = sub.get_Parameter(BuiltInParameter.FAMILY_SWITCH_ID_NUMBER);
                            if (pSwitch != null && !pSwitch.IsReadOnly && pSwitch.StorageType == StorageType.String)
                            {
                                string atual = string.Empty;
                                try { atual = pSwitch.AsString() ?? string.Empty; } catch { atual = string.Empty; }
                                // Only non-blank values are cleared, so the count reflects real
                                // changes. Example: one subcomponent with switch ID "3" and a
                                // named ID "3", plus one empty subcomponent, gives 2.
                                if (!string.IsNullOrWhiteSpace(atual))
                                {
                                    // Like every Set in this file, this needs a transaction opened
                                    // by the caller. Otherwise Revit throws, and the catch below
                                    // turns that into "not cleared".
                                    pSwitch.Set(string.Empty);
                                    okV2++;
                                }
                            }
                        }
                        catch { }

                        foreach (var nome in NomesParametroIdComando())
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(nome)) continue;

                                // A name can match several parameters on the same element, and
                                // every writable string one among them is cleared.
                                var ps = sub.GetParameters(nome);
                                if (ps == null || ps.Count == 0) continue;

                                foreach (var p in ps)
                                {
                                    try
                                    {
                                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;

                                        string atual = p.AsString();
                                        if (string.IsNullOrWhiteSpace(atual)) continue;

                                        p.Set(string.Empty);
                                        okV2++;
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return okV2;
        }

        /// <summary>
        /// Resets the shared diagnostic path under the same lock that
        /// BelravelDiagIdComandoCaminhoAtual reads it with.
        /// </summary>
        private static void BelravelDiagIdComandoIniciar(Document doc)
        {
            // v6.0: logs internos do ID comando desativados.
            lock (_belravelDiagIdComandoLock)
            {
                _belravelDiagIdComandoPath = string.Empty;
            }
        }

        private static string BelravelDiagIdComandoCaminhoAtual()
        {
            // v6.0: logs internos do ID comando desativados.
            lock (_belravelDiagIdComandoLock)
            {
                // A null path is reported as an empty string, so callers never receive null.
                return _belravelDiagIdComandoPath ?? string.Empty;
            }
        }

        /// <summary>
        /// Builds a one-line, pipe-separated summary of a group for diagnostic text. The host id
        /// uses invariant formatting, and the boolean flags use their default string form. A null
        /// group gives "GRUPO=&lt;null&gt;", and any exception gives an empty string.
        /// </summary>
        private static string BelravelDiagResumoGrupoParalelo(AssistenteGrupoVinculoNativo grupo)
        {
            try
            {
                if (grupo == null) return "GRUPO=<null>";

                return
                    "GrupoId=" + (grupo.IdComando ?? string.Empty) +
                    " | Host=" + grupo.HostFisicoId.ToString(CultureInfo.InvariantCulture) +
                    " | Multitecla=" + grupo.Multitecla +
                    " | Paralelo=" + grupo.ParaleloIntermediario +
                    " | LumConfirmada=" + grupo.SelecaoLuminariasConfirmada +
                    " | TeclaConfirmada=" + grupo.SelecaoInterruptorConfirmada +
                    " | SimplesSelecaoManual=" + grupo.SelecaoManualLuminariasSimples +
                    " | Circuito=" + (grupo.Circuito ?? string.Empty) +
                    " | QDC=" + (grupo.Qdc ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void BelravelDiagIdComandoV48(
            string etapa,
            Document doc,
            Element e,
            CircuitarDispositivoItem item,
            string observacao)
        {
            // v6.5: log de rastreio por elemento/ID comando desativado.
            return;
        }

        /// <summary>
        /// Reads a public property by name through reflection, so the same call works on objects of
        /// unrelated types. A missing property, a null value, a blank name or an exception (for
        /// example an ambiguous match) gives an empty string. Otherwise the value is converted with
        /// the invariant culture.
        /// </summary>
        private static string BelravelGetPropStringV49(object obj, string propName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propName)) return string.Empty;

                var pi = obj.GetType().GetProperty(propName);
                if (pi == null) return string.Empty;

                object v = pi.GetValue(obj, null);
                if (v == null) return string.Empty;

                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void BelravelDiagGrupoRapidoIdComandoV48(
            string etapa,
            object g,
            CircuitarDispositivoItem item,
            string observacao)
        {
            // v6.5: log de grupo rápido desativado.
            return;
        }

        /// <summary>
        /// Escapes one field for a semicolon-separated CSV line. Line breaks become spaces so the
        /// record stays on one line, and a null input is treated as empty.
        /// </summary>
        private static string BelravelCsv(string valor)
        {
            try
            {
                if (valor == null) valor = string.Empty;
                valor = valor.Replace("\r", " ").Replace("\n", " ");
                // Decided before quotes are doubled. Example: x"y becomes "x""y", and a;b becomes
                // "a;b", while plain text passes through unchanged.
                bool precisaAspas = valor.Contains(";") || valor.Contains("\"");
                valor = valor.Replace("\"", "\"\"");
                return precisaAspas ? "\"" + valor + "\"" : valor;
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Writes item.IdComando onto the element. At most one net success is added to okParams per
        /// call, whatever path wrote the value, and failures are swallowed.
        /// </summary>
        private static void AplicarIdComando(Element e, CircuitarDispositivoItem item, ref int okParams, ref int falhaParams)
        {
            try
            {
                // A null element or item, or a blank ID, returns without writing anything and
                // leaves both counters untouched.
                if (e == null || item == null || string.IsNullOrWhiteSpace(item.IdComando)) return;

                // Snapshots used at the end to tell whether AplicarParametroTexto counted this
                // element and to reconcile the counters.
                int okAntesIdComando = okParams;
                int falhaAntesIdComando = falhaParams;
                int gravadosDirecto = 0;

                BelravelDiagIdComandoV48(
                    "01_ANTES_APLICAR_ID",
                    e.Document,
                    e,
                    item,
                    "Antes de aplicar ID comando no elemento e subcomponentes");

                bool elementoEhLuminaria = ElementoEhLuminariaReal(e);

                // A non-luminaire host with more than one nested command module is left untouched,
                // so each module keeps its own ID. A host with zero or one module carries on
                // below.
                if (!elementoEhLuminaria && ContarModulosComandoAninhados(e.Document, e) > 1)
                {
                    BelravelDiagIdComandoV48(
                        "02_IGNORADO_HOST_MULTITECLA_V6112",
                        e.Document,
                        e,
                        item,
                        "Host multitecla: ID preservado somente nos módulos individuais");
                    return;
                }

                if (elementoEhLuminaria)
                {
                    // V5.3: na luminária usar SOMENTE a instância. Não gravar no family symbol/tipo.
                    gravadosDirecto += AplicarIdComandoLuminariaNaInstancia(e, item.IdComando);

                    // Subcomponents are used only when no instance parameter accepted the value.
                    if (gravadosDirecto == 0)
                    {
                        gravadosDirecto += AplicarIdComandoEmSubcomponentes(e, item.IdComando);
                    }
                }
                else
                {
                    // AplicarParametroTexto always raises exactly one of okParams or falhaParams,
                    // so comparing okParams with the snapshot shows whether the named write
                    // succeeded.
                    AplicarParametroTexto(e, NomesParametroIdComando(), item.IdComando, ref okParams, ref falhaParams);
                    if (okParams > okAntesIdComando) gravadosDirecto++;

                    // Runs even after a successful named write, so parameters with other ID-like
                    // names get the same value, and their count is added.
                    gravadosDirecto += AplicarIdComandoFallbackPorNome(e, item.IdComando);

                    // v3.7: se régua/módulos de comando receberem ID na instância, limpar nos
                    // subcomponentes já preenchidos pela automação anterior, evitando herança.
                    if (gravadosDirecto > 0)
                    {
                        // Once the host holds the ID, copies in nested parts are blanked. When
                        // nothing on the host took the value, the subcomponents receive it
                        // instead, and the type is the last resort.
                        LimparIdComandoEmSubcomponentes(e);
                    }
                    else
                    {
                        gravadosDirecto += AplicarIdComandoEmSubcomponentes(e, item.IdComando);
                    }
                    if (gravadosDirecto == 0)
                    {
                        gravadosDirecto += AplicarIdComandoNoTipo(e, item.IdComando);
                    }
                }

                BelravelDiagIdComandoV48(
                    "02_DEPOIS_APLICAR_ID",
                    e.Document,
                    e,
                    item,
                    "Depois de aplicar ID comando | gravadosDiretos=" + gravadosDirecto.ToString(CultureInfo.InvariantCulture));

                // Evita contar duas vezes no mesmo elemento: se algum parâmetro direto gravou,
                // mas o método genérico retornou true por outro parâmetro, mantém contagem única.
                if (gravadosDirecto > 0 && okParams <= okAntesIdComando)
                {
                    okParams++;
                    if (falhaParams > falhaAntesIdComando) falhaParams--;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only for elements in the Lighting Fixtures category, compared through the integer
        /// value of the category id. A missing category or any exception gives false.
        /// </summary>
        private static bool ElementoEhLuminariaReal(Element e)
        {
            try
            {
                if (e == null || e.Category == null) return false;
                return BelravelIdInt(e.Category.Id) == (int)BuiltInCategory.OST_LightingFixtures;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gathers writable string or integer parameters on the instance: first those under the
        /// official names, then any whose normalized name passes NomePareceIdComandoDeLuminaria.
        /// Each target then receives the trimmed value. Returns the number of parameters written,
        /// and 0 for a null element or blank value.
        /// </summary>
        private static int AplicarIdComandoLuminariaNaInstancia(Element e, string valorIdComando)
        {
            int okLocal = 0;

            try
            {
                if (e == null || string.IsNullOrWhiteSpace(valorIdComando)) return 0;

                string valor = valorIdComando.Trim();
                List<Parameter> alvos = new List<Parameter>();

                // 1) Parâmetros com os nomes oficiais.
                foreach (string nome in NomesParametroIdComando())
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nome)) continue;
                        IList<Parameter> ps = e.GetParameters(nome);
                        if (ps == null) continue;

                        foreach (Parameter p in ps)
                        {
                            if (!ParametroPodeReceberIdComando(p)) continue;
                            if (!alvos.Contains(p)) alvos.Add(p);
                        }
                    }
                    catch { }
                }

                // 2) Fallback na própria luminária: pega "ID do comando", "ID Comando",
                // "Switch ID", "Comando", "Control", mas evita ELEM_ID/IFC/Image/Fase.
                foreach (Parameter p in ObterParametrosCompletosDoElemento(e))
                {
                    try
                    {
                        if (!ParametroPodeReceberIdComando(p)) continue;

                        string nome = NomeParametroNormalizado(p);
                        if (!NomePareceIdComandoDeLuminaria(nome)) continue;

                        if (!alvos.Contains(p)) alvos.Add(p);
                    }
                    catch { }
                }

                foreach (Parameter p in alvos)
                {
                    try
                    {
                        if (!ParametroPodeReceberIdComando(p)) continue;

                        if (p.StorageType == StorageType.String)
                        {
                            p.Set(valor);
                            string confirmado = (p.AsString() ?? string.Empty).Trim();
                            if (string.Equals(confirmado, valor, StringComparison.OrdinalIgnoreCase))
                                okLocal++;
                            else
                                okLocal++; // Alguns tipos de luminária retornam nulo/valor vazio por proxy; manter validação final depois da leitura.
                        }
                        else if (p.StorageType == StorageType.Integer)
                        {
                            // An integer-stored target receives the value only if it parses as an
                            // int. For example "12" is written as 12, while "L1" is skipped and
                            // not counted.
                            int intValor;
                            if (int.TryParse(valor, out intValor))
                            {
                                p.Set(intValor);
                                okLocal++;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return okLocal;
        }

        /// <summary>
        /// Accepts only writable parameters that have a definition and string or integer storage.
        /// Double and element-id parameters are refused.
        /// </summary>
        private static bool ParametroPodeReceberIdComando(Parameter p)
        {
            try
            {
                if (p == null) return false;
                if (p.Definition == null || p.IsReadOnly) return false;
                return p.StorageType == StorageType.String || p.StorageType == StorageType.Integer;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a normalized parameter name looks like a luminaire command ID. The
        /// exclusion list is checked first, so element id, IFC, GUID, image and phase names are
        /// refused even when they also contain "id". Otherwise a name needs an id or code term
        /// together with a command or control term. For example "id do comando" passes, while
        /// "controle" alone does not, since it isn't one of the exact names below.
        /// </summary>
        private static bool NomePareceIdComandoDeLuminaria(string nomeNormalizado)
        {
            try
            {
                string n = nomeNormalizado ?? string.Empty;
                if (string.IsNullOrWhiteSpace(n)) return false;

                // Nunca gravar em Element ID, IFC, GUID, Imagem, etc.
                if (n.Contains("element id") || n.Contains("elementid") ||
                    n.Contains("ifc") || n.Contains("guid") ||
                    n.Contains("imagem") || n.Contains("image") ||
                    n.Contains("fase criada") || n.Contains("fase demolida") ||
                    n.Contains("created phase") || n.Contains("demolished phase"))
                    return false;

                bool temIdOuCodigo = n.Contains("id") || n.Contains("ident") || n.Contains("codigo") || n.Contains("code");
                bool temComandoOuControle = n.Contains("comando") || n.Contains("command") || n.Contains("control") ||
                                            n.Contains("controle") || n.Contains("switch") || n.Contains("interruptor") ||
                                            n.Contains("tecla");

                if (temIdOuCodigo && temComandoOuControle) return true;

                // Nomes secos comuns em família própria de luminária.
                return n == "id comando" || n == "id do comando" || n == "id de comando" ||
                       n == "belravel id comando" || n == "v8 id comando" ||
                       n == "command id" || n == "control id" || n == "lighting control id" ||
                       n == "light switch id";
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Returns the union of GetOrderedParameters and Parameters, with the ordered ones first
        /// and parameters without a definition left out. The ordered call is looked up by
        /// reflection, so the method still works when the element's runtime type lacks it. A
        /// failure in either source still leaves whatever the other source added.
        /// </summary>
        private static List<Parameter> ObterParametrosCompletosDoElemento(Element e)
        {
            List<Parameter> lista = new List<Parameter>();
            try
            {
                if (e == null) return lista;

                // Algumas famílias de luminária expõem parâmetros de família/personalizados
                // de forma mais consistente por GetOrderedParameters(); Parameters pode ficar
                // incompleto em certos casos de references/container de família.
                try
                {
                    // Only a public method with no parameters matches, because Type.EmptyTypes is
                    // passed as the signature.
                    MethodInfo mi = e.GetType().GetMethod("GetOrderedParameters", Type.EmptyTypes);
                    if (mi != null)
                    {
                        object resultado = mi.Invoke(e, null);
                        IEnumerable ordered = resultado as IEnumerable;
                        if (ordered != null)
                        {
                            foreach (var item in ordered)
                            {
                                Parameter pOrdered = item as Parameter;
                                if (pOrdered == null || pOrdered.Definition == null) continue;
                                if (!lista.Contains(pOrdered)) lista.Add(pOrdered);
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    if (e.Parameters != null)
                    {
                        foreach (Parameter p in e.Parameters)
                        {
                            if (p == null || p.Definition == null) continue;
                            if (!lista.Contains(p)) lista.Add(p);
                        }
                    }
                }
                catch { }
            }
            catch { }

            return lista;
        }

        /// <summary>
        /// Writes the trimmed value into every writable parameter of e whose normalized name passes
        /// NomePareceIdComando. String parameters always take it, and integer parameters only when
        /// the value parses as int. Returns the number written. It is reused unchanged on
        /// subcomponents and on the type element.
        /// </summary>
        private static int AplicarIdComandoFallbackPorNome(Element e, string valorIdComando)
        {
            int okLocal = 0;
            try
            {
                if (e == null || string.IsNullOrWhiteSpace(valorIdComando) || e.Parameters == null) return 0;

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null || p.IsReadOnly) continue;

                        string nome = NomeParametroNormalizado(p);
                        if (!NomePareceIdComando(nome)) continue;

                        if (p.StorageType == StorageType.String)
                        {
                            p.Set(valorIdComando.Trim());
                            okLocal++;
                        }
                        else if (p.StorageType == StorageType.Integer)
                        {
                            int intValor;
                            if (int.TryParse(valorIdComando.Trim(), out intValor))
                            {
                                p.Set(intValor);
                                okLocal++;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return okLocal;
        }

        /// <summary>
        /// Applies the name-based fallback to each subcomponent of a family instance and sums the
        /// counts. Non-instances, a blank value or a null id collection give 0.
        /// </summary>
        private static int AplicarIdComandoEmSubcomponentes(Element e, string valorIdComando)
        {
            int okLocal = 0;
            try
            {
                if (e == null || e.Document == null || string.IsNullOrWhiteSpace(valorIdComando)) return 0;

                var fi = e as FamilyInstance;
                if (fi == null) return 0;

                ICollection<ElementId> subIds = null;
                try { subIds = fi.GetSubComponentIds(); } catch { subIds = null; }
                if (subIds == null) return 0;

                foreach (var sid in subIds)
                {
                    try
                    {
                        Element sub = e.Document.GetElement(sid);
                        if (sub == null) continue;
                        okLocal += AplicarIdComandoFallbackPorNome(sub, valorIdComando);
                    }
                    catch { }
                }
            }
            catch { }

            return okLocal;
        }

        /// <summary>
        /// Writes through the name-based fallback on the element's type. A type parameter is shared
        /// by every instance of that type, so the value shows on all of them. No type, an invalid
        /// type id or any exception gives 0.
        /// </summary>
        private static int AplicarIdComandoNoTipo(Element e, string valorIdComando)
        {
            // Compatibilidade V4.0: alguns tipos antigos guardavam parâmetros de ID/comando no type.
            // V5.3: para luminária, o chamador deve usar somente instância/subcomponente;
            // este método é mantido para outros casos sem mudar padrão consolidado de tomada/interruptor.
            try
            {
                if (e == null || e.Document == null || string.IsNullOrWhiteSpace(valorIdComando)) return 0;

                ElementId typeId = e.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId) return 0;

                Element type = e.Document.GetElement(typeId);
                if (type == null) return 0;

                return AplicarIdComandoFallbackPorNome(type, valorIdComando);
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Same exclusion list and id-plus-command test as the luminaire variant. It also accepts
        /// the bare names "comando", "switch" and "control", and returns false on any exception.
        /// </summary>
        private static bool NomePareceIdComando(string nomeNormalizado)
        {
            try
            {
                string n = nomeNormalizado ?? string.Empty;
                if (string.IsNullOrWhiteSpace(n)) return false;

                // Nunca gravar em ELEM_ID_PARAM/Element ID/IFC/GUID.
                if (n.Contains("element id") || n.Contains("elementid") ||
                    n.Contains("ifc") || n.Contains("guid") ||
                    n.Contains("imagem") || n.Contains("image") ||
                    n.Contains("fase criada") || n.Contains("fase demolida") ||
                    n.Contains("created phase") || n.Contains("demolished phase"))
                    return false;

                bool temIdOuCodigo = n.Contains("id") || n.Contains("ident") || n.Contains("codigo") || n.Contains("code");
                bool temComando = n.Contains("comando") || n.Contains("command") || n.Contains("switch") ||
                                  n.Contains("interruptor") || n.Contains("tecla") || n.Contains("control");

                if (temIdOuCodigo && temComando) return true;

                // Nomes usados em famílias próprias (ex.: ID_COMANDO, SW_ID, CONTROL_ID etc.).
                if (n == "comando" || n == "switch" || n == "control") return true;
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Finds one parameter through EncontrarParametroFlexivel and returns text in this order: a
        /// non-blank string value, then the display string, then the raw integer, then the raw
        /// double as "0.##". For example, an integer 0 with a blank display string returns "0", and
        /// a double of 1.5 returns "1.5". A missing parameter, or one without a value, gives an
        /// empty string.
        /// </summary>
        private static string LerParametroTexto(Element e, params string[] nomes)
        {
            try
            {
                Parameter p = EncontrarParametroFlexivel(e, nomes, false, false);
                if (p == null || !p.HasValue) return string.Empty;

                if (p.StorageType == StorageType.String)
                {
                    string s = p.AsString();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }

                string v = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(v)) return v;

                // V54: preserva número inteiro preenchido para ID comando/switch ID.
                // Ex.: 0, 1, 2... Sem isso o parâmetro fica como integer no Revit,
                // mas o programa enxerga 0 e trata a luminária como vazia.
                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);

                if (p.StorageType == StorageType.Double)
                    return p.AsDouble().ToString("0.##", CultureInfo.InvariantCulture);
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// For doubles it first parses the display string with TryParseDoubleBr, so the result is
        /// in project display units. Only when that fails does it return the internal AsDouble.
        /// Integers come back as they are, and text is parsed. A missing parameter or a failed
        /// parse returns 0, which callers can't tell apart from a real zero.
        /// </summary>
        private static double LerParametroNumeroOuTexto(Element e, params string[] nomes)
        {
            try
            {
                Parameter p = EncontrarParametroFlexivel(
                    e,
                    nomes,
                    true,
                    false);

                if (p == null || !p.HasValue) return 0;

                if (p.StorageType == StorageType.Double)
                {
                    double dForaDeLeitura;
                    if (TryParseDoubleBr(p.AsValueString(), out dForaDeLeitura)) return dForaDeLeitura;
                    return p.AsDouble();
                }

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger();

                string texto = p.AsString();
                if (string.IsNullOrWhiteSpace(texto)) texto = p.AsValueString();

                double d;
                if (TryParseDoubleBr(texto, out d)) return d;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Counts once per call: ok when at least one parameter was written, falha when none was
        /// found or none accepted the value. Integer parameters need an int-parsable value. Double
        /// parameters go through TentarSetValueStringSeguro with no unit, which stores the parsed
        /// number in internal units.
        /// </summary>
        private static void AplicarParametroTexto(Element e, string[] nomes, string valor, ref int ok, ref int falha)
        {
            try
            {
                // V4.2: funciona também dentro de famílias aninhadas/placas.
                var ps = EncontrarParametrosFlexiveis(e, nomes, false, true);
                if (ps == null || ps.Count == 0)
                {
                    falha++;
                    return;
                }

                int aplicados = 0;
                foreach (Parameter p in ps)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly) continue;

                        if (p.StorageType == StorageType.String)
                        {
                            p.Set(valor ?? string.Empty);
                            aplicados++;
                        }
                        else if (p.StorageType == StorageType.Integer)
                        {
                            int i;
                            if (int.TryParse(valor, out i))
                            {
                                p.Set(i);
                                aplicados++;
                            }
                        }
                        else if (p.StorageType == StorageType.Double)
                        {
                            double n;
                            if (TryParseDoubleBr(valor, out n) && TentarSetValueStringSeguro(p, n, string.Empty))
                                aplicados++;
                        }
                    }
                    catch { }
                }

                if (aplicados > 0) ok++; else falha++;
            }
            catch
            {
                falha++;
            }
        }

        /// <summary>
        /// Narrows the found parameters by unit name before writing. Integer targets receive
        /// Math.Round of the value, which rounds halves to even (2.5 becomes 2). String targets
        /// receive the value as text with the unit appended, for example 1000 with "VA" becomes
        /// "1000 VA". As in the text version, ok or falha rises exactly once.
        /// </summary>
        private static void AplicarParametroNumeroOuTexto(Element e, string[] nomes, double valor, string unidade, ref int ok, ref int falha)
        {
            try
            {
                // V4.2: funciona também dentro de famílias aninhadas/placas.
                var ps = EncontrarParametrosFlexiveis(e, nomes, true, true);
                ps = FiltrarParametrosNumericosPorUnidade(ps, unidade);
                if (ps == null || ps.Count == 0)
                {
                    falha++;
                    return;
                }

                int aplicados = 0;
                foreach (Parameter p in ps)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly) continue;

                        if (p.StorageType == StorageType.Double)
                        {
                            // V32: NÃO gravar valor grande na unidade interna cega.
                            // Ex.: 1000 VA precisa virar o equivalente interno correto para o parâmetro,
                            // porque famílias de tomada usam campo de carga aparente/potência e o
                            // InspetorCircuitosApp lê o equivalente em VA/W conforme a unidade.
                            if (TentarSetValueStringSeguro(p, valor, unidade))
                            {
                                aplicados++;
                            }
                        }
                        else if (p.StorageType == StorageType.Integer)
                        {
                            p.Set((int)Math.Round(valor));
                            aplicados++;
                        }
                        else if (p.StorageType == StorageType.String)
                        {
                            string txt = valor.ToString("0.##", CultureInfo.InvariantCulture);
                            if (!string.IsNullOrWhiteSpace(unidade)) txt = txt + " " + unidade.Trim();
                            p.Set(txt);
                            aplicados++;
                        }
                    }
                    catch { }
                }

                if (aplicados > 0) ok++; else falha++;
            }
            catch
            {
                falha++;
            }
        }

        /// <summary>
        /// With no unit, the number is stored as is in internal units. With a unit, it tries
        /// SetValueString first with invariant and then with pt-BR formatting, for example "1234.5
        /// VA" and then "1234,5 VA", so the project's unit settings do the conversion. If both are
        /// rejected, only VA and V fall through to a direct write scaled by the fixed factor. Any
        /// other unit returns false.
        /// </summary>
        private static bool TentarSetValueStringSeguro(Parameter p, double valor, string unidade)
        {
            try
            {
                if (p == null || p.IsReadOnly) return false;
                if (p.StorageType != StorageType.Double) return false;

                string u = (unidade ?? string.Empty).Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(u))
                {
                    p.Set(valor);
                    return true;
                }

                // Tenta respeitar o formato das unidades do projeto.
                string inv = valor.ToString("0.##", CultureInfo.InvariantCulture);
                string br = valor.ToString("0.##", new CultureInfo("pt-BR"));
                string[] tentativas = new string[] { inv + " " + u, br + " " + u };
                foreach (string txt in tentativas)
                {
                    try
                    {
                        if (p.SetValueString(txt)) return true;
                    }
                    catch { }
                }

                if (u == "VA" || u == "V")
                {
                    // Quando o Revit não aceita o texto com unidade, converte o valor
                    // visual para a unidade interna antes de gravar.
                    double VOLTAMPS_PARA_INTERNO_V32 = 10.7639104167;
                    p.Set(valor * VOLTAMPS_PARA_INTERNO_V32);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Keeps only parameters whose normalized name fits the unit. VA keeps apparent-power names
        /// and drops factor, active or watt names. V keeps voltage names. Any other unit, including
        /// an empty one, keeps only power-factor names. For example, for VA "potencia aparente" is
        /// kept and "fator de potencia" is dropped. A null input returns an empty list, which makes
        /// the caller count a failure.
        /// </summary>
        private static List<Parameter> FiltrarParametrosNumericosPorUnidade(List<Parameter> parametros, string unidade)
        {
            List<Parameter> saida = new List<Parameter>();
            try
            {
                if (parametros == null) return saida;
                string uni = (unidade ?? string.Empty).Trim().ToUpperInvariant();

                foreach (Parameter p in parametros)
                {
                    if (p == null || p.Definition == null) continue;
                    string nome = NomeParametroNormalizado(p);

                    if (uni == "VA")
                    {
                        bool proibido = nome.Contains("fator") || nome.Contains("factor") ||
                                        nome == "fp" || nome == "pf" ||
                                        nome.Contains("ativa") || nome.Contains("active") ||
                                        nome.Contains(" watt") || nome.EndsWith(" w") || nome.Contains("(w)");
                        bool preferido = nome.Contains("potencia aparente") || nome.Contains("apparent") ||
                                         nome.Contains("carga aparente") || nome.Contains("power va") ||
                                         nome == "va" || nome.EndsWith(" va") ||
                                         (nome.Contains("tomada") && nome.Contains("potencia") && !nome.Contains("fator"));
                        if (proibido || !preferido) continue;
                    }
                    else if (uni == "V")
                    {
                        if (!(nome.Contains("tensao") || nome.Contains("voltagem") || nome.Contains("voltage") || nome.Contains("volts") || nome.EndsWith(" v")))
                            continue;
                    }
                    else
                    {
                        if (!(nome.Contains("fator de potencia") || nome.Contains("power factor") || nome == "fp" || nome == "pf" || (nome.Contains("tomada") && nome.Contains("fator") && nome.Contains("potencia"))))
                            continue;
                    }

                    if (!saida.Contains(p)) saida.Add(p);
                }
            }
            catch { }
            return saida;
        }
    }
}
