/*
 * Reads the cable or wire types defined in a Revit project, picks or restores the cable type and
 * sizing values for each circuit, and saves the sizing results into Extensible Storage. On the
 * read side, LerTiposDisponiveis collects the types by reflection, and
 * AplicarTipoGravadoOuSugerido parses the tab-separated record stored on the circuit element and
 * copies its values into the CircuitoDimensionamentoItem; SugerirTipo is the fallback when no type
 * is stored. On the write side, GravarDimensionamentoAdotado opens one transaction and writes a
 * record on each circuit. When the grounding scheme is TN it works out the TN status once, then
 * writes a combined project snapshot and three module check records on ProjectInformation before
 * committing. Records are lines of tab-separated fields joined by newlines, and free text is
 * either stripped of separators or percent-encoded. Every write first compares its text with the
 * stored value and replaces the entity only when the text differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    internal static class BelravelTipoCaboProjetoService
    {
        /// <summary>
        /// Schema of the per-circuit record. ObterOuCriarSchema and LerDimensionamentoGravado both
        /// use it, so changing it makes existing records unreadable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61");
        /// <summary>
        /// Schema of the combined project snapshot stored on ProjectInformation.
        /// GravarSnapshotDimensionamentoProjeto creates it the first time it is needed.
        /// </summary>
        private static readonly Guid SchemaSnapshotProjetoGuid = new Guid("B4E1C63A-9A5A-4B2A-93D8-1D1C5B72F641");
        /// <summary>
        /// The single string field of the per-circuit schema, which holds the whole tab-separated
        /// record.
        /// </summary>
        private const string FieldName = "DadosTipoCabo";
        /// <summary>
        /// Header token at index 0 of every per-circuit record. LerDimensionamentoGravado rejects a
        /// record whose first token is different, ignoring case.
        /// </summary>
        private const string Meta = "BELRAVEL_CABO_V1";
        /// <summary>
        /// String field of the project snapshot schema, which holds all snapshot lines joined by
        /// newlines.
        /// </summary>
        private const string FieldSnapshotProjeto = "DadosDimensionamentoProjeto";
        /// <summary>
        /// First line of the project snapshot text. The circuit lines and module lines follow it.
        /// </summary>
        private const string MetaSnapshotProjeto = "BELRAVEL_DIM_PROJ_V2";
        /// <summary>
        /// The three check schemas for demand, DPS and grounding, each created on demand by
        /// GravarModuloCheck with the shared field CampoModuloCheck.
        /// </summary>
        private static readonly Guid SchemaDemandaCheckGuid = new Guid("0D6C0A92-4B93-4C8B-96F7-0A63F29AF101");
        private static readonly Guid SchemaDpsCheckGuid = new Guid("77A1B6EF-5FA5-4625-94C1-A6A3CB04D202");
        private static readonly Guid SchemaAterramentoCheckGuid = new Guid("C6C318DF-A0CC-4AE9-A6E9-9B00CA7C3303");
        /// <summary>
        /// Field name shared by all three check schemas. Each of those schemas holds this one
        /// string field.
        /// </summary>
        private const string CampoModuloCheck = "Dados";

        /// <summary>
        /// Returns a list that is never null and is empty when doc is null. CableType classes are
        /// tried first, and WireType classes only when no CableType was collected. The result is
        /// deduplicated by name ignoring case, keeping the first entry, and then sorted by name.
        /// </summary>
        public static List<BelravelTipoCaboProjetoItem> LerTiposDisponiveis(Document doc)
        {
            var lista = new List<BelravelTipoCaboProjetoItem>();
            if (doc == null) return lista;

            // The class is named as a string and resolved at run time, so an API assembly without
            // this class adds nothing instead of failing.
            AdicionarTiposPorNomeClasse(doc, "Autodesk.Revit.DB.Electrical.CableType", true, lista);
            // The fallback runs only when the CableType pass added no items, so the two sources
            // are never mixed in one list.
            if (lista.Count == 0)
                AdicionarTiposPorNomeClasse(doc, "Autodesk.Revit.DB.Electrical.WireType", false, lista);

            // For example, "Cabo A" and "cabo a" fall into one group and only the first one
            // collected is kept. Null names are grouped under the empty string.
            return lista
                .Where(x => x != null)
                .GroupBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adds one item for each element type of the named class. Any failure, such as a missing
        /// class or a collector error, leaves destino unchanged for that pass. Each element is
        /// wrapped in its own try, so one bad element does not stop the others.
        /// </summary>
        private static void AdicionarTiposPorNomeClasse(Document doc, string nomeClasse, bool cableTypeNovo, IList<BelravelTipoCaboProjetoItem> destino)
        {
            try
            {
                // The class is looked up in the assembly that defines Element. Passing false for
                // throwOnError makes an unknown name return null.
                var tipoClasse = typeof(Element).Assembly.GetType(nomeClasse, false);
                if (tipoClasse == null) return;

                // WhereElementIsElementType keeps only types and leaves out placed instances, so
                // each item stands for a type a circuit can use.
                var elementos = new FilteredElementCollector(doc)
                    .OfClass(tipoClasse)
                    .WhereElementIsElementType()
                    .ToElements()
                    .Where(x => x != null);

                foreach (var elemento in elementos)
                {
                    try
                    {
                        // The numeric id is stored next to the ElementId because the saved record
                        // and later matching use the numeric form.
                        long id = RevitCompatibility.ObterValorId(elemento.Id);
                        // A blank name becomes "Tipo ID 123" for id 123. Material, insulation and
                        // temperature are read by property name, so a class without those
                        // properties gives empty text or 0.
                        var item = new BelravelTipoCaboProjetoItem
                        {
                            TipoId = elemento.Id,
                            TipoId64 = id,
                            Nome = string.IsNullOrWhiteSpace(elemento.Name) ? "Tipo ID " + id.ToString(CultureInfo.InvariantCulture) : elemento.Name.Trim(),
                            Fonte = cableTypeNovo ? "CableType" : "WireType",
                            Material = LerPropriedadeTexto(elemento, "ConductorMaterial"),
                            Isolacao = LerPropriedadeTexto(elemento, "InsulationMaterial"),
                            TemperaturaC = LerPropriedadeNumero(elemento, "TemperatureRating"),
                            EhCableTypeNovo = cableTypeNovo
                        };
                        destino.Add(item);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The order of steps matters. It fills the available types, reads any stored record, and
        /// adopts the stored cable type or else a suggestion. It then resets the breaker to the
        /// suggested value, marked not manual, and only after that applies the stored overrides.
        /// Stored numbers of 0.0001 or less count as absent, so the item keeps its current value
        /// for them.
        /// </summary>
        public static void AplicarTipoGravadoOuSugerido(Document doc, CircuitoDimensionamentoItem item, IList<BelravelTipoCaboProjetoItem> tipos)
        {
            if (item == null) return;
            // A new collection is built on each call. Null tipos gives an empty collection instead
            // of null.
            item.TiposCaboDisponiveis = new System.Collections.ObjectModel.ObservableCollection<BelravelTipoCaboProjetoItem>(tipos ?? new List<BelravelTipoCaboProjetoItem>());

            // This is null when there is no record, the header is wrong, or reading throws.
            var gravado = LerDimensionamentoGravado(doc, item.CircuitoId, tipos);
            // The stored TipoCabo is null when neither its id nor its name matches a current type.
            // In that case the suggestion is used.
            item.TipoCaboAdotado = gravado != null && gravado.TipoCabo != null
                ? gravado.TipoCabo
                : SugerirTipo(item, tipos);
            // The reset comes first so that an item with no record ends up with the suggested
            // breaker, not flagged as manual.
            item.AplicarDisjuntorAdotadoGravado(item.DisjuntorSugeridoA, false);
            if (gravado != null)
            {
                // Unlike section, temperature and the limits, the stored breaker is passed on
                // without the greater-than-0.0001 check.
                item.AplicarDisjuntorAdotadoGravado(gravado.DisjuntorAdotadoA, gravado.DisjuntorAdotadoManual);
                if (gravado.SecaoAdotadaMm2 > 0.0001)
                    item.AplicarSecaoAdotadaGravada(gravado.SecaoAdotadaMm2, gravado.SecaoAdotadaManual);
                if (gravado.TemperaturaAmbienteC > 0.0001)
                    item.TemperaturaAmbienteC = gravado.TemperaturaAmbienteC;
                if (gravado.LimiteQuedaTrechoPercentual > 0.0001)
                    item.LimiteQuedaTrechoPercentual = gravado.LimiteQuedaTrechoPercentual;
                if (gravado.LimiteQuedaGlobalPercentual > 0.0001)
                    item.LimiteQuedaGlobalPercentual = gravado.LimiteQuedaGlobalPercentual;
                // When a record exists, the demand factor, power, rule and manual flag are always
                // applied, even if they are zero or empty.
                item.AplicarDemandaGravada(gravado.FatorDemandaAdotado, gravado.PotenciaDemandadaAdotadaVA, gravado.RegraDemandaSelecionada, gravado.DemandaManual);
                // This applies only to demand feeders and only to a positive stored count. The
                // reader gives 0 when that field is absent and clamps a present value to the range
                // 1 to 8.
                if (item.EhAlimentadorDemanda && gravado.CondutoresParalelosPorFase > 0)
                    item.CondutoresParalelosPorFase = gravado.CondutoresParalelosPorFase;
            }
        }

        /// <summary>
        /// Returns how many circuits were handled, counting both those rewritten and those already
        /// equal. Skipped or failing items are not counted, and a null doc or item list, or a
        /// missing schema, returns 0. All writes happen inside one transaction, so the document
        /// must allow a new transaction to start.
        /// </summary>
        public static int GravarDimensionamentoAdotado(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            if (doc == null || itens == null) return 0;

            // The schema is registered if it is not already present. A null schema or a missing
            // field aborts before any transaction opens.
            var schema = ObterOuCriarSchema();
            var field = schema?.GetField(FieldName);
            if (schema == null || field == null) return 0;

            int gravados = 0;
            int gravadosNovos = 0;
            int jaIguais = 0;
            // One transaction covers the per-circuit entities and both kinds of project snapshot,
            // so they are committed together.
            using (var trans = new Transaction(doc, "BELRAVEL - Gravar dimensionamento dos circuitos"))
            {
                trans.Start();

                foreach (var item in itens)
                {
                    try
                    {
                        // An item is skipped when it is null, has no valid circuit id, or has no
                        // adopted cable type, because the record needs a type.
                        if (item == null || item.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId || item.TipoCaboAdotado == null)
                            continue;

                        var circuito = doc.GetElement(item.CircuitoId);
                        if (circuito == null) continue;

                        var tipo = item.TipoCaboAdotado;
                        // The field positions form the contract with LerDimensionamentoGravado.
                        // Index 1 is the type id, 2 the name, 7 the adopted breaker, 8 the adopted
                        // section, 9 the ambient temperature, 10 to 13 the demand values, 15 the
                        // suggested breaker, 17 the final suggested section, 27 and 28 the drop
                        // limits, 29 the parallel conductors, and 30 and 31 the manual flags. New
                        // fields must be added at the end.
                        var campos = new[]
                        {
                            Meta,
                            tipo.TipoId64.ToString(CultureInfo.InvariantCulture),
                            LimparCampo(tipo.Nome),
                            LimparCampo(tipo.Fonte),
                            LimparCampo(tipo.Material),
                            LimparCampo(tipo.Isolacao),
                            tipo.TemperaturaC.ToString("0.###", CultureInfo.InvariantCulture),
                            item.DisjuntorAdotadoA.ToString("0.###", CultureInfo.InvariantCulture),
                            item.SecaoAdotadaMm2.ToString("0.###", CultureInfo.InvariantCulture),
                            item.TemperaturaAmbienteC.ToString("0.###", CultureInfo.InvariantCulture),
                            item.FatorDemandaAdotado.ToString("0.####", CultureInfo.InvariantCulture),
                            item.PotenciaDemandadaAdotadaVA.ToString("0.###", CultureInfo.InvariantCulture),
                            LimparCampo(item.RegraDemandaSelecionada),
                            item.DemandaManual ? "1" : "0",
                            item.CorrenteA.ToString("0.###", CultureInfo.InvariantCulture),
                            item.DisjuntorSugeridoA.ToString("0.###", CultureInfo.InvariantCulture),
                            item.SecaoSugeridaMm2.ToString("0.###", CultureInfo.InvariantCulture),
                            item.SecaoFinalSugeridaMm2.ToString("0.###", CultureInfo.InvariantCulture),
                            LimparCampo(item.StatusDimensionamento),
                            LimparCampo(item.TipoCircuito),
                            LimparCampo(item.Painel),
                            LimparCampo(item.Numero),
                            LimparCampo(item.Nome),
                            item.TensaoV.ToString("0.###", CultureInfo.InvariantCulture),
                            item.Polos.ToString(CultureInfo.InvariantCulture),
                            item.QuedaTensaoPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                            item.QuedaAcumuladaPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                            item.LimiteQuedaTrechoPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                            item.LimiteQuedaGlobalPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                            item.CondutoresParalelosPorFase.ToString(CultureInfo.InvariantCulture),
                            item.SecaoAdotadaManual ? "1" : "0",
                            item.DisjuntorAdotadoManual ? "1" : "0"
                        };
                        // This join is what LerDimensionamentoGravado splits. LimparCampo has
                        // already replaced tabs and line breaks inside the text fields with
                        // spaces, so the field positions stay aligned.
                        var valor = string.Join("\t", campos);

                        // When the stored text is byte-for-byte the same, SetEntity is skipped and
                        // the circuit is not modified. If reading the old entity throws, the code
                        // assumes a write is needed.
                        bool precisaGravar = true;
                        try
                        {
                            var existente = circuito.GetEntity(schema);
                            if (existente.IsValid())
                            {
                                var atual = existente.Get<string>(field) ?? string.Empty;
                                precisaGravar = !string.Equals(atual, valor ?? string.Empty, StringComparison.Ordinal);
                            }
                        }
                        catch { precisaGravar = true; }

                        if (precisaGravar)
                        {
                            var entity = new Entity(schema);
                            entity.Set(field, valor);
                            circuito.SetEntity(entity);
                            gravadosNovos++;
                        }
                        else
                        {
                            jaIguais++;
                        }
                        // This counts both fresh writes and unchanged records, so the return value
                        // is the number of circuits that passed validation.
                        gravados++;
                    }
                    catch { }
                }

                // The TN status is worked out at most once here and passed to both snapshot
                // writers, so the chain of short-circuit and grounding calculations does not run
                // twice. It stays null when the first grounding record is not a TN scheme or when
                // the calculation throws, and then each writer works it out itself if it needs it.
                string statusTnPrecalculado = null;
                string detalheTnPrecalculado = null;
                try
                {
                    // Only the first grounding record is checked. The scheme counts as TN when its
                    // trimmed text starts with "TN", ignoring case.
                    var aterramentoAtual = BelravelAterramentoService.Ler(doc).FirstOrDefault();
                    if (aterramentoAtual != null &&
                        !string.IsNullOrWhiteSpace(aterramentoAtual.Esquema) &&
                        aterramentoAtual.Esquema.Trim().StartsWith("TN", StringComparison.OrdinalIgnoreCase))
                    {
                        statusTnPrecalculado = AvaliarStatusTnConsolidado(doc, itens, out detalheTnPrecalculado);
                    }
                }
                catch
                {
                    statusTnPrecalculado = null;
                    detalheTnPrecalculado = null;
                }

                // Both snapshot writers change ProjectInformation, so they run before Commit,
                // inside the same transaction.
                GravarSnapshotDimensionamentoProjeto(doc, itens, statusTnPrecalculado, detalheTnPrecalculado);
                GravarSnapshotsModularesIndependentes(doc, itens, statusTnPrecalculado, detalheTnPrecalculado);
                trans.Commit();
            }

            return gravados;
        }

        /// <summary>
        /// Returns null on any failure. That covers a missing schema, no entity on the circuit,
        /// empty text, fewer than 4 fields, a wrong header, or an exception. Missing trailing
        /// fields take defaults, so shorter records made before later fields existed still load.
        /// </summary>
        private static BelravelDimensionamentoGravado LerDimensionamentoGravado(
            Document doc,
            ElementId circuitoId,
            IList<BelravelTipoCaboProjetoItem> tipos)
        {
            try
            {
                if (doc == null || circuitoId == null || circuitoId == ElementId.InvalidElementId) return null;

                // Lookup only finds a schema and does not create one, so reading never registers a
                // new schema.
                var schema = Schema.Lookup(SchemaGuid);
                var field = schema?.GetField(FieldName);
                if (schema == null || field == null) return null;

                var circuito = doc.GetElement(circuitoId);
                if (circuito == null) return null;

                var entity = circuito.GetEntity(schema);
                if (!entity.IsValid()) return null;

                var valor = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(valor)) return null;

                var partes = valor.Split('\t');
                // Fewer than 4 fields or a different header token means the text is not treated as
                // a record at all.
                if (partes.Length < 4 || !string.Equals(partes[0], Meta, StringComparison.OrdinalIgnoreCase))
                    return null;

                // If parsing fails, id is left at 0, and the id > 0 condition in the next line
                // stops 0 from matching any type.
                long.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id);
                // The type is matched by numeric id first. If that fails, it is matched by name
                // ignoring case, so a type recreated with a new id but the same name is still
                // found.
                var tipo = (tipos ?? new List<BelravelTipoCaboProjetoItem>()).FirstOrDefault(x => x != null && x.TipoId64 == id && id > 0);
                if (tipo == null)
                {
                    string nome = partes.Length > 2 ? partes[2] : string.Empty;
                    tipo = (tipos ?? new List<BelravelTipoCaboProjetoItem>()).FirstOrDefault(x => x != null && string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase));
                }

                // Every number defaults to 0 when its field is missing or cannot be parsed. The
                // caller treats 0 as absent.
                double disjuntor = 0, secao = 0, temperatura = 0, fator = 0, potencia = 0, limiteTrecho = 0, limiteGlobal = 0, secaoSugerida = 0, disjuntorSugerido = 0;
                // demandaManual defaults to true, which is what records with 13 or fewer fields
                // get. The other two flags default to false.
                bool demandaManual = true, secaoManual = false, disjuntorManual = false;
                string regraDemanda = string.Empty;
                int condutoresParalelos = 0;
                if (partes.Length > 7) double.TryParse(partes[7], NumberStyles.Float, CultureInfo.InvariantCulture, out disjuntor);
                if (partes.Length > 8) double.TryParse(partes[8], NumberStyles.Float, CultureInfo.InvariantCulture, out secao);
                if (partes.Length > 9) double.TryParse(partes[9], NumberStyles.Float, CultureInfo.InvariantCulture, out temperatura);
                if (partes.Length > 10) double.TryParse(partes[10], NumberStyles.Float, CultureInfo.InvariantCulture, out fator);
                if (partes.Length > 11) double.TryParse(partes[11], NumberStyles.Float, CultureInfo.InvariantCulture, out potencia);
                if (partes.Length > 12) regraDemanda = partes[12] ?? string.Empty;
                // A flag is true for "1" or "true", ignoring case. Any other text gives false.
                if (partes.Length > 13) demandaManual = string.Equals(partes[13], "1", StringComparison.OrdinalIgnoreCase) || string.Equals(partes[13], "true", StringComparison.OrdinalIgnoreCase);
                else demandaManual = true;
                if (partes.Length > 15) double.TryParse(partes[15], NumberStyles.Float, CultureInfo.InvariantCulture, out disjuntorSugerido);
                // Index 17 holds the final suggested section, not the one at index 16. It is used
                // only to infer the section manual flag for older records.
                if (partes.Length > 17) double.TryParse(partes[17], NumberStyles.Float, CultureInfo.InvariantCulture, out secaoSugerida);
                if (partes.Length > 27) double.TryParse(partes[27], NumberStyles.Float, CultureInfo.InvariantCulture, out limiteTrecho);
                if (partes.Length > 28) double.TryParse(partes[28], NumberStyles.Float, CultureInfo.InvariantCulture, out limiteGlobal);
                if (partes.Length > 29)
                {
                    int.TryParse(partes[29], NumberStyles.Integer, CultureInfo.InvariantCulture, out condutoresParalelos);
                    // The count is clamped to the range 1 to 8. Text of "0" or text that cannot be
                    // parsed becomes 1, and "12" becomes 8.
                    condutoresParalelos = Math.Max(1, Math.Min(8, condutoresParalelos));
                }
                // When index 30 is absent, the flag is inferred. Adopted 6 against suggested 4
                // counts as manual, while 6 against 6 does not. If either value is 0, the flag
                // stays false.
                if (partes.Length > 30)
                    secaoManual = string.Equals(partes[30], "1", StringComparison.OrdinalIgnoreCase) || string.Equals(partes[30], "true", StringComparison.OrdinalIgnoreCase);
                else if (secao > 0.0001 && secaoSugerida > 0.0001)
                    secaoManual = Math.Abs(secao - secaoSugerida) > 0.0001;
                // The breaker flag follows the same rule with index 31. For example, adopted 32 A
                // against suggested 25 A counts as manual.
                if (partes.Length > 31)
                    disjuntorManual = string.Equals(partes[31], "1", StringComparison.OrdinalIgnoreCase) || string.Equals(partes[31], "true", StringComparison.OrdinalIgnoreCase);
                else if (disjuntor > 0.0001 && disjuntorSugerido > 0.0001)
                    disjuntorManual = Math.Abs(disjuntor - disjuntorSugerido) > 0.0001;

                // TipoCabo may be null here. AplicarTipoGravadoOuSugerido then falls back to
                // SugerirTipo.
                return new BelravelDimensionamentoGravado
                {
                    TipoCabo = tipo,
                    DisjuntorAdotadoA = disjuntor,
                    DisjuntorAdotadoManual = disjuntorManual,
                    SecaoAdotadaMm2 = secao,
                    SecaoAdotadaManual = secaoManual,
                    TemperaturaAmbienteC = temperatura,
                    LimiteQuedaTrechoPercentual = limiteTrecho,
                    LimiteQuedaGlobalPercentual = limiteGlobal,
                    FatorDemandaAdotado = fator,
                    PotenciaDemandadaAdotadaVA = potencia,
                    RegraDemandaSelecionada = regraDemanda,
                    DemandaManual = demandaManual,
                    CondutoresParalelosPorFase = condutoresParalelos
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null only when there are no non-null types. Otherwise it always returns one of
        /// the given types, with the first in list order as the last fallback. With the list from
        /// LerTiposDisponiveis, that first type is the alphabetically first one.
        /// </summary>
        private static BelravelTipoCaboProjetoItem SugerirTipo(CircuitoDimensionamentoItem item, IList<BelravelTipoCaboProjetoItem> tipos)
        {
            var lista = (tipos ?? new List<BelravelTipoCaboProjetoItem>()).Where(x => x != null).ToList();
            if (lista.Count == 0) return null;

            // Regra inicial conservadora: alimentadores tendem a XLPE/EPR 0,6/1 kV;
            // circuitos terminais tendem a 450/750 V PVC, quando existir nos tipos do projeto.
            if (string.Equals(item?.TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase))
            {
                // The name and insulation are joined with a space, so a term in either one counts.
                // Plain substrings such as "90" match those digits anywhere in the text, and the
                // first match in list order wins.
                var xlpe = lista.FirstOrDefault(x => ContemAlgum(x.Nome + " " + x.Isolacao, "0,6/1", "0.6/1", "XLPE", "HEPR", "EPR", "90"));
                if (xlpe != null) return xlpe;
            }
            // Every circuit that is not a feeder, and every feeder with no feeder-term match,
            // comes here. The same first-match rule applies.
            var pvc = lista.FirstOrDefault(x => ContemAlgum(x.Nome + " " + x.Isolacao, "450/750", "PVC", "70"));
            return pvc ?? lista.First();
        }

        /// <summary>
        /// Matching ignores case because both sides are upper-cased. Null valor is treated as
        /// empty, and blank terms are ignored. For example, "Cabo xlpe 0,6/1kV" with the term
        /// "XLPE" returns true.
        /// </summary>
        private static bool ContemAlgum(string valor, params string[] termos)
        {
            string s = (valor ?? string.Empty).ToUpperInvariant();
            return (termos ?? new string[0]).Any(t => !string.IsNullOrWhiteSpace(t) && s.Contains(t.ToUpperInvariant()));
        }

        /// <summary>
        /// Builds a single newline-separated text on ProjectInformation. It holds the header, one
        /// line per circuit, DEMANDA lines for demand feeders, DPS lines for panels, and at most
        /// one ATERRAMENTO line. Each module has its own try, so a failure in one keeps the lines
        /// already added. The text is written at three points, each replacing the previous one.
        /// </summary>
        private static void GravarSnapshotDimensionamentoProjeto(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> itens,
            string statusTnPrecalculado = null,
            string detalheTnPrecalculado = null)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null || itens == null) return;

                // The schema is created with one public string field if it is not registered. A
                // field that cannot be found ends the method before anything is written.
                var schema = Schema.Lookup(SchemaSnapshotProjetoGuid);
                if (schema == null)
                {
                    var builder = new SchemaBuilder(SchemaSnapshotProjetoGuid);
                    builder.SetSchemaName("BELRAVEL_Dimensionamento_Projeto");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField(FieldSnapshotProjeto, typeof(string));
                    schema = builder.Finish();
                }

                var field = schema.GetField(FieldSnapshotProjeto);
                if (field == null) return;

                var linhas = new List<string>();
                linhas.Add(MetaSnapshotProjeto);

                // Circuit lines start with the numeric circuit id. Module lines start with a fixed
                // tag, and that first column tells the two kinds apart.
                foreach (var item in itens.Where(x => x != null))
                {
                    var campos = new[]
                    {
                        RevitCompatibility.ObterValorId(item.CircuitoId).ToString(CultureInfo.InvariantCulture),
                        CodificarSnapshot(item.TipoCircuito),
                        CodificarSnapshot(item.Painel),
                        CodificarSnapshot(item.Numero),
                        CodificarSnapshot(item.Nome),
                        item.CorrenteA.ToString("0.###", CultureInfo.InvariantCulture),
                        item.DisjuntorSugeridoA.ToString("0.###", CultureInfo.InvariantCulture),
                        item.DisjuntorAdotadoA.ToString("0.###", CultureInfo.InvariantCulture),
                        item.SecaoFinalSugeridaMm2.ToString("0.###", CultureInfo.InvariantCulture),
                        item.SecaoAdotadaMm2.ToString("0.###", CultureInfo.InvariantCulture),
                        CodificarSnapshot(item.StatusDimensionamento),
                        item.QuedaTensaoPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                        item.QuedaAcumuladaPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                        item.LimiteQuedaTrechoPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                        item.LimiteQuedaGlobalPercentual.ToString("0.####", CultureInfo.InvariantCulture),
                        item.TensaoV.ToString("0.###", CultureInfo.InvariantCulture),
                        item.Polos.ToString(CultureInfo.InvariantCulture)
                    };
                    var linha = string.Join("\t", campos);
                    linhas.Add(linha);
                }

                // The first write holds the header and circuit lines only. The later writes
                // replace it with longer text as the modules add lines.
                GravarTextoSnapshotProjeto(doc, schema, field, linhas);

                // Módulo independente: demanda dos alimentadores.
                try
                {
                    // Only demand feeders get a DEMANDA line. A failure on one feeder drops that
                    // line and continues with the rest.
                    foreach (var dem in itens.Where(x => x != null && x.EhAlimentadorDemanda))
                    {
                        try
                        {
                            var campos = new[]
                            {
                                "DEMANDA",
                                CodificarSnapshot(dem.Painel),
                                CodificarSnapshot(dem.Numero),
                                dem.PotenciaInstaladaJusanteVA.ToString("0.###", CultureInfo.InvariantCulture),
                                dem.PotenciaDemandadaSugeridaVA.ToString("0.###", CultureInfo.InvariantCulture),
                                dem.PotenciaDemandadaAdotadaVA.ToString("0.###", CultureInfo.InvariantCulture),
                                dem.FatorDemandaSugerido.ToString("0.######", CultureInfo.InvariantCulture),
                                dem.FatorDemandaAdotado.ToString("0.######", CultureInfo.InvariantCulture),
                                CodificarSnapshot(dem.RegraDemandaSelecionada),
                                CodificarSnapshot(dem.OrigemDemanda),
                                dem.DemandaManual ? "1" : "0"
                            };
                            linhas.Add(string.Join("\t", campos));
                        }
                        catch { }
                    }
                    // The second write adds the demand lines. Unchanged text would be skipped by
                    // the compare in GravarTextoSnapshotProjeto.
                    GravarTextoSnapshotProjeto(doc, schema, field, linhas);
                }
                catch { }

                // Módulo independente: DPS/proteção dos painéis.
                try
                {
                    // The DPS list and the grounding data from the two-argument Ler are passed to
                    // AplicarIdrDpsCompativeis before any DPS field is serialized below.
                    var dpsLista = BelravelProtecaoDpsService.Ler(doc, itens);
                    var terraMod = BelravelAterramentoService.Ler(doc, itens);
                    BelravelDispositivoCatalogoService.AplicarIdrDpsCompativeis(doc, dpsLista, itens, terraMod);
                    foreach (var dps in dpsLista.Where(x => x != null))
                    {
                        var campos = new[]
                        {
                            "DPS",
                            CodificarSnapshot(dps.Painel),
                            dps.UsarDps ? "1" : "0",
                            CodificarSnapshot(dps.Tipo),
                            dps.UcV.ToString("0.###", CultureInfo.InvariantCulture),
                            dps.InKa.ToString("0.###", CultureInfo.InvariantCulture),
                            dps.ImaxKa.ToString("0.###", CultureInfo.InvariantCulture),
                            CodificarSnapshot(dps.FabricanteDpsCatalogo),
                            CodificarSnapshot(dps.LinhaDpsCatalogo),
                            CodificarSnapshot(dps.ModeloDpsCatalogo),
                            dps.UpDpsCatalogoV.ToString("0.###", CultureInfo.InvariantCulture),
                            dps.ProtecaoRetaguardaMaxCatalogoA.ToString("0.###", CultureInfo.InvariantCulture),
                            CodificarSnapshot(dps.StatusCompatibilidadeDps),
                            CodificarSnapshot(dps.ResultadoCoordenacaoDps),
                            dps.UsarIdrPrincipal ? "1" : "0",
                            dps.CorrenteIdrPrincipalA.ToString("0.###", CultureInfo.InvariantCulture),
                            dps.SensibilidadeIdrPrincipalMa.ToString("0.###", CultureInfo.InvariantCulture),
                            CodificarSnapshot(dps.StatusCompatibilidadeIdr)
                        };
                        linhas.Add(string.Join("\t", campos));
                    }
                }
                catch { }

                // Módulo independente: aterramento/contatos indiretos.
                try
                {
                    // Only the first record from the single-argument Ler is used, so at most one
                    // ATERRAMENTO line is written.
                    var terra = BelravelAterramentoService.Ler(doc).FirstOrDefault();
                    if (terra != null)
                    {
                        // The scheme is trimmed and upper-cased, so " tn-c-s" compares as
                        // "TN-C-S".
                        string esquema = (terra.Esquema ?? string.Empty).Trim().ToUpperInvariant();
                        string status;
                        if (esquema == "TT")
                        {
                            // The TT checks run in order: non-feeder circuits without an IDR
                            // configured or in use, then RA entered, then a valid IΔn, then UL. RA
                            // in ohms times IΔn in mA over 1000 gives volts. For example, 100 Ω ×
                            // 30 mA gives 3 V, which conforms against UL = 50 V.
                            var ttSemIdr = itens.Where(x => x != null && !x.EhAlimentadorDemanda && (!x.IdrConfigurado || !x.UsaIdr)).ToList();
                            double consultivo = terra.RaOhm * terra.IdrMa / 1000.0;
                            status = ttSemIdr.Count > 0
                                ? "NÃO CONFORME — esquema TT com circuitos sem IDR configurado"
                                : !terra.RaInformado
                                    ? "PENDENTE — informar/confirmar resistência do eletrodo RA"
                                    : terra.IdrMa <= 0
                                        ? "NÃO CONFORME — TT sem sensibilidade de IDR válida"
                                        : terra.UlV <= 0
                                            ? "PENDENTE — informar UL"
                                            : consultivo <= terra.UlV + 0.0001
                                                ? "CONFORME — RA x IΔn <= UL e circuitos com IDR configurado"
                                                : "NÃO CONFORME — RA x IΔn > UL";
                        }
                        else if (esquema.StartsWith("TN"))
                        {
                            // The precomputed TN status is reused when present. Otherwise it is
                            // worked out here, and its detail text is not written to this
                            // snapshot.
                            if (!string.IsNullOrWhiteSpace(statusTnPrecalculado))
                            {
                                status = statusTnPrecalculado;
                            }
                            else
                            {
                                string detalheConsolidado;
                                status = AvaliarStatusTnConsolidado(doc, itens, out detalheConsolidado);
                            }
                        }
                        else if (esquema == "IT")
                            status = "ANÁLISE ESPECÍFICA NECESSÁRIA — esquema IT";
                        else
                            status = "NÃO CONFORME — esquema não definido/reconhecido";

                        // The status text is percent-encoded like the other text fields, so the
                        // dash and accented letters survive as escape sequences.
                        var campos = new[]
                        {
                            "ATERRAMENTO",
                            CodificarSnapshot(terra.Esquema),
                            terra.U0V.ToString("0.###", CultureInfo.InvariantCulture),
                            terra.RaOhm.ToString("0.######", CultureInfo.InvariantCulture),
                            terra.IdrMa.ToString("0.###", CultureInfo.InvariantCulture),
                            terra.UlV.ToString("0.###", CultureInfo.InvariantCulture),
                            CodificarSnapshot(status),
                            CodificarSnapshot(terra.PontoSeparacaoPen),
                            CodificarSnapshot(terra.EntradaCondutoresTexto),
                            CodificarSnapshot(terra.SaidaCondutoresTexto),
                            CodificarSnapshot(terra.StatusTopologia)
                        };
                        linhas.Add(string.Join("\t", campos));
                    }
                }
                catch { }

                // The final write holds every line gathered so far, including lines from modules
                // that failed partway.
                GravarTextoSnapshotProjeto(doc, schema, field, linhas);
            }
            catch { }
        }


        /// <summary>
        /// Never throws. An exception becomes a VERIFICAR status with the message in the detail
        /// text. The steps run in order: DPS list, then the short-circuit source, panel
        /// short-circuit levels, feeder and terminal results, and the grounding record.
        /// Verification is applied and summarized, and the outcome is checked as non-conforming
        /// first, then pending, then conforming. Each status starts with CONFORME, NÃO CONFORME or
        /// VERIFICAR.
        /// </summary>
        private static string AvaliarStatusTnConsolidado(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> itens,
            out string detalhe)
        {
            detalhe = string.Empty;
            try
            {
                var lista = (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
                // A null doc or no non-null items gives a VERIFICAR status before any calculation
                // runs.
                if (doc == null || lista.Count == 0)
                {
                    detalhe = "Não há dados suficientes para recalcular os laços TN.";
                    return "VERIFICAR — nenhum laço TN calculado";
                }

                var dpsLista = BelravelProtecaoDpsService.Ler(doc, lista);
                var fonteLida = BelravelFonteCurtoService.Ler(doc, dpsLista, lista);
                // The first source with both a positive initial Icc and a positive equivalent
                // impedance is used. Without one, the calculation stops with a pending status.
                var fonte = fonteLida.FirstOrDefault(x => x != null && x.IccInicialKa > 0 && x.ImpedanciaEquivalenteOhm > 0);
                if (fonte == null)
                {
                    detalhe = "Fonte de curto-circuito não configurada ou incompleta.";
                    return "VERIFICAR — fonte de curto-circuito pendente";
                }

                var curtoPaineis = BelravelCurtoPainelService.Calcular(doc, dpsLista, lista, fonte);
                var alimentadores = BelravelCurtoCircuitoService.CalcularAlimentadores(doc, lista, curtoPaineis, null);
                var terminais = BelravelCurtoCircuitoService.Calcular(doc, lista, curtoPaineis, null);
                // The grounding record is checked only after the short-circuit results are
                // computed. A missing or non-TN scheme then returns VERIFICAR.
                var aterramento = BelravelAterramentoService.Ler(doc).FirstOrDefault();

                if (aterramento == null ||
                    string.IsNullOrWhiteSpace(aterramento.Esquema) ||
                    !aterramento.Esquema.Trim().StartsWith("TN", StringComparison.OrdinalIgnoreCase))
                {
                    detalhe = "O esquema de aterramento TN não está configurado.";
                    return "VERIFICAR — esquema TN não configurado";
                }

                // The checks below read counters from the grounding record, so these two calls
                // must run before them.
                BelravelAterramentoService.AplicarVerificacaoAterramento(alimentadores.Concat(terminais), lista, aterramento, dpsLista);
                BelravelAterramentoService.AtualizarResumoAterramento(aterramento, alimentadores, terminais);

                if (aterramento.NaoConformes > 0)
                {
                    // Names use the circuit, or the panel when the circuit is blank, are distinct
                    // ignoring case, and are capped at 12. For example, a count of 3 with names
                    // "C1", "c1" and "QD2" gives "3 laço(s) TN não conforme(s): C1, QD2".
                    var itensNaoConformes = alimentadores.Concat(terminais)
                        .Where(x => x != null &&
                            ((x.ResultadoTn ?? string.Empty).StartsWith("Não conforme", StringComparison.OrdinalIgnoreCase) ||
                             (x.ResultadoTempoDesligamento ?? string.Empty).StartsWith("Não conforme", StringComparison.OrdinalIgnoreCase)))
                        .Select(x => string.IsNullOrWhiteSpace(x.Circuito) ? x.Painel : x.Circuito)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(12)
                        .ToList();
                    detalhe = aterramento.NaoConformes.ToString(CultureInfo.InvariantCulture) + " laço(s) TN não conforme(s)" +
                        (itensNaoConformes.Count > 0 ? ": " + string.Join(", ", itensNaoConformes) : ".");
                    return "NÃO CONFORME — existem laços TN com corrente mínima confirmada insuficiente para a proteção";
                }

                if (aterramento.Pendentes > 0)
                {
                    // This is reached only when nothing is non-conforming. It lists every result
                    // whose TN outcome does not start with "Conforme", again capped at 12 distinct
                    // names.
                    var pendentes = alimentadores.Concat(terminais)
                        .Where(x => x != null && !(x.ResultadoTn ?? string.Empty).StartsWith("Conforme", StringComparison.OrdinalIgnoreCase))
                        .Select(x => string.IsNullOrWhiteSpace(x.Circuito) ? x.Painel : x.Circuito)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(12)
                        .ToList();
                    detalhe = aterramento.Pendentes.ToString(CultureInfo.InvariantCulture) + " laço(s) TN com dados pendentes" +
                        (pendentes.Count > 0 ? ": " + string.Join(", ", pendentes) : ".");
                    return "VERIFICAR — existem laços TN com dados insuficientes";
                }

                // The total is conforming feeders plus conforming circuits. The same number fills
                // both counts in the text, so 5 + 12 reads "conformes em 17 de 17".
                int total = aterramento.AlimentadoresConformes + aterramento.CircuitosConformes;
                detalhe = "Laços TN conformes em " + total.ToString(CultureInfo.InvariantCulture) +
                    " de " + total.ToString(CultureInfo.InvariantCulture) + " circuitos/alimentadores. " +
                    "Resultado baseado nos dados calculados; continuidade física do PE/PEN e ponto de separação do TN-C-S não são verificados automaticamente no modelo.";
                return "CONFORME — laços TN verificados";
            }
            catch (Exception ex)
            {
                detalhe = "Falha ao consolidar os laços TN: " + ex.Message;
                return "VERIFICAR — falha na consolidação dos laços TN";
            }
        }

        /// <summary>
        /// Joins the lines with "\n" and returns without writing when the stored text is identical.
        /// If reading the current entity throws, it writes anyway. SetEntity changes the document,
        /// so it must run inside an open transaction.
        /// </summary>
        private static void GravarTextoSnapshotProjeto(Document doc, Schema schema, Field field, List<string> linhas)
        {
            if (doc == null || doc.ProjectInformation == null || schema == null || field == null || linhas == null) return;
            string valor = string.Join("\n", linhas);

            Entity atual;
            try
            {
                atual = doc.ProjectInformation.GetEntity(schema);
                if (atual.IsValid())
                {
                    string atualValor = atual.Get<string>(field) ?? string.Empty;
                    if (string.Equals(atualValor, valor ?? string.Empty, StringComparison.Ordinal)) return;
                }
            }
            catch { }

            atual = new Entity(schema);
            atual.Set(field, valor);
            doc.ProjectInformation.SetEntity(atual);
        }

        /// <summary>
        /// Writes three separate entities on ProjectInformation for demand, DPS and grounding, each
        /// with its own schema and header line. Each is in its own try, so a failure in one does
        /// not block the others. Unlike the combined snapshot, the lines carry no tag column,
        /// because the header identifies the module.
        /// </summary>
        private static void GravarSnapshotsModularesIndependentes(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> itens,
            string statusTnPrecalculado = null,
            string detalheTnPrecalculado = null)
        {
            if (doc == null || doc.ProjectInformation == null || itens == null) return;
            var lista = itens.Where(x => x != null).ToList();

            try
            {
                var linhas = new List<string> { "BELRAVEL_DEMANDA_CHECK_V1" };
                // Demand lines have the same fields as the DEMANDA lines in the combined snapshot,
                // without the tag.
                foreach (var dem in lista.Where(x => x.EhAlimentadorDemanda))
                {
                    var campos = new[]
                    {
                        CodificarSnapshot(dem.Painel),
                        CodificarSnapshot(dem.Numero),
                        dem.PotenciaInstaladaJusanteVA.ToString("0.###", CultureInfo.InvariantCulture),
                        dem.PotenciaDemandadaSugeridaVA.ToString("0.###", CultureInfo.InvariantCulture),
                        dem.PotenciaDemandadaAdotadaVA.ToString("0.###", CultureInfo.InvariantCulture),
                        dem.FatorDemandaSugerido.ToString("0.######", CultureInfo.InvariantCulture),
                        dem.FatorDemandaAdotado.ToString("0.######", CultureInfo.InvariantCulture),
                        CodificarSnapshot(dem.RegraDemandaSelecionada),
                        CodificarSnapshot(dem.OrigemDemanda),
                        dem.DemandaManual ? "1" : "0"
                    };
                    linhas.Add(string.Join("\t", campos));
                }
                GravarModuloCheck(doc, SchemaDemandaCheckGuid, "BELRAVEL_Demanda_Check", linhas);
            }
            catch { }

            try
            {
                var linhas = new List<string> { "BELRAVEL_DPS_CHECK_V1" };
                // The DPS list is read again here and AplicarIdrDpsCompativeis runs again, so this
                // module does not depend on what the combined snapshot computed.
                var dpsLista = BelravelProtecaoDpsService.Ler(doc, lista);
                var terraDps = BelravelAterramentoService.Ler(doc, lista);
                BelravelDispositivoCatalogoService.AplicarIdrDpsCompativeis(doc, dpsLista, lista, terraDps);
                var dpsCatalogo = BelravelDispositivoCatalogoService.Ler(doc)
                    .Where(x => x != null && string.Equals(x.Categoria, "DPS", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var dps in dpsLista.Where(x => x != null))
                {
                    // The catalog item is matched by model, trimmed and ignoring case. A blank
                    // model on the DPS never matches.
                    var itemCatalogo = dpsCatalogo.FirstOrDefault(x => !string.IsNullOrWhiteSpace(dps.ModeloDpsCatalogo) &&
                        string.Equals((x.Modelo ?? "").Trim(), (dps.ModeloDpsCatalogo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    // Uc comes from the catalog when matched, otherwise from the DPS. In has a
                    // floor of 20 and Imax a floor of 40, so a catalog In of 12.5 becomes 20, and
                    // no match gives 20 and 40.
                    double uc = itemCatalogo != null ? itemCatalogo.UcV : dps.UcV;
                    double inCatalogo = Math.Max(20.0, itemCatalogo != null ? itemCatalogo.InKa : 0.0);
                    double imaxCatalogo = Math.Max(40.0, itemCatalogo != null ? itemCatalogo.ImaxKa : 0.0);
                    // The type class comes from the catalog item when matched, otherwise from the
                    // required DPS type.
                    string tipoDps = itemCatalogo != null ? itemCatalogo.TipoClasse : dps.TipoDpsRequerido;
                    var campos = new[]
                    {
                        CodificarSnapshot(dps.Painel),
                        dps.UsarDps ? "1" : "0",
                        CodificarSnapshot(dps.Tipo),
                        dps.UcV.ToString("0.###", CultureInfo.InvariantCulture),
                        dps.InKa.ToString("0.###", CultureInfo.InvariantCulture),
                        dps.ImaxKa.ToString("0.###", CultureInfo.InvariantCulture),
                        CodificarSnapshot(tipoDps),
                        uc.ToString("0.###", CultureInfo.InvariantCulture),
                        inCatalogo.ToString("0.###", CultureInfo.InvariantCulture),
                        imaxCatalogo.ToString("0.###", CultureInfo.InvariantCulture),
                        CodificarSnapshot(dps.FabricanteDpsCatalogo),
                        CodificarSnapshot(dps.ModeloDpsCatalogo),
                        CodificarSnapshot(dps.StatusCompatibilidadeDps),
                        CodificarSnapshot(dps.ResultadoCoordenacaoDps),
                        dps.UsarIdrPrincipal ? "1" : "0",
                        dps.CorrenteIdrPrincipalA.ToString("0.###", CultureInfo.InvariantCulture),
                        dps.SensibilidadeIdrPrincipalMa.ToString("0.###", CultureInfo.InvariantCulture),
                        CodificarSnapshot(dps.StatusCompatibilidadeIdr)
                    };
                    linhas.Add(string.Join("\t", campos));
                }
                GravarModuloCheck(doc, SchemaDpsCheckGuid, "BELRAVEL_DPS_Check", linhas);
            }
            catch { }

            try
            {
                var linhas = new List<string> { "BELRAVEL_ATERRAMENTO_CHECK_V1" };
                // Unlike the combined snapshot, this uses the two-argument Ler and writes one line
                // for every grounding record.
                foreach (var terra in BelravelAterramentoService.Ler(doc, lista).Where(x => x != null))
                {
                    string esquema = (terra.Esquema ?? string.Empty).Trim().ToUpperInvariant();
                    string status;
                    string problema = string.Empty;
                    if (esquema == "TT")
                    {
                        // The TT checks follow the same order as in the combined snapshot. The
                        // problem text gives the full count of circuits without an IDR but names
                        // at most 12, using the number or else the name.
                        var ttSemIdr = lista.Where(x => x != null && !x.EhAlimentadorDemanda && (!x.IdrConfigurado || !x.UsaIdr)).ToList();
                        double consultivo = terra.RaOhm * terra.IdrMa / 1000.0;
                        if (ttSemIdr.Count > 0)
                        {
                            status = "NÃO CONFORME — esquema TT com circuitos sem IDR configurado";
                            problema = ttSemIdr.Count.ToString(CultureInfo.InvariantCulture) + " circuito(s) sem IDR: " + string.Join(", ", ttSemIdr.Take(12).Select(x => string.IsNullOrWhiteSpace(x.Numero) ? x.Nome : x.Numero));
                        }
                        else if (!terra.RaInformado)
                        {
                            status = "PENDENTE — informar/confirmar resistência do eletrodo RA";
                            problema = "Informe a resistência medida/adotada do eletrodo de aterramento.";
                        }
                        else if (terra.IdrMa <= 0)
                            status = "NÃO CONFORME — TT sem sensibilidade de IDR válida";
                        else if (terra.UlV <= 0)
                            status = "PENDENTE — informar UL";
                        else if (consultivo > terra.UlV + 0.0001)
                            status = "NÃO CONFORME — RA x IΔn > UL";
                        else
                            status = "CONFORME — RA x IΔn <= UL e circuitos com IDR configurado";
                    }
                    else if (esquema.StartsWith("TN"))
                    {
                        // For TN the PEN checks come first. TN-C-S without a separation point or
                        // with one outside the branch, a non-conforming PEN, and a pending PEN on
                        // the feeder each override the loop status.
                        if (string.Equals(esquema, "TN-C-S", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(terra.PontoSeparacaoPen))
                        {
                            status = "PENDENTE — TN-C-S sem ponto de separação do PEN definido";
                            problema = "Selecione o painel/equipamento onde o PEN é separado em N + PE.";
                        }
                        else if ((terra.StatusPen ?? string.Empty).StartsWith("NÃO CONFORME", StringComparison.OrdinalIgnoreCase))
                        {
                            status = terra.StatusPen;
                            problema = "Separe N e PE antes do alimentador ou revise a seção/material do condutor PEN.";
                        }
                        else if (!terra.PontoSeparacaoValidoNoRamo)
                        {
                            status = terra.StatusPen;
                            problema = "Selecione o painel/equipamento onde o PEN é separado em N + PE.";
                        }
                        else if ((terra.StatusPen ?? string.Empty).StartsWith("PENDENTE", StringComparison.OrdinalIgnoreCase) && terra.PenNoAlimentador)
                        {
                            status = terra.StatusPen;
                            problema = "Confirme a seção e o material do condutor que exerce a função PEN.";
                        }
                        else if (!string.IsNullOrWhiteSpace(statusTnPrecalculado))
                        {
                            status = statusTnPrecalculado;
                            problema = detalheTnPrecalculado ?? string.Empty;
                        }
                        else
                        {
                            string detalheConsolidado;
                            status = AvaliarStatusTnConsolidado(doc, lista, out detalheConsolidado);
                            problema = detalheConsolidado;
                        }
                    }
                    else if (esquema == "IT")
                        status = "ANÁLISE ESPECÍFICA NECESSÁRIA — esquema IT";
                    else
                        status = "NÃO CONFORME — esquema não definido/reconhecido";

                    // Compared with the ATERRAMENTO line, this adds the problem text and the PEN
                    // section, material and status, for 14 fields in total.
                    var campos = new[]
                    {
                        CodificarSnapshot(terra.Esquema),
                        terra.U0V.ToString("0.###", CultureInfo.InvariantCulture),
                        terra.RaOhm.ToString("0.######", CultureInfo.InvariantCulture),
                        terra.IdrMa.ToString("0.###", CultureInfo.InvariantCulture),
                        terra.UlV.ToString("0.###", CultureInfo.InvariantCulture),
                        CodificarSnapshot(status),
                        CodificarSnapshot(problema),
                        CodificarSnapshot(terra.PontoSeparacaoPen),
                        CodificarSnapshot(terra.EntradaCondutoresTexto),
                        CodificarSnapshot(terra.SaidaCondutoresTexto),
                        CodificarSnapshot(terra.StatusTopologia),
                        terra.SecaoPenMm2.ToString("0.###", CultureInfo.InvariantCulture),
                        CodificarSnapshot(terra.MaterialPen),
                        CodificarSnapshot(terra.StatusPen)
                    };
                    linhas.Add(string.Join("\t", campos));
                }
                GravarModuloCheck(doc, SchemaAterramentoCheckGuid, "BELRAVEL_Aterramento_Check", linhas);
            }
            catch { }
        }

        /// <summary>
        /// Finds the schema by guid or creates it with the given name and the single public field
        /// CampoModuloCheck. nomeSchema matters only when the schema is created. The
        /// compare-then-write step matches GravarTextoSnapshotProjeto, so identical text leaves
        /// ProjectInformation untouched.
        /// </summary>
        private static void GravarModuloCheck(Document doc, Guid guid, string nomeSchema, List<string> linhas)
        {
            if (doc == null || doc.ProjectInformation == null || linhas == null) return;
            var schema = Schema.Lookup(guid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(guid);
                builder.SetSchemaName(nomeSchema);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(CampoModuloCheck, typeof(string));
                schema = builder.Finish();
            }
            var field = schema.GetField(CampoModuloCheck);
            if (field == null) return;
            string valor = string.Join("\n", linhas);

            Entity atual;
            try
            {
                atual = doc.ProjectInformation.GetEntity(schema);
                if (atual.IsValid())
                {
                    string atualValor = atual.Get<string>(field) ?? string.Empty;
                    if (string.Equals(atualValor, valor ?? string.Empty, StringComparison.Ordinal)) return;
                }
            }
            catch { }

            atual = new Entity(schema);
            atual.Set(field, valor);
            doc.ProjectInformation.SetEntity(atual);
        }

        /// <summary>
        /// Percent-encodes text, so "Painel A/1" becomes "Painel%20A%2F1". Null gives an empty
        /// string, and any exception also gives an empty string instead of throwing. Readers of the
        /// snapshots must unescape these fields.
        /// </summary>
        private static string CodificarSnapshot(string valor)
        {
            try { return Uri.EscapeDataString(valor ?? string.Empty); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the per-circuit schema if it is already registered. Otherwise it builds the
        /// schema with one public string field.
        /// </summary>
        private static Schema ObterOuCriarSchema()
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("BELRAVEL_TipoCaboCircuito");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Reads a property by name through reflection. A valid ElementId is resolved to the
        /// element's name, or to the id's text when no element is found. An Element gives its name
        /// and any other value its ToString text. A missing property, a null value or an exception
        /// gives an empty string. InvalidElementId falls through to ToString.
        /// </summary>
        private static string LerPropriedadeTexto(Element elemento, string nome)
        {
            try
            {
                var prop = elemento.GetType().GetProperty(nome);
                var val = prop?.GetValue(elemento, null);
                if (val == null) return string.Empty;
                if (val is ElementId id && id != ElementId.InvalidElementId)
                {
                    var el = elemento.Document.GetElement(id);
                    return el == null ? val.ToString() : el.Name ?? string.Empty;
                }
                if (val is Element e) return e.Name ?? string.Empty;
                return val.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Converts the property value with the invariant culture, so an int 75 becomes 75.0. A
        /// missing property, a null value or a value that cannot be converted, such as "abc", gives
        /// 0.
        /// </summary>
        private static double LerPropriedadeNumero(Element elemento, string nome)
        {
            try
            {
                var prop = elemento.GetType().GetProperty(nome);
                var val = prop?.GetValue(elemento, null);
                if (val == null) return 0;
                return Convert.ToDouble(val, CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Used for the per-circuit record, which is not percent-encoded. Tabs and line breaks
        /// become spaces, so "Cabo\tA" is saved as "Cabo A", and the reader takes the text back as
        /// stored.
        /// </summary>
        private static string LimparCampo(string valor)
        {
            return (valor ?? string.Empty)
                .Replace("\t", " ")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }
    }
}
