/*
 * Rebinds a fixed set of 105 conductor parameters in a saved, non-workshared Revit project so that
 * each is backed by a shared parameter whose GUID matches a master template stored next to the
 * assembly. MigrarSeAplicavel first checks every name and sorts it as already official, blocked,
 * or a candidate. Only when every name is either official or an unblocked candidate does it ask
 * the user, copy the .rvt and replace each old parameter in its own transaction inside one
 * transaction group. Values are captured as exact text by CapturarValores, CapturarUm and
 * ValorExato, then moved and read back. A final check of all 105 names decides whether the group
 * is assimilated or rolled back, and after a rollback the captured values are compared again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    internal static class BelravelMigracaoCondutores
    {
        private const string ParametroTeste="1,5mm²_Neutro";
        /// <summary>
        /// Built-in categories that every official binding must cover: ContemCategoria checks them
        /// for the "complete" test, and they are merged into the category set of each rebound
        /// parameter.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasObrigatorias;

        /// <summary>
        /// Builds each official name as section plus function: 15 sections times 7 functions gives
        /// the 105 names that the rest of the code counts against. The pt-BR format gives a comma
        /// decimal, so 1.5 with "Neutro" becomes "1,5mm²_Neutro" and 4 with "Fase A" becomes
        /// "4,0mm²_Fase A".
        /// </summary>
        private static IEnumerable<string> NomesOficiais()
        {
            double[] secoes={1.5,2.5,4,6,10,16,25,35,50,70,95,120,150,185,240};
            string[] funcoes={"Fase A","Fase B","Fase C","Neutro","Terra","Retorno","Paralelo"};
            foreach(double secao in secoes)
                foreach(string f in funcoes)
                    yield return secao.ToString("0.0",new CultureInfo("pt-BR"))+"mm²_"+f;
        }

        /// <summary>
        /// Returns Cancelled only for a null, family or read-only document, Failed when an
        /// exception escapes, and Succeeded otherwise, including when nothing was done. The outcome
        /// the user sees is carried in resumo.
        /// </summary>
        internal static Result MigrarSeAplicavel(UIApplication uiapp, Document doc, out string resumo)
        {
            resumo = string.Empty;
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly) return Result.Cancelled;

            // Pre-check: counts the names that have exactly one binding, backed by an internal
            // definition and bound per instance. The migration continues only when all 105
            // qualify; otherwise it returns at once with an empty resumo.
            int validosIniciais=0;
            foreach (string nome in NomesOficiais())
            {
                Definition d; ElementBinding b; int vinculos;
                BuscarVinculo(doc,nome,out d,out b,out vinculos);
                if (vinculos==1 && d is InternalDefinition && b is InstanceBinding) validosIniciais++;
            }
            if(validosIniciais != 105) return Result.Succeeded;

            string caminho = doc.PathName;
            // The .rvt on disk is copied as the backup, so the project must be local, saved and
            // unmodified for that copy to match what is open.
            if(doc.IsWorkshared || string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho) || doc.IsModified)
            {
                resumo="Migração dos parâmetros históricos adiada: salve o projeto local não compartilhado antes de atualizar os existentes.";
                return Result.Succeeded;
            }

            var log = new List<string>();
            log.Add("BELRAVEL - Migração de vínculos oficiais dos condutores");
            log.Add("Projeto;" + doc.Title);
            var candidatos = new List<Candidato>();

            int jaOficialCompleto=0, bloqueados=0, semVinculo=0, destinosCriar=0;
            int completosGuidDivergente=0, homonimosDivergentes=0;
            Document mestre=null;
            // Keeps the current shared parameter file path so the finally block can restore it
            // whatever happens, since a temporary file replaces it below.
            string temporario=null, shared=doc.Application.SharedParametersFilename, backup=null;
            bool consolidado=false, gravado=false;
            string backupRvt=null;
            try
            {
                // The master template is looked up in a Resources folder beside the executing
                // assembly. If the assembly location has no directory, an empty string is used and
                // the path becomes relative.
                string caminhoMestre=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)??"","Resources","BELRAVEL_Configuracoes_MESTRE_105.rte");
                log.Add("MESTRE_CAMINHO;"+caminhoMestre);
                if(!File.Exists(caminhoMestre)) throw new FileNotFoundException("Mestre não encontrado junto à DLL.",caminhoMestre);
                mestre=uiapp.Application.OpenDocumentFile(caminhoMestre);
                var guidsMestre=new Dictionary<string,Guid>(StringComparer.OrdinalIgnoreCase);
                // Collects the master's GUID for each official name, matched without regard to
                // case. A second element with the same name aborts the run, because the
                // destination GUID would be ambiguous.
                foreach(SharedParameterElement spMestre in new FilteredElementCollector(mestre).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                    if(NomesOficiais().Contains(spMestre.Name,StringComparer.OrdinalIgnoreCase))
                    {
                        if(guidsMestre.ContainsKey(spMestre.Name)) throw new InvalidOperationException("Definição duplicada no mestre: "+spMestre.Name);
                        guidsMestre[spMestre.Name]=spMestre.GuidValue;
                    }
                log.Add("MESTRE_GUIDS;"+guidsMestre.Count);
                log.Add("IDENTIDADE_MESTRE;ORIGEM=RTE;COMPARACAO_ESTRITA_POR_GUID");
                // Both the name count and the distinct GUID count must be 105, so no two
                // conductors share an identity.
                if(guidsMestre.Count!=105) throw new InvalidOperationException("Mestre não contém 105 definições compartilhadas únicas.");
                if(guidsMestre.Values.Distinct().Count()!=105) throw new InvalidOperationException("Mestre contém GUIDs repetidos entre condutores.");

                // Writes an empty shared parameter file that has only the header and one group.
                // ExternalDefinitions carrying the master GUIDs can then be created without
                // touching the user's own file.
                temporario=Path.Combine(Path.GetTempPath(),"BELRAVEL_condutores_migracao_"+Guid.NewGuid().ToString("N")+".txt");
                File.WriteAllText(temporario,
                    "# This is a Revit shared parameter file.\r\n"+
                    "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n"+
                    "*GROUP\tID\tNAME\r\nGROUP\t1\tBELRAVEL_Teste_V8\r\n"+
                    "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                    new System.Text.UTF8Encoding(false));
                // Changes an application-wide setting, which the outer finally restores from the
                // value kept in shared.
                doc.Application.SharedParametersFilename=temporario;
                DefinitionFile defs=doc.Application.OpenSharedParameterFile();
                if(defs==null) throw new InvalidOperationException("Não foi possível abrir arquivo temporário de definições.");
                DefinitionGroup dg=defs.Groups.get_Item("BELRAVEL_Teste_V8")??defs.Groups.Create("BELRAVEL_Teste_V8");

                var criadas=new Dictionary<string,ExternalDefinition>(StringComparer.OrdinalIgnoreCase);
                // Snapshot of all parameter elements, taken once before the loop and used for
                // same-name and same-GUID searches on every name.
                var parametros=new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)).Cast<ParameterElement>().ToList();

                foreach(string nome in NomesOficiais())
                {
                    // Shared parameter elements with this name, whether or not they are bound.
                    // They are used to find an existing official destination and same-name
                    // elements that have another GUID.
                    var identidadesOficiais=parametros
                        .Where(x=>string.Equals(x.Name,nome,StringComparison.OrdinalIgnoreCase))
                        .ToList()
                        .OfType<SharedParameterElement>()
                        .ToList();
                    Definition defAtual; ElementBinding vinculo; int vinculos;
                    BuscarVinculo(doc,nome,out defAtual,out vinculo,out vinculos);
                    InternalDefinition id=defAtual as InternalDefinition;
                    // ativo is the parameter element behind the single binding. It is null when
                    // the definition is not internal or does not resolve to a ParameterElement,
                    // and such names are counted as having no binding.
                    ParameterElement ativo=id!=null?doc.GetElement(id.Id) as ParameterElement:null;
                    if(vinculos==0 || ativo==null)
                    {
                        semVinculo++; log.Add("SEM_VINCULO;"+nome); continue;
                    }
                    // BuscarVinculo keeps only the last match, so more than one binding with this
                    // name, or a type binding, would leave the source unclear and blocks the name.
                    if(vinculos!=1 || !(vinculo is InstanceBinding))
                    {
                        bloqueados++; log.Add("BLOQUEADO_BINDING_AMBIGUO;"+nome+";"+vinculos); continue;
                    }
                    bool hasAllCats=CategoriasObrigatorias.All(bic=>ContemCategoria(doc,vinculo,bic));
                    Guid esperado=guidsMestre[nome];
                    foreach(SharedParameterElement candidatoOficial in identidadesOficiais)
                        log.Add("IDENTIDADE_EXISTENTE;"+nome+";Id="+IdTexto(candidatoOficial.Id)+";GUID="+candidatoOficial.GuidValue.ToString("D")+";Oficial="+(candidatoOficial.GuidValue==esperado?"SIM":"NAO")+";Vinculado="+(candidatoOficial.Id.Equals(ativo.Id).ToString()));
                    SharedParameterElement sharedAtual=ativo as SharedParameterElement;
                    // Already bound to the master GUID and covering every required category:
                    // nothing to migrate, so it counts toward the 105 as complete.
                    if(sharedAtual!=null && sharedAtual.GuidValue==esperado && hasAllCats)
                    {
                        jaOficialCompleto++;
                        log.Add("JA_OFICIAL_COMPLETO;"+nome+";"+IdTexto(ativo.Id));
                        continue;
                    }
                    // Bound shared parameter with a foreign GUID: logged only, and it then goes on
                    // to be a migration source like a non-shared one.
                    if(sharedAtual!=null && sharedAtual.GuidValue!=esperado && hasAllCats)
                    {
                        completosGuidDivergente++;
                        log.Add("SHARED_GUID_DIVERGENTE;"+nome+";Atual="+sharedAtual.GuidValue.ToString("D")+";Mestre="+esperado.ToString("D"));
                    }
                    // Right GUID but missing categories is blocked rather than repaired, since
                    // deleting and rebinding the official element itself is not attempted.
                    if(sharedAtual!=null && sharedAtual.GuidValue==esperado && !hasAllCats)
                    {
                        bloqueados++; log.Add("BLOQUEADO_OFICIAL_INCOMPLETO;"+nome); continue;
                    }
                    // At this point the bound element is not official, so any same-name element
                    // carrying the master GUID is a separate, unbound one. One such element is
                    // reused as the destination, while two or more block the name.
                    var identidadesDuplicadasPorGuid=identidadesOficiais
                        .Where(x=>x.GuidValue==esperado)
                        .ToList();
                    if(identidadesDuplicadasPorGuid.Count>1)
                    {
                        bloqueados++; log.Add("BLOQUEADO_DESTINO_OFICIAL_DUPLICADO;"+nome); continue;
                    }
                    var homonimosNaoOficiais=identidadesOficiais
                        .Where(x=>x.GuidValue!=esperado)
                        .ToList();
                    if(homonimosNaoOficiais.Count>0)
                    {
                        homonimosDivergentes++;
                        log.Add("COMPARTILHADO_HOMONIMO_NAO_OFICIAL;"+nome+";Quantidade="+homonimosNaoOficiais.Count+";SERA_PRESERVADO_NO_TESTE");
                    }
                    bool criarDestino=identidadesDuplicadasPorGuid.Count==0;
                    // A new definition would carry the master GUID. If another name already uses
                    // that GUID in the project, the name is blocked instead.
                    if(criarDestino && parametros.OfType<SharedParameterElement>().Any(x=>x.GuidValue==esperado && !string.Equals(x.Name,nome,StringComparison.OrdinalIgnoreCase)))
                    {
                        bloqueados++; log.Add("BLOQUEADO_GUID_OFICIAL_USADO_POR_OUTRO_NOME;"+nome); continue;
                    }
                    if(criarDestino)
                    {
                        // The destination is defined as an integer spec with the master GUID.
                        // Value transfer later rejects any captured value whose storage type
                        // differs from the destination's.
                        var opts=new ExternalDefinitionCreationOptions(nome,SpecTypeId.Int.Integer);
                        opts.GUID=esperado;
                        ExternalDefinition ed=dg.Definitions.Create(opts) as ExternalDefinition;
                        if(ed==null) throw new InvalidOperationException("Falha ao criar definição externa de teste: "+nome);
                        criadas[nome]=ed;
                    }

                    // Destination categories are the current binding's categories plus any missing
                    // required category. For example, a binding that lacks one required category
                    // gets it added here, and a required category absent from the document aborts
                    // the run.
                    var cats=CategoriasAtuais(vinculo);
                    foreach(BuiltInCategory bic in CategoriasObrigatorias)
                    {
                        Category cat=Category.GetCategory(doc,bic);
                        if(cat==null) throw new InvalidOperationException("Categoria inexistente "+bic);
                        if(!cats.Any(x=>x.Id.Equals(cat.Id))) cats.Add(cat);
                    }
                    // Sources to capture are the bound element, the reused official element if
                    // any, and the same-name non-official elements. The Id checks stop the same
                    // element from being listed twice.
                    var origens=new List<ParameterElement>{ativo};
                    if(!criarDestino && !origens.Any(x=>x.Id.Equals(identidadesDuplicadasPorGuid[0].Id))) origens.Add(identidadesDuplicadasPorGuid[0]);
                    foreach(var candidatoHomonimo in homonimosNaoOficiais)
                        if(!origens.Any(x=>x.Id.Equals(candidatoHomonimo.Id))) origens.Add(candidatoHomonimo);
                    // Captures one record per element in those categories for each source
                    // parameter. These records are the reference for the check made after a
                    // rollback.
                    var antes=CapturarValores(doc,cats,origens);
                    // Only values that are present and set on the old parameter are moved; empty
                    // ones are not written to the destination.
                    var valoresAtivoAntigo=antes.Where(r=>r.DefinicaoParametroId.Equals(ativo.Id)&&r.Presente&&r.TemValor).ToList();
                    var valoresDestinoPre=criarDestino?new List<RegistroValor>():antes.Where(r=>r.DefinicaoParametroId.Equals(identidadesDuplicadasPorGuid[0].Id)&&r.Presente&&r.TemValor).ToList();
                    // A reused official element that already holds values would be overwritten or
                    // merged, so the name is blocked.
                    if(valoresDestinoPre.Count>0)
                    {
                        bloqueados++; log.Add("BLOQUEADO_DESTINO_PREENCHIDO;"+nome+";"+valoresDestinoPre.Count); continue;
                    }

                    var dependencias=new List<string>();
                    AuditarDependencias(doc,ativo.Id,dependencias);
                    foreach(string dep in dependencias) log.Add(nome+";"+dep);
                    // Any schedule or filter that uses the old parameter, or any schedule or
                    // filter that could not be checked, blocks the name. The other audit lines are
                    // informational.
                    if(dependencias.Any(x=>x.StartsWith("DEPENDENCIA_TABELA;")||x.StartsWith("DEPENDENCIA_FILTRO;")||x.StartsWith("TABELA_NAO_VERIFICADA;")||x.StartsWith("FILTRO_NAO_VERIFICADO;")||x.StartsWith("COLETA_TABELAS_FALHOU;")||x.StartsWith("COLETA_FILTROS_FALHOU;")))
                    {
                        bloqueados++; log.Add("BLOQUEADO_DEPENDENCIAS;"+nome); continue;
                    }

                    candidatos.Add(new Candidato{Nome=nome,Antigo=ativo,Oficial=criarDestino?null:identidadesDuplicadasPorGuid[0],GuidOficial=guidsMestre[nome],CriarDestino=criarDestino,Definicao=defAtual,Vinculo=vinculo,Categorias=cats,Antes=antes,Valores=valoresAtivoAntigo});
                    if(criarDestino) destinosCriar++;
                    log.Add("ELEGIVEL_APENAS_TESTE_V8;"+nome+";Origem="+(sharedAtual!=null?sharedAtual.GuidValue.ToString("D"):"HISTORICO")+";DestinoGuid="+esperado.ToString("D")+";Valores="+valoresAtivoAntigo.Count+";CriarDestino="+criarDestino);
                }

                // Every name already official means there is nothing to do, and resumo stays
                // empty.
                if(jaOficialCompleto==105 && candidatos.Count==0) return Result.Succeeded;
                // All-or-nothing rule: every one of the 105 names must be complete or eligible,
                // with none blocked or unbound, before anything is changed. Example: 100 complete,
                // 4 eligible and 1 blocked stops here.
                if(jaOficialCompleto+candidatos.Count!=105 || bloqueados>0 || semVinculo>0)
                {resumo="Migração não aplicada: há parâmetros ambíguos/incompletos. Os dados existentes foram preservados.";return Result.Succeeded;}

                backup=null;
                log.Add("AUDITORIA_RESUMO;105;Completos="+jaOficialCompleto+";SemVinculo="+semVinculo+";Bloqueados="+bloqueados+";Elegiveis="+candidatos.Count+";DestinosACriar="+destinosCriar+";OficiaisCompletos="+jaOficialCompleto+";CompletosGuidDivergente="+completosGuidDivergente+";HomonomosDivergentes="+homonimosDivergentes);
                log.Add("BACKUP;"+backup);
                log.Add("DEPENDENCIAS_EXTERNAS;NAO_VERIFICADAS;Tags e familias externas exigem conferencia manual");
                log.Add("ESCOPO;"+candidatos.Count+" parâmetros pendentes de migração");
                log.Add("MODO;CONFIGURAR_COM_BACKUP_RVT_E_CONFIRMACAO");

                TaskDialog confirm=new TaskDialog("BELRAVEL - Atualizar parâmetros de condutores")
                {
                    MainInstruction="Atualizar parâmetros elétricos?",
                    MainContent="Foram identificados parâmetros que precisam ser atualizados para o padrão BELRAVEL."+
                        "\n\nUma cópia de segurança do projeto será criada automaticamente antes da atualização."+
                        "\n\nDeseja continuar?",
                    CommonButtons=TaskDialogCommonButtons.Yes|TaskDialogCommonButtons.No,
                    DefaultButton=TaskDialogResult.No
                };
                // Anything but an explicit Yes leaves the project untouched; the dialog defaults
                // to No.
                if(confirm.Show()!=TaskDialogResult.Yes)
                {
                    log.Add("RESULTADO;SOMENTE_AUDITORIA_NENHUMA_ALTERACAO");
                    resumo="Migração de condutores cancelada pelo usuário; parâmetros preservados.";
                    return Result.Succeeded;
                }

                string diretorio=Path.GetDirectoryName(caminho);
                string nomeArquivo=Path.GetFileNameWithoutExtension(caminho);
                // The backup goes beside the project with a second-resolution timestamp. File.Copy
                // is called with overwrite false, so an existing file with the same name raises an
                // exception and aborts the run before any change.
                backupRvt=Path.Combine(diretorio,
                    nomeArquivo+"_ANTES_BELRAVEL_"+DateTime.Now.ToString("yyyyMMdd_HHmmss",
                        CultureInfo.InvariantCulture)+".rvt");
                File.Copy(caminho,backupRvt,false);
                if(!File.Exists(backupRvt) || new FileInfo(backupRvt).Length==0)
                    throw new IOException("Backup RVT não foi confirmado.");
                log.Add("BACKUP_RVT;"+backupRvt);

                int validados=0;
                int falhas=0;
                bool consolidacao105=false;
                // One group spans all per-name transactions, so a failure in any of them can undo
                // every earlier committed name at once.
                using(TransactionGroup grupo=new TransactionGroup(doc,"BELRAVEL - Migração de parâmetros condutores"))
                {
                    if(grupo.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Grupo não iniciou.");
                    try
                    {
                        foreach(Candidato c in candidatos)
                        {
                            // etapa records the last step reached, so a failure log line names
                            // where the candidate stopped.
                            string etapa="INICIO";
                            try
                            {
                                using(Transaction tx=new Transaction(doc,"BELRAVEL - Migrar "+c.Nome))
                                {
                                    if(tx.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Transação não iniciou.");
                                    try
                                    {
                                        log.Add("AVISO_DEPENDENCIAS_NAO_BLOQUEANTES;"+c.Nome+";Exclusao autorizada somente na copia TESTE_MIGRACAO");
                                        etapa="CAPTURAR_DEFINICOES_PRE_DELETE";
                                        // Group, destination definition and category set are read
                                        // before the source is deleted, so nothing needed
                                        // afterwards depends on the deleted element.
                                        ForgeTypeId grupoOriginal=c.Definicao.GetGroupTypeId();
                                        Definition definicaoDestino=c.CriarDestino?criadas[c.Nome]:c.Oficial.GetDefinition();
                                        CategorySet categoriasPreCommit=NovoConjunto(doc,c.Categorias);
                                        log.Add("ETAPA_V8_3;"+c.Nome+";"+etapa+";OK");

                                        var idOrigemAntesDelete=c.Antigo.Id;
                                        etapa="EXCLUIR_ORIGEM";
                                        // Delete returns every removed id, including dependents.
                                        // Ids other than the source are logged separately for
                                        // review.
                                        var removidos=doc.Delete(idOrigemAntesDelete);
                                        log.Add("EXCLUSAO_TESTE;"+c.Nome+";Quantidade="+removidos.Count+";Ids="+string.Join(",",removidos.Select(IdTexto)));
                                        foreach(var idRemovido in removidos.Where(x=>!x.Equals(idOrigemAntesDelete)))
                                            log.Add("EXCLUSAO_ID_ADICIONAL;"+c.Nome+";"+IdTexto(idRemovido));

                                        etapa="INSERIR_VINCULO_OFICIAL";
                                        // Insert returns false when the definition cannot be
                                        // bound. The new instance binding reuses the original
                                        // parameter group and the merged categories.
                                        if(definicaoDestino==null || !doc.ParameterBindings.Insert(definicaoDestino,doc.Application.Create.NewInstanceBinding(categoriasPreCommit),grupoOriginal))
                                            throw new InvalidOperationException("Falha ao inserir definição oficial.");
                                        etapa="REGENERAR";
                                        // Regenerates so elements expose the newly bound parameter
                                        // before values are written to it.
                                        doc.Regenerate();

                                        etapa="TRANSFERIR_VALORES";
                                        Guid guidDestino=c.GuidOficial;
                                        foreach(RegistroValor v in c.Valores)
                                        {
                                            Element e=doc.GetElement(v.ElementoId);
                                            // The destination is looked up by master GUID rather
                                            // than by name, since same-name non-official
                                            // parameters may still exist.
                                            Parameter d=e!=null?e.get_Parameter(guidDestino):null;
                                            // The destination must exist, be writable, be still
                                            // empty and have the same storage type as the captured
                                            // value.
                                            if(d==null || d.IsReadOnly || d.HasValue || d.StorageType.ToString()!=v.Armazenamento)
                                                throw new InvalidOperationException("Destino inválido: "+v.ElementoIdTexto);
                                            bool ok;
                                            // Converts the captured text back by its storage
                                            // format. Double is restored from its raw 64-bit
                                            // pattern, so "4607182418800017408" becomes exactly
                                            // 1.0, and the "<null>" marker is written as an empty
                                            // string.
                                            if(d.StorageType==StorageType.Integer) ok=d.Set(int.Parse(v.Valor,CultureInfo.InvariantCulture));
                                            else if(d.StorageType==StorageType.String) ok=d.Set(v.Valor=="<null>"?"":v.Valor);
                                            else if(d.StorageType==StorageType.Double) ok=d.Set(BitConverter.Int64BitsToDouble(long.Parse(v.Valor,CultureInfo.InvariantCulture)));
                                            else throw new InvalidOperationException("Tipo não migrável: "+d.StorageType.ToString());
                                            // Reading back through ValorExato must reproduce the
                                            // captured text exactly, so any rounding or failed Set
                                            // aborts this name.
                                            if(!ok || ValorExato(d)!=v.Valor) throw new InvalidOperationException("Valor divergente: "+v.ElementoIdTexto);
                                        }
                                        etapa="COMMIT_TRANSACAO";
                                        if(tx.Commit()!=TransactionStatus.Committed) throw new InvalidOperationException("Commit interno não confirmado.");
                                    }
                                    catch
                                    {
                                        // Rolls back only if still open, then rethrows so the
                                        // candidate's catch records the failure stage.
                                        if(tx.GetStatus()==TransactionStatus.Started) tx.RollBack();
                                        throw;
                                    }
                                }
                                // Checks again after commit that every moved value is still
                                // present and exact, since commit may regenerate the document.
                                etapa="VALIDAR_VALORES_APOS_COMMIT";
                                foreach(RegistroValor v in c.Valores)
                                {
                                    Element elemento=doc.GetElement(v.ElementoId);
                                    Parameter p=elemento!=null?elemento.get_Parameter(c.GuidOficial):null;
                                    if(p==null||!p.HasValue||ValorExato(p)!=v.Valor)throw new InvalidOperationException("Pós-validação falhou: "+v.ElementoIdTexto);
                                }
                                etapa="VALIDAR_VINCULO_APOS_COMMIT";
                                Definition defValidado; ElementBinding bindingValidado; int quantidadeValidada;
                                BuscarVinculo(doc,c.Nome,out defValidado,out bindingValidado,out quantidadeValidada);
                                InternalDefinition idValidado=defValidado as InternalDefinition;
                                SharedParameterElement spValidado=idValidado!=null?doc.GetElement(idValidado.Id) as SharedParameterElement:null;
                                // After commit the name must have exactly one binding covering
                                // every required category, backed by a shared element with the
                                // master GUID.
                                if(quantidadeValidada!=1 || !CategoriasObrigatorias.All(bic=>ContemCategoria(doc,bindingValidado,bic)) || spValidado==null || spValidado.GuidValue!=c.GuidOficial)
                                    throw new InvalidOperationException("Identidade oficial ou quatro categorias não confirmadas.");
                                validados++;
                                log.Add("SIMULACAO_OK;"+c.Nome+";Valores="+c.Valores.Count+";DestinoCriado="+c.CriarDestino);
                            }
                            catch(Exception ex)
                            {
                                falhas++;
                                log.Add("SIMULACAO_FALHA;"+c.Nome+";Etapa="+etapa+";"+Limpar(ex.ToString()));
                                // Stops at the first failure. The remaining candidates are never
                                // attempted, and the finally below rolls back the whole group
                                // because falhas is above zero.
                                break;
                            }
                        }
                        if(falhas==0 && validados==candidatos.Count)
                        {
                            // Final check over all 105 names, including those that were already
                            // complete, since deleting a source can also remove dependent
                            // elements.
                            int ok105=0;
                            foreach(string nome in NomesOficiais())
                            {
                                Definition def; ElementBinding binding; int q;
                                BuscarVinculo(doc,nome,out def,out binding,out q);
                                InternalDefinition id=def as InternalDefinition;
                                SharedParameterElement sp=id!=null?doc.GetElement(id.Id) as SharedParameterElement:null;
                                if(q!=1 || !(binding is InstanceBinding) || sp==null || sp.GuidValue!=guidsMestre[nome] || !CategoriasObrigatorias.All(bic=>ContemCategoria(doc,binding,bic)))
                                {
                                    falhas++; log.Add("VALIDACAO_105_FALHA;"+nome+";Vinculos="+q+";Guid="+(sp!=null?sp.GuidValue.ToString("D"):"NAO_SHARED"));
                                }else ok105++;
                            }
                            consolidacao105=ok105==105 && falhas==0;
                            log.Add("VALIDACAO_105;Oficiais="+ok105+";Categorias4="+ok105+";Resultado="+(consolidacao105?"APROVADO":"REPROVADO"));
                        }
                        else log.Add("VALIDACAO_105;NAO_EXECUTADA;Falha anterior na migracao");
                    }
                    finally
                    {
                        // Assimilate merges the committed transactions into one undo step only
                        // when every candidate passed and the 105 check passed. Otherwise RollBack
                        // undoes all of them. consolidado and gravado record which one was
                        // confirmed.
                        if(grupo.GetStatus()==TransactionStatus.Started)
                        {
                            if(consolidacao105 && validados==candidatos.Count && falhas==0)
                            {
                                TransactionStatus assimilado=grupo.Assimilate();
                                consolidado=assimilado==TransactionStatus.Committed;
                                log.Add("GRUPO_GRAVADO;"+assimilado);
                            }
                            else
                            {
                                TransactionStatus revertido=grupo.RollBack();
                                gravado=revertido==TransactionStatus.RolledBack;
                                log.Add("ROLLBACK;"+revertido);
                            }
                        }
                    }
                }
                if(!consolidado)
                {
                    // Neither outcome confirmed leaves the document in an unknown state, so the
                    // run fails and points the user to the backup.
                    if(!gravado) throw new InvalidOperationException("Nem gravação nem rollback confirmados. Descarte a cópia.");
                    int preservados=0;
                    foreach(Candidato c in candidatos)
                    {
                        // After rollback each original parameter element must exist again, and
                        // every captured record must match on presence, value state, storage and
                        // exact value. Any difference aborts as a failure.
                        if(doc.GetElement(c.Antigo.Id)==null) throw new InvalidOperationException("Original não restaurado: "+c.Nome);
                        foreach(RegistroValor antes in c.Antes)
                        {
                            Element e=doc.GetElement(antes.ElementoId);
                            RegistroValor depois=e!=null?CapturarUm(e,antes.DefinicaoParametroId):null;
                            if(depois==null||depois.Presente!=antes.Presente||depois.TemValor!=antes.TemValor||depois.Armazenamento!=antes.Armazenamento||depois.Valor!=antes.Valor)
                                throw new InvalidOperationException("Snapshot divergente: "+c.Nome+"/"+antes.ElementoIdTexto);
                            preservados++;
                        }
                    }
                    log.Add("SNAPSHOT_RESTAURADO;"+preservados);
                    log.Add("RESULTADO;GRAVACAO_REPROVADA_ROLLBACK_REALIZADO");
                }
                else log.Add("RESULTADO;GRAVADO_NO_DOCUMENTO_ABERTO_AGUARDA_SALVAR_E_REABRIR_RVT");
                log.Add("RESUMO_OPERACAO;Validados="+validados+";Falhas="+falhas+";Consolidacao105="+(consolidacao105?"APROVADA":"REPROVADA")+";GrupoGravado="+consolidado);
                resumo=consolidado
                    ? validados+" parâmetros elétricos atualizados. Salve o projeto para manter as alterações."
                    : "Migração não concluída: alterações revertidas. Confira o projeto antes de continuar.";
                return Result.Succeeded;
            }
            catch(Exception ex)
            {
                // Limpar keeps the exception text on one line without semicolons so it fits the
                // semicolon-separated log format.
                log.Add("ERRO;"+Limpar(ex.ToString()));
                TaskDialog.Show("BELRAVEL - Configurar","Migração interrompida: "+ex.Message+"\nConfira a cópia de segurança RVT antes de continuar.");
                return Result.Failed;
            }
            finally
            {
                // Each cleanup step has its own try so one failure cannot skip the others. The
                // master is closed without saving, and the temporary definitions file is deleted.
                try{doc.Application.SharedParametersFilename=shared;}catch{}
                try{if(mestre!=null)mestre.Close(false);}catch{}
                try{if(!string.IsNullOrEmpty(temporario)&&File.Exists(temporario))File.Delete(temporario);}catch{}
            }
        }

        /// <summary>
        /// Appends to log one line per schedule field or filter that uses the parameter, plus "not
        /// verified" lines for anything that threw or could not be fully walked. The caller treats
        /// both kinds as blocking.
        /// </summary>
        private static void AuditarDependencias(Document doc, ElementId antigo, List<string> log)
        {
            log.Add("AUDITORIA_DEPENDENCIAS;INICIO;ParametroId="+IdTexto(antigo));
            int tabelas=0, filtros=0, falhasAuditoria=0;
            try
            {
                foreach(ViewSchedule schedule in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
                {
                    try
                    {
                        ScheduleDefinition definicao=schedule.Definition;
                        if(definicao==null)continue;
                        // Compares each schedule field's parameter id with the old id. A match
                        // records the schedule and the field index.
                        for(int i=0;i<definicao.GetFieldCount();i++)
                        {
                            ScheduleField campo=definicao.GetField(i);
                            if(campo!=null && campo.ParameterId!=null && campo.ParameterId.Equals(antigo))
                            {
                                tabelas++; log.Add("DEPENDENCIA_TABELA;"+IdTexto(schedule.Id)+";"+Limpar(schedule.Name)+";Campo="+i);
                            }
                        }
                    }
                    catch(Exception ex){falhasAuditoria++;log.Add("TABELA_NAO_VERIFICADA;"+IdTexto(schedule.Id)+";"+Limpar(ex.Message));}
                }
            }
            catch(Exception ex){falhasAuditoria++;log.Add("COLETA_TABELAS_FALHOU;"+Limpar(ex.Message));}

            try
            {
                foreach(ParameterFilterElement filtro in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
                {
                    try
                    {
                        ElementFilter conteudo=filtro.GetElementFilter();bool achou=false;
                        // percorrido reports whether the whole filter tree was understood, and
                        // achou reports whether the parameter was found. A filter can therefore be
                        // both a dependency and unverified.
                        bool percorrido=AuditarFiltroRecursivo(conteudo,antigo,0,ref achou);
                        if(achou){filtros++;log.Add("DEPENDENCIA_FILTRO;"+IdTexto(filtro.Id)+";"+Limpar(filtro.Name));}
                        if(!percorrido){falhasAuditoria++;log.Add("FILTRO_NAO_VERIFICADO;"+IdTexto(filtro.Id)+";"+Limpar(filtro.Name));}
                    }
                    catch(Exception ex){falhasAuditoria++;log.Add("FILTRO_NAO_VERIFICADO;"+IdTexto(filtro.Id)+";"+Limpar(ex.Message));}
                }
            }
            catch(Exception ex){falhasAuditoria++;log.Add("COLETA_FILTROS_FALHOU;"+Limpar(ex.Message));}
            log.Add("DEPENDENCIAS_RESUMO;Tabelas="+tabelas+";Filtros="+filtros+";NaoVerificados="+falhasAuditoria);
            log.Add("TAGS_E_FAMILIAS;NAO_VERIFICADAS;Etiquetas e referencias em familias externas exigem auditoria adicional");
            log.Add("MIGRACAO_DEFINITIVA;BLOQUEADA;Teste permanece reversivel mesmo sem dependencias detectadas");
        }

        /// <summary>
        /// Walks a filter tree and returns true only when every node was understood, setting achou
        /// when any rule's parameter equals the old id. A null filter counts as checked. Depth
        /// beyond 12, a null rule or any filter type other than parameter, AND or OR returns false.
        /// </summary>
        private static bool AuditarFiltroRecursivo(ElementFilter filtro, ElementId antigo, int profundidade, ref bool achou)
        {
            if(filtro==null)return true;
            if(profundidade>12)return false;
            ElementParameterFilter parametro=filtro as ElementParameterFilter;
            if(parametro!=null)
            {
                foreach(FilterRule regra in parametro.GetRules())
                {
                    if(regra==null)return false;
                    ElementId idRegra=regra.GetRuleParameter();
                    if(idRegra!=null && idRegra.Equals(antigo))achou=true;
                }
                return true;
            }
            LogicalAndFilter eAnd=filtro as LogicalAndFilter;
            LogicalOrFilter eOr=filtro as LogicalOrFilter;
            if(eAnd!=null || eOr!=null)
            {
                var filhos=eAnd!=null?eAnd.GetFilters():eOr.GetFilters();
                bool auditado=true;
                // Every child is visited even after one fails, so a match deeper in a later branch
                // is still reported.
                foreach(ElementFilter filho in filhos)
                    if(!AuditarFiltroRecursivo(filho,antigo,profundidade+1,ref achou))auditado=false;
                return auditado;
            }
            return false;
        }
        /// <summary>
        /// Makes text safe for one log field: null becomes empty, semicolons become commas and line
        /// breaks become spaces. For example "a;b\nc" becomes "a,b c".
        /// </summary>
        private static string Limpar(string texto){return (texto??"").Replace(";",",").Replace("\r"," ").Replace("\n"," ");}
        /// <summary>
        /// Scans every binding in the document and matches names without regard to case. quantidade
        /// counts the matches, while def and binding keep the last one found. Returns whether any
        /// match exists.
        /// </summary>
        private static bool BuscarVinculo(Document doc,string nome,out Definition def,out ElementBinding binding,out int quantidade)
        {
            def=null;binding=null;quantidade=0;
            DefinitionBindingMapIterator it=doc.ParameterBindings.ForwardIterator();it.Reset();
            while(it.MoveNext()) if(it.Key!=null && string.Equals(it.Key.Name,nome,StringComparison.OrdinalIgnoreCase)){quantidade++;def=it.Key;binding=it.Current as ElementBinding;}
            return quantidade>0;
        }
        /// <summary>
        /// Lists a binding's categories without duplicate ids. A null binding or category set
        /// yields an empty list.
        /// </summary>
        private static List<Category> CategoriasAtuais(ElementBinding binding)
        {
            var r=new List<Category>();
            if(binding!=null && binding.Categories!=null) foreach(Category c in binding.Categories) if(c!=null && !r.Any(x=>x.Id.Equals(c.Id))) r.Add(c);
            return r;
        }
        /// <summary>
        /// False when the category does not exist in the document, so a required category that
        /// cannot be resolved counts as missing.
        /// </summary>
        private static bool ContemCategoria(Document doc,ElementBinding binding,BuiltInCategory bic)
        {
            Category esperada=Category.GetCategory(doc,bic);
            return esperada!=null && CategoriasAtuais(binding).Any(x=>x.Id.Equals(esperada.Id));
        }
        private static CategorySet NovoConjunto(Document doc,List<Category> categorias)
        {
            CategorySet cs=doc.Application.Create.NewCategorySet();
            foreach(Category c in categorias)cs.Insert(c);
            return cs;
        }
        /// <summary>
        /// Captures values for every non-type element whose category id is in the set, with one
        /// record per source parameter. Elements without a category are skipped.
        /// </summary>
        private static List<RegistroValor> CapturarValores(Document doc,List<Category> categorias,List<ParameterElement> parametros)
        {
            var ids=new HashSet<string>(categorias.Select(x=>IdTexto(x.Id)));
            var resultado=new List<RegistroValor>();
            foreach(Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if(e==null || e.Category==null || !ids.Contains(IdTexto(e.Category.Id))) continue;
                foreach(ParameterElement p in parametros) resultado.Add(CapturarUm(e,p.Id));
            }
            return resultado;
        }

        /// <summary>
        /// Finds the element's parameter whose Id equals the definition id. Two matches throw. An
        /// absent parameter gives Presente false, storage "AUSENTE" and an empty value.
        /// </summary>
        private static RegistroValor CapturarUm(Element elemento,ElementId definicaoId)
        {
            var r=new RegistroValor();
            r.ElementoId=elemento.Id;r.ElementoIdTexto=IdTexto(elemento.Id);
            r.DefinicaoParametroId=definicaoId;r.DefinicaoParametroIdTexto=IdTexto(definicaoId);
            r.Categoria=elemento.Category!=null?elemento.Category.Name:"";
            r.CategoriaId=elemento.Category!=null?IdTexto(elemento.Category.Id):"";
            Parameter selecionado=null;
            foreach(Parameter p in elemento.Parameters)
                if(p!=null && p.Id!=null && p.Id.Equals(definicaoId))
                {
                    if(selecionado!=null) throw new InvalidOperationException("Duas instâncias do mesmo ParameterId no elemento "+r.ElementoIdTexto+" ("+r.DefinicaoParametroIdTexto+").");
                    selecionado=p;
                }
            r.Presente=selecionado!=null;
            r.ParametroId=selecionado!=null?IdTexto(selecionado.Id):"";
            r.TemValor=selecionado!=null && selecionado.HasValue;
            r.Armazenamento=selecionado!=null?selecionado.StorageType.ToString():"AUSENTE";
            r.Valor=ValorExato(selecionado);
            return r;
        }

        /// <summary>
        /// Canonical text for exact comparison: integers and ids in invariant form, and doubles as
        /// their raw bit pattern, so 2.5 gives "4612811918334230528" with no rounding or culture
        /// effect. A null string becomes "&lt;null&gt;", distinct from an unset parameter, which
        /// gives "".
        /// </summary>
        private static string ValorExato(Parameter p)
        {
            if(p==null || !p.HasValue)return "";
            switch(p.StorageType)
            {
                case StorageType.Integer:return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:return BitConverter.DoubleToInt64Bits(p.AsDouble()).ToString(CultureInfo.InvariantCulture);
                case StorageType.String:return p.AsString()??"<null>";
                case StorageType.ElementId:return IdTexto(p.AsElementId());
                default:return "";
            }
        }

        /// <summary>
        /// Returns the GUID in hyphenated form, or a fixed marker when the element is not a shared
        /// parameter.
        /// </summary>
        private static string GuidParametro(ParameterElement item)
        {
            SharedParameterElement spe=item as SharedParameterElement;
            if(spe==null) return "NAO_COMPARTILHADO";
            return spe.GuidValue.ToString("D");
        }
        private static string IdTexto(ElementId id){ return id==null?"":id.ToString(); }

        /// <summary>
        /// One captured value of one parameter on one element. Valor uses the ValorExato format,
        /// and Armazenamento holds the storage type name or "AUSENTE".
        /// </summary>
        private sealed class RegistroValor
        {
            public ElementId ElementoId;public ElementId DefinicaoParametroId;
            public string DefinicaoParametroIdTexto;public string ElementoIdTexto;
            public string Categoria;public string CategoriaId;public string ParametroId;public string Valor;
            public string Armazenamento;public bool TemValor;public bool Presente;
        }
        /// <summary>
        /// Migration plan for one name. Oficial is null when CriarDestino is true and a new
        /// definition with GuidOficial is created instead. Antes holds the full capture used after
        /// a rollback, and Valores holds only the values to move.
        /// </summary>
        private sealed class Candidato
        {
            public string Nome;public ParameterElement Antigo;public SharedParameterElement Oficial;
            public Guid GuidOficial;public bool CriarDestino;public ElementBinding Vinculo;
            public Definition Definicao;public List<Category> Categorias;public List<RegistroValor> Antes;
            public List<RegistroValor> Valores;
        }
    }
}
