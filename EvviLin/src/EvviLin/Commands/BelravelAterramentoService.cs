/*
 * Keeps per-feeder earthing settings in a Revit extensible-storage string on the project
 * information and applies them to short-circuit check rows. Ler parses the stored text, either
 * tab-separated V2 lines or an older pipe format. Given sizing data, it expands that text into one
 * item per distinct feeder, and PropagarSeparacaoPenParaJusante then walks the source→destination
 * panel graph and turns TN-C-S branches below a PEN separation into TN-S.
 * AplicarVerificacaoAterramento picks an earthing item for each row and fills its scheme and IDR
 * fields, AtualizarResumosAterramento tallies row results back onto the items, and Gravar saves
 * the list. Panel matching mostly goes through NormalizarPainel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    /// <summary>
    /// Every member is static and works only on its arguments and the document passed in, so
    /// callers own the lists and the items it changes in place.
    /// </summary>
    internal static class BelravelAterramentoService
    {
        /// <summary>
        /// Identifies the extensible-storage schema; Ler and Gravar both look it up by this value,
        /// so changing it makes previously saved data unreachable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("4D4F3C12-6A8A-4DCB-9D24-623CD9871A20");
        /// <summary>
        /// Name of the single string field that holds the whole serialized list; Gravar builds the
        /// schema with it and Ler reads through it.
        /// </summary>
        private const string FieldName = "Dados";
        /// <summary>
        /// Marker that Gravar writes as the first line; stored text starting with it is parsed by
        /// LerV2, anything else by LerLegado.
        /// </summary>
        private const string MetaV2 = "BELRAVEL_ATERRAMENTO_V2";

        // Regra ABNT NBR 5410 / ABNT NBR 5419.
        // No TN-C-S, o PEN existe somente até o ponto de separação.
        // Qualquer alimentador/ramo localizado a jusante desse ponto
        // passa a tratar o condutor de proteção do ramo como PE.

        public static ObservableCollection<BelravelAterramentoItem> Ler(Document doc)
        {
            // Reads whatever was saved on the project information and never returns an empty
            // collection: when nothing is stored, the schema is missing, reading throws or no
            // valid line is found, one default item is returned.
            var resultado = new ObservableCollection<BelravelAterramentoItem>();
            try
            {
                var pi = doc?.ProjectInformation;
                // A null schema means nothing was ever saved and leads straight to the default
                // item.
                var schema = Schema.Lookup(SchemaGuid);
                if (pi != null && schema != null)
                {
                    var entity = pi.GetEntity(schema);
                    var field = schema.GetField(FieldName);
                    // IsValid is false when the element carries no entity of this schema.
                    if (entity.IsValid() && field != null)
                    {
                        string dados = entity.Get<string>(field) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(dados))
                        {
                            // Ordinal prefix check, so only the exact marker selects the
                            // line-based format.
                            if (dados.StartsWith(MetaV2, StringComparison.Ordinal))
                                LerV2(dados, resultado);
                            else
                                LerLegado(dados, resultado);
                        }
                    }
                }
            }
            catch { }

            // Exceptions while reading are swallowed above, so a corrupt value falls through to
            // this default item instead of failing the command.
            if (resultado.Count == 0)
                resultado.Add(new BelravelAterramentoItem());

            return resultado;
        }

        /// <summary>
        /// Expands stored settings to one item per distinct feeder in the sizing data. Feeders are
        /// the rows flagged EhAlimentadorDemanda, sorted by source and then destination panel, so
        /// output order is stable. A stored item with matching panels is reused; otherwise the
        /// stored generic item (blank source and destination) is the template; otherwise a default
        /// item.
        /// </summary>
        public static ObservableCollection<BelravelAterramentoItem> Ler(Document doc, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            var configuracoes = Ler(doc);
            var alimentadores = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda)
                .OrderBy(x => x.Painel ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.PainelDestino ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no feeders there is nothing to expand and the list is returned as read.
            if (alimentadores.Count == 0)
                return configuracoes;

            var configuracaoBase = configuracoes.FirstOrDefault(x => x != null
                && string.IsNullOrWhiteSpace(x.PainelOrigem)
                && string.IsNullOrWhiteSpace(x.PainelDestino));

            var resultado = new ObservableCollection<BelravelAterramentoItem>();
            // Keys are normalized 'SOURCE::DEST' pairs, so two sizing rows such as QGBT→QD-1 and
            // qgbt→QD 1 yield one item.
            var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dim in alimentadores)
            {
                string painelOrigem = (dim.Painel ?? string.Empty).Trim();
                string painelDestino = (dim.PainelDestino ?? string.Empty).Trim();
                string chave = CriarChaveAlimentador(painelOrigem, painelDestino);
                if (!chaves.Add(chave))
                    continue;

                var configuracaoEspecifica = configuracoes.FirstOrDefault(x => x != null
                    && PainelIgual(x.PainelOrigem, painelOrigem)
                    && PainelIgual(x.PainelDestino, painelDestino));

                bool esteveGravado = configuracaoEspecifica != null;
                // A clone is taken so one template object is never shared between feeders; its
                // panels are then overwritten with the trimmed names from the sizing row.
                var item = ClonarConfiguracao(configuracaoEspecifica ?? configuracaoBase ?? new BelravelAterramentoItem());
                item.PainelOrigem = painelOrigem;
                item.PainelDestino = painelDestino;

                // O PEN de um TN-C-S deve ser escolhido entre os painéis que
                // compõem a cadeia de aterramento original (origem/destino).
                // O PEN continua existindo somente até esse ponto de separação;
                // à jusante dele o software trata o condutor de
                // proteção como PE no esquema TN-S. Se o PEN não pertencer ao
                // ramo, fica vazio para obrigar a revisão/escolha.
                if (item.EhTnCs && !string.IsNullOrWhiteSpace(item.PontoSeparacaoPen))
                {
                    if (!item.PontoSeparacaoValidoNoRamo)
                    {
                        item.PontoSeparacaoPen = string.Empty;
                    }
                    else
                    {
                        // When valid, the stored text is replaced by the matching entry of
                        // PontosSeparacaoDisponiveis, so a value saved as 'qd-1' takes that list's
                        // spelling; with no match after normalization the stored text stays.
                        var pontoValido = item.PontosSeparacaoDisponiveis
                            .FirstOrDefault(x => PainelIgual(x, item.PontoSeparacaoPen));
                        if (!string.IsNullOrWhiteSpace(pontoValido))
                            item.PontoSeparacaoPen = pontoValido;
                    }
                }

                // Runs after the check above, so even a valid PEN point inherited from the generic
                // template is cleared when there is more than one feeder; with a single feeder the
                // inherited point is kept.
                if (!esteveGravado && configuracaoBase != null && alimentadores.Count > 1 && item.EhTnCs)
                {
                    // PEN pertence a uma isométrica/ramo específico; não reaproveita
                    // automaticamente em outro ramo/alimentador da mesma obra.
                    item.PontoSeparacaoPen = string.Empty;
                }

                // U0 is derived from the feeder's TensaoV for new items and for saved items whose
                // U0 is effectively zero (at most 0.0001); a saved positive U0 is kept.
                if (!esteveGravado || item.U0V <= 0.0001)
                    item.AtualizarU0PelaTensaoLinhaLinha(dim.TensaoV);

                resultado.Add(item);
            }

            // Propagation runs on the complete list because it may rewrite items added later in
            // the loop; PEN data is then refreshed from the sizing rows on the final schemes.
            PropagarSeparacaoPenParaJusante(resultado);
            AtualizarDadosPenAterramentos(resultado, alimentadores);
            return resultado.Count > 0 ? resultado : configuracoes;
        }

        /// <summary>
        /// Walks the feeder graph from its root panels and rewrites any TN-C-S branch below a PEN
        /// separation to TN-S with an empty PEN point, in place. Example: A→B TN-C-S with PEN at B,
        /// then B→C TN-C-S: visiting A marks separation at B, so B→C is reached with the flag set
        /// and becomes TN-S.
        /// </summary>
        internal static void PropagarSeparacaoPenParaJusante(ObservableCollection<BelravelAterramentoItem> aterramentos)
        {
            var itens = (aterramentos ?? new ObservableCollection<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();
            // A single feeder has no downstream branch to adjust.
            if (itens.Count <= 1)
                return;

            // Adjacency keyed by normalized source panel; items with a blank source stay out of
            // the graph and are never changed.
            var porOrigem = new Dictionary<string, List<BelravelAterramentoItem>>(StringComparer.OrdinalIgnoreCase);
            var destinos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in itens)
            {
                string origem = NormalizarPainel(item.PainelOrigem);
                string destino = NormalizarPainel(item.PainelDestino);
                if (!string.IsNullOrWhiteSpace(origem))
                {
                    if (!porOrigem.TryGetValue(origem, out List<BelravelAterramentoItem> lista))
                    {
                        lista = new List<BelravelAterramentoItem>();
                        porOrigem[origem] = lista;
                    }
                    lista.Add(item);
                }
                if (!string.IsNullOrWhiteSpace(destino))
                    destinos.Add(destino);
            }

            // Roots are sources that never appear as a destination. If every source is also a
            // destination, as in a loop A→B→A, all sources are used as starting points so nothing
            // is skipped.
            var raizes = porOrigem.Keys.Where(x => !destinos.Contains(x)).ToList();
            if (raizes.Count == 0)
                raizes = porOrigem.Keys.ToList();

            // The visit key is panel plus separation state, so a panel reached both before and
            // after a separation is processed once in each state, and loops terminate.
            var visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void percorrer(string painelAtual, bool separacaoJaOcorreu)
            {
                if (string.IsNullOrWhiteSpace(painelAtual)) return;
                string chaveVisita = painelAtual + "|" + (separacaoJaOcorreu ? "1" : "0");
                if (!visitados.Add(chaveVisita)) return;
                if (!porOrigem.TryGetValue(painelAtual, out List<BelravelAterramentoItem> ramos))
                    return;

                foreach (var ramo in ramos)
                {
                    if (ramo == null) continue;

                    string esquema = (ramo.Esquema ?? string.Empty).Trim().ToUpperInvariant();
                    bool separacaoNoRamo = separacaoJaOcorreu;

                    // Uma vez que a separação TN-C-S ocorreu no ponto PEN, todo condutor de
                    // proteção/neutro a jusante deixa de existir como PEN/PE compartilhado.
                    // Assim, um alimentador posterior marcado erroneamente como TN-C-S é
                    // normalizado para TN-S pelo software.
                    if (separacaoJaOcorreu && string.Equals(esquema, "TN-C-S", StringComparison.OrdinalIgnoreCase))
                    {
                        ramo.Esquema = "TN-S";
                        ramo.PontoSeparacaoPen = string.Empty;
                        esquema = "TN-S";
                    }

                    // A valid PEN point at either end of a TN-C-S branch marks everything reached
                    // through it as separated; a PEN point naming some other panel does not.
                    if (!separacaoJaOcorreu
                        && string.Equals(esquema, "TN-C-S", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(ramo.PontoSeparacaoPen)
                        && ramo.PontoSeparacaoValidoNoRamo)
                    {
                        string penAtual = NormalizarPainel(ramo.PontoSeparacaoPen);
                        string origemRamo = NormalizarPainel(ramo.PainelOrigem);
                        string destinoRamo = NormalizarPainel(ramo.PainelDestino);
                        if (penAtual == origemRamo || penAtual == destinoRamo)
                            separacaoNoRamo = true;
                    }
                    else if (string.Equals(esquema, "TN-S", StringComparison.OrdinalIgnoreCase))
                    {
                        // A TN-S branch also counts as separated for everything below it,
                        // including a branch rewritten just above.
                        separacaoNoRamo = true;
                    }

                    string destino = NormalizarPainel(ramo.PainelDestino);
                    if (!string.IsNullOrWhiteSpace(destino))
                        percorrer(destino, separacaoNoRamo);
                }
            }

            // Each root starts unseparated.
            foreach (var raiz in raizes)
                percorrer(raiz, false);
        }

        /// <summary>
        /// Informa se um painel está localizado depois do ponto de separação do PEN/PE.
        /// Quando true, ramos posteriores devem utilizar PE independente, sem PEN compartilhado.
        /// </summary>
        internal static bool EstaAJusanteDeSeparacaoPen(
            IEnumerable<BelravelAterramentoItem> aterramentos,
            BelravelAterramentoItem alvo)
        {
            if (alvo == null)
                return false;

            // Builds the same graph and roots as PropagarSeparacaoPenParaJusante but only reads
            // the items; a TN-C-S branch already below a separation is not rewritten here, yet the
            // flag stays set, so the answer matches.
            var itens = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();
            if (itens.Count == 0)
                return false;

            var porOrigem = new Dictionary<string, List<BelravelAterramentoItem>>(StringComparer.OrdinalIgnoreCase);
            var destinos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in itens)
            {
                string origem = NormalizarPainel(item.PainelOrigem);
                string destino = NormalizarPainel(item.PainelDestino);
                if (!string.IsNullOrWhiteSpace(origem))
                {
                    if (!porOrigem.TryGetValue(origem, out List<BelravelAterramentoItem> lista))
                    {
                        lista = new List<BelravelAterramentoItem>();
                        porOrigem[origem] = lista;
                    }
                    lista.Add(item);
                }
                if (!string.IsNullOrWhiteSpace(destino))
                    destinos.Add(destino);
            }

            var raizes = porOrigem.Keys.Where(x => !destinos.Contains(x)).ToList();
            if (raizes.Count == 0)
                raizes = porOrigem.Keys.ToList();

            var visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Returns true only when the target is reached with the flag set; reaching it
            // unseparated gives false for that path, and the loop moves on to the next branch.
            bool percorrer(string painelAtual, bool separacaoJaOcorreu)
            {
                if (string.IsNullOrWhiteSpace(painelAtual))
                    return false;

                string chaveVisita = painelAtual + "|" + (separacaoJaOcorreu ? "1" : "0");
                if (!visitados.Add(chaveVisita))
                    return false;
                if (!porOrigem.TryGetValue(painelAtual, out List<BelravelAterramentoItem> ramos))
                    return false;

                foreach (var ramo in ramos)
                {
                    if (ramo == null)
                        continue;
                    // The target is matched by reference, and the flag is the state at its source
                    // panel, so a separation inside the target branch itself does not count.
                    if (ReferenceEquals(ramo, alvo))
                        return separacaoJaOcorreu;

                    bool separacaoNoRamo = separacaoJaOcorreu;
                    string esquema = (ramo.Esquema ?? string.Empty).Trim().ToUpperInvariant();

                    if (!separacaoJaOcorreu
                        && string.Equals(esquema, "TN-C-S", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(ramo.PontoSeparacaoPen)
                        && ramo.PontoSeparacaoValidoNoRamo)
                    {
                        string penAtual = NormalizarPainel(ramo.PontoSeparacaoPen);
                        string origemRamo = NormalizarPainel(ramo.PainelOrigem);
                        string destinoRamo = NormalizarPainel(ramo.PainelDestino);
                        if (penAtual == origemRamo || penAtual == destinoRamo)
                            separacaoNoRamo = true;
                    }
                    else if (string.Equals(esquema, "TN-S", StringComparison.OrdinalIgnoreCase))
                    {
                        separacaoNoRamo = true;
                    }

                    string destino = NormalizarPainel(ramo.PainelDestino);
                    if (!string.IsNullOrWhiteSpace(destino) && percorrer(destino, separacaoNoRamo))
                        return true;
                }

                return false;
            }

            foreach (var raiz in raizes)
            {
                // A target that no root reaches, for example one with a blank source panel, gives
                // false.
                if (percorrer(raiz, false))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Parses V2: the marker line is skipped and each further line is one feeder with nine
        /// tab-separated fields in Gravar's order (source, destination, scheme, U0, Ra, IDR mA, UL,
        /// PEN point, Ra-informed flag). Lines with fewer than nine fields are ignored; a number
        /// that fails to parse leaves the item's default.
        /// </summary>
        private static void LerV2(string dados, ObservableCollection<BelravelAterramentoItem> resultado)
        {
            // Carriage returns are removed first so text saved with CRLF still splits on '\n';
            // empty lines are dropped.
            var linhas = dados
                .Replace("\r", string.Empty)
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1);

            foreach (var linha in linhas)
            {
                var p = (linha ?? string.Empty).Split('\t');
                if (p.Length >= 9)
                {
                    var item = new BelravelAterramentoItem
                    {
                        PainelOrigem = DecodificarTexto(p[0]),
                        PainelDestino = DecodificarTexto(p[1]),
                        Esquema = DecodificarTexto(p[2])
                    };

                    if (double.TryParse(p[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double v)) item.U0V = v;
                    // Accepts '1', 'true' or 'sim' in any case; Gravar itself writes '1' or '0'.
                    bool informado = string.Equals((p[8] ?? string.Empty).Trim(), "1", StringComparison.OrdinalIgnoreCase)
                        || string.Equals((p[8] ?? string.Empty).Trim(), "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals((p[8] ?? string.Empty).Trim(), "sim", StringComparison.OrdinalIgnoreCase);

                    // Ra is loaded only through CarregarRaPersistido, paired with the flag parsed
                    // above, so the flag has to be read before this call.
                    if (double.TryParse(p[4], NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                        item.CarregarRaPersistido(v, informado);

                    if (double.TryParse(p[5], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) item.IdrMa = v;
                    if (double.TryParse(p[6], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) item.UlV = v;

                    // The PEN point is base64 like the panel names; DecodificarTexto returns the
                    // raw field when it is not valid base64.
                    item.PontoSeparacaoPen = DecodificarTexto(p[7]);
                    resultado.Add(item);
                }
            }
        }

        /// <summary>
        /// Reads the older single-item format: pipe-separated scheme, U0, Ra, IDR mA, UL, PEN point
        /// and Ra-informed flag. Panels stay empty, so the item acts as the generic template.
        /// Missing trailing fields keep defaults, and a missing flag means Ra is treated as not
        /// informed.
        /// </summary>
        private static void LerLegado(string dados, ObservableCollection<BelravelAterramentoItem> resultado)
        {
            var item = new BelravelAterramentoItem();
            var partes = (dados ?? string.Empty).Split('|');
            if (partes.Length > 0 && !string.IsNullOrWhiteSpace(partes[0])) item.Esquema = partes[0];
            if (partes.Length > 1 && double.TryParse(partes[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double v)) item.U0V = v;
            if (partes.Length > 2 && double.TryParse(partes[2], NumberStyles.Any, CultureInfo.InvariantCulture, out v))
            {
                bool informado = false;
                if (partes.Length > 6)
                {
                    string flag = (partes[6] ?? string.Empty).Trim();
                    informado = flag == "1"
                        || string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(flag, "sim", StringComparison.OrdinalIgnoreCase);
                }
                item.CarregarRaPersistido(v, informado);
            }
            if (partes.Length > 3 && double.TryParse(partes[3], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) item.IdrMa = v;
            if (partes.Length > 4 && double.TryParse(partes[4], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) item.UlV = v;
            if (partes.Length > 5 && !string.IsNullOrWhiteSpace(partes[5])) item.PontoSeparacaoPen = partes[5];
            resultado.Add(item);
        }

        /// <summary>
        /// Copies the stored fields into a new item; Ra and its informed flag go through
        /// CarregarRaPersistido, matching how they are loaded from storage. A null source yields a
        /// default item.
        /// </summary>
        private static BelravelAterramentoItem ClonarConfiguracao(BelravelAterramentoItem origem)
        {
            origem ??= new BelravelAterramentoItem();
            var clone = new BelravelAterramentoItem
            {
                Esquema = origem.Esquema,
                U0V = origem.U0V,
                IdrMa = origem.IdrMa,
                UlV = origem.UlV,
                PontoSeparacaoPen = origem.PontoSeparacaoPen,
                PainelOrigem = origem.PainelOrigem,
                PainelDestino = origem.PainelDestino
            };
            clone.CarregarRaPersistido(origem.RaOhm, origem.RaInformado);
            return clone;
        }

        /// <summary>
        /// Base64 keeps names free of tabs and newlines, which are the V2 field and line
        /// separators; null becomes an empty string.
        /// </summary>
        private static string CodificarTexto(string valor)
        {
            try { return Convert.ToBase64String(Encoding.UTF8.GetBytes(valor ?? string.Empty)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Blank input gives an empty string; text that is not valid base64 is returned unchanged
        /// rather than failing the whole read.
        /// </summary>
        private static string DecodificarTexto(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
                return Encoding.UTF8.GetString(Convert.FromBase64String((valor ?? string.Empty).Trim()));
            }
            catch { return valor ?? string.Empty; }
        }

        /// <summary>
        /// Produces the key used for panel comparisons: trimmed, upper-cased invariantly and
        /// stripped of anything that is not a letter or digit. Example: ' qd-01 ' gives 'QD01', the
        /// same as 'QD 01'. Blank input gives an empty string.
        /// </summary>
        private static string NormalizarPainel(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            var sb = new StringBuilder();
            string texto = valor.Trim().ToUpperInvariant();
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null and blank names both normalize to empty and therefore match each other.
        /// </summary>
        private static bool PainelIgual(string a, string b)
        {
            return string.Equals(NormalizarPainel(a), NormalizarPainel(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The separator keeps pairs apart that would otherwise concatenate alike: 'A'+'BC' gives
        /// 'A::BC', while 'AB'+'C' gives 'AB::C'.
        /// </summary>
        private static string CriarChaveAlimentador(string origem, string destino)
        {
            return NormalizarPainel(origem) + "::" + NormalizarPainel(destino);
        }

        /// <summary>
        /// Used to match panel settings by name in AplicarEmItem, with the same normalization as
        /// the other panel comparisons.
        /// </summary>
        private static string NormalizarNomePainelTt(string valor)
        {
            return NormalizarPainel(valor);
        }

        /// <summary>
        /// Classifies the PEN conductor from the adopted cable type's Material and Nome, or from
        /// TipoCaboTexto when no type is adopted. Aluminium is tested first, so a name carrying
        /// both markers gives 'Alumínio'. When neither matches, the trimmed raw material is
        /// returned, which is empty when no type is adopted.
        /// </summary>
        private static string ObterMaterialPen(CircuitoDimensionamentoItem item)
        {
            if (item == null)
                return string.Empty;

            string material = item.TipoCaboAdotado != null
                ? (item.TipoCaboAdotado.Material ?? string.Empty).Trim()
                : string.Empty;

            string nome = item.TipoCaboAdotado != null
                ? (item.TipoCaboAdotado.Nome ?? string.Empty).ToUpperInvariant()
                : (item.TipoCaboTexto ?? string.Empty).ToUpperInvariant();

            string textoMaterial = material.ToUpperInvariant();
            // Tests run on upper-cased text; the spaced ' AL ' and the '[AL/' form avoid matching
            // words that merely contain those letters.
            if (textoMaterial.Contains("ALUM") || textoMaterial == "AL" || textoMaterial.StartsWith("AL ")
                || nome.Contains("[AL/") || nome.Contains(" AL "))
                return "Alumínio";

            if (textoMaterial.Contains("COBRE") || textoMaterial.Contains("COPPER") || textoMaterial == "CU"
                || textoMaterial.StartsWith("CU ") || nome.Contains("[CU/") || nome.Contains(" CU "))
                return "Cobre";

            return material;
        }

        /// <summary>
        /// Refreshes each item's PEN section, material and availability flag from its matching
        /// feeder, and resets them to zero, empty and false when none matches. An item with a blank
        /// destination matches the first feeder from its source panel.
        /// </summary>
        private static void AtualizarDadosPenAterramentos(
            IEnumerable<BelravelAterramentoItem> aterramentos,
            IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            var alimentadores = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda)
                .ToList();

            foreach (var at in (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>()).Where(x => x != null))
            {
                var dim = alimentadores.FirstOrDefault(x =>
                    PainelIgual(x.Painel, at.PainelOrigem)
                    && (string.IsNullOrWhiteSpace(at.PainelDestino) || PainelIgual(x.PainelDestino, at.PainelDestino)));

                if (dim == null)
                {
                    // Fallback: permite localizar o alimentador também pelo nome interno
                    // do QDC/painel carga, quando o dimensionamento foi gravado com esse modelo.
                    dim = alimentadores.FirstOrDefault(x =>
                        PainelIgual(x.Painel, at.PainelOrigem)
                        && (PainelIgual(x.DescricaoCargaQdc, at.PainelDestino) || PainelIgual(x.Nome, at.PainelDestino)));
                }

                if (dim == null)
                {
                    at.AtualizarDadosPen(0.0, string.Empty, false);
                    continue;
                }

                // The suggested neutral section wins when above 0.0001 mm²; otherwise the adopted
                // section is used. Example: neutral 0 and adopted 16 give 16 with the flag true;
                // both zero give 0 with the flag false.
                double secaoPen = dim.SecaoNeutroSugeridaMm2 > 0.0001
                    ? dim.SecaoNeutroSugeridaMm2
                    : dim.SecaoAdotadaMm2;

                string material = ObterMaterialPen(dim);
                at.AtualizarDadosPen(secaoPen, material, secaoPen > 0.0001);
            }
        }

        /// <summary>
        /// Lookup order: the item whose destination is the panel, then one whose source is the
        /// panel, then the generic item; null when the list is empty or nothing applies.
        /// </summary>
        public static BelravelAterramentoItem ObterParaPainel(IEnumerable<BelravelAterramentoItem> aterramentos, string painel)
        {
            var lista = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();
            if (lista.Count == 0) return null;

            var exatoDestino = lista.FirstOrDefault(x => PainelIgual(x.PainelDestino, painel));
            if (exatoDestino != null) return exatoDestino;

            var exatoOrigem = lista.FirstOrDefault(x => PainelIgual(x.PainelOrigem, painel));
            if (exatoOrigem != null) return exatoOrigem;

            return lista.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.PainelOrigem) && string.IsNullOrWhiteSpace(x.PainelDestino));
        }

        /// <summary>
        /// Picks the earthing item for a check row. Protection feeders first try their source panel
        /// with Descricao as destination (or an item with no destination), then any item from that
        /// source. Every row then tries an item whose destination is its own panel, and finally the
        /// generic item; null if none applies.
        /// </summary>
        public static BelravelAterramentoItem ObterParaItem(IEnumerable<BelravelAterramentoItem> aterramentos, BelravelCurtoCircuitoItem item)
        {
            var lista = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();
            if (lista.Count == 0) return null;

            if (item != null && item.EhAlimentadorProtecao)
            {
                // Para o alimentador/disjuntor geral, usa o esquema do alimentador cuja
                // descrição corresponde ao painel/QDC de destino do próprio disjuntor.
                // Essa leitura evita herdar fronteiras/PEN de AS internos do QDC
                // quando o alimentador tem outro esquema de aterramento.
                var exato = lista.FirstOrDefault(x =>
                    PainelIgual(x.PainelOrigem, item.Painel)
                    && (string.IsNullOrWhiteSpace(x.PainelDestino) || PainelIgual(x.PainelDestino, item.Descricao)));
                if (exato != null) return exato;

                var origem = lista.FirstOrDefault(x => PainelIgual(x.PainelOrigem, item.Painel));
                if (origem != null) return origem;
            }

            if (item != null)
            {
                var destino = lista.FirstOrDefault(x => PainelIgual(x.PainelDestino, item.Painel));
                if (destino != null) return destino;
            }

            return lista.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.PainelOrigem) && string.IsNullOrWhiteSpace(x.PainelDestino));
        }

        /// <summary>
        /// PEN data is refreshed before rows are updated so items carry current sizing values.
        /// Sizing rows are indexed by circuit id, keeping the first row when an id repeats, which
        /// ToDictionary alone would reject.
        /// </summary>
        public static void AplicarVerificacaoAterramento(IEnumerable<BelravelCurtoCircuitoItem> itens, IEnumerable<CircuitoDimensionamentoItem> dimensionamento, IEnumerable<BelravelAterramentoItem> aterramentos, IEnumerable<BelravelDpsPainelItem> configuracoesPaineis = null)
        {
            var listaAterramentos = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();

            AtualizarDadosPenAterramentos(listaAterramentos, dimensionamento);

            var porId = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.CircuitoId != null && x.CircuitoId != ElementId.InvalidElementId)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.CircuitoId))
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var item in itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
            {
                if (item == null) continue;
                BelravelAterramentoItem esquema = ObterParaItem(listaAterramentos, item);
                AplicarEmItem(item, dimensionamento, porId, esquema, configuracoesPaineis);
            }
        }

        public static void AplicarVerificacaoAterramento(IEnumerable<BelravelCurtoCircuitoItem> itens, IEnumerable<CircuitoDimensionamentoItem> dimensionamento, BelravelAterramentoItem aterramento, IEnumerable<BelravelDpsPainelItem> configuracoesPaineis = null)
        {
            // A null item behaves as an empty list, so every row gets an empty scheme and zero
            // earthing values.
            AplicarVerificacaoAterramento(itens, dimensionamento, aterramento != null ? new[] { aterramento } : Enumerable.Empty<BelravelAterramentoItem>(), configuracoesPaineis);
        }

        /// <summary>
        /// Gives the scheme used for one row. Protection feeders, non-TN-C-S items and TN-C-S items
        /// without a valid PEN point keep the stored scheme. Otherwise the row is TN-S when its
        /// panel is the PEN point, or when it is the branch destination and the PEN point sits at
        /// either end. Example: source QGBT, destination QD1, PEN at QD1: circuits in QD1 get TN-S,
        /// circuits in QGBT stay TN-C-S.
        /// </summary>
        private static string ObterEsquemaEfetivoNoPainel(BelravelCurtoCircuitoItem item, BelravelAterramentoItem aterramento)
        {
            if (aterramento == null) return string.Empty;
            string esquema = (aterramento.Esquema ?? string.Empty).Trim();

            // O PEN só existe até o ponto de separação do TN-C-S. Dessa linha em diante
            // o aterramento daquele ramo/painel deve ser tratado como TN-S, sem que o
            // recálculo use o esquema TN-C-S remanescente do alimentador.
            if (item == null || item.EhAlimentadorProtecao || !string.Equals(esquema, "TN-C-S", StringComparison.OrdinalIgnoreCase))
                return esquema;

            if (string.IsNullOrWhiteSpace(aterramento.PontoSeparacaoPen) || !aterramento.PontoSeparacaoValidoNoRamo)
                return esquema;

            string painelItem = NormalizarPainel(item.Painel);
            string painelOrigem = NormalizarPainel(aterramento.PainelOrigem);
            string painelDestino = NormalizarPainel(aterramento.PainelDestino);
            string pontoSeparacao = NormalizarPainel(aterramento.PontoSeparacaoPen);

            bool separadoNaOrigem = !string.IsNullOrWhiteSpace(painelOrigem)
                && string.Equals(pontoSeparacao, painelOrigem, StringComparison.OrdinalIgnoreCase);
            bool separadoNoDestino = !string.IsNullOrWhiteSpace(painelDestino)
                && string.Equals(pontoSeparacao, painelDestino, StringComparison.OrdinalIgnoreCase);

            // Regra de exibição/cálculo do software: no TN-C-S o PEN é válido até o
            // ponto de separação; abaixo dele todos os painéis devem ser tratados como TN-S.
            if ((!string.IsNullOrWhiteSpace(painelItem)
                    && string.Equals(painelItem, pontoSeparacao, StringComparison.OrdinalIgnoreCase))
                || (separadoNaOrigem
                    && !string.IsNullOrWhiteSpace(painelDestino)
                    && string.Equals(painelItem, painelDestino, StringComparison.OrdinalIgnoreCase))
                || (separadoNoDestino
                    && !string.IsNullOrWhiteSpace(painelDestino)
                    && string.Equals(painelItem, painelDestino, StringComparison.OrdinalIgnoreCase)))
            {
                return "TN-S";
            }

            return esquema;
        }

        /// <summary>
        /// Copies the chosen earthing values onto the row, sets its IDR fields and calls
        /// item.Atualizar. The IDR fields are reset first so a row processed again without an IDR
        /// keeps no values from an earlier pass.
        /// </summary>
        private static void AplicarEmItem(BelravelCurtoCircuitoItem item, IEnumerable<CircuitoDimensionamentoItem> dimensionamento, IDictionary<long, CircuitoDimensionamentoItem> porId, BelravelAterramentoItem aterramento, IEnumerable<BelravelDpsPainelItem> configuracoesPaineis)
        {
            string esquema = ObterEsquemaEfetivoNoPainel(item, aterramento);
            double u0 = aterramento != null ? aterramento.U0V : 0.0;
            double ra = aterramento != null ? aterramento.RaOhm : 0.0;
            double ul = aterramento != null ? aterramento.UlV : 0.0;

            item.EsquemaAterramento = esquema ?? string.Empty;
            item.U0TnV = u0;
            item.RaTtOhm = ra;
            item.RaTtInformado = aterramento != null && aterramento.RaInformado;
            item.UlTtV = ul;
            item.UsaIdrTt = false;
            item.CorrenteIdrConfiguradaA = 0.0;
            item.SensibilidadeIdrTtMa = 0.0;
            item.ModoIdrTt = string.Empty;
            item.GrupoIdrTt = 0;
            item.OrigemIdrTt = string.Empty;
            item.ClasseIdrTt = string.Empty;

            CircuitoDimensionamentoItem dim = null;
            try
            {
                // Lookup by circuit id first; any failure while converting the id is ignored and
                // the row falls back to panel and circuit number.
                if (item.CircuitoId != null && item.CircuitoId != ElementId.InvalidElementId)
                    porId.TryGetValue(RevitCompatibility.ObterValorId(item.CircuitoId), out dim);
            }
            catch { }
            // This fallback compares trimmed text case-insensitively without NormalizarPainel, so
            // 'QD-1' and 'QD1' do not match here.
            if (dim == null)
                dim = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                    .FirstOrDefault(x => x != null
                        && string.Equals((x.Painel ?? string.Empty).Trim(), (item.Painel ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals((x.Numero ?? string.Empty).Trim(), (item.Circuito ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

            if (dim != null)
            {
                // The IDR counts only when both configured and used; current and sensitivity stay
                // zero otherwise, while mode and group are copied either way.
                item.UsaIdrTt = dim.IdrConfigurado && dim.UsaIdr;
                item.CorrenteIdrConfiguradaA = item.UsaIdrTt ? dim.CorrenteIdrA : 0.0;
                item.SensibilidadeIdrTtMa = item.UsaIdrTt ? dim.SensibilidadeIdrMa : 0.0;
                item.ModoIdrTt = dim.ModoIdr ?? string.Empty;
                item.GrupoIdrTt = dim.GrupoIdr;
                if (item.UsaIdrTt)
                {
                    item.OrigemIdrTt = string.IsNullOrWhiteSpace(item.ModoIdrTt) ? "IDR do circuito" : item.ModoIdrTt;
                    // Type defaults to 'A'. Example: TipoIdr empty and ModoIdr 'Seletivo' give
                    // 'Tipo A seletivo S'; TipoIdr 'B' with no mode gives 'Tipo B instantâneo' and
                    // origin 'IDR do circuito'.
                    string tipoEfetivo = string.IsNullOrWhiteSpace(dim.TipoIdr) ? "A" : dim.TipoIdr.Trim();
                    bool exigeTipoS = !string.IsNullOrWhiteSpace(item.ModoIdrTt) && (item.ModoIdrTt.IndexOf("TIPO S", StringComparison.OrdinalIgnoreCase) >= 0 || item.ModoIdrTt.IndexOf("SELETIVO", StringComparison.OrdinalIgnoreCase) >= 0);
                    item.ClasseIdrTt = "Tipo " + tipoEfetivo + (exigeTipoS ? " seletivo S" : " instantâneo");
                }
            }


            // A feeder without its own IDR can take the main IDR of the destination panel. Panel
            // names match when equal after normalization.
            if (item.EhAlimentadorProtecao && !item.UsaIdrTt)
            {
                string destino = (item.Descricao ?? string.Empty).Trim();
                string destinoNormalizado = NormalizarNomePainelTt(destino);
                var dps = (configuracoesPaineis ?? Enumerable.Empty<BelravelDpsPainelItem>())
                    .FirstOrDefault(x =>
                    {
                        if (x == null)
                            return false;
                        string painelNormalizado = NormalizarNomePainelTt(x.Painel);
                        if (string.IsNullOrWhiteSpace(painelNormalizado) || string.IsNullOrWhiteSpace(destinoNormalizado))
                            return false;
                        return string.Equals(painelNormalizado, destinoNormalizado, StringComparison.OrdinalIgnoreCase);
                    });

                // Needs UsarIdrPrincipal and a positive sensitivity. Without a required class set
                // on the panel, 100 mA or more is labelled selective: 300 mA gives 'Tipo A
                // seletivo S', 30 mA gives 'Tipo A instantâneo'.
                if (dps != null && dps.UsarIdrPrincipal && dps.SensibilidadeIdrPrincipalMa > 0.0)
                {
                    item.UsaIdrTt = true;
                    item.CorrenteIdrConfiguradaA = dps.CorrenteIdrPrincipalA;
                    item.SensibilidadeIdrTtMa = dps.SensibilidadeIdrPrincipalMa;
                    item.ModoIdrTt = "Principal";
                    item.GrupoIdrTt = 0;
                    item.OrigemIdrTt = "IDR principal do painel " + (dps.Painel ?? destino);
                    item.ClasseIdrTt = string.IsNullOrWhiteSpace(dps.TipoClasseIdrRequerida)
                        ? (dps.SensibilidadeIdrPrincipalMa >= 100.0 ? "Tipo A seletivo S" : "Tipo A instantâneo")
                        : dps.TipoClasseIdrRequerida;
                }
            }

            // Called last so the row's own update sees the scheme, earthing values and IDR data
            // set above.
            item.Atualizar();
        }

        /// <summary>
        /// Matches rows to each earthing item: feeders whose panel is the item's source and whose
        /// Descricao is its destination (any feeder from that source when the destination is
        /// blank), and circuits whose panel is the destination. The generic item with no panels
        /// takes every row.
        /// </summary>
        public static void AtualizarResumosAterramento(IEnumerable<BelravelAterramentoItem> aterramentos,
            IEnumerable<BelravelCurtoCircuitoItem> alimentadores,
            IEnumerable<BelravelCurtoCircuitoItem> circuitos)
        {
            var alims = (alimentadores ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                .Where(x => x != null)
                .ToList();
            var circs = (circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                .Where(x => x != null)
                .ToList();

            foreach (var aterramento in (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>()).Where(x => x != null))
            {
                bool temEscopo = !string.IsNullOrWhiteSpace(aterramento.PainelOrigem) || !string.IsNullOrWhiteSpace(aterramento.PainelDestino);

                IEnumerable<BelravelCurtoCircuitoItem> alimRelacionados = temEscopo
                    ? alims.Where(x => PainelIgual(x.Painel, aterramento.PainelOrigem)
                        && (string.IsNullOrWhiteSpace(aterramento.PainelDestino) || PainelIgual(x.Descricao, aterramento.PainelDestino)))
                    : alims;

                IEnumerable<BelravelCurtoCircuitoItem> circRelacionados = temEscopo
                    ? circs.Where(x => PainelIgual(x.Painel, aterramento.PainelDestino))
                    : circs;

                AtualizarResumoAterramento(aterramento, alimRelacionados, circRelacionados);
            }
        }

        /// <summary>
        /// Rebuilds the counters from zero, so it can be rerun after each check. TT items count
        /// circuits only, by ResultadoTt; other schemes classify feeders and circuits by their TN
        /// and disconnection-time results. NotificarResumo is called at the end of both paths.
        /// </summary>
        public static void AtualizarResumoAterramento(BelravelAterramentoItem aterramento, IEnumerable<BelravelCurtoCircuitoItem> alimentadores, IEnumerable<BelravelCurtoCircuitoItem> circuitos)
        {
            if (aterramento == null) return;

            aterramento.AlimentadoresConformes = 0;
            aterramento.CircuitosConformes = 0;
            aterramento.Pendentes = 0;
            aterramento.NaoConformes = 0;
            aterramento.PendentesCurvaTempo = 0;
            aterramento.PendentesIccMinimaOrigem = 0;
            aterramento.PendentesXr = 0;
            aterramento.PendentesProtecao = 0;
            aterramento.PendentesOutros = 0;
            aterramento.CircuitosTtConformes = 0;
            aterramento.CircuitosTtSemIdr = 0;
            aterramento.CircuitosTtNaoConformes = 0;
            aterramento.PaineisTtConformes = 0;
            aterramento.PaineisTtPendentes = 0;

            if (aterramento.EhTt)
            {
                var circRelacionados = (circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                    .Where(x => x != null)
                    .ToList();

                foreach (var item in circRelacionados)
                {
                    string resultado = item.ResultadoTt ?? string.Empty;
                    // Order matters: a result starting with 'Conforme' is tested first, then 'sem
                    // IDR' anywhere, so a non-conforming text that mentions 'sem IDR' counts as
                    // without IDR. Anything unrecognised counts as pending.
                    if (resultado.StartsWith("Conforme", StringComparison.OrdinalIgnoreCase))
                    {
                        aterramento.CircuitosTtConformes++;
                    }
                    else if (resultado.IndexOf("sem IDR", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        aterramento.CircuitosTtSemIdr++;
                    }
                    else if (resultado.StartsWith("Não conforme", StringComparison.OrdinalIgnoreCase))
                    {
                        aterramento.CircuitosTtNaoConformes++;
                    }
                    else
                    {
                        aterramento.Pendentes++;
                    }
                }

                // A panel counts as conforming only when every one of its circuits starts with
                // 'Conforme'; grouping is by trimmed, case-insensitive panel name, without
                // NormalizarPainel.
                foreach (var gp in circRelacionados.GroupBy(x => (x.Painel ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    if (gp.Any() && gp.All(x => (x.ResultadoTt ?? string.Empty).StartsWith("Conforme", StringComparison.OrdinalIgnoreCase)))
                        aterramento.PaineisTtConformes++;
                    else
                        aterramento.PaineisTtPendentes++;
                }

                aterramento.NotificarResumo();
                return;
            }

            void avaliarItem(BelravelCurtoCircuitoItem item, bool alimentador)
            {
                if (item == null) return;

                string tn = item.ResultadoTn ?? string.Empty;
                string tempo = item.ResultadoTempoDesligamento ?? string.Empty;

                // A 'Não conforme' in either result decides the row; conformity needs both results
                // to start with 'Conforme'.
                if (tn.StartsWith("Não conforme", StringComparison.OrdinalIgnoreCase)
                    || tempo.StartsWith("Não conforme", StringComparison.OrdinalIgnoreCase))
                {
                    aterramento.NaoConformes++;
                    return;
                }

                if (tn.StartsWith("Conforme", StringComparison.OrdinalIgnoreCase)
                    && tempo.StartsWith("Conforme", StringComparison.OrdinalIgnoreCase))
                {
                    if (alimentador) aterramento.AlimentadoresConformes++;
                    else aterramento.CircuitosConformes++;
                    return;
                }

                // A pending row counts once in Pendentes but can fall into several subcategories,
                // so their totals may exceed it. Example: tn mentions 'curva' and the minimum Icc
                // is an estimate: Pendentes +1, PendentesCurvaTempo +1, PendentesIccMinimaOrigem
                // +1.
                aterramento.Pendentes++;
                bool classificada = false;

                if (tn.IndexOf("curva", StringComparison.OrdinalIgnoreCase) >= 0
                    || tempo.IndexOf("curva", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    aterramento.PendentesCurvaTempo++;
                    classificada = true;
                }

                if (item.IccMinimaEhEstimativa
                    || tn.IndexOf("confirmar Icc mínima", StringComparison.OrdinalIgnoreCase) >= 0
                    || tempo.IndexOf("confirmar Icc mínima", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    aterramento.PendentesIccMinimaOrigem++;
                    classificada = true;
                }

                // Missing X/R is counted only when the minimum Icc is not already an estimate,
                // which is tallied above instead.
                if (!item.IccMinimaEhEstimativa && item.IccMinimaRxNaoInformado)
                {
                    aterramento.PendentesXr++;
                    classificada = true;
                }

                if (tn.IndexOf("Proteção pendente", StringComparison.OrdinalIgnoreCase) >= 0
                    || tempo.IndexOf("Proteção pendente", StringComparison.OrdinalIgnoreCase) >= 0
                    || tn.IndexOf("Disjuntor pendente", StringComparison.OrdinalIgnoreCase) >= 0
                    || tempo.IndexOf("Disjuntor pendente", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    aterramento.PendentesProtecao++;
                    classificada = true;
                }

                // Collects pending rows that matched none of the checks above.
                if (!classificada)
                {
                    aterramento.PendentesOutros++;
                }
            }

            foreach (var a in alimentadores ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                avaliarItem(a, true);

            foreach (var c in circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                avaliarItem(c, false);

            aterramento.NotificarResumo();
        }

        /// <summary>
        /// Writes the whole list as one V2 text value, replacing what was stored. A null document
        /// or an empty list returns without writing, leaving stored data as it was.
        /// </summary>
        public static void Gravar(Document doc, IEnumerable<BelravelAterramentoItem> itens)
        {
            if (doc == null) return;
            var lista = (itens ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();
            if (lista.Count == 0) return;

            // A transaction is opened here only when the document is not already inside one;
            // otherwise the change rides on the caller's transaction, which the caller must
            // commit.
            bool ownTransaction = !doc.IsModifiable;
            Transaction transaction = null;

            try
            {
                if (ownTransaction)
                {
                    transaction = new Transaction(doc, "BELRAVEL - Esquema de aterramento por alimentador");
                    transaction.Start();
                }

                var schema = Schema.Lookup(SchemaGuid);
                // Created on first save with public read and write access and a single string
                // field.
                if (schema == null)
                {
                    var builder = new SchemaBuilder(SchemaGuid);
                    builder.SetSchemaName("BELRAVEL_EsquemaAterramento");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField(FieldName, typeof(string));
                    schema = builder.Finish();
                }

                var linhas = new List<string> { MetaV2 };
                foreach (var item in lista)
                {
                    // Fields follow the order LerV2 expects: base64 source, destination and scheme
                    // (a null scheme is stored as 'TN-S'), then U0, Ra, IDR mA and UL in invariant
                    // culture so they parse back, then the base64 PEN point and '1' or '0' for Ra
                    // informed.
                    linhas.Add(string.Join("\t",
                        CodificarTexto(item.PainelOrigem),
                        CodificarTexto(item.PainelDestino),
                        CodificarTexto(item.Esquema ?? "TN-S"),
                        item.U0V.ToString(CultureInfo.InvariantCulture),
                        item.RaOhm.ToString(CultureInfo.InvariantCulture),
                        item.IdrMa.ToString(CultureInfo.InvariantCulture),
                        item.UlV.ToString(CultureInfo.InvariantCulture),
                        CodificarTexto(item.PontoSeparacaoPen),
                        item.RaInformado ? "1" : "0"));
                }

                var entity = new Entity(schema);
                // Lines are joined with '\n' after the marker line; SetEntity replaces any entity
                // of this schema already on the project information.
                entity.Set(schema.GetField(FieldName), string.Join("\n", linhas));
                doc.ProjectInformation.SetEntity(entity);

                if (ownTransaction)
                    transaction.Commit();
            }
            catch
            {
                // Only a transaction opened here is rolled back; the exception is rethrown so the
                // caller sees the failure.
                if (ownTransaction && transaction != null && transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
                throw;
            }
        }
    }
}
