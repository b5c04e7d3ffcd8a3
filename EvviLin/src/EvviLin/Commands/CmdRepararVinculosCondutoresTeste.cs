/*
 * Migrates 105 conductor parameter names (15 cross-sections times 7 functions) in the open Revit
 * project to shared parameter identities whose GUIDs are read from a template file stored beside
 * the assembly. Execute first audits every name without changing the model. For each name it
 * classifies the current binding, snapshots values on elements of the bound categories, and checks
 * schedules and filters for dependencies. It continues only when the split is exactly 57 complete
 * and 48 candidates with nothing blocked. After the user confirms and the RVT is copied on disk,
 * each candidate runs in its own transaction inside one TransactionGroup: delete the old parameter
 * element, bind the official definition, write back the captured values and verify them. The group
 * is assimilated only if all 105 names then verify; otherwise it is rolled back and the snapshot
 * is compared again, and every path writes a ';'-separated report through SalvarArquivo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    /// <summary>
    /// Manual mode is required because Execute opens its own TransactionGroup and one Transaction
    /// per candidate instead of running inside a single transaction supplied by Revit.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public class CmdRepararVinculosCondutoresTeste : IExternalCommand
    {
        /// <summary>
        /// Name written in the Parametro column by GravarBackup; it is one of the names
        /// NomesOficiais yields.
        /// </summary>
        private const string ParametroTeste = "1,5mm²_Neutro";
        /// <summary>
        /// Snapshot of one parameter on one element, built only by CapturarUm. Ids are kept both as
        /// ElementId, for lookups after regeneration, and as text, so that CSV rows, log lines and
        /// the post-rollback comparison work on plain strings.
        /// </summary>
        private sealed class RegistroValor
        {
            public ElementId ElementoId;
            public ElementId DefinicaoParametroId;
            public string DefinicaoParametroIdTexto;
            public string ElementoIdTexto;
            public string Categoria;
            public string CategoriaId;
            public string ParametroId;
            /// <summary>
            /// Text from ValorExato: integers as invariant digits, doubles as their raw 64-bit
            /// pattern, strings as stored or "&lt;null&gt;", ElementIds as id text, and empty when
            /// the parameter is missing or has no value.
            /// </summary>
            public string Valor;
            public string Armazenamento;
            /// <summary>
            /// True only when the parameter was found on the element and reported HasValue.
            /// </summary>
            public bool TemValor;
            /// <summary>
            /// True when the element carries a parameter with this definition id, whether or not it
            /// holds a value.
            /// </summary>
            public bool Presente;
        }

        /// <summary>
        /// One name that passed every audit check and will be migrated. Antigo is the bound
        /// parameter element that gets deleted. Oficial is an existing shared element carrying the
        /// template GUID, or null when CriarDestino is true and the definition comes from the
        /// temporary shared parameter file. Antes is the full snapshot used to check a rollback;
        /// Valores is the subset of Antigo values that are copied to the destination.
        /// </summary>
        private sealed class Candidato
        {
            public string Nome;
            public ParameterElement Antigo;
            public SharedParameterElement Oficial;
            public Guid GuidOficial;
            public bool CriarDestino;
            public ElementBinding Vinculo;
            public Definition Definicao;
            public List<Category> Categorias;
            public List<RegistroValor> Antes;
            public List<RegistroValor> Valores;
        }

        /// <summary>
        /// The four categories every migrated binding must contain: they are added to the category
        /// set before rebinding, and all post-commit and final checks require each one.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasObrigatorias =
        {
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_FabricationHangerTags,
            BuiltInCategory.OST_FabricationContainmentTags,
            BuiltInCategory.OST_ConduitTags,
        };

        /// <summary>
        /// Lazily yields the 105 official names, with sections in the outer loop and functions in
        /// the inner loop. The pt-BR culture and "0.0" format give a comma decimal, so 1.5 with
        /// "Neutro" becomes "1,5mm²_Neutro" and 240 with "Fase A" becomes "240,0mm²_Fase A". Each
        /// call restarts the iterator, so callers that test membership enumerate all names again.
        /// </summary>
        private static IEnumerable<string> NomesOficiais()
        {
            double[] secoes =
            {
                1.5,2.5,4,6,10,16,25,35,50,70,95,120,150,185,240,
            };
            string[] funcoes =
            {
                "Fase A","Fase B","Fase C","Neutro","Terra","Retorno","Paralelo",
            };

            foreach (double secao in secoes)
            {
                foreach (string funcao in funcoes)
                {
                    yield return secao.ToString("0.0", new CultureInfo("pt-BR")) +
                        "mm²_" + funcao;
                }
            }
        }

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // ActiveUIDocument is null when no document is open in the UI, which is then treated
            // like a missing document.
            Document doc = commandData.Application.ActiveUIDocument == null
                ? null
                : commandData.Application.ActiveUIDocument.Document;
            // Only an editable project document can be migrated; family documents and read-only
            // documents stop here before anything is touched.
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
            {
                TaskDialog.Show(
                    "BELRAVEL - Teste Vínculos",
                    "Abra uma cópia editável de um projeto RVT.");
                return Result.Failed;
            }

            string caminhoRvt = doc.PathName;
            // Writing is allowed only on a saved local file whose name contains TESTE_MIGRACAO
            // (case-sensitive), that has no pending changes and is not workshared. The later RVT
            // backup is a File.Copy of the file on disk, so unsaved edits would not be present in
            // that copy.
            if (string.IsNullOrWhiteSpace(caminhoRvt) ||
                !File.Exists(caminhoRvt) ||
                !Path.GetFileNameWithoutExtension(caminhoRvt)
                    .Contains("TESTE_MIGRACAO") ||
                doc.IsModified || doc.IsWorkshared)
            {
                TaskDialog.Show(
                    "BELRAVEL - Migração de validação",
                    "Esta versão PODE GRAVAR os parâmetros.\n\n" +
                    "Para habilitar, use Arquivo > Salvar como e " +
                    "salve uma COPIA LOCAL, não compartilhada, com " +
                    "TESTE_MIGRACAO no nome do arquivo RVT.\n" +
                    "O documento não pode ter alterações pendentes " +
                    "de salvamento.\n\n" +
                    "Não execute em projeto de produção ou modelo central.");
                return Result.Failed;
            }

            // Audit trail of ';'-separated lines. Every exit path after this point, including the
            // outer catch, writes it to a report file through SalvarRelatorio.
            List<string> historico = new List<string>();
            historico.Add(
                "BELRAVEL - V8.4 CORRECAO ID INVALIDO MIGRACAO LOCAL " +
                "PERSISTENTE 48 + VERIFICACAO FINAL 105 " +
                "(SEM BLOQUEIO DE DEPENDENCIAS)");
            historico.Add("Projeto;" + doc.Title);
            // Backup CSV rows: a header plus one row per source value that will be migrated, each
            // field quoted by Csv.
            List<string> csv = new List<string>
            {
                "Nome;OrigemParameterId;DestinoGUID;ElementoId;" +
                "Categoria;StorageType;HasValue;ValorExato",
            };
            List<Candidato> candidatos = new List<Candidato>();
            // ok counts names already bound to the template GUID with all four categories;
            // semVinculo counts names with no usable binding; bloqueado counts names skipped by
            // any blocking check; criarDestino counts candidates that need a new definition from
            // the temporary file.
            int ok = 0, semVinculo = 0, bloqueado = 0, criarDestino = 0,
                totalSharedDivergente = 0, homonimosPreservados = 0;
            Document mestre = null;
            string mestreTemp = null, backupCsv = null;
            // The application-wide shared parameter file setting is redirected to a temporary file
            // below, so the user's value is kept here and restored in the outer finally.
            string previousSharedParam = doc.Application.SharedParametersFilename;
            string backupRvt = null;
            bool gravado = false, rollback = false;

            try
            {
                // The template is looked up in a Resources folder next to the executing assembly.
                // If the assembly directory is null, the path becomes relative, and a missing file
                // throws into the outer catch before any change is made.
                string rteMestre = Path.Combine(
                    Path.GetDirectoryName(
                        Assembly.GetExecutingAssembly().Location) ?? "",
                    "Resources", "BELRAVEL_Configuracoes_MESTRE_105.rte");
                historico.Add("MESTRE_CAMINHO;" + rteMestre);
                if (!File.Exists(rteMestre))
                    throw new FileNotFoundException(
                        "Mestre não encontrado junto à DLL.", rteMestre);

                // The template is opened only to read its shared parameter GUIDs and is closed
                // without saving in the outer finally.
                mestre = commandData.Application.Application
                    .OpenDocumentFile(rteMestre);
                // Maps each official name to its template GUID, case-insensitively. Only template
                // shared parameters whose names are among the 105 official names are kept, and a
                // name appearing twice throws.
                Dictionary<string, Guid> guidsMestre =
                    new Dictionary<string, Guid>(
                        StringComparer.OrdinalIgnoreCase);
                foreach (SharedParameterElement m in
                    new FilteredElementCollector(mestre)
                        .OfClass(typeof(SharedParameterElement)).Cast<
                            SharedParameterElement>())
                {
                    if (NomesOficiais().Contains(
                        m.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        if (guidsMestre.ContainsKey(m.Name))
                            throw new InvalidOperationException(
                                "Definição duplicada no mestre: " + m.Name);
                        guidsMestre[m.Name] = m.GuidValue;
                    }
                }
                historico.Add("MESTRE_GUIDS;" +
                    guidsMestre.Count.ToString());
                historico.Add(
                    "IDENTIDADE_MESTRE;ORIGEM=RTE;" +
                    "COMPARACAO_ESTRITA_POR_GUID");
                // Both the name count and the distinct GUID count must be exactly 105, so every
                // official name maps to its own GUID before the project is inspected.
                if (guidsMestre.Count != 105)
                    throw new InvalidOperationException(
                        "Mestre não contém 105 definições compartilhadas únicas.");
                if (guidsMestre.Values.Distinct().Count() != 105)
                    throw new InvalidOperationException(
                        "Mestre contém GUIDs repetidos entre condutores.");

                // A uniquely named temporary shared parameter file, deleted in the outer finally.
                // It receives only the header lines and one group, and the destination definitions
                // created later use the template GUIDs.
                mestreTemp = Path.Combine(
                    Path.GetTempPath(),
                    "BELRAVEL_reparo_v8_" + Guid.NewGuid().ToString("N") + ".txt");
                StringBuilder sbDef = new StringBuilder();
                sbDef.AppendLine(
                    "# This is a Revit shared parameter file.");
                sbDef.AppendLine("*META\tVERSION\tMINVERSION");
                sbDef.AppendLine("META\t2\t1");
                sbDef.AppendLine("*GROUP\tID\tNAME");
                sbDef.AppendLine("GROUP\t1\tBELRAVEL_Teste_V8");
                sbDef.AppendLine(
                    "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\t" +
                    "GROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
                // Written as UTF-8 without a byte order mark; the header rows follow Revit's
                // tab-separated shared parameter file layout.
                File.WriteAllText(
                    mestreTemp, sbDef.ToString(), new UTF8Encoding(false));
                // Pointing the application at the temporary file makes OpenSharedParameterFile
                // return it, so new definitions never go into the user's own shared parameter
                // file.
                doc.Application.SharedParametersFilename = mestreTemp;
                DefinitionFile arquivoMestre =
                    doc.Application.OpenSharedParameterFile();
                if (arquivoMestre == null)
                    throw new InvalidOperationException(
                        "Não foi possível abrir arquivo temporário de definições.");
                // The group already exists from the written header; Create is used only if the
                // file was read without it.
                DefinitionGroup grupoTemp =
                    arquivoMestre.Groups["BELRAVEL_Teste_V8"] ??
                    arquivoMestre.Groups.Create("BELRAVEL_Teste_V8");
                // Definitions created in the temporary file, keyed by name case-insensitively. The
                // migration step takes the destination from here when CriarDestino is true.
                Dictionary<string, ExternalDefinition> criadasTemp =
                    new Dictionary<string, ExternalDefinition>(
                        StringComparer.OrdinalIgnoreCase);

                // Parameter elements captured once before any change; the name and GUID checks in
                // the audit loop use this list, not a fresh collector.
                List<ParameterElement> atuais = new List<ParameterElement>();
                foreach (ParameterElement item in new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterElement)).Cast<ParameterElement>())
                    atuais.Add(item);

                // Audit loop: each name passes a fixed sequence of checks, and every continue
                // leaves it out of the candidates. Because the later gate requires bloqueado and
                // semVinculo to be zero, any single continue other than the already-complete case
                // stops the whole run.
                foreach (string nome in NomesOficiais())
                {
                    // Shared elements with the same name, case-insensitive. This can include the
                    // official identity and homonyms that carry other GUIDs.
                    List<SharedParameterElement> existentes =
                        atuais.Where(x =>
                            string.Equals(x.Name, nome,
                                StringComparison.OrdinalIgnoreCase))
                            .OfType<SharedParameterElement>().ToList();
                    Definition binded; ElementBinding vinculo; int qnt;
                    // qnt is the number of bindings whose definition has this name; binded and
                    // vinculo come from the last match.
                    BuscarVinculo(doc, nome, out binded, out vinculo, out qnt);
                    InternalDefinition internalBinded = binded
                        as InternalDefinition;
                    // The parameter element behind the bound definition. It is null when the
                    // definition is not internal or its id resolves to no ParameterElement.
                    ParameterElement ativo = internalBinded != null
                        ? doc.GetElement(internalBinded.Id)
                            as ParameterElement
                        : null;
                    // Without a binding or a resolvable element there is nothing to migrate; this
                    // increments semVinculo, which later blocks the whole batch.
                    if (qnt == 0 || ativo == null)
                    {
                        semVinculo++;
                        historico.Add("SEM_VINCULO;" + nome);
                        continue;
                    }
                    // Two or more bindings with the same name, or a type binding, cannot be mapped
                    // to a single instance binding.
                    if (qnt != 1 ||
                        !(vinculo is InstanceBinding))
                    {
                        bloqueado++;
                        historico.Add("BLOQUEADO_BINDING_AMBIGUO;" + nome +
                            ";" + qnt.ToString());
                        continue;
                    }

                    // catsOk is true only when the current binding already includes all four
                    // required categories.
                    bool catsOk = CategoriasObrigatorias.All(
                        bic => ContemCategoria(doc, vinculo, bic));
                    Guid esperado = guidsMestre[nome];
                    // Logs every same-name shared element with its GUID, whether it matches the
                    // template and whether it is the one currently bound, even for names that are
                    // later skipped.
                    foreach (SharedParameterElement item in existentes)
                        historico.Add("IDENTIDADE_EXISTENTE;" + nome +
                            ";Id=" + IdTexto(item.Id) +
                            ";GUID=" + item.GuidValue.ToString("D") +
                            ";Oficial=" + (item.GuidValue == esperado
                                ? "SIM" : "NAO") +
                            ";Vinculado=" + item.Id.Equals(ativo.Id));
                    SharedParameterElement ativoShared =
                        ativo as SharedParameterElement;
                    // Already bound to the template GUID with all four categories: nothing to
                    // migrate, and the name counts toward the 57 complete ones.
                    if (ativoShared != null &&
                        ativoShared.GuidValue == esperado &&
                        catsOk)
                    {
                        ok++;
                        historico.Add("JA_OFICIAL_COMPLETO;" + nome + ";" +
                            IdTexto(ativo.Id));
                        continue;
                    }
                    // A shared parameter with a different GUID is only logged and counted here; it
                    // continues through the remaining checks and can become a candidate.
                    if (ativoShared != null &&
                        ativoShared.GuidValue != esperado &&
                        catsOk)
                    {
                        totalSharedDivergente++;
                        historico.Add(
                            "SHARED_GUID_DIVERGENTE;" + nome +
                            ";Atual=" + ativoShared.GuidValue.ToString("D") +
                            ";Mestre=" + esperado.ToString("D"));
                    }
                    // The template GUID is bound but categories are missing; this case is blocked
                    // rather than migrated.
                    if (ativoShared != null &&
                        ativoShared.GuidValue == esperado &&
                        !catsOk)
                    {
                        bloqueado++;
                        historico.Add(
                            "BLOQUEADO_OFICIAL_INCOMPLETO;" + nome);
                        continue;
                    }
                    // Same-name shared elements carrying the template GUID. More than one leaves
                    // no single destination, so the name is blocked.
                    List<SharedParameterElement> identidadesOficiais =
                        existentes.Where(x => x.GuidValue == esperado).ToList();
                    if (identidadesOficiais.Count > 1)
                    {
                        bloqueado++;
                        historico.Add(
                            "BLOQUEADO_DESTINO_OFICIAL_DUPLICADO;" +
                            nome);
                        continue;
                    }
                    // Same-name shared elements with other GUIDs are kept in the model and
                    // included in the value snapshot, so a rollback check also covers them.
                    List<SharedParameterElement> homonimosNaoOficiais =
                        existentes.Where(x => x.GuidValue != esperado).ToList();
                    if (homonimosNaoOficiais.Count > 0)
                    {
                        homonimosPreservados++;
                        historico.Add(
                            "COMPARTILHADO_HOMONIMO_NAO_OFICIAL;" +
                            nome + ";Quantidade=" +
                            homonimosNaoOficiais.Count.ToString() +
                            ";SERA_PRESERVADO_NO_TESTE");
                    }
                    // criar is true when no same-name element carries the template GUID. In that
                    // case, a differently named element already holding that GUID blocks the name,
                    // because the new definition would reuse a GUID that is already taken.
                    bool criar = identidadesOficiais.Count == 0;
                    if (criar &&
                        atuais.OfType<SharedParameterElement>().Any(
                            x => x.GuidValue == esperado &&
                                !string.Equals(
                                    x.Name, nome,
                                    StringComparison.OrdinalIgnoreCase)))
                    {
                        bloqueado++;
                        historico.Add("BLOQUEADO_GUID_OFICIAL_USADO_POR_OUTRO_NOME;" + nome);
                        continue;
                    }
                    if (criar)
                    {
                        // Every created destination uses the integer spec. The transfer step
                        // requires the destination storage type to match the snapshot, so a source
                        // with another storage type fails there.
                        ExternalDefinitionCreationOptions opcoes =
                            new ExternalDefinitionCreationOptions(
                                nome, SpecTypeId.Int.Integer);
                        opcoes.GUID = esperado;
                        ExternalDefinition criada =
                            grupoTemp.Definitions.Create(opcoes) as
                            ExternalDefinition;
                        if (criada == null)
                            throw new InvalidOperationException(
                                "Falha ao criar definição externa de teste: " + nome);
                        criadasTemp[nome] = criada;
                    }

                    // Destination categories: those of the current binding plus any of the four
                    // required ones not already present, deduplicated by Id. A required category
                    // that does not exist in the document throws.
                    List<Category> cats = CategoriasAtuais(vinculo);
                    foreach (BuiltInCategory bic in CategoriasObrigatorias)
                    {
                        Category c = Category.GetCategory(doc, bic);
                        if (c == null)
                            throw new InvalidOperationException(
                                "Categoria inexistente " + bic.ToString());
                        if (!cats.Any(x => x.Id.Equals(c.Id)))
                            cats.Add(c);
                    }

                    // Parameter elements whose values are snapshotted: the bound source, the
                    // existing official element when it is reused, and every homonym, without
                    // duplicate ids.
                    List<ParameterElement> grupoV8 = new List<ParameterElement> { ativo };
                    if (!criar && !grupoV8.Any(g => g.Id.Equals(identidadesOficiais[0].Id)))
                        grupoV8.Add(identidadesOficiais[0]);
                    foreach (SharedParameterElement homonimo in homonimosNaoOficiais)
                        if (!grupoV8.Any(g => g.Id.Equals(homonimo.Id)))
                            grupoV8.Add(homonimo);

                    // One record per element in the destination categories and per element of
                    // grupoV8, including records where the parameter is absent. The rollback check
                    // compares every one of them.
                    List<RegistroValor> antesTotal = CapturarValores(doc, cats, grupoV8);
                    // Inclui QUALQUER valor existente, inclusive zero,
                    // para evitar destino preenchido com valor padrão.
                    List<RegistroValor> antes = antesTotal.Where(r =>
                        r.DefinicaoParametroId.Equals(ativo.Id) &&
                        r.Presente && r.TemValor).ToList();
                    // Values already held by the reused official element would collide with the
                    // migrated ones, so any such value blocks the name; a newly created
                    // destination has none.
                    List<RegistroValor> antesDestino = criar
                        ? new List<RegistroValor>()
                        : antesTotal.Where(r =>
                            r.DefinicaoParametroId.Equals(
                                identidadesOficiais[0].Id) &&
                            r.Presente && r.TemValor).ToList();
                    if (antesDestino.Count > 0)
                    {
                        bloqueado++;
                        historico.Add("BLOQUEADO_DESTINO_PREENCHIDO;" +
                            nome + ";" + antesDestino.Count.ToString());
                        continue;
                    }
                    // Schedules and filters that reference the source parameter id. Any line with
                    // one of the listed prefixes, whether a dependency or an unverifiable item,
                    // blocks the name; the summary and notice lines do not.
                    List<string> dependencias = new List<string>();
                    AuditarDependencias(doc, ativo.Id, dependencias);
                    foreach (string d in dependencias)
                        historico.Add(nome + ";" + d);
                    if (dependencias.Any(x =>
                        x.StartsWith("DEPENDENCIA_TABELA;") ||
                        x.StartsWith("DEPENDENCIA_FILTRO;") ||
                        x.StartsWith("TABELA_NAO_VERIFICADA;") ||
                        x.StartsWith("FILTRO_NAO_VERIFICADO;") ||
                        x.StartsWith("COLETA_TABELAS_FALHOU;") ||
                        x.StartsWith("COLETA_FILTROS_FALHOU;")))
                    {
                        bloqueado++;
                        historico.Add(
                            "BLOQUEADO_DEPENDENCIAS;" + nome);
                        continue;
                    }
                    // Antes holds the full snapshot for the rollback comparison, while Valores
                    // holds only the source values that are copied.
                    Candidato candidato = new Candidato
                    {
                        Nome = nome,
                        Antigo = ativo,
                        Oficial = criar
                            ? null
                            : identidadesOficiais[0],
                        GuidOficial = guidsMestre[nome],
                        CriarDestino = criar,
                        Definicao = binded,
                        Vinculo = vinculo,
                        Categorias = cats,
                        Antes = antesTotal,
                        Valores = antes,
                    };
                    candidatos.Add(candidato);
                    // One backup CSV row per source value that will be copied, written before any
                    // change to the model.
                    foreach (RegistroValor v in antes)
                    {
                        csv.Add(Csv(
                            nome,
                            IdTexto(ativo.Id),
                            guidsMestre[nome].ToString("D"),
                            v.ElementoIdTexto,
                            v.Categoria,
                            v.Armazenamento,
                            v.TemValor.ToString(),
                            v.Valor));
                    }
                    if (criar) criarDestino++;
                    historico.Add("ELEGIVEL_APENAS_TESTE_V8;" + nome +
                        ";Origem=" + (ativoShared != null
                            ? ativoShared.GuidValue.ToString("D")
                            : "HISTORICO") +
                        ";DestinoGuid=" + esperado.ToString("D") +
                        ";Valores=" + antes.Count.ToString() +
                        ";CriarDestino=" + criar.ToString());
                }
                // Candidates are split by the source element type: a non-shared source counts as
                // historical, and a shared source counts as a divergent GUID.
                int historicosV8 = candidatos.Count(c => !(c.Antigo is SharedParameterElement));
                int oficiaisSharedV8 = candidatos.Count(c => c.Antigo is SharedParameterElement);
                historico.Add(
                    "CONJUNTO_V8;Oficiais=" + ok +
                    ";Historicos=" + historicosV8 +
                    ";SharedDivergentes=" + oficiaisSharedV8 +
                    ";Bloqueados=" + bloqueado +
                    ";SemVinculo=" + semVinculo);
                // The run proceeds only with exactly 57 complete names, 41 historical and 7
                // divergent candidates (48 in total, 105 with the complete ones), and no blocked
                // or unbound name. Otherwise it writes the report and returns Succeeded without
                // starting a transaction.
                if (ok != 57 || historicosV8 != 41 ||
                    oficiaisSharedV8 != 7 ||
                    candidatos.Count != 48 || bloqueado != 0 || semVinculo != 0)
                {
                    historico.Add(
                        "BLOQUEIO_V8_CONJUNTO_DIVERGENTE;" +
                        "Nenhuma transacao iniciada");
                    historico.Add("RESULTADO;SOMENTE_AUDITORIA_NENHUMA_ALTERACAO");
                    string relatorioErro = SalvarRelatorio(
                        historico, null);
                    TaskDialog.Show(
                        "BELRAVEL - Teste Vínculos",
                        "Conjunto diferente de 57+41+7. Simulação bloqueada.\n" +
                        "Relatório: " + relatorioErro);
                    return Result.Succeeded;
                }
                // The CSV backup is saved before the confirmation dialog, so its path appears in
                // the report even when the user declines.
                backupCsv = SalvarArquivo(
                    "BELRAVEL_REPARO_LOTE_BACKUP_", ".csv", csv);
                historico.Add("AUDITORIA_RESUMO;105;Completos=" + ok +
                    ";SemVinculo=" + semVinculo +
                    ";Bloqueados=" + bloqueado +
                    ";Elegiveis=" + candidatos.Count +
                    ";DestinosACriar=" + criarDestino +
                    ";OficiaisCompletos=" + ok +
                    ";CompletosGuidDivergente=" + totalSharedDivergente +
                    ";HomonomosDivergentes=" + homonimosPreservados);
                historico.Add("BACKUP;" + backupCsv);
                historico.Add("DEPENDENCIAS_EXTERNAS;NAO_VERIFICADAS;" +
                    "Tags e familias externas exigem conferencia manual");
                historico.Add("ESCOPO_V8;48_PENDENTES;41 historicos e 7 shared divergentes");
                historico.Add("MODO;GRAVACAO_POSSIVEL_SOMENTE_EM_COPIA_DESCARTAVEL");

                // Confirmation defaults to No; any answer other than Yes writes the audit-only
                // report and changes nothing.
                TaskDialog confirmar = new TaskDialog(
                    "BELRAVEL - GRAVAÇÃO EXPERIMENTAL");
                confirmar.MainInstruction =
                    "Gravar as 48 migrações nesta CÓPIA DESCARTÁVEL?";
                confirmar.MainContent =
                    "Arquivo: " + caminhoRvt +
                    "\nOficiais: " + ok +
                    "\nElegíveis: " + candidatos.Count +
                    "\nBloqueados: " + bloqueado +
                    "\n\nCUIDADO: a operação remove definições antigas e pode " +
                    "afetar etiquetas/famílias. Será criada uma cópia física " +
                    "do RVT, mas NÃO use este arquivo em produção. A exclusão " +
                    "de dependentes NÃO será bloqueada; as 105 identidades " +
                    "serão conferidas antes de gravar.";
                confirmar.CommonButtons =
                    TaskDialogCommonButtons.Yes |
                    TaskDialogCommonButtons.No;
                confirmar.DefaultButton = TaskDialogResult.No;
                if (confirmar.Show() != TaskDialogResult.Yes)
                {
                    historico.Add("RESULTADO;SOMENTE_AUDITORIA_NENHUMA_ALTERACAO");
                    string relatorio = SalvarRelatorio(historico, backupCsv);
                    TaskDialog.Show("BELRAVEL",
                        "Relatório: " + relatorio);
                    return Result.Succeeded;
                }

                string pasta = Path.GetDirectoryName(caminhoRvt);
                string nomeBase = Path.GetFileNameWithoutExtension(caminhoRvt);
                // A physical copy of the saved RVT is made next to it with a timestamp in its
                // name. File.Copy with overwrite false throws if that name already exists, and
                // that throw reaches the outer catch before any transaction starts.
                backupRvt = Path.Combine(
                    pasta, nomeBase + "_ANTES_BELRAVEL_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss",
                        CultureInfo.InvariantCulture) + ".rvt");
                File.Copy(caminhoRvt, backupRvt, false);
                FileInfo infoBackup = new FileInfo(backupRvt);
                // The copy must exist and be non-empty before any transaction starts.
                if (!File.Exists(backupRvt) || infoBackup.Length <= 0)
                    throw new IOException(
                        "Backup RVT não foi confirmado.");
                historico.Add("BACKUP_RVT;" + backupRvt);

                // ok2 counts candidates that migrated and passed post-commit checks; falhas counts
                // candidate failures and final-check failures; consolidacao105Ok is set only by
                // the final check over all names.
                int ok2 = 0, falhas = 0;
                bool consolidacao105Ok = false;
                // All 48 per-name transactions run inside this group, so the finally below either
                // assimilates them into one undo step or rolls them all back together.
                using (TransactionGroup tg = new TransactionGroup(
                    doc, "BELRAVEL - TESTE MIGRACAO PERSISTENTE (COPIA DESCARTAVEL)"))
                {
                    if (tg.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Grupo não iniciou.");
                    try
                    {
                        // The first candidate failure logs its last step and breaks out of the
                        // loop, so later candidates are never attempted and the group is rolled
                        // back.
                        foreach (Candidato c in candidatos)
                        {
                            // Last step started for this candidate; it is written in the failure
                            // line to show where the exception arose.
                            string etapa = "INICIO";
                            try
                            {
                                using (Transaction t = new Transaction(
                                    doc, "BELRAVEL - Migrar " + c.Nome))
                                {
                                    if (t.Start() != TransactionStatus.Started)
                                        throw new InvalidOperationException("Transação não iniciou.");
                                    try
                                    {
                                        historico.Add(
                                            "AVISO_DEPENDENCIAS_NAO_BLOQUEANTES;" + c.Nome +
                                            ";Exclusao autorizada somente na copia TESTE_MIGRACAO");
                                        etapa = "CAPTURAR_DEFINICOES_PRE_DELETE";
                                        // The group type, destination definition and category set
                                        // are read before the delete, because the old definition
                                        // belongs to the parameter element removed next.
                                        ForgeTypeId grupo = c.Definicao.GetGroupTypeId();
                                        
                                        // The destination is the definition created in the
                                        // temporary file, or the definition of the existing
                                        // official shared element.
                                        Definition destinoIdentity = c.CriarDestino
                                            ? (Definition)criadasTemp[c.Nome]
                                            : c.Oficial.GetDefinition();
                                        CategorySet cs = NovoConjunto(doc, c.Categorias);
                                        
                                        historico.Add("ETAPA_V8_3;" + c.Nome + ";" + etapa + ";OK");

                                        ElementId idOrigemAntesDelete = c.Antigo.Id;
                                        etapa = "EXCLUIR_ORIGEM";
                                        // Delete returns every removed id, including dependents of
                                        // the parameter element. Ids other than the source are
                                        // logged individually, because dependents are not blocked
                                        // at this point.
                                        ICollection<ElementId> removidos = doc.Delete(idOrigemAntesDelete);
                                        historico.Add("EXCLUSAO_TESTE;" + c.Nome +
                                            ";Quantidade=" + removidos.Count.ToString() +
                                            ";Ids=" + string.Join(",", removidos.Select(IdTexto)));
                                        foreach (ElementId rid in removidos.Where(x =>
                                            !x.Equals(idOrigemAntesDelete)))
                                            historico.Add("EXCLUSAO_ID_ADICIONAL;" + c.Nome +
                                                ";" + IdTexto(rid));

                                        etapa = "INSERIR_VINCULO_OFICIAL";
                                        // A null destination or a false result from Insert aborts
                                        // this candidate. The new binding is an instance binding
                                        // over the prepared categories, placed in the old
                                        // definition's group.
                                        if (destinoIdentity == null ||
                                            !doc.ParameterBindings.Insert(
                                                destinoIdentity,
                                                doc.Application.Create.NewInstanceBinding(cs), grupo))
                                            throw new InvalidOperationException("Falha ao inserir definição oficial.");

                                        etapa = "REGENERAR";
                                        // Regeneration is needed so that elements expose the new
                                        // parameter before it is looked up by GUID.
                                        doc.Regenerate();
                                        etapa = "TRANSFERIR_VALORES";
                                        Guid guidOficial = c.GuidOficial;
                                        // Each destination parameter must exist, be writable, hold
                                        // no value yet and have the same storage type name as the
                                        // snapshot; otherwise the candidate fails instead of
                                        // overwriting or converting.
                                        foreach (RegistroValor rv in c.Valores)
                                        {
                                            Element ee = doc.GetElement(rv.ElementoId);
                                            Parameter dp = ee == null
                                                ? null
                                                : ee.get_Parameter(guidOficial);
                                            if (dp == null || dp.IsReadOnly || dp.HasValue ||
                                                dp.StorageType.ToString() !=
                                                rv.Armazenamento)
                                                throw new InvalidOperationException(
                                                    "Destino inválido: " +
                                                    rv.ElementoIdTexto);
                                            bool okSet;
                                            // Values are decoded from the ValorExato text.
                                            // Integers are parsed back; "<null>" becomes an empty
                                            // string; doubles are rebuilt from their 64-bit
                                            // pattern, so "4607182418800017408" returns exactly
                                            // 1.0. ElementId and other storage types throw.
                                            if (dp.StorageType == StorageType.Integer)
                                                okSet = dp.Set(int.Parse(
                                                    rv.Valor,
                                                    CultureInfo.InvariantCulture));
                                            else if (dp.StorageType == StorageType.String)
                                                okSet = dp.Set(
                                                    rv.Valor == "<null>"
                                                        ? ""
                                                        : rv.Valor);
                                            else if (dp.StorageType == StorageType.Double)
                                                okSet = dp.Set(
                                                    BitConverter.Int64BitsToDouble(
                                                        long.Parse(
                                                            rv.Valor,
                                                            CultureInfo.InvariantCulture)));
                                            else
                                                throw new InvalidOperationException(
                                                    "Tipo não migrável: " +
                                                    dp.StorageType.ToString());
                                            // The written value is read back through ValorExato
                                            // and must equal the snapshot text exactly; otherwise
                                            // the candidate fails.
                                            if (!okSet || ValorExato(dp) != rv.Valor)
                                                throw new InvalidOperationException(
                                                    "Valor divergente: " +
                                                    rv.ElementoIdTexto);
                                        }
                                        etapa = "COMMIT_TRANSACAO";
                                        // A failed commit or any exception in this block rolls
                                        // back the transaction if it is still started, then
                                        // rethrows to the candidate-level catch.
                                        if (t.Commit() !=
                                            TransactionStatus.Committed)
                                            throw new InvalidOperationException("Commit interno não confirmado.");
                                    }
                                    catch
                                    {
                                        if (t.GetStatus() ==
                                            TransactionStatus.Started)
                                            t.RollBack();
                                        throw;
                                    }
                                }

                                // After the commit, every copied value is read again through the
                                // template GUID and must be present and equal to the snapshot
                                // text.
                                etapa = "VALIDAR_VALORES_APOS_COMMIT";
                                foreach (RegistroValor v in c.Valores)
                                {
                                    Element final = doc.GetElement(v.ElementoId);
                                    Parameter p = final == null
                                        ? null
                                        : final.get_Parameter(c.GuidOficial);
                                    if (p == null || !p.HasValue ||
                                        ValorExato(p) != v.Valor)
                                        throw new InvalidOperationException(
                                            "Pós-validação falhou: " +
                                            v.ElementoIdTexto);
                                }
                                // After the commit, the name must have exactly one binding, that
                                // binding must contain the four categories, and its definition
                                // must resolve to a shared element carrying the template GUID.
                                etapa = "VALIDAR_VINCULO_APOS_COMMIT";
                                ElementBinding b; Definition def; int count;
                                BuscarVinculo(doc, c.Nome, out def, out b, out count);
                                InternalDefinition i = def as InternalDefinition;
                                SharedParameterElement s = i == null
                                    ? null
                                    : doc.GetElement(i.Id)
                                        as SharedParameterElement;
                                if (count != 1 ||
                                    !CategoriasObrigatorias.All(bic =>
                                        ContemCategoria(doc, b, bic)) ||
                                    s == null ||
                                    s.GuidValue != c.GuidOficial)
                                    throw new InvalidOperationException(
                                        "Identidade oficial ou quatro categorias não confirmadas.");
                                ok2++;
                                historico.Add("SIMULACAO_OK;" + c.Nome +
                                    ";Valores=" + c.Valores.Count +
                                    ";DestinoCriado=" + c.CriarDestino);
                            }
                            catch (Exception ex)
                            {
                                falhas++;
                                historico.Add("SIMULACAO_FALHA;" + c.Nome + ";Etapa=" + etapa + ";" +
                                    Limpar(ex.ToString()));
                                break;
                            }
                        }

                        // The final check runs only when all 48 candidates succeeded. Each of the
                        // 105 names must have exactly one instance binding backed by a shared
                        // element with its template GUID and all four categories; every failing
                        // name adds to falhas.
                        if (falhas == 0 && ok2 == 48)
                        {
                            int validados = 0;
                            foreach (string nome in NomesOficiais())
                            {
                                ElementBinding b; Definition d; int q;
                                BuscarVinculo(doc, nome, out d, out b, out q);
                                InternalDefinition i = d as InternalDefinition;
                                SharedParameterElement s = i == null
                                    ? null
                                    : doc.GetElement(i.Id)
                                        as SharedParameterElement;
                                if (q != 1 ||
                                    !(b is InstanceBinding) ||
                                    s == null ||
                                    s.GuidValue != guidsMestre[nome] ||
                                    !CategoriasObrigatorias.All(bic =>
                                        ContemCategoria(doc, b, bic)))
                                {
                                    falhas++;
                                    historico.Add(
                                        "VALIDACAO_105_FALHA;" +
                                        nome + ";Vinculos=" + q +
                                        ";Guid=" + (s != null
                                            ? s.GuidValue.ToString("D")
                                            : "NAO_SHARED"));
                                }
                                else validados++;
                            }
                            // Approval needs all 105 names validated and no failure recorded
                            // anywhere in this run.
                            consolidacao105Ok = validados == 105 && falhas == 0;
                            historico.Add(
                                "VALIDACAO_105;Oficiais=" + validados +
                                ";Categorias4=" + validados +
                                ";Resultado=" +
                                (consolidacao105Ok
                                    ? "APROVADO" : "REPROVADO"));
                        }
                        else
                        {
                            historico.Add(
                                "VALIDACAO_105;NAO_EXECUTADA;" +
                                "Falha anterior na migracao");
                        }
                    }
                    finally
                    {
                        // The group's fate is decided here even when an exception escapes the try.
                        // Assimilate merges the transactions into one undo step only when
                        // everything was approved; in every other case RollBack undoes them all.
                        if (tg.GetStatus() == TransactionStatus.Started)
                        {
                            if (consolidacao105Ok && ok2 == 48 && falhas == 0)
                            {
                                TransactionStatus grupoStatus = tg.Assimilate();
                                gravado = grupoStatus == TransactionStatus.Committed;
                                historico.Add("GRUPO_GRAVADO;" + grupoStatus.ToString());
                            }
                            else
                            {
                                TransactionStatus grupoStatus = tg.RollBack();
                                rollback = grupoStatus == TransactionStatus.RolledBack;
                                historico.Add("ROLLBACK;" + grupoStatus.ToString());
                            }
                        }
                    }
                }

                // When nothing was kept, a rollback must have been confirmed. Then each original
                // parameter element must exist again, and every snapshot record, captured again,
                // must match the original on presence, value flag, storage type and value text;
                // any mismatch throws into the outer catch.
                if (!gravado)
                {
                    if (!rollback)
                        throw new InvalidOperationException(
                            "Nem gravação nem rollback confirmados. " +
                            "Descarte a cópia.");
                    foreach (Candidato c in candidatos)
                    {
                        if (doc.GetElement(c.Antigo.Id) == null)
                            throw new InvalidOperationException("Original não restaurado: " + c.Nome);
                        foreach (RegistroValor a0 in c.Antes)
                        {
                            Element e = doc.GetElement(a0.ElementoId);
                            RegistroValor dep = e == null ? null : CapturarUm(e, a0.DefinicaoParametroId);
                            if (dep == null || dep.Presente != a0.Presente || dep.TemValor != a0.TemValor ||
                                dep.Armazenamento != a0.Armazenamento || dep.Valor != a0.Valor)
                                throw new InvalidOperationException("Snapshot divergente: " + c.Nome + "/" + a0.ElementoIdTexto);
                        }
                    }
                    historico.Add("SNAPSHOT_RESTAURADO;" + candidatos.Sum(x => x.Antes.Count).ToString());
                    historico.Add("RESULTADO;GRAVACAO_REPROVADA_ROLLBACK_REALIZADO");
                }
                else
                {
                    // Assimilated changes exist only in the open document; the command never saves
                    // the file.
                    historico.Add("RESULTADO;GRAVADO_NO_DOCUMENTO_ABERTO_AGUARDA_SALVAR_E_REABRIR_RVT");
                }

                historico.Add("RESUMO_OPERACAO;Validados=" + ok2 +
                    ";Falhas=" + falhas + ";Consolidacao105=" +
                    (consolidacao105Ok ? "APROVADA" : "REPROVADA") +
                    ";GrupoGravado=" + gravado.ToString());
                // Final report and summary dialog; the values validated are shown out of 48.
                string relatorioFinal = SalvarRelatorio(historico, backupCsv);
                TaskDialog.Show("BELRAVEL - Teste Vínculos",
                    (gravado
                        ? "Migração aplicada somente na CÓPIA TESTE aberta. " +
                          "Salve o RVT e reabra para verificar."
                        : "Operação não aplicada: rollback realizado.") +
                    "\nValidados: " + ok2 + " / 48" +
                    "\nFalhas: " + falhas +
                    "\nBackup RVT: " + backupRvt +
                    "\nRelatório: " + relatorioFinal);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from the audit, the backups or the transaction group ends here:
                // the report records it and the command returns Failed.
                historico.Add("ERRO;" + Limpar(ex.ToString()));
                string rel = SalvarRelatorio(historico, backupCsv);
                TaskDialog.Show("BELRAVEL - Teste Vínculos",
                    "Teste interrompido: " + ex.Message +
                    "\nNão utilize a cópia de teste sem conferir o estado " +
                    "do RVT.\nRelatório: " + rel);
                return Result.Failed;
            }
            finally
            {
                // Cleanup always runs and each step has its own try: restore the user's shared
                // parameter file setting, close the template without saving, then delete the
                // temporary definitions file. One failing step does not skip the others.
                try
                {
                    doc.Application.SharedParametersFilename =
                        previousSharedParam;
                }
                catch { }
                try { if (mestre != null) mestre.Close(false); } catch { }
                try
                {
                    if (!string.IsNullOrEmpty(mestreTemp) &&
                        File.Exists(mestreTemp))
                        File.Delete(mestreTemp);
                }
                catch { }
            }
        }

        /// <summary>
        /// Appends lines to log for schedules whose fields use the given parameter id and for
        /// filters whose rules reference it. Errors on a single schedule or filter, or while
        /// collecting them, become "not verified" lines instead of exceptions; the caller treats
        /// those prefixes as blocking, the same as a real dependency.
        /// </summary>
        private static void AuditarDependencias(Document doc,
            ElementId antigo, List<string> log)
        {
            log.Add("AUDITORIA_DEPENDENCIAS;INICIO;ParametroId=" +
                IdTexto(antigo));
            int tabelas = 0, filtros = 0, falhas = 0;
            try
            {
                foreach (ViewSchedule schedule in
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
                {
                    try
                    {
                        ScheduleDefinition def = schedule.Definition;
                        if (def == null) continue;
                        // Fields are read by index, and that index is logged as Campo for each
                        // matching field.
                        for (int i = 0; i < def.GetFieldCount(); i++)
                        {
                            ScheduleField f = def.GetField(i);
                            if (f != null &&
                                f.ParameterId != null &&
                                f.ParameterId.Equals(antigo))
                            {
                                tabelas++;
                                log.Add("DEPENDENCIA_TABELA;" +
                                    IdTexto(schedule.Id) + ";" +
                                    Limpar(schedule.Name) +
                                    ";Campo=" + i.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        falhas++;
                        log.Add("TABELA_NAO_VERIFICADA;" +
                            IdTexto(schedule.Id) + ";" +
                            Limpar(ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                falhas++;
                log.Add("COLETA_TABELAS_FALHOU;" + Limpar(ex.Message));
            }

            try
            {
                foreach (ParameterFilterElement pfe in
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(ParameterFilterElement))
                        .Cast<ParameterFilterElement>())
                {
                    try
                    {
                        ElementFilter filtro = pfe.GetElementFilter();
                        bool achou = false;
                        // achou is set when any rule references the id; a false return means some
                        // part of the filter could not be inspected, which is logged as a separate
                        // line.
                        bool completa = AuditarFiltroRecursivo(filtro, antigo, 0, ref achou);
                        if (achou)
                        {
                            filtros++;
                            log.Add("DEPENDENCIA_FILTRO;" + IdTexto(pfe.Id) +
                                ";" + Limpar(pfe.Name));
                        }
                        if (!completa)
                        {
                            falhas++;
                            log.Add("FILTRO_NAO_VERIFICADO;" + IdTexto(pfe.Id) + ";" + Limpar(pfe.Name));
                        }
                    }
                    catch (Exception ex)
                    {
                        falhas++;
                        log.Add("FILTRO_NAO_VERIFICADO;" + IdTexto(pfe.Id) + ";" + Limpar(ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                falhas++;
                log.Add("COLETA_FILTROS_FALHOU;" + Limpar(ex.Message));
            }

            log.Add("DEPENDENCIAS_RESUMO;Tabelas=" + tabelas +
                ";Filtros=" + filtros + ";NaoVerificados=" + falhas);
            log.Add("TAGS_E_FAMILIAS;NAO_VERIFICADAS;" +
                "Etiquetas e referencias em familias externas exigem " +
                "auditoria adicional");
            log.Add("MIGRACAO_DEFINITIVA;BLOQUEADA;" +
                "Teste permanece reversivel mesmo sem dependencias detectadas");
        }

        /// <summary>
        /// Walks a filter tree. A null filter counts as complete; depth beyond 12 is unverified. A
        /// parameter filter is checked rule by rule, and a null rule makes it unverified. And/Or
        /// filters are complete only if every child is. For example, an Or of a parameter filter on
        /// the old id and a category filter sets achou to true but returns false, so the caller
        /// logs both DEPENDENCIA_FILTRO and FILTRO_NAO_VERIFICADO.
        /// </summary>
        private static bool AuditarFiltroRecursivo(
            ElementFilter filtro, ElementId antigo,
            int profundidade, ref bool achou)
        {
            if (filtro == null)
                return true;
            if (profundidade > 12)
                return false;

            ElementParameterFilter epf = filtro as ElementParameterFilter;
            if (epf != null)
            {
                foreach (FilterRule regra in epf.GetRules())
                {
                    if (regra == null) return false;
                    ElementId paramId = regra.GetRuleParameter();
                    if (paramId != null &&
                        paramId.Equals(antigo))
                        achou = true;
                }
                return true;
            }

            LogicalAndFilter eAnd = filtro as LogicalAndFilter;
            LogicalOrFilter eOr = filtro as LogicalOrFilter;
            if (eAnd != null || eOr != null)
            {
                var filhos = eAnd != null
                    ? eAnd.GetFilters()
                    : eOr.GetFilters();
                bool completa = true;
                foreach (ElementFilter filho in filhos)
                    if (!AuditarFiltroRecursivo(filho, antigo,
                        profundidade + 1, ref achou))
                        completa = false;
                return completa;
            }

            // Tipo de filtro não suportado: considerado não verificado.
            return false;
        }

        /// <summary>
        /// Keeps free text on one ';'-separated report line: semicolons become commas, CR and LF
        /// become spaces, and null becomes empty.
        /// </summary>
        private static string Limpar(string texto)
        {
            return (texto ?? "").Replace(";", ",")
                .Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Scans the whole binding map and matches definition names case-insensitively. quantidade
        /// counts all matches, while def and binding come from the last one; binding is null when
        /// that entry is not an ElementBinding. Returns true when at least one match exists.
        /// </summary>
        private static bool BuscarVinculo(Document doc, string nome,
            out Definition def, out ElementBinding binding, out int quantidade)
        {
            def = null;
            binding = null;
            quantidade = 0;
            DefinitionBindingMapIterator it =
                doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                if (it.Key != null &&
                    string.Equals(it.Key.Name, nome,
                        StringComparison.OrdinalIgnoreCase))
                {
                    quantidade++;
                    def = it.Key;
                    binding = it.Current as ElementBinding;
                }
            }
            return quantidade > 0;
        }

        /// <summary>
        /// Copies a binding's categories into a list without duplicate ids; a null binding or null
        /// category set gives an empty list. The enumerator is disposed if it supports it.
        /// </summary>
        private static List<Category> CategoriasAtuais(ElementBinding binding)
        {
            List<Category> lista = new List<Category>();
            if (binding != null && binding.Categories != null)
            {
                System.Collections.IEnumerator it = binding.Categories
                    .GetEnumerator();
                try
                {
                    while (it.MoveNext())
                    {
                        Category cat = (Category)it.Current;
                        if (cat != null &&
                            !lista.Any(x => x.Id.Equals(cat.Id)))
                            lista.Add(cat);
                    }
                }
                finally
                {
                    IDisposable descartavel = it as IDisposable;
                    if (descartavel != null)
                        descartavel.Dispose();
                }
            }
            return lista;
        }

        /// <summary>
        /// False when the category does not exist in the document or the binding lacks it; a null
        /// binding gives false. The category list is rebuilt on every call.
        /// </summary>
        private static bool ContemCategoria(Document doc,
            ElementBinding binding, BuiltInCategory bic)
        {
            Category esperada = Category.GetCategory(doc, bic);
            return esperada != null &&
                CategoriasAtuais(binding).Any(x =>
                    x.Id.Equals(esperada.Id));
        }

        /// <summary>
        /// Builds a new CategorySet in list order for NewInstanceBinding.
        /// </summary>
        private static CategorySet NovoConjunto(Document doc,
            List<Category> categorias)
        {
            CategorySet cs = doc.Application.Create.NewCategorySet();
            foreach (Category c in categorias)
                cs.Insert(c);
            return cs;
        }

        /// <summary>
        /// For every non-type element whose category id text is in the given categories, adds one
        /// CapturarUm record per parameter element. For example, 200 matching elements and 3
        /// parameters give 600 records, including records where the parameter is absent.
        /// </summary>
        private static List<RegistroValor> CapturarValores(Document doc,
            List<Category> categorias,
            List<ParameterElement> parametros)
        {
            HashSet<string> catIds = new HashSet<string>(
                categorias.Select(x => IdTexto(x.Id)));
            List<RegistroValor> lista = new List<RegistroValor>();
            foreach (Element e in new FilteredElementCollector(doc)
                .WhereElementIsNotElementType())
            {
                if (e != null && e.Category != null &&
                    catIds.Contains(IdTexto(e.Category.Id)))
                {
                    foreach (ParameterElement p in parametros)
                    {
                        lista.Add(CapturarUm(e, p.Id));
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Finds the element parameter whose Id equals the definition id. Two matches throw, so a
        /// snapshot never silently picks one of them. With no match the record has Presente false,
        /// Armazenamento "AUSENTE" and an empty Valor.
        /// </summary>
        private static RegistroValor CapturarUm(Element elemento,
            ElementId definicaoId)
        {
            RegistroValor rv = new RegistroValor();
            rv.ElementoId = elemento.Id;
            rv.ElementoIdTexto = IdTexto(elemento.Id);
            rv.DefinicaoParametroId = definicaoId;
            rv.DefinicaoParametroIdTexto = IdTexto(definicaoId);
            rv.Categoria = elemento.Category != null
                ? elemento.Category.Name : "";
            rv.CategoriaId = elemento.Category != null
                ? IdTexto(elemento.Category.Id) : "";
            Parameter dep = null;
            foreach (Parameter p in elemento.Parameters)
            {
                if (p != null && p.Id != null &&
                    p.Id.Equals(definicaoId))
                {
                    if (dep != null)
                        throw new InvalidOperationException(
                            "Duas instâncias do mesmo ParameterId no elemento " +
                            rv.ElementoIdTexto + " (" +
                            rv.DefinicaoParametroIdTexto + ").");
                    dep = p;
                }
            }
            rv.Presente = dep != null;
            rv.ParametroId = dep != null ? IdTexto(dep.Id) : "";
            rv.TemValor = dep != null && dep.HasValue;
            rv.Armazenamento = dep != null
                ? dep.StorageType.ToString() : "AUSENTE";
            rv.Valor = ValorExato(dep);
            return rv;
        }

        /// <summary>
        /// Exact text form used for snapshots and comparisons. Doubles are written as their raw
        /// 64-bit pattern, so equality of the strings means bit-for-bit equality with no rounding
        /// from formatting. A null string becomes "&lt;null&gt;" to tell it apart from "", which
        /// means no value; unknown storage types also give "".
        /// </summary>
        private static string ValorExato(Parameter p)
        {
            if (p == null || !p.HasValue)
                return "";
            switch (p.StorageType)
            {
                case StorageType.Integer:
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return BitConverter.DoubleToInt64Bits(
                        p.AsDouble()).ToString(CultureInfo.InvariantCulture);
                case StorageType.String:
                    return p.AsString() ?? "<null>";
                case StorageType.ElementId:
                    return IdTexto(p.AsElementId());
                default:
                    return "";
            }
        }

        /// <summary>
        /// A null id gives an empty string instead of throwing.
        /// </summary>
        private static string IdTexto(ElementId id)
        {
            if (id == null)
                return "";
            return id.ToString();
        }

        /// <summary>
        /// Returns the GUID in "D" format for a shared parameter element and a fixed marker for any
        /// other parameter element.
        /// </summary>
        private static string GuidParametro(ParameterElement item)
        {
            SharedParameterElement shared = item
                as SharedParameterElement;
            if (shared == null)
                return "NAO_COMPARTILHADO";
            return shared.GuidValue.ToString("D");
        }

        /// <summary>
        /// Writes a CSV with one row per snapshot record, tagged with the project title, the
        /// ParametroTeste name and the given id and GUID, and returns the path chosen by
        /// SalvarArquivo.
        /// </summary>
        private static string GravarBackup(Document doc,
            List<RegistroValor> antes, string parametroId, string guid)
        {
            List<string> linhas = new List<string>();
            linhas.Add(
                "Projeto;Parametro;BindingParameterElementId;GUID;ElementoId;" +
                "Categoria;IdentidadeAuditada;Presente;ParameterIdNoElemento;" +
                "StorageType;HasValue;ValorExato");
            foreach (RegistroValor v in antes)
            {
                linhas.Add(Csv(
                    doc.Title,
                    ParametroTeste,
                    parametroId,
                    guid,
                    v.ElementoIdTexto,
                    v.Categoria,
                    v.DefinicaoParametroIdTexto,
                    v.Presente.ToString(),
                    v.ParametroId,
                    v.Armazenamento,
                    v.TemValor.ToString(),
                    v.Valor));
            }
            return SalvarArquivo("BELRAVEL_REPARO_BACKUP_", ".csv", linhas);
        }

        /// <summary>
        /// Prepends a title line and the backup path to the history. Any failure returns null
        /// instead of throwing, so error paths can still show their dialog.
        /// </summary>
        private static string SalvarRelatorio(List<string> historico,
            string csvBackup)
        {
            try
            {
                List<string> linhas = new List<string>();
                linhas.Add("BELRAVEL Electric Tools - Teste de vínculo controlado");
                linhas.Add("Backup: " + csvBackup);
                linhas.AddRange(historico);
                return SalvarArquivo("BELRAVEL_REPARO_RELATORIO_", ".txt", linhas);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries a diagnostics subfolder under the user's Documents first and then the same
        /// subfolder under the temp path; Distinct drops the second if both are the same. The first
        /// successful write returns its path, with a millisecond timestamp in the name and UTF-8
        /// with a byte order mark. If both attempts fail, it throws with the last error as the
        /// inner exception.
        /// </summary>
        private static string SalvarArquivo(string prefixo, string extensao,
            List<string> linhas)
        {
            List<string> pastas = new List<string>();
            string docs = Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrWhiteSpace(docs))
                pastas.Add(Path.Combine(docs, "BELRAVEL_Diagnosticos"));
            pastas.Add(Path.Combine(Path.GetTempPath(), "BELRAVEL_Diagnosticos"));

            Exception ultimoErro = null;
            foreach (string pasta in pastas.Distinct())
            {
                try
                {
                    Directory.CreateDirectory(pasta);
                    string caminho = Path.Combine(pasta,
                        prefixo + DateTime.Now.ToString(
                            "yyyyMMdd_HHmmss_fff",
                            CultureInfo.InvariantCulture) + extensao);
                    File.WriteAllLines(caminho, linhas,
                        new UTF8Encoding(true));
                    return caminho;
                }
                catch (Exception ex)
                {
                    ultimoErro = ex;
                }
            }
            throw new IOException(
                "Não foi possível salvar o arquivo de auditoria.", ultimoErro);
        }

        /// <summary>
        /// Quotes every field, doubles any embedded quote and joins the fields with ';'. For
        /// example, a"b and null become "a""b";"".
        /// </summary>
        private static string Csv(params string[] valores)
        {
            return string.Join(";", valores.Select(s =>
                "\"" + (s ?? "").Replace("\"", "\"\"") + "\""));
        }
    }
}
