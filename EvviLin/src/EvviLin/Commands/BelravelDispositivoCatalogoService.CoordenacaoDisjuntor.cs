/*
 * Builds breaker-selection diagnostics and scores breaker candidates for coordination, and reads
 * and writes the device catalog kept in Revit extensible storage on the project information.
 * Gravar writes one pipe-separated line per device in a fixed field order, and Ler parses that
 * same layout back, so the two must change together. The coordination helpers work in layers. The
 * capacity checks feed ObterCascataValidaParaSelecao and ClassificarCandidatoCoordenacao, which
 * ClassificarCandidatoTerminalComMontanteAdotado and AvaliarCoberturaMontante call. Candidates get
 * integer classes where lower is better: 0 total selectivity, 1 partial, 2 own capacity, 3 cascade
 * only, 4 capacity unknown, 9 not viable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Writes one flat text line covering the requirements, the external-base loading
        /// diagnostic, the chosen device, any backup cascade, up to 12 ranked candidates and the
        /// catalog size. It only reports on a device that was already chosen. The per-candidate
        /// checks copy the filters in AvaliarCoberturaMontante, so a change to one should also go
        /// to the other.
        /// </summary>
        private static string DiagnosticarSelecaoDisjuntor(
            BelravelCurtoCircuitoItem item,
            IEnumerable<BelravelDispositivoCatalogoItem> catalogo,
            string fabricantePreferido,
            BelravelDispositivoCatalogoItem escolhido)
        {
            // A null item yields a fixed message rather than an exception, so callers can always
            // log the result.
            if (item == null)
                return "Item de curto-circuito inválido.";

            // A null catalog becomes empty, and null entries are dropped so the ordering lambdas
            // below never dereference null.
            var universo = (catalogo ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>())
                .Where(x => x != null)
                .ToList();
            var curvaExigida = (item.CurvaBuscaCatalogo ?? string.Empty).Trim();
            // A negative critical Icc is clamped to 0. With 0, every candidate passes the Icu
            // check below.
            var iccExigida = Math.Max(0d, item.IccCriticaInterrupcaoKa);

            var texto = new StringBuilder();
            texto.Append("REQUISITOS: In=");
            texto.Append(item.DisjuntorNominalA.ToString("0.###", CultureInfo.InvariantCulture));
            texto.Append("A; Polos=");
            texto.Append(item.Polos.ToString(CultureInfo.InvariantCulture));
            texto.Append("; U=");
            texto.Append(item.TensaoV.ToString("0.###", CultureInfo.InvariantCulture));
            texto.Append("V; Curva=");
            // A blank curve means any curve is accepted, and it is shown as "(livre)".
            texto.Append(string.IsNullOrWhiteSpace(curvaExigida) ? "(livre)" : curvaExigida);
            texto.Append("; Icc=");
            texto.Append(iccExigida.ToString("0.###", CultureInfo.InvariantCulture));
            texto.Append("kA (");
            texto.Append(item.TipoIccCriticaInterrupcao);
            texto.Append("); Tipo=");
            texto.Append(item.TipoCircuitoProtecao ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(fabricantePreferido))
            {
                texto.Append("; FabricantePreferido=");
                texto.Append(fabricantePreferido);
            }

            texto.Append(". ");
            // The external base's loading status goes between requirements and selection, so an
            // empty result can be traced to a base that failed to load.
            texto.Append(BelravelBaseProtecaoExterna.ObterDiagnosticoCarregamento());
            texto.Append(" ");

            if (escolhido != null)
            {
                texto.Append("SELECIONADO: ");
                texto.Append(escolhido.Fabricante);
                texto.Append(" / ");
                texto.Append(escolhido.Linha);
                texto.Append(" / ");
                texto.Append(escolhido.Modelo);
                texto.Append(" [");
                texto.Append(escolhido.CorrenteA.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append("A; ");
                texto.Append(escolhido.Polos.ToString(CultureInfo.InvariantCulture));
                texto.Append("P; ");
                texto.Append(escolhido.TensaoV.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append("V; ");
                texto.Append(escolhido.IcnKa.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append("kA]. ");
            }
            else
            {
                texto.Append("SELECIONADO: nenhum. ");
            }

            // The BACKUP segment appears only when a device was chosen, the item is flagged
            // cascade-compatible and the combined capacity is positive.
            if (escolhido != null && item.CompativelPorCascata && item.CapacidadeCombinadaCascataKa > 0d)
            {
                texto.Append("BACKUP: ");
                texto.Append(item.ModeloMontanteCascata ?? string.Empty);
                texto.Append(" + ");
                texto.Append(escolhido.Modelo ?? string.Empty);
                texto.Append(" => ");
                texto.Append(item.CapacidadeCombinadaCascataKa.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append("kA. ");
            }

            // Candidates are ranked preferred manufacturer first (true sorts before false when
            // descending), then by distance of rated current to the required In, then exact pole
            // match, then model name. Only 12 are kept to bound the text. Example: with In=20A and
            // currents 16, 25 and 20, the order is 20, 16, 25.
            var candidatosOrdenados = (universo
                .OrderByDescending(x => !string.IsNullOrWhiteSpace(fabricantePreferido)
                                       && string.Equals((x.Fabricante ?? string.Empty).Trim(),
                                                        fabricantePreferido.Trim(),
                                                        StringComparison.OrdinalIgnoreCase))
                .ThenBy(x => Math.Abs(x.CorrenteA - item.DisjuntorNominalA))
                .ThenByDescending(x => item.Polos > 0 && x.Polos == item.Polos)
                .ThenBy(x => x.Modelo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(12))
                .ToList();

            var indice = 0;
            foreach (var candidato in candidatosOrdenados)
            {
                indice++;
                // A pole count or voltage of zero or less on either side counts as unknown and
                // passes. Voltage allows 0.001 V below the requirement. Icu allows 0.0001 kA and
                // also passes unknown (non-positive) capacity, matching
                // CapacidadePropriaAdmissivelNaSelecao rather than the stricter
                // CapacidadePropriaSuficiente.
                var correnteOk = CorrenteCatalogoCompativel(item, candidato);
                var polosOk = candidato.Polos <= 0 || item.Polos <= 0 || candidato.Polos == item.Polos;
                var tensaoOk = candidato.TensaoV <= 0d || item.TensaoV <= 0d || candidato.TensaoV + 0.001 >= item.TensaoV;
                var curvaOk = CurvaCatalogoCompativel(item, candidato);
                var iccOk = candidato.IcnKa <= 0d || candidato.IcnKa + 0.0001 >= iccExigida;

                // Candidates are labelled C1, C2 and so on in ranked order.
                texto.Append("C");
                texto.Append(indice.ToString(CultureInfo.InvariantCulture));
                texto.Append(":");
                texto.Append(candidato.Fabricante);
                texto.Append("/");
                texto.Append(candidato.Modelo);
                texto.Append("[In=");
                texto.Append(candidato.CorrenteA.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append(";P=");
                texto.Append(candidato.Polos.ToString(CultureInfo.InvariantCulture));
                texto.Append(";U=");
                texto.Append(candidato.TensaoV.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append(";Icu=");
                texto.Append(candidato.IcnKa.ToString("0.###", CultureInfo.InvariantCulture));
                texto.Append("] ");
                texto.Append("Corrente=");
                texto.Append(correnteOk ? "OK" : "REJEITADO");
                texto.Append(",Polos=");
                texto.Append(polosOk ? "OK" : "REJEITADO");
                texto.Append(",Tensao=");
                texto.Append(tensaoOk ? "OK" : "REJEITADO");
                texto.Append(",Curva=");
                texto.Append(curvaOk ? "OK" : "REJEITADO");
                texto.Append(",Icu=");
                texto.Append(iccOk ? "OK" : "REJEITADO");
                texto.Append(". ");
            }

            // The count is the whole non-null catalog, not only the 12 candidates listed.
            if (universo.Count == 0)
                texto.Append("CATALOGO VAZIO.");
            else
            {
                texto.Append("TotalCatalogo=");
                texto.Append(universo.Count.ToString(CultureInfo.InvariantCulture));
                texto.Append(".");
            }

            return texto.ToString();
        }

        /// <summary>
        /// Returns the absolute difference between the device's rated current and the required In.
        /// Null input gives double.MaxValue so that entry sorts last in any ascending ordering.
        /// </summary>
        private static double DiferencaCalibreComercial(BelravelCurtoCircuitoItem item, BelravelDispositivoCatalogoItem dispositivo)
        {
            if (item == null || dispositivo == null)
                return double.MaxValue;

            return Math.Abs(dispositivo.CorrenteA - item.DisjuntorNominalA);
        }

        /// <summary>
        /// Returns an empty collection when the document or project information is null, the schema
        /// is not registered, no entity exists, or any exception occurs, since the catch swallows
        /// everything. Lines with fewer than 15 fields are skipped silently. Fields 15 to 21 are
        /// optional and default to 0 or empty. When the origin field is absent it is inferred by
        /// ClassificarOrigemLegada.
        /// </summary>
        public static ObservableCollection<BelravelDispositivoCatalogoItem> Ler(Document doc)
        {
            var lista = new ObservableCollection<BelravelDispositivoCatalogoItem>();
            try
            {
                if (doc == null || doc.ProjectInformation == null) return lista;
                // Schema.Lookup only finds a schema already known to the session. Ler never
                // creates one, unlike Gravar, which uses ObterSchema.
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return lista;
                var entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return lista;
                var texto = entity.Get<string>(schema.GetField(FieldName)) ?? "";
                // RemoveEmptyEntries drops blank lines, including the trailing one after the last
                // AppendLine. TrimEnd('\r') then removes the carriage return that AppendLine
                // leaves on Windows.
                foreach (var linhaTexto in texto.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = linhaTexto.TrimEnd('\r').Split('|');
                    if (p.Length >= 15)
                        lista.Add(new BelravelDispositivoCatalogoItem
                        {
                            Categoria = Dec(p[0]),
                            Fabricante = Dec(p[1]),
                            Linha = Dec(p[2]),
                            Modelo = Dec(p[3]),
                            Polos = Int(p[4], 2),
                            CorrenteA = Dbl(p[5]),
                            Curva = Dec(p[6]),
                            IcnKa = Dbl(p[7]),
                            TensaoV = Dbl(p[8]),
                            TipoClasse = Dec(p[9]),
                            SensibilidadeMa = Dbl(p[10]),
                            UcV = Dbl(p[11]),
                            InKa = Dbl(p[12]),
                            ImaxKa = Dbl(p[13]),
                            Fonte = Dec(p[14]),
                            UpV = p.Length > 15 ? Dbl(p[15]) : 0,
                            ProtecaoRetaguardaMaxA = p.Length > 16 ? Dbl(p[16]) : 0,
                            TipoProtecaoRetaguarda = p.Length > 17 ? Dec(p[17]) : string.Empty,
                            EsquemaLigacao = p.Length > 18 ? Dec(p[18]) : string.Empty,
                            GrupoCoordenacao = p.Length > 19 ? Dec(p[19]) : string.Empty,
                            EsquemasAterramento = p.Length > 20 ? Dec(p[20]) : string.Empty,
                            OrigemDados = p.Length > 21
                                ? Dec(p[21])
                                : ClassificarOrigemLegada(Dec(p[0]), Dec(p[1]), Dec(p[2]), Dec(p[3]), Int(p[4], 2), Dbl(p[5]), Dec(p[6]), Dbl(p[8]))
                        });
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Treats a legacy row as official when any device from the external base or the built-in
        /// real catalogs matches it. Category, manufacturer and model must match trimmed and
        /// case-insensitively. Poles, current, curve and voltage match when either side is unknown
        /// (zero or less, or blank), with current and voltage allowed a 0.001 difference. The
        /// product line is not compared.
        /// </summary>
        private static string ClassificarOrigemLegada(
            string categoria,
            string fabricante,
            string linha,
            string modelo,
            int polos,
            double correnteA,
            string curva,
            double tensaoV)
        {
            try
            {
                // Any exception while loading the reference lists makes the row fall back to the
                // imported-catalog origin instead of failing the read.
                var ehOficial = BelravelBaseProtecaoExterna.LerDispositivos().Concat(CriarCatalogosReais())
                    .Where(x => x != null)
                    .Any(x => string.Equals((x.Categoria ?? string.Empty).Trim(), (categoria ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals((x.Fabricante ?? string.Empty).Trim(), (fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals((x.Modelo ?? string.Empty).Trim(), (modelo ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                        && (x.Polos <= 0 || polos <= 0 || x.Polos == polos)
                        && (x.CorrenteA <= 0 || correnteA <= 0 || Math.Abs(x.CorrenteA - correnteA) <= 0.001)
                        && (string.IsNullOrWhiteSpace(x.Curva)
                            || string.IsNullOrWhiteSpace(curva)
                            || string.Equals(x.Curva.Trim(), curva.Trim(), StringComparison.OrdinalIgnoreCase))
                        && (x.TensaoV <= 0 || tensaoV <= 0 || Math.Abs(x.TensaoV - tensaoV) <= 0.001));
                return ehOficial ? "Catálogo oficial BELRAVEL" : OpcaoCatalogoImportado;
            }
            catch
            {
                return OpcaoCatalogoImportado;
            }
        }

        /// <summary>
        /// Throws when the document or project information is missing. Every non-null item becomes
        /// 22 pipe-separated fields in the order Ler expects, and the new entity replaces whatever
        /// catalog was stored. Numbers use the invariant culture and "0.###", so values are rounded
        /// on save: 12.34567 A is stored as 12.346. A blank origin is saved as the imported-catalog
        /// option.
        /// </summary>
        public static void Gravar(Document doc, IEnumerable<BelravelDispositivoCatalogoItem> itens)
        {
            if (doc == null || doc.ProjectInformation == null) throw new System.InvalidOperationException("Documento inválido.");
            var schema = ObterSchema();
            var sb = new StringBuilder();
            foreach (var i in (itens ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>()).Where(x => x != null))
                sb.Append(string.Join("|", new[] {
                    Enc(i.Categoria), Enc(i.Fabricante), Enc(i.Linha), Enc(i.Modelo), i.Polos.ToString(CultureInfo.InvariantCulture), i.CorrenteA.ToString("0.###", CultureInfo.InvariantCulture), Enc(i.Curva), i.IcnKa.ToString("0.###", CultureInfo.InvariantCulture), i.TensaoV.ToString("0.###", CultureInfo.InvariantCulture), Enc(i.TipoClasse), i.SensibilidadeMa.ToString("0.###", CultureInfo.InvariantCulture), i.UcV.ToString("0.###", CultureInfo.InvariantCulture), i.InKa.ToString("0.###", CultureInfo.InvariantCulture), i.ImaxKa.ToString("0.###", CultureInfo.InvariantCulture), Enc(i.Fonte), i.UpV.ToString("0.###", CultureInfo.InvariantCulture), i.ProtecaoRetaguardaMaxA.ToString("0.###", CultureInfo.InvariantCulture), Enc(i.TipoProtecaoRetaguarda), Enc(i.EsquemaLigacao), Enc(i.GrupoCoordenacao), Enc(i.EsquemasAterramento), Enc(string.IsNullOrWhiteSpace(i.OrigemDados) ? OpcaoCatalogoImportado : i.OrigemDados)
                })).AppendLine();

            // If the document is not already modifiable, no transaction is open, so the method
            // opens, commits and owns one. Otherwise it writes inside the caller's transaction and
            // leaves that transaction alone.
            bool criou = !doc.IsModifiable;
            Transaction tx = null;
            try
            {
                if (criou)
                {
                    tx = new Transaction(doc, "BELRAVEL - Cadastro de dispositivos");
                    tx.Start();
                }
                var entity = new Entity(schema);
                entity.Set(schema.GetField(FieldName), sb.ToString());
                doc.ProjectInformation.SetEntity(entity);
                if (criou) tx.Commit();
            }
            catch
            {
                // On failure, only a transaction this method started is rolled back, and only if
                // it is still running. The exception is then rethrown.
                if (criou && tx != null && tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Builds the new option list as the optional first option followed by the non-blank
        /// values, trimmed, deduplicated and sorted ignoring case. The bound collection is cleared
        /// and refilled only when it differs from that list, so unchanged lists raise no change
        /// notifications.
        /// </summary>
        private static void AtualizarOpcoes(
            System.Collections.ObjectModel.ObservableCollection<string> destino,
            IEnumerable<string> valores,
            string primeiraOpcao)
        {
            if (destino == null)
                return;

            var novaLista = new List<string>();
            if (!string.IsNullOrWhiteSpace(primeiraOpcao))
                novaLista.Add(primeiraOpcao);

            novaLista.AddRange((valores ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

            var mesmaLista = destino.Count == novaLista.Count;
            if (mesmaLista)
            {
                for (int i = 0; i < destino.Count; i++)
                {
                    // The comparison ignores case, so a list that differs only in letter case is
                    // treated as unchanged and keeps its old casing.
                    if (!string.Equals(destino[i], novaLista[i], StringComparison.OrdinalIgnoreCase))
                    {
                        mesmaLista = false;
                        break;
                    }
                }
            }

            if (mesmaLista)
                return;

            destino.Clear();
            foreach (var item in novaLista)
                destino.Add(item);
        }

        /// <summary>
        /// With no requirement (0 or less), any non-null device is sufficient. Otherwise the device
        /// needs a known positive IcnKa that reaches the requirement within 0.0001 kA. Example:
        /// IcnKa 6 against 6.00005 kA passes because 6.0001 &gt;= 6.00005.
        /// </summary>
        private static bool CapacidadePropriaSuficiente(BelravelDispositivoCatalogoItem dispositivo, double iccExigidaKa)
        {
            if (dispositivo == null)
                return false;

            if (iccExigidaKa <= 0d)
                return true;

            return dispositivo.IcnKa > 0d && dispositivo.IcnKa + 0.0001 >= iccExigidaKa;
        }

        /// <summary>
        /// The same as CapacidadePropriaSuficiente, except that a device with unknown capacity
        /// (IcnKa of zero or less) is still admitted, so missing catalog data does not exclude a
        /// device during selection.
        /// </summary>
        private static bool CapacidadePropriaAdmissivelNaSelecao(BelravelDispositivoCatalogoItem dispositivo, double iccExigidaKa)
        {
            if (dispositivo == null)
                return false;

            if (iccExigidaKa <= 0d)
                return true;

            if (dispositivo.IcnKa <= 0d)
                return true;

            return CapacidadePropriaSuficiente(dispositivo, iccExigidaKa);
        }

        /// <summary>
        /// Finds the feeder that supplies the item's panel: a feeder whose normalized destination
        /// panel equals the item's panel and that already has a breaker model. Feeders with a
        /// manufacturer filled in come first, and OrderBy keeps input order among ties. Feeders
        /// themselves and items with no panel get null.
        /// </summary>
        private static BelravelCurtoCircuitoItem ObterProtecaoMontanteParaCascata(
            BelravelCurtoCircuitoItem item,
            IEnumerable<BelravelCurtoCircuitoItem> itens)
        {
            if (item == null || item.EhAlimentadorProtecao || string.IsNullOrWhiteSpace(item.Painel))
                return null;

            var painel = NormalizarCatalogo(item.Painel);
            return (itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                .Where(x => x != null)
                .Where(x => x.EhAlimentadorProtecao)
                .Where(x => !string.IsNullOrWhiteSpace(x.PainelDestinoProtecao))
                .Where(x => NormalizarCatalogo(x.PainelDestinoProtecao) == painel)
                .Where(x => !string.IsNullOrWhiteSpace(x.ModeloDisjuntor))
                .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.FabricanteDisjuntor))
                .FirstOrDefault();
        }

        /// <summary>
        /// A cascade is looked for only when there is a positive requirement and the candidate's
        /// own capacity is not sufficient, which includes unknown capacity. The best
        /// upstream-plus-candidate combination at the item's voltage is returned only if its
        /// combined capacity covers the requirement within 0.0001 kA.
        /// </summary>
        private static BelravelTabelaCascataItem ObterCascataValidaParaSelecao(
            BelravelCurtoCircuitoItem item,
            BelravelDispositivoCatalogoItem candidato,
            IEnumerable<BelravelCurtoCircuitoItem> itens,
            IEnumerable<BelravelTabelaCascataItem> tabelasCascata)
        {
            if (item == null || candidato == null)
                return null;

            var iccExigida = Math.Max(0d, item.IccCriticaInterrupcaoKa);
            if (iccExigida <= 0d || CapacidadePropriaSuficiente(candidato, iccExigida))
                return null;

            var montante = ObterProtecaoMontanteParaCascata(item, itens);
            if (montante == null)
                return null;

            var melhorCascata = BelravelTabelaCascataService.ObterMelhorCombinacao(
                tabelasCascata,
                montante.FabricanteDisjuntor,
                montante.ModeloDisjuntor,
                candidato.Fabricante,
                candidato.Modelo,
                item.TensaoV);

            if (melhorCascata == null || melhorCascata.CapacidadeCombinadaKa <= 0d)
                return null;

            return melhorCascata.CapacidadeCombinadaKa + 0.0001 >= iccExigida
                ? melhorCascata
                : null;
        }

        /// <summary>
        /// Returns the class of one downstream candidate under a given upstream candidate, lower
        /// being better. Null item or candidate gives 9.
        /// </summary>
        private static int ClassificarCandidatoCoordenacao(
            BelravelCurtoCircuitoItem itemJusante,
            BelravelDispositivoCatalogoItem candidatoMontante,
            BelravelDispositivoCatalogoItem candidatoJusante,
            IEnumerable<BelravelTabelaSelectividadeItem> tabelasSeletividade,
            IEnumerable<BelravelTabelaCascataItem> tabelasCascata)
        {
            if (itemJusante == null || candidatoJusante == null)
                return 9;

            var iccExigida = Math.Max(0d, itemJusante.IccCriticaInterrupcaoKa);
            var capacidadeJusanteSuficiente = CapacidadePropriaSuficiente(candidatoJusante, iccExigida);
            // Unknown capacity counts only when there is a requirement to meet.
            var capacidadeJusanteDesconhecida = iccExigida > 0d && candidatoJusante.IcnKa <= 0d;

            BelravelTabelaCascataItem melhorCascata = null;
            // The cascade table is consulted only when own capacity is known and too low. Unknown
            // capacity skips it and can reach at best class 4 unless selectivity applies.
            if (!capacidadeJusanteSuficiente && !capacidadeJusanteDesconhecida && candidatoMontante != null)
            {
                melhorCascata = BelravelTabelaCascataService.ObterMelhorCombinacao(
                    tabelasCascata,
                    candidatoMontante.Fabricante,
                    candidatoMontante.Modelo,
                    candidatoJusante.Fabricante,
                    candidatoJusante.Modelo,
                    itemJusante.TensaoV);

                if (melhorCascata == null
                    || melhorCascata.CapacidadeCombinadaKa <= 0d
                    || melhorCascata.CapacidadeCombinadaKa + 0.0001 < iccExigida)
                    melhorCascata = null;
            }

            // Known, insufficient capacity with no adequate cascade returns 9 before selectivity
            // is checked, so a selectivity entry cannot rescue it.
            if (!capacidadeJusanteSuficiente
                && melhorCascata == null
                && !capacidadeJusanteDesconhecida
                && iccExigida > 0d)
            {
                return 9;
            }

            if (candidatoMontante != null)
            {
                var melhorSeletividade = BelravelTabelaSelectividadeService.ObterMelhorCombinacao(
                    tabelasSeletividade,
                    candidatoMontante.Fabricante,
                    candidatoMontante.Modelo,
                    candidatoJusante.Fabricante,
                    candidatoJusante.Modelo,
                    itemJusante.TensaoV);

                if (melhorSeletividade != null)
                {
                    var tipoResultado = NormalizarCatalogo(melhorSeletividade.TipoResultado);
                    // For a TOTAL result, a limit of zero or less means unlimited. A PARCIAL
                    // result needs a positive limit. Example: a partial limit of 4 kA with Icc 3.5
                    // kA gives 1, while Icc 5 kA falls through to the capacity classes.
                    var limiteValido = melhorSeletividade.LimiteKa <= 0d
                        || iccExigida <= melhorSeletividade.LimiteKa + 0.0001;

                    if (tipoResultado.Contains("TOTAL") && limiteValido)
                        return 0;

                    if (tipoResultado.Contains("PARCIAL")
                        && melhorSeletividade.LimiteKa > 0d
                        && iccExigida <= melhorSeletividade.LimiteKa + 0.0001)
                        return 1;
                }
            }

            // With no upstream candidate or no matching selectivity entry, the best class left is
            // 2, for own capacity or no requirement.
            if (capacidadeJusanteSuficiente || iccExigida <= 0d)
                return 2;

            if (melhorCascata != null)
                return 3;

            if (capacidadeJusanteDesconhecida)
                return 4;

            return 9;
        }

        /// <summary>
        /// Feeders always score 2. For a terminal circuit, the breaker already set on its supplying
        /// feeder becomes a minimal catalog item (manufacturer, model, capacity, voltage) and
        /// serves as the upstream candidate. With no such feeder the upstream is null, so only
        /// classes 2, 4 and 9 can result.
        /// </summary>
        private static int ClassificarCandidatoTerminalComMontanteAdotado(
            BelravelCurtoCircuitoItem item,
            BelravelDispositivoCatalogoItem candidato,
            IEnumerable<BelravelCurtoCircuitoItem> itens,
            IEnumerable<BelravelTabelaSelectividadeItem> tabelasSeletividade,
            IEnumerable<BelravelTabelaCascataItem> tabelasCascata)
        {
            if (item == null || candidato == null)
                return 9;

            if (item.EhAlimentadorProtecao)
                return 2;

            var montante = ObterProtecaoMontanteParaCascata(item, itens);
            BelravelDispositivoCatalogoItem candidatoMontante = null;
            if (montante != null && !string.IsNullOrWhiteSpace(montante.ModeloDisjuntor))
            {
                candidatoMontante = new BelravelDispositivoCatalogoItem
                {
                    Fabricante = montante.FabricanteDisjuntor,
                    Modelo = montante.ModeloDisjuntor,
                    IcnKa = montante.CapacidadeInterrupcaoKa,
                    TensaoV = montante.TensaoV
                };
            }

            return ClassificarCandidatoCoordenacao(
                item,
                candidatoMontante,
                candidato,
                tabelasSeletividade,
                tabelasCascata);
        }

        /// <summary>
        /// Counts how well an upstream candidate on a feeder would coordinate with the terminal
        /// circuits on the feeder's destination panel. Each circuit is counted once in the bucket
        /// for its best class. Invalid input returns an empty coverage, and Circuitos is set before
        /// the early return when the panel has no circuits.
        /// </summary>
        private static BelravelCoberturaSeletividadeAutomatica AvaliarCoberturaMontante(
            BelravelCurtoCircuitoItem alimentador,
            BelravelDispositivoCatalogoItem candidatoMontante,
            IEnumerable<BelravelCurtoCircuitoItem> itens,
            IEnumerable<BelravelDispositivoCatalogoItem> catalogo,
            IEnumerable<BelravelTabelaSelectividadeItem> tabelasSeletividade,
            IEnumerable<BelravelTabelaCascataItem> tabelasCascata)
        {
            var cobertura = new BelravelCoberturaSeletividadeAutomatica();
            if (alimentador == null
                || candidatoMontante == null
                || !alimentador.EhAlimentadorProtecao
                || string.IsNullOrWhiteSpace(alimentador.PainelDestinoProtecao))
            {
                return cobertura;
            }

            var painelDestino = NormalizarCatalogo(alimentador.PainelDestinoProtecao);
            var circuitosJusante = (itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                .Where(x => x != null && !x.EhAlimentadorProtecao)
                .Where(x => NormalizarCatalogo(x.Painel) == painelDestino)
                .ToList();

            cobertura.Circuitos = circuitosJusante.Count;
            if (circuitosJusante.Count == 0)
                return cobertura;

            var universo = (catalogo ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>())
                .Where(x => x != null)
                .ToList();

            foreach (var jusante in circuitosJusante)
            {
                // These filters repeat the checks in DiagnosticarSelacaoDisjuntor. When the
                // upstream candidate has a manufacturer, downstream candidates are also limited to
                // that manufacturer.
                var candidatosJusante = universo
                    .Where(x => CorrenteCatalogoCompativel(jusante, x))
                    .Where(x => x.Polos <= 0 || jusante.Polos <= 0 || x.Polos == jusante.Polos)
                    .Where(x => x.TensaoV <= 0d || jusante.TensaoV <= 0d || x.TensaoV + 0.001 >= jusante.TensaoV)
                    .Where(x => CurvaCatalogoCompativel(jusante, x))
                    .Where(x => string.IsNullOrWhiteSpace(candidatoMontante.Fabricante)
                        || string.Equals((x.Fabricante ?? string.Empty).Trim(), (candidatoMontante.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Starts at 9 so a circuit with no compatible candidate is counted as not viable.
                // The loop stops early at 0 because no class is better.
                var melhorClasse = 9;
                foreach (var candidatoJusante in candidatosJusante)
                {
                    var classe = ClassificarCandidatoCoordenacao(
                        jusante,
                        candidatoMontante,
                        candidatoJusante,
                        tabelasSeletividade,
                        tabelasCascata);
                    if (classe < melhorClasse)
                        melhorClasse = classe;
                    if (melhorClasse == 0)
                        break;
                }

                switch (melhorClasse)
                {
                    case 0:
                        cobertura.Total++;
                        break;
                    case 1:
                        cobertura.Parcial++;
                        break;
                    case 2:
                        cobertura.CapacidadePropriaSemSeletividade++;
                        break;
                    case 3:
                        cobertura.SomenteCascata++;
                        break;
                    case 4:
                        cobertura.Pendentes++;
                        break;
                    // The default case takes class 9 and any other value.
                    default:
                        cobertura.Inviaveis++;
                        break;
                }
            }

            return cobertura;
        }
    }
}
