/*
 * Finds four CSV protection tables on disk, imports them through the catalog, selectivity and
 * cascade importers, and keeps each result in a static cache keyed by a file signature. Each
 * public reader first builds the signature from the located path, size and write time. It returns
 * a copy of the cached list when the signature matches and the cache is non-empty, and otherwise
 * imports the file again and replaces the cache. Located paths are cached separately and rechecked
 * with File.Exists on every call. Each lookup or import stores a status per file, which
 * ObterDiagnosticoCarregamento joins into one support string, and InvalidarCache makes the next
 * read of every table search and import again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    /// <summary>
    /// Ponto único de localização e leitura das bases externas de proteção.
    /// A busca não depende de endereço fixo nem de application.txt: procura nas pastas da DLL
    /// e em pastas comuns do aplicativo.
    /// </summary>
    internal static class BelravelBaseProtecaoExterna
    {
        /// <summary>
        /// The two device files are read together by LerDispositivos, while the selectivity and
        /// cascade files each have their own reader and cache.
        /// </summary>
        public const string ArquivoDispositivos = "BELRAVEL_Dispositivos_Protecao.csv";
        public const string ArquivoDps = "BELRAVEL_Dispositivos_DPS.csv";
        public const string ArquivoSeletividade = "BELRAVEL_Seletividade.csv";
        public const string ArquivoCascata = "BELRAVEL_Cascata.csv";

        /// <summary>
        /// Diagnosticos keeps only the latest status per file name, compared case-insensitively, so
        /// a later read overwrites the message of an earlier one.
        /// </summary>
        private static readonly object DiagnosticoLock = new object();
        private static readonly Dictionary<string, string> Diagnosticos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// CacheLock guards both the located-path cache and the three table caches with their
        /// signatures, so InvalidarCache can reset all of them under one lock.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static readonly Dictionary<string, string> CaminhosCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty signature never equals a computed one, because a computed signature always
        /// contains "|", so the empty starting value forces the first read to import.
        /// </summary>
        private static string _assinaturaDispositivos = string.Empty;
        private static List<BelravelDispositivoCatalogoItem> _cacheDispositivos = new List<BelravelDispositivoCatalogoItem>();
        private static string _assinaturaSeletividade = string.Empty;
        private static List<BelravelTabelaSelectividadeItem> _cacheSeletividade = new List<BelravelTabelaSelectividadeItem>();
        private static string _assinaturaCascata = string.Empty;
        private static List<BelravelTabelaCascataItem> _cacheCascata = new List<BelravelTabelaCascataItem>();

        /// <summary>Resumo visível para suporte quando uma tabela é encontrada, mas todos os seus registros são inválidos.</summary>
        public static string ObterDiagnosticoCarregamento()
        {
            // The status entries are read under the same lock that RegistrarDiagnostico uses to
            // write them, so the summary never sees a half-written entry.
            lock (DiagnosticoLock)
            {
                string dll = string.Empty;
                // If the assembly location cannot be read, the error text takes the place of the
                // path, so the summary is still produced.
                try { dll = Assembly.GetExecutingAssembly().Location ?? string.Empty; }
                catch (Exception ex) { dll = "ERRO: " + ex.Message; }
                StringBuilder resultado = new StringBuilder();
                resultado.Append("BASE_EXTERNA: DLL=").Append(dll).Append(". ");
                // Files that no reader has tried yet are reported as "ainda não consultado" rather
                // than being left out, so the summary always names all four files.
                foreach (string arquivo in new[] { ArquivoDispositivos, ArquivoDps, ArquivoSeletividade, ArquivoCascata })
                {
                    resultado.Append(arquivo).Append("=");
                    string status;
                    resultado.Append(Diagnosticos.TryGetValue(arquivo, out status) ? status : "ainda não consultado");
                    resultado.Append(". ");
                }
                return resultado.ToString();
            }
        }

        private static void RegistrarDiagnostico(string arquivo, string mensagem)
        {
            lock (DiagnosticoLock)
            {
                // A null message is stored as an empty string, so the summary never contains a
                // null.
                Diagnosticos[arquivo] = mensagem ?? string.Empty;
            }
        }

        /// <summary>
        /// Folders are produced lazily and in priority order, and Localizar stops at the first
        /// folder holding the file, so later folders are checked only when earlier ones miss.
        /// </summary>
        private static IEnumerable<string> PastasCandidatas()
        {
            string pastaDll = string.Empty;
            try { pastaDll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty; }
            catch { /* sem diretório da DLL disponível */ }

            if (!string.IsNullOrWhiteSpace(pastaDll))
            {
                // Prioridade de implantação: Protecao ao lado da DLL, ou Protecao dentro de Dados.
                yield return Path.Combine(pastaDll, "Protecao");
                // Both the unaccented and accented spellings of the folder name are tried, because
                // they are different folder names on disk.
                yield return Path.Combine(pastaDll, "Proteção");
                yield return Path.Combine(pastaDll, "Dados", "Protecao");
                yield return Path.Combine(pastaDll, "Dados", "Proteção");
                // The DLL folder itself is tried after the four subfolders, so a copy inside a
                // Protecao folder takes precedence over one placed directly beside the DLL.
                yield return pastaDll;
            }

            // When no DLL folder can be found, only these machine-wide application-data folders
            // are searched.
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrWhiteSpace(programData))
            {
                yield return Path.Combine(programData, "BELRAVEL Electric Tools", "Dados", "Protecao");
                yield return Path.Combine(programData, "BELRAVEL Electric Tools", "Dados", "Proteção");
            }
        }

        private static string Localizar(string nome, out string auditoria)
        {
            StringBuilder trilha = new StringBuilder();
            // Distinct uses a case-insensitive comparison, so a folder that appears twice in the
            // list is checked and recorded in the trail only once.
            foreach (string pasta in PastasCandidatas().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string caminho = Path.Combine(pasta, nome);
                    bool existe = File.Exists(caminho);
                    // Every folder tried is appended to the audit trail, whether it was found or
                    // not, so a miss shows the full list of paths that were searched.
                    trilha.Append("[").Append(caminho).Append(" => ").Append(existe ? "ENCONTRADO" : "não encontrado").Append("] ");
                    if (existe)
                    {
                        auditoria = trilha.ToString();
                        return caminho;
                    }
                }
                catch (Exception ex) { trilha.Append("[ERRO em ").Append(pasta).Append(": ").Append(ex.Message).Append("] "); }
            }

            auditoria = trilha.ToString();
            // An empty string means the file was found in no folder, and every caller tests for
            // this with IsNullOrWhiteSpace.
            return string.Empty;
        }

        private static string LocalizarCacheado(string nome, out string auditoria)
        {
            lock (CacheLock)
            {
                string memoria;
                // A cached path is used only if the file still exists there. If it was deleted or
                // moved, the full search runs again and its result replaces the old entry.
                if (CaminhosCache.TryGetValue(nome ?? string.Empty, out memoria)
                    && !string.IsNullOrWhiteSpace(memoria)
                    && File.Exists(memoria))
                {
                    auditoria = "[CACHE " + memoria + " => ENCONTRADO]";
                    return memoria;
                }
            }

            // The full search runs outside the lock, so the lock is held only while the dictionary
            // is read or written.
            string caminho = Localizar(nome, out auditoria);
            if (!string.IsNullOrWhiteSpace(caminho))
            {
                // Only successful lookups are cached, so a file missing now is searched for again
                // on the next call.
                lock (CacheLock) { CaminhosCache[nome ?? string.Empty] = caminho; }
            }
            return caminho;
        }

        private static string AssinaturaArquivo(string nome, out string caminho, out string auditoria)
        {
            caminho = LocalizarCacheado(nome, out auditoria);
            if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
            {
                // For a missing file the signature is "name|AUSENTE" and caminho comes back empty,
                // which the readers report as "ARQUIVO NÃO LOCALIZADO".
                return (nome ?? string.Empty) + "|AUSENTE";
            }
            try
            {
                FileInfo info = new FileInfo(caminho);
                // The signature is path, size and UTC write ticks, for example
                // "…\BELRAVEL_Cascata.csv|2048|638000000000000000". Any edit that changes the size
                // or the write time invalidates the cached table.
                return caminho + "|" + info.Length.ToString(CultureInfo.InvariantCulture)
                    + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { return caminho + "|SEM_ASSINATURA"; }
        }

        /// <summary>
        /// The lists are cleared in place, but readers only ever return copies, so lists already
        /// given to callers keep their contents.
        /// </summary>
        public static void InvalidarCache()
        {
            lock (CacheLock)
            {
                _assinaturaDispositivos = string.Empty;
                _cacheDispositivos.Clear();
                _assinaturaSeletividade = string.Empty;
                _cacheSeletividade.Clear();
                _assinaturaCascata = string.Empty;
                _cacheCascata.Clear();
                CaminhosCache.Clear();
            }
        }

        public static List<BelravelDispositivoCatalogoItem> LerDispositivos()
        {
            // Order matters: the main catalog comes before the surge-protection file, so in the
            // de-duplication below an entry from the main file wins over a duplicate from the
            // second.
            string[] arquivos = new[] { ArquivoDispositivos, ArquivoDps };
            Dictionary<string, string> assinaturas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> auditorias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> assinaturaLista = new List<string>();
            foreach (string arquivo in arquivos)
            {
                string caminho;
                string auditoria;
                assinaturaLista.Add(AssinaturaArquivo(arquivo, out caminho, out auditoria));
                assinaturas[arquivo] = caminho;
                auditorias[arquivo] = auditoria;
            }
            // The two signatures are joined with "||", so a change to either file reloads both
            // files.
            string assinatura = string.Join("||", assinaturaLista);
            lock (CacheLock)
            {
                if (string.Equals(assinatura, _assinaturaDispositivos, StringComparison.Ordinal)
                    && _cacheDispositivos.Count > 0)
                {
                    return _cacheDispositivos.ToList();
                }
            }

            List<BelravelDispositivoCatalogoItem> lista = new List<BelravelDispositivoCatalogoItem>();
            foreach (string arquivo in arquivos)
            {
                string caminho = assinaturas[arquivo];
                string auditoria = auditorias[arquivo];
                try
                {
                    // A missing file is logged and skipped, so the other catalog can still supply
                    // devices.
                    if (string.IsNullOrWhiteSpace(caminho))
                    {
                        RegistrarDiagnostico(arquivo, "ARQUIVO NÃO LOCALIZADO; buscas=" + auditoria);
                        continue;
                    }
                    List<BelravelDispositivoCatalogoItem> itens = BelravelDispositivoCatalogoService.ImportarCsv(caminho);
                    foreach (BelravelDispositivoCatalogoItem item in itens ?? new List<BelravelDispositivoCatalogoItem>())
                    {
                        // Null items are dropped and each kept item has its OrigemDados
                        // overwritten, which marks where every returned device came from.
                        if (item != null) { item.OrigemDados = "Catálogo oficial BELRAVEL"; lista.Add(item); }
                    }
                    RegistrarDiagnostico(arquivo, "caminho=" + caminho + "; registros_validos="
                        + (itens == null ? 0 : itens.Count).ToString(CultureInfo.InvariantCulture)
                        + "; cache=atualizado; buscas=" + auditoria);
                }
                catch (Exception ex)
                {
                    RegistrarDiagnostico(arquivo, "ERRO=" + ex.GetType().Name + ": " + ex.Message + "; buscas=" + auditoria);
                    /* Continua com os demais catálogos. */
                }
            }

            List<BelravelDispositivoCatalogoItem> resultado = lista
                .Where(x => x != null)
                .GroupBy(x => Normalizar(x.Fabricante + "|" + x.Modelo + "|" + x.TensaoV.ToString("0.###", CultureInfo.InvariantCulture) + "|" + x.Categoria))
                .Select(g => g.First())
                .ToList();
            // The new list is cached even when it is empty, but the Count check above keeps an
            // empty cache from being reused.
            lock (CacheLock) { _assinaturaDispositivos = assinatura; _cacheDispositivos = resultado; }
            return resultado.ToList();
        }

        private static string Normalizar(string valor)
        {
            // FormD splits accented letters into a base letter plus a combining mark, so the mark
            // can be removed on the next line.
            string texto = (valor ?? string.Empty).Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
            string semAcento = new string(texto.Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
            // For example, " Disjuntor  Mão " becomes "DISJUNTOR  MÃO", then "DISJUNTOR  MAO"
            // without the mark, and finally "DISJUNTOR MAO" once the spaces are collapsed and
            // trimmed.
            return Regex.Replace(semAcento, "\\s+", " ").Trim();
        }

        public static List<BelravelTabelaSelectividadeItem> LerSeletividade()
        {
            string caminho;
            string auditoria;
            string assinatura = AssinaturaArquivo(ArquivoSeletividade, out caminho, out auditoria);
            lock (CacheLock)
            {
                if (string.Equals(assinatura, _assinaturaSeletividade, StringComparison.Ordinal)
                    && _cacheSeletividade.Count > 0)
                {
                    return _cacheSeletividade.ToList();
                }
            }
            try
            {
                // A missing file returns a new empty list and leaves the cache and its signature
                // as they were.
                if (string.IsNullOrWhiteSpace(caminho))
                {
                    RegistrarDiagnostico(ArquivoSeletividade, "ARQUIVO NÃO LOCALIZADO; buscas=" + auditoria);
                    return new List<BelravelTabelaSelectividadeItem>();
                }
                List<BelravelTabelaSelectividadeItem> resultado = BelravelTabelaSelectividadeService.ImportarCsv(caminho);
                RegistrarDiagnostico(ArquivoSeletividade, "caminho=" + caminho + "; registros_validos="
                    + resultado.Count.ToString(CultureInfo.InvariantCulture) + "; cache=atualizado; buscas=" + auditoria);
                // The cache is replaced only after a successful import, so an import that throws
                // keeps the earlier table cached.
                lock (CacheLock) { _assinaturaSeletividade = assinatura; _cacheSeletividade = resultado; }
                return resultado.ToList();
            }
            catch (Exception ex)
            {
                // Import errors are logged and returned as an empty list rather than thrown, so
                // callers get an empty table in place of an exception.
                RegistrarDiagnostico(ArquivoSeletividade, "ERRO=" + ex.GetType().Name + ": " + ex.Message + "; buscas=" + auditoria);
                return new List<BelravelTabelaSelectividadeItem>();
            }
        }

        public static List<BelravelTabelaCascataItem> LerCascata()
        {
            string caminho;
            string auditoria;
            // The cascade reader follows the same steps as the selectivity reader: signature,
            // cache check, lookup, import, then cache update.
            string assinatura = AssinaturaArquivo(ArquivoCascata, out caminho, out auditoria);
            lock (CacheLock)
            {
                if (string.Equals(assinatura, _assinaturaCascata, StringComparison.Ordinal)
                    && _cacheCascata.Count > 0)
                {
                    return _cacheCascata.ToList();
                }
            }
            try
            {
                if (string.IsNullOrWhiteSpace(caminho))
                {
                    RegistrarDiagnostico(ArquivoCascata, "ARQUIVO NÃO LOCALIZADO; buscas=" + auditoria);
                    return new List<BelravelTabelaCascataItem>();
                }
                List<BelravelTabelaCascataItem> resultado = BelravelTabelaCascataService.ImportarCsv(caminho);
                RegistrarDiagnostico(ArquivoCascata, "caminho=" + caminho + "; registros_validos="
                    + resultado.Count.ToString(CultureInfo.InvariantCulture) + "; cache=atualizado; buscas=" + auditoria);
                // The cached list is kept here and the caller receives a copy, so changes the
                // caller makes to its list do not reach the cache.
                lock (CacheLock) { _assinaturaCascata = assinatura; _cacheCascata = resultado; }
                return resultado.ToList();
            }
            catch (Exception ex)
            {
                RegistrarDiagnostico(ArquivoCascata, "ERRO=" + ex.GetType().Name + ": " + ex.Message + "; buscas=" + auditoria);
                return new List<BelravelTabelaCascataItem>();
            }
        }
    }

    /// <summary>
    /// A selectivity table row that pairs an upstream device with a downstream device, with their
    /// currents, poles and a limit in kA. Any property that is never set keeps its initial value,
    /// such as 220 V, "Parcial" or "Cadastro manual".
    /// </summary>
    internal sealed class BelravelTabelaSelectividadeItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Fabricante { get; set; } = "";
        public string FamiliaMontante { get; set; } = "";
        public string ModeloMontante { get; set; } = "";
        public string FamiliaJusante { get; set; } = "";
        public string ModeloJusante { get; set; } = "";
        public string CurvaJusante { get; set; } = "";
        public double CorrenteMontanteA { get; set; }
        public int PolosMontante { get; set; }
        public double CorrenteJusanteA { get; set; }
        public int PolosJusante { get; set; }
        public double LimiteKa { get; set; }
        public double TensaoV { get; set; } = 220;
        public string TipoResultado { get; set; } = "Parcial";
        public string Fonte { get; set; } = "Cadastro manual";
        public string Edicao { get; set; } = "";
        public string Pagina { get; set; } = "";
        public string Condicoes { get; set; } = "";
        public string Observacao { get; set; } = "";
        public bool ImportadaProjetista { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
