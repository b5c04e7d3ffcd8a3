using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private static readonly Guid BELRAVEL_GRUPOS_SPACES_SCHEMA_GUID = new Guid("7A2BC5E9-DB64-4E58-B42B-C10A3143C932");
        private static Dictionary<int, string> _belravelGruposSpacesListaAtual = new Dictionary<int, string>();
        private static readonly Guid BELRAVEL_USO_STORAGE_SCHEMA_GUID = new Guid("8F5609D6-1BE6-4D36-9F20-BE9846F38A31");
        private static readonly Guid BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID = new Guid("25070606-95EA-469E-B8E0-DB47654C7421");
        private static readonly object _belravelDiagIdComandoLock = new object();
        private static string _belravelDiagIdComandoPath = string.Empty;
        private static readonly object _belravelDiagCircuitarLock = new object();
        private static string _belravelDiagCircuitarPath = string.Empty;
        private static string _belravelDiagCircuitarSessao = string.Empty;
        private static int _belravelDiagCircuitarSeq = 0;
        private static string _belravelDiagCircuitarQdcNome = string.Empty;
        private static int _belravelDiagCircuitarQdcId = -1;
        private static readonly StringBuilder _belravelDiagCircuitarBuffer = new StringBuilder(256 * 1024);
        private static readonly Dictionary<string, BelravelDiagCircuitarEstado> _belravelDiagCircuitarUltimosEstados = new Dictionary<string, BelravelDiagCircuitarEstado>(StringComparer.OrdinalIgnoreCase);
        private static List<Space> _belravelSpaceCacheTodos = new List<Space>();
        private static Dictionary<int, List<Space>> _belravelSpaceCachePorNivel = new Dictionary<int, List<Space>>();
        private static readonly string[] BELRAVEL_PARAMETROS_CARGA = new[] { "BELRAVEL_Classificacao_Carga", "BELRAVEL_Tipo_Carga" };

        private static bool GarantirTeclaNoCircuitoDoGrupoMultitecla(Document doc, AssistenteGrupoVinculoNativo grupo, ElementId idTecla, out string aviso)
        {
            aviso = string.Empty;
            Transaction tx = null;
            try
            {
                if (doc == null || grupo == null || idTecla == null || idTecla == ElementId.InvalidElementId || string.IsNullOrWhiteSpace(grupo.Circuito)) return true;
                ElectricalSystem sistemaGrupo = EncontrarSistemaDoGrupoMultitecla(doc, grupo.Qdc, grupo.Circuito);
                if (sistemaGrupo == null) return true;
                HashSet<int> idsSistema = ObterIdsElementosDoSistema(sistemaGrupo) ?? new HashSet<int>();
                int idTeclaInt = BelravelIdInt(idTecla);
                if (idTeclaInt > 0 && idsSistema.Contains(idTeclaInt)) return true;

                List<ElectricalSystem> sistemasAtuais = EncontrarSistemasDePotenciaContendoIds(doc, new List<ElementId> { idTecla });
                using (tx = new Transaction(doc, "BELRAVEL - Mover tecla para circuito do comando"))
                {
                    tx.Start();
                    ConfigurarFalhasParaRollbackSeguro(tx);
                    if (sistemasAtuais == null) sistemasAtuais = new List<ElectricalSystem>();
                    foreach (ElectricalSystem sistemaAntigo in sistemasAtuais)
                    {
                        try
                        {
                            if (sistemaAntigo == null || BelravelIdInt(sistemaAntigo.Id) == BelravelIdInt(sistemaGrupo.Id)) continue;
                            TentarRemoverElementosDoCircuito(sistemaAntigo, new List<ElementId> { idTecla }, doc);
                        }
                        catch { }
                    }
                    TentarAdicionarElementosAoCircuito(sistemaGrupo, new List<ElementId> { idTecla }, doc);
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        aviso = "A tecla foi associada ao comando, mas o Revit não confirmou sua transferência para o circuito " + grupo.Circuito + ".";
                        return false;
                    }
                }

                try { doc.Regenerate(); } catch { }

                HashSet<int> idsFinal = ObterIdsElementosDoSistema(sistemaGrupo) ?? new HashSet<int>();
                if (idTeclaInt > 0 && !idsFinal.Contains(idTeclaInt))
                {
                    aviso = "A tecla foi associada ao comando, porém não entrou no PowerCircuit " + grupo.Circuito + ".";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                aviso = "Não foi possível transferir a tecla para o circuito " + (grupo.Circuito ?? "-") + ".\n\n" + ex.Message;
                return false;
            }
        }

        private static bool ConfirmarCargaMultiteclaOuRepetir(Document doc, AssistenteGrupoVinculoNativo grupo, IList<ElementId> escolhidas, IEnumerable<string> circuitosJaPlanejados, out bool repetirSelecao, out string detalhe)
        {
            repetirSelecao = false;
            detalhe = string.Empty;
            try
            {
                if (doc == null || grupo == null || escolhidas == null || escolhidas.Count == 0) return true;
                ElectricalSystem sistemaGrupo = EncontrarSistemaDoGrupoMultitecla(doc, grupo.Qdc, grupo.Circuito);
                double cargaAtual = ObterCargaAtualSistemaMultitecla(doc, sistemaGrupo);
                HashSet<int> idsNoCircuito = sistemaGrupo != null ? ObterIdsElementosDoSistema(sistemaGrupo) : new HashSet<int>();
                double cargaSelecionada = 0;
                double cargaTotalExistente = 0;
                foreach (ElementId idLumin in escolhidas)
                {
                    try
                    {
                        Element el = doc.GetElement(idLumin);
                        if (el == null) continue;
                        double va = LerPotenciaAparenteLuminariaMultitecla(el);
                        cargaSelecionada += va;
                        int idInt = BelravelIdInt(idLumin);
                        if (idsNoCircuito == null || !idsNoCircuito.Contains(idInt)) cargaTotalExistente += va;
                    }
                    catch { }
                }

                double tensaoEstimada = ObterTensaoGrupoMultitecla(doc, sistemaGrupo, escolhidas);
                double limiteSugerido = LimiteSugestaoIluminacaoVa(tensaoEstimada);
                if (limiteSugerido <= 0) return true;

                double cargaResultante = cargaAtual + cargaTotalExistente;
                if (cargaResultante <= limiteSugerido + 0.01)
                {
                    detalhe = escolhidas.Count.ToString(CultureInfo.InvariantCulture) + " luminária(s) selecionada(s). Carga estimada do circuito após esta seleção: " +
                              cargaResultante.ToString("0.##", CultureInfo.InvariantCulture) + " VA de " + limiteSugerido.ToString("0.##", CultureInfo.InvariantCulture) + " VA (limite de agrupamento sugerido pelo BELRAVEL).";
                    return true;
                }

                string novoCircuitoSugerido = SugerirNovoCircuitoLivreMultitecla(doc, grupo, sistemaGrupo, circuitosJaPlanejados);
                string motivoNovo = string.Empty;
                bool podeNovoCircuito = !string.IsNullOrWhiteSpace(novoCircuitoSugerido) && sistemaGrupo != null &&
                                       SelecionadasPodemVirarNovoCircuitoMultitecla(doc, sistemaGrupo, escolhidas, out motivoNovo);

                string msg = "Circuito: " + (grupo.Circuito ?? "-") + "\n" +
                             "QDC/Painel: " + (string.IsNullOrWhiteSpace(grupo.Qdc) ? "-" : grupo.Qdc) + "\n\n" +
                             "Carga atual do circuito: " + cargaAtual.ToString("0.##", CultureInfo.InvariantCulture) + " VA\n" +
                             "Carga das luminárias selecionadas nesta tecla: " + cargaSelecionada.ToString("0.##", CultureInfo.InvariantCulture) + " VA\n" +
                             "Carga acrescentada ao circuito: " + cargaTotalExistente.ToString("0.##", CultureInfo.InvariantCulture) + " VA\n" +
                             "Carga resultante estimada: " + cargaResultante.ToString("0.##", CultureInfo.InvariantCulture) + " VA\n" +
                             "Limite sugerido pelo BELRAVEL: " + limiteSugerido.ToString("0.##", CultureInfo.InvariantCulture) + " VA\n\n";
                if (podeNovoCircuito)
                {
                    msg += "Novo circuito livre sugerido pelo BELRAVEL: " + novoCircuitoSugerido + "\n" +
                           "O número sugerido foi verificado contra os circuitos já ocupados, reservas do painel e circuitos já utilizados pelo assistente.\n\n";
                }
                else if (!string.IsNullOrWhiteSpace(motivoNovo))
                {
                    msg += "Criação automática de novo circuito não disponível nesta seleção:\n" + motivoNovo + "\n\n";
                }
                msg += "Este limite é uma regra de organização/sugestão do BELRAVEL, não uma trava técnica. A decisão final permanece com o projetista.";

                int escolha;
                if (podeNovoCircuito)
                {
                    escolha = MostrarEscolhaQuatroTecnologica(
                        "BELRAVEL Electric Tools - Carga do circuito",
                        "Carga acima do limite de agrupamento sugerido",
                        msg,
                        "Voltar e selecionar novamente",
                        "Criar novo circuito " + novoCircuitoSugerido,
                        "Continuar mesmo assim",
                        "Cancelar associação");
                }
                else
                {
                    int escolhaTripla = MostrarEscolhaTriplaTecnologica(
                        "BELRAVEL Electric Tools - Carga do circuito",
                        "Carga acima do limite de agrupamento sugerido",
                        msg,
                        "Voltar e selecionar novamente",
                        "Continuar mesmo assim",
                        "Cancelar associação");
                    escolha = escolhaTripla == 1 ? 1 : (escolhaTripla == 2 ? 3 : 4);
                }

                if (escolha == 1)
                {
                    repetirSelecao = true;
                    detalhe = "Selecione novamente as luminárias desta tecla.";
                    return false;
                }

                if (escolha == 2 && podeNovoCircuito)
                {
                    string detalheNovo;
                    if (CriarNovoCircuitoParaGrupoMultitecla(doc, grupo, sistemaGrupo, escolhidas, novoCircuitoSugerido, tensaoEstimada, out detalheNovo))
                    {
                        detalhe = detalheNovo;
                        return true;
                    }
                    MostrarMensagemTecnologica("BELRAVEL Electric Tools - Novo circuito", "Não foi possível criar o circuito automaticamente",
                        detalheNovo + "\n\nA seleção das luminárias foi mantida. Você pode tentar novamente, voltar e alterar a seleção ou continuar no circuito atual.");
                    repetirSelecao = true;
                    detalhe = detalheNovo;
                    return false;
                }

                if (escolha == 3)
                {
                    detalhe = "Seleção mantida por decisão do projetista. Carga resultante estimada: " + cargaResultante.ToString("0.##", CultureInfo.InvariantCulture) +
                              " VA, acima do limite sugerido de " + limiteSugerido.ToString("0.##", CultureInfo.InvariantCulture) + " VA.";
                    return true;
                }

                detalhe = "Associação desta tecla cancelada.";
                return false;
            }
            catch { return true; }
        }

        private static bool GarantirParametrosCargaBelravel(Document doc, out string erro)
        {
            erro = string.Empty;
            try
            {
                if (doc == null) { erro = "Documento do Revit indisponível."; return false; }
                bool todosExistem = true;
                foreach (string nome in BELRAVEL_PARAMETROS_CARGA)
                {
                    if (!ParametroProjetoExistePorNome(doc, nome)) { todosExistem = false; break; }
                }
                if (todosExistem) return true;

                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                string arquivoOriginal = app.SharedParametersFilename;
                string arquivoTemp = Path.Combine(Path.GetTempPath(), "BELRAVEL_Parametros_Carga.txt");
                try
                {
                    if (!File.Exists(arquivoTemp))
                    {
                        File.WriteAllText(arquivoTemp,
                            "# This is a Revit shared parameter file.\r\n" +
                            "# Do not edit manually.\r\n" +
                            "*META\tVERSION\tMINVERSION\r\n" +
                            "META\t2\t1\r\n" +
                            "*GROUP\tID\tNAME\r\n" +
                            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                            Encoding.Unicode);
                    }
                    app.SharedParametersFilename = arquivoTemp;
                    DefinitionFile definitionFile = app.OpenSharedParameterFile();
                    if (definitionFile == null) throw new InvalidOperationException("Não foi possível abrir o arquivo temporário de parâmetros compartilhados.");
                    DefinitionGroup group = definitionFile.Groups["BELRAVEL Electric Tools"] ?? definitionFile.Groups.Create("BELRAVEL Electric Tools");

                    using (Transaction tx = new Transaction(doc, "BELRAVEL - Criar parâmetros de classificação de carga"))
                    {
                        tx.Start();
                        CategorySet set = app.Create.NewCategorySet();
                        AdicionarCategoriaParametro(doc, set, Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalFixtures);
                        AdicionarCategoriaParametro(doc, set, Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment);
                        AdicionarCategoriaParametro(doc, set, Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
                        InstanceBinding binding = app.Create.NewInstanceBinding(set);
                        foreach (string nome in BELRAVEL_PARAMETROS_CARGA)
                        {
                            if (!ParametroProjetoExistePorNome(doc, nome))
                            {
                                Definition def = group.Definitions[nome];
                                if (def == null)
                                {
                                    ExternalDefinitionCreationOptions opt = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text);
                                    opt.Description = "Parâmetro criado pelo BELRAVEL Electric Tools para classificação e cálculo de demanda.";
                                    opt.Visible = true;
                                    opt.UserModifiable = true;
                                    def = group.Definitions.Create(opt);
                                }
                                if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Electrical))
                                {
                                    doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.Electrical);
                                }
                            }
                        }
                        tx.Commit();
                    }
                }
                finally
                {
                    try { app.SharedParametersFilename = arquivoOriginal; } catch { }
                }

                foreach (string nome in BELRAVEL_PARAMETROS_CARGA)
                {
                    if (!ParametroProjetoExistePorNome(doc, nome)) { erro = "O parâmetro '" + nome + "' não foi criado no projeto."; return false; }
                }
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        private static void AdicionarCategoriaParametro(Document doc, CategorySet set, BuiltInCategory bic)
        {
            try
            {
                Category cat = doc.Settings.Categories[bic];
                if (cat != null && cat.AllowsBoundParameters) set.Insert(cat);
            }
            catch { }
        }

        private static bool ParametroProjetoExistePorNome(Document doc, string nome)
        {
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition d = it.Key;
                    if (d != null && string.Equals(d.Name, nome, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool EhItemTomadaOuPontoForca(CircuitarDispositivoItem item)
        {
            if (item == null) return false;
            string t = Normalizar(item.Categoria + " " + item.FamiliaTipo + " " + item.Uso + " " + item.FuncaoCircuito);
            if (t.Contains("interruptor") || t.Contains("comando") || t.Contains("lumin")) return false;
            return t.Contains("tomada") || t.Contains("tug") || t.Contains("tue") || t.Contains("forca") || t.Contains("força") || t.Contains("outlet") || t.Contains("socket") || t.Contains("receptacle") || string.Equals(item.FuncaoCircuito, "Tomada", StringComparison.OrdinalIgnoreCase);
        }

        private static string LerParametroBelravelCarga(Document doc, CircuitarDispositivoItem item, string nome)
        {
            try
            {
                if (doc == null || item == null) return string.Empty;
                string v = LerParametroTexto(doc.GetElement(CriarElementIdCompat(item.ElementIdInt)), new string[] { nome });
                if (!string.IsNullOrWhiteSpace(v)) return v;
                if (item.ElementoPrincipalIdInt > 0 && item.ElementoPrincipalIdInt != item.ElementIdInt)
                {
                    v = LerParametroTexto(doc.GetElement(CriarElementIdCompat(item.ElementoPrincipalIdInt)), new string[] { nome });
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch { }
            return string.Empty;
        }

        private static bool GravarParametroTexto(Element el, string nome, string valor)
        {
            try
            {
                if (el == null) return false;
                var p = el.LookupParameter(nome);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
                return p.Set(valor ?? string.Empty);
            }
            catch { return false; }
        }

        private static void PrepararItemRevisaoCarga(Document doc, CircuitarDispositivoItem item, Dictionary<string, string> dadosPersistidos)
        {
            if (item == null) return;
            item.ClassificacaoCargaBelravel = LerParametroBelravelCarga(doc, item, "BELRAVEL_Classificacao_Carga");
            item.TipoCargaBelravel = LerParametroBelravelCarga(doc, item, "BELRAVEL_Tipo_Carga");
            if (dadosPersistidos != null)
            {
                string chave = ChaveTipoCargaRevisao(item);
                string tipo;
                if (!string.IsNullOrWhiteSpace(chave) && dadosPersistidos.TryGetValue(chave, out tipo) && !string.IsNullOrWhiteSpace(tipo)) item.TipoCargaBelravel = tipo.Trim();
            }
            if (string.IsNullOrWhiteSpace(item.ClassificacaoCargaBelravel))
            {
                string u = Normalizar(item.Uso);
                item.ClassificacaoCargaBelravel = (u.Contains("tue") || u.Contains("forca") || u.Contains("força")) ? "TUE" : "TUG";
            }
            if (string.Equals(item.ClassificacaoCargaBelravel, "TUG", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(item.TipoCargaBelravel)) item.TipoCargaBelravel = "TUG";
        }

        private static void GravarItensRevisaoCarga(Document doc, IEnumerable<CircuitarDispositivoItem> itens)
        {
            using (Transaction tx = new Transaction(doc, "BELRAVEL - Revisar classificação das cargas"))
            {
                tx.Start();
                foreach (CircuitarDispositivoItem item in itens)
                {
                    if (item == null) continue;
                    string classe = string.Equals(item.ClassificacaoCargaBelravel, "TUE", StringComparison.OrdinalIgnoreCase) ? "TUE" : "TUG";
                    item.ClassificacaoCargaBelravel = classe;
                    if (classe == "TUG")
                    {
                        item.TipoCargaBelravel = "TUG";
                        item.Uso = "TUGs (Residencial)";
                    }
                    else
                    {
                        item.Uso = "TUEs (Residencial)";
                    }
                    Element el = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                    bool gravouClasse = GravarParametroTexto(el, "BELRAVEL_Classificacao_Carga", item.ClassificacaoCargaBelravel);
                    bool gravouTipo = GravarParametroTexto(el, "BELRAVEL_Tipo_Carga", item.TipoCargaBelravel);
                    if (item.ElementoPrincipalIdInt > 0 && item.ElementoPrincipalIdInt != item.ElementIdInt)
                    {
                        if (!gravouClasse || !gravouTipo)
                        {
                            if (item.ElementoPrincipalIdInt > 0)
                            {
                                Element pai = doc.GetElement(CriarElementIdCompat(item.ElementoPrincipalIdInt));
                                if (!gravouClasse) GravarParametroTexto(pai, "BELRAVEL_Classificacao_Carga", item.ClassificacaoCargaBelravel);
                                if (!gravouTipo) GravarParametroTexto(pai, "BELRAVEL_Tipo_Carga", item.TipoCargaBelravel);
                            }
                        }
                    }
                }
                tx.Commit();
            }
        }

        private class BelravelDiagCircuitarEstado
        {
            public string Circuito { get; set; }
            public string Uso { get; set; }
            public string Qdc { get; set; }
            public string Fase { get; set; }
            public string IdComando { get; set; }
            public string Descricao { get; set; }
            public double Tensao { get; set; }
            public double Potencia { get; set; }
        }

        private class BelravelReservaCircuito
        {
            public string Circuito { get; set; }
            public int Polos { get; set; }
            public double DisjuntorA { get; set; }
            public string Descricao { get; set; }
        }

        private class BelravelGrupoItemCircuitoFinal
        {
            public string Circuito;
            public string Tipo;
            public string ClasseAmbiente;
            public int Fases;
            public double Tensao;
            public List<CircuitarDispositivoItem> Itens = new List<CircuitarDispositivoItem>();
        }

        private class BelravelGrupoIluminacaoCompactacao
        {
            public int NivelIdInt;
            public string Circuito;
            public string Qdc;
            public string Uso;
            public string Chave;
            public int Fases;
            public double Tensao;
            public double PotenciaVa;
            public int Ordem;
            public List<CircuitarDispositivoItem> Itens = new List<CircuitarDispositivoItem>();
        }

        private class ResultadoAplicacaoCircuitacao
        {
            public string Relatorio { get; set; }
            public List<AssistenteGrupoVinculoNativo> GruposAssistenteNativo { get; set; }
            public bool Bloqueado { get; set; }
        }

        private class BelravelSnapshotCircuitacaoJanela
        {
            public string Circuito;
            public double Tensao;
            public string Fase;
            public double PotenciaVa;
            public double FatorPotencia;
            public string Uso;
            public string Qdc;
            public string IdComando;
            public string Descricao;
        }

        private class BelravelCircuitarFailurePreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                try
                {
                    if (failuresAccessor == null) return FailureProcessingResult.Continue;
                    IList<FailureMessageAccessor> failures = failuresAccessor.GetFailureMessages();
                    bool temErro = false;
                    foreach (FailureMessageAccessor fma in failures)
                    {
                        if (fma == null) continue;
                        FailureSeverity sev = fma.GetSeverity();
                        if (sev == FailureSeverity.Warning)
                        {
                            try { failuresAccessor.DeleteWarning(fma); } catch { }
                        }
                        else if (sev == FailureSeverity.Error)
                        {
                            temErro = true;
                        }
                    }
                    if (temErro) return FailureProcessingResult.ProceedWithRollBack;
                }
                catch { }
                return FailureProcessingResult.Continue;
            }
        }

        private class AssistenteGrupoVinculoNativo
        {
            public string IdComando { get; set; }
            public string Ambiente { get; set; }
            public string Circuito { get; set; }
            public string Qdc { get; set; }
            public List<ElementId> LuminariaIds { get; set; } = new List<ElementId>();
            public List<ElementId> LuminariasCandidatasIds { get; set; } = new List<ElementId>();
            public List<ElementId> InterruptorIds { get; set; } = new List<ElementId>();
            public List<ElementId> InterruptoresCandidatosIds { get; set; } = new List<ElementId>();
            public List<string> InterruptoresProvaveis { get; set; } = new List<string>();
            public bool Multitecla { get; set; } = false;
            public bool ParaleloIntermediario { get; set; } = false;
            public bool VinculoParaleloSomenteLogico { get; set; } = false;
            public int HostOrigemParaleloId { get; set; } = -1;
            public int HostFisicoId { get; set; } = -1;
            public bool SelecaoLuminariasConfirmada { get; set; } = false;
            public bool SelecaoInterruptorConfirmada { get; set; } = false;
            public bool SelecaoManualLuminariasSimples { get; set; } = false;
            public bool EtapaConsumidaComoParalelaAdicional { get; set; } = false;
            public bool PerguntaTeclaParalelaRealizada { get; set; } = false;
        }

        private class ResultadoLimpezaCircuitosAmbiente
        {
            public int Ambientes;
            public int Dispositivos;
            public int SistemasEncontrados;
            public int SistemasApagados;
            public int ElementosLimpos;
            public int IdsLuminariasLimpos;
            public int IdsNativosLuminariasLimpos;
            public int SistemasComandoLuminariasApagados;
            public int ComandosInterruptoresIdsLimpos;
            public int IdsNativosLuminariasRestantes;
            public bool BloqueadoPorSwitchSystemAntigo;
            public List<int> LuminariasSwitchSystemSuspeito = new List<int>();
            public int IdsNativosInterruptoresRestantes;
            public int IdsComandoNomeadosRestantes;
            public int SwitchSystemsNativosEncontrados;
            public int SwitchSystemsNativosApagados;
            public int VinculosOcultosRestantes;
            public string Relatorio;
        }

        private class SpaceTextoCircuitarConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    Space sp = value as Space;
                    if (sp == null) return string.Empty;
                    string nome = ObterNomeSpace(sp);
                    string nivel = string.Empty;
                    try
                    {
                        Document docSp = ((Element)sp).Document;
                        Element nivelEl = docSp != null ? docSp.GetElement(((Element)sp).LevelId) : null;
                        if (nivelEl != null) nivel = nivelEl.Name;
                    }
                    catch { nivel = string.Empty; }
                    string grupo = ObterGrupoSpaceCircuitar(sp);
                    string prefixoGrupo = string.Empty;
                    if (!string.IsNullOrWhiteSpace(grupo)) prefixoGrupo = grupo + " — ";
                    if (!string.IsNullOrWhiteSpace(nivel)) return prefixoGrupo + nome + " (" + nivel + ")";
                    return prefixoGrupo + nome;
                }
                catch { return value != null ? value.ToString() : string.Empty; }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }
        }

        private partial class CircuitarDispositivoItem
        {
            public int Linha { get; set; }
            public int ElementIdInt { get; set; }
            public int ElementoPrincipalIdInt { get; set; }
            public int NivelIdInt { get; set; }
            public string Ambiente { get; set; } = string.Empty;
            public string Categoria { get; set; } = string.Empty;
            public string FamiliaTipo { get; set; } = string.Empty;
            public double PotenciaVa { get; set; }
            public double Tensao { get; set; }
        }
    }

}
