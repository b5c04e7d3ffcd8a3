using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        private int BelravelV329GravarFiacaoNasEletrocalhasRoteadas(Document doc, View view)
        {
            int confirmados = 0;
            _belravelV352PosV329.Clear();
            _belravelV352ExcecaoGeralV329 = string.Empty;

            try
            {
                if (doc == null)
                    return 0;

                // V352: a classificação de resumos abaixo pode chamar leitores de pictograma,
                // planilhas QDC, eletrodutos e anotações. Essas coletas saem do Transaction e
                // ficam antes dele. Assim a transação só agrupa leituras já calculadas e grava
                // parâmetros nas rotas de eletrocalha.
                List<Element> portadoresV352 = BelravelV352ColetarPortadoresModelo(doc)
                    .Where(x => BelravelV329LerLinhasRotaEletrocalha(x).Count > 0)
                    .ToList();

                if (portadoresV352.Count == 0)
                    return 0;

                using (Transaction tx = new Transaction(doc, "BELRAVEL - Fiação em eletrocalhas roteadas"))
                {
                    tx.Start();

                    BelravelV331GarantirParametrosVisiveisFiacaoEmCableTray(doc);

                    foreach (Element elemento in portadoresV352)
                    {
                        string idPortadorV352 = elemento != null ? elemento.Id.ToString() : "?";
                        _belravelV352PosV329[idPortadorV352] = "COLETADO";

                        try
                        {
                            List<BelravelV329TrayRoute> rotas = BelravelV329LerRotasEletrocalha(elemento);
                            if (rotas.Count == 0)
                                continue;

                            List<ConductorSummary> resumos = new List<ConductorSummary>();
                            int nulos = 0;
                            List<string> errosResumo = new List<string>();

                            foreach (BelravelV329TrayRoute rota in rotas)
                            {
                                try
                                {
                                    ConductorSummary resumo = BuildConductorSummaryForSingleLabel(rota.Circuito);
                                    if (resumo == null)
                                    {
                                        nulos++;
                                        continue;
                                    }

                                    resumo.DisplayLabel = rota.Circuito;
                                    resumo.PanelElementId = rota.PainelId;
                                    resumo.PanelName = rota.PainelNome;
                                    resumo.PowerParallelPerPhase = Math.Max(1, rota.ParalelosPorFase);
                                    if (rota.QuantidadeFases > 0)
                                        resumo.Hot = rota.QuantidadeFases;

                                    if (rota.TemNeutroConfirmado)
                                        resumo.Neutral = Math.Max(1, resumo.Neutral);

                                    if (rota.TemTerraConfirmado && !HasLetterSuffix(rota.Circuito))
                                        resumo.Ground = Math.Max(1, resumo.Ground);

                                    // V379: circuito com letra é ramal pontual ou desvio. O terra não é contado
                                    // pela rota.
                                    if (HasLetterSuffix(rota.Circuito))
                                    {
                                        resumo.Ground = 0;
                                        resumo.GroundCableSize = string.Empty;
                                    }

                                    BelravelV374RespeitarTerraIluminacao(elemento.Document, resumo, rota.Circuito);

                                    if (_belravelV286ModoPreliminar)
                                    {
                                        resumo.CableSize = string.Empty;
                                        resumo.GroundCableSize = string.Empty;
                                    }
                                    else
                                    {
                                        BelravelV264AplicarDimensionamentoAoResumo(null, elemento, rota.Circuito, resumo);

                                        if (string.IsNullOrWhiteSpace(SimplifyCableSize(resumo.CableSize)) && rota.SecaoFaseMm2 > 0.0001)
                                            resumo.CableSize = rota.SecaoFaseMm2.ToString("0.###", CultureInfo.InvariantCulture);

                                        GarantirSecaoPorTabelaQdcSeVazia(null, elemento, resumo, rota.Circuito);

                                        GarantirSecaoPadraoResumoFiacao(resumo, rota.Circuito);

                                        // V335: o snapshot só preenche quando a seção ainda está vazia.
                                        if (string.IsNullOrWhiteSpace(SimplifyCableSize(resumo.CableSize)))
                                            BelravelV335AplicarSnapshotAoResumoSeNecessario(doc, rota.Circuito, resumo, null);

                                        if (resumo.Ground > 0 && string.IsNullOrWhiteSpace(SimplifyCableSize(resumo.GroundCableSize)))
                                        {
                                            if (rota.SecaoTerraMm2 > 0.0001)
                                                resumo.GroundCableSize = rota.SecaoTerraMm2.ToString("0.###", CultureInfo.InvariantCulture);
                                            else
                                                resumo.GroundCableSize = resumo.CableSize;
                                        }
                                    }

                                    resumos.Add(resumo);
                                }
                                catch (Exception exRota)
                                {
                                    errosResumo.Add((rota != null ? rota.Circuito : "?") + ":" + exRota.GetType().Name + ":" + exRota.Message);
                                }
                            }

                            if (resumos.Count == 0)
                            {
                                _belravelV352PosV329[idPortadorV352] =
                                    "SEM_RESUMOS: rotas=" + rotas.Count.ToString(CultureInfo.InvariantCulture) +
                                    " | nulos=" + nulos.ToString(CultureInfo.InvariantCulture) +
                                    " | erros=" + string.Join(" / ", errosResumo.Take(5));
                                continue;
                            }

                            _belravelV352PosV329[idPortadorV352] =
                                "ANTES_GRAVACAO: resumos=" + resumos.Count.ToString(CultureInfo.InvariantCulture) +
                                " | nulos=" + nulos.ToString(CultureInfo.InvariantCulture) +
                                " | erros=" + string.Join(" / ", errosResumo.Take(5));

                            resumos = BelravelV360PreservarComandosDoConduit(elemento, resumos);
                            resumos = BelravelV381PreservarRetornosValidados(elemento, resumos);

                            // Se o rótulo tiver letra, ele é derivação e não leva terra.
                            foreach (ConductorSummary resumoDerivacao in resumos)
                            {
                                if (resumoDerivacao != null && System.Text.RegularExpressions.Regex.IsMatch(SafeString(resumoDerivacao.DisplayLabel).Trim(), @"^\d+[A-Za-z]+$"))
                                {
                                    resumoDerivacao.Ground = 0;
                                    resumoDerivacao.GroundCableSize = string.Empty;
                                }
                            }

                            foreach (ConductorSummary resumoTerraIluminacao in resumos)
                            {
                                if (resumoTerraIluminacao != null)
                                    BelravelV374RespeitarTerraIluminacao(elemento.Document, resumoTerraIluminacao, SafeString(resumoTerraIluminacao.DisplayLabel));
                            }

                            bool v379FluxoValido = BelravelV379ReconciliarCircuitoBase(elemento, resumos);
                            string v376ComplementoIluminacao =
                                v379FluxoValido
                                    ? "V379_FLUXOS_VALIDOS"
                                    : "V379_SEM_CLASSIFICACAO";

                            if (!v379FluxoValido)
                            {
                                if (BelravelV372AjustarBaseRamalTerminalIluminacao(elemento, resumos))
                                    _belravelV352PosV329[idPortadorV352] = "V372_RAMAL_TERMINAL_CONFIRMADO";

                                v376ComplementoIluminacao = BelravelV375AjustarDerivacaoIluminacao(elemento, resumos);
                            }

                            GravarLevantamentoFiacaoNoEletroduto(elemento, resumos);

                            if (BelravelV330ConfirmarFiacaoGravadaNaEletrocalha(elemento, rotas))
                            {
                                confirmados++;
                                _belravelV352PosV329[idPortadorV352] =
                                    "GRAVADO_E_CONFIRMADO | resumos=" + resumos.Count.ToString(CultureInfo.InvariantCulture) +
                                    " | nulos=" + nulos.ToString(CultureInfo.InvariantCulture) +
                                    " | erros=" + string.Join(" / ", errosResumo.Take(5)) +
                                    " | V376=" + v376ComplementoIluminacao;
                            }
                            else
                            {
                                _belravelV352PosV329[idPortadorV352] =
                                    "GRAVACAO_NAO_CONFIRMADA | resumos=" + resumos.Count.ToString(CultureInfo.InvariantCulture) +
                                    " | nulos=" + nulos.ToString(CultureInfo.InvariantCulture) +
                                    " | erros=" + string.Join(" / ", errosResumo.Take(5)) +
                                    " | V376=" + v376ComplementoIluminacao;
                            }
                        }
                        catch (Exception exElemento)
                        {
                            // Continua para outros portadores; o diagnóstico fica registrado.
                            _belravelV352PosV329[idPortadorV352] = "EXCECAO_ELEMENTO: " + exElemento.GetType().Name + ": " + exElemento.Message;
                        }
                    }

                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                _belravelV352ExcecaoGeralV329 = ex.GetType().Name + ": " + ex.Message;
            }

            return confirmados;
        }

        private bool BelravelV330ConfirmarFiacaoGravadaNaEletrocalha(Element elemento, IList<BelravelV329TrayRoute> rotas)
        {
            try
            {
                if (elemento == null || rotas == null || rotas.Count == 0)
                    return false;

                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null)
                    return false;

                Field campo = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (campo == null)
                    return false;

                Entity ent = elemento.GetEntity(schema);
                if (!ent.IsValid())
                    return false;

                string payload = ent.Get<string>(campo);
                if (string.IsNullOrWhiteSpace(payload))
                    return false;

                string estadoEsperado = _belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL";
                List<string[]> colunas = payload
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (x ?? string.Empty).Trim())
                    .Where(x => x.StartsWith("REG3\t", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Split('\t'))
                    .Where(c => c != null && c.Length >= 8)
                    .ToList();

                if (colunas.Count == 0)
                    return false;

                foreach (BelravelV329TrayRoute rota in rotas.Where(x => x != null))
                {
                    string circuitoEsperado = NormalizeCircuitKey(rota.Circuito);
                    long painelEsperado = rota.PainelId;

                    List<string[]> linhasCircuito = colunas
                        .Where(c =>
                        {
                            string chave = NormalizeCircuitKey(c[1]);
                            if (!StringEquals(chave, circuitoEsperado))
                                return false;

                            if (!string.Equals((c[7] ?? string.Empty).Trim(), estadoEsperado, StringComparison.OrdinalIgnoreCase))
                                return false;

                            if (painelEsperado > 0 && c.Length >= 6)
                            {
                                long painelLinha = 0;
                                long.TryParse((c[5] ?? string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out painelLinha);
                                if (painelLinha > 0 && painelLinha != painelEsperado)
                                    return false;
                            }

                            return true;
                        })
                        .ToList();

                    if (linhasCircuito.Count == 0)
                        return false;

                    // V356: em etapa FINAL a fiação não pode ser confirmada sem dimensionamento.
                    if (!_belravelV286ModoPreliminar)
                    {
                        bool semSecaoFase = linhasCircuito.Any(c =>
                        {
                            int quantFase = 0;
                            if (c.Length > 4) int.TryParse((c[4] ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantFase);
                            if (quantFase <= 0)
                                return false;
                            return string.IsNullOrWhiteSpace(c.Length > 3 ? SimplifyCableSize(c[3]) : string.Empty);
                        });

                        if (semSecaoFase)
                            return false;
                    }
                }

                return true;
            }
            catch { return false; }
        }

        private int BelravelV331GarantirParametrosVisiveisFiacaoEmCableTray(Document doc)
        {
            _belravelV333ParametrosCriados = 0;
            _belravelV331ParametrosCandidatos = 0;
            _belravelV331ParametrosReinsertidos = 0;
            _belravelV331ParametrosFallback = 0;
            _belravelV331ParametrosNoTray = 0;
            _belravelV331ParametrosComValorNoTray = 0;

            try
            {
                if (doc == null) return 0;

                BelravelV337GarantirParametrosResumoCableTray(doc);
                BelravelV332AtualizarDiagnosticoParametrosCableTray(doc);
                return 0;
            }
            catch { return 0; }
        }


        private List<string> BelravelV334NomesParametrosFiacao()
        {
            List<string> nomes = new List<string>();
            foreach (string secao in BelravelV334SecoesVisiveisMm2)
            {
                foreach (string campo in BelravelV334CondutoresVisiveis)
                    nomes.Add(secao + "mm²_" + campo);
            }

            return nomes;
        }

        private bool BelravelV334ExisteParametroNomeNoCableTray(Document doc, string nomeParametro)
        {
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(nomeParametro))
                    return false;

                Category categoria = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (categoria == null)
                    return false;

                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                iter.Reset();
                while (iter.MoveNext())
                {
                    Definition def = iter.Key;
                    ElementBinding binding = iter.Current as ElementBinding;

                    if (def == null || binding == null)
                        continue;

                    if (!string.Equals(def.Name, nomeParametro, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (Category cat in binding.Categories)
                    {
                        if (cat != null && BelravelIdInt(cat.Id) == BelravelIdInt(categoria.Id))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        private void BelravelV342GarantirParametrosFiacaoFaltantesNoConduit(Document doc)
        {
            try
            {
                if (doc == null)
                    return;

                Autodesk.Revit.ApplicationServices.Application app = doc.Application;

                Category categoriaConduit = null;
                Category categoriaCableTray = null;

                try { categoriaConduit = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Conduit); } catch { }
                try { categoriaCableTray = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray); } catch { }

                if (categoriaConduit == null || categoriaCableTray == null)
                    return;

                if (!categoriaConduit.AllowsBoundParameters || !categoriaCableTray.AllowsBoundParameters)
                    return;

                List<SharedParameterElement> parametrosCompartilhados = new FilteredElementCollector(doc)
                    .OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .Where(x => x != null)
                    .ToList();

                foreach (string nomeParametro in BelravelV334NomesParametrosFiacao())
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nomeParametro))
                            continue;

                        Guid guidCanonico = BelravelV335GuidDeterministico(nomeParametro);

                        SharedParameterElement sharedParameter = parametrosCompartilhados
                            .FirstOrDefault(x =>
                            {
                                try { return x.GuidValue == guidCanonico; }
                                catch { return false; }
                            });

                        // Este método apenas completa um projeto já inicializado.
                        if (sharedParameter == null)
                            continue;

                        Definition definition = null;
                        try { definition = sharedParameter.GetDefinition(); }
                        catch { definition = null; }

                        if (definition == null)
                            continue;

                        ElementBinding binding = null;
                        try { binding = doc.ParameterBindings.get_Item(definition) as ElementBinding; }
                        catch { binding = null; }

                        if (binding == null)
                        {
                            try
                            {
                                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                                iter.Reset();
                                while (iter.MoveNext())
                                {
                                    Definition defBind = iter.Key;
                                    ElementBinding bindAtual = iter.Current as ElementBinding;

                                    InternalDefinition internalDef = defBind as InternalDefinition;

                                    if (defBind != null && bindAtual != null &&
                                        internalDef != null &&
                                        internalDef.Id != null &&
                                        sharedParameter.Id != null &&
                                        internalDef.Id.Equals(sharedParameter.Id))
                                    {
                                        definition = defBind;
                                        binding = bindAtual;
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }

                        if (binding == null)
                            continue;

                        CategorySet categorias = app.Create.NewCategorySet();

                        foreach (Category cat in binding.Categories)
                        {
                            if (cat == null)
                                continue;

                            try { categorias.Insert(cat); } catch { }
                        }

                        // O faltante pode ser só o eletroduto.
                        // Garantimos explicitamente CableTray + Conduit.
                        try { categorias.Insert(categoriaCableTray); } catch { }
                        try { categorias.Insert(categoriaConduit); } catch { }

                        InstanceBinding novoBinding = app.Create.NewInstanceBinding(categorias);

                        bool ok = false;

                        try
                        {
                            ok = doc.ParameterBindings.ReInsert(
                                definition,
                                novoBinding,
                                GroupTypeId.Electrical);
                        }
                        catch
                        {
                            ok = false;
                        }

                        if (!ok)
                        {
                            try
                            {
                                ok = doc.ParameterBindings.ReInsert(
                                    definition,
                                    novoBinding);
                            }
                            catch
                            {
                                ok = false;
                            }
                        }

                        if (ok)
                            _belravelV331ParametrosReinsertidos++;
                    }
                    catch
                    {
                    }
                }

                try { doc.Regenerate(); } catch { }
            }
            catch
            {
            }
        }

        private int BelravelV334GarantirParametrosFiacaoCableTray(Document doc)
        {
            int inseridos = 0;

            try
            {
                if (doc == null)
                    return 0;

                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category categoriaCableTray = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);

                if (categoriaCableTray == null || !categoriaCableTray.AllowsBoundParameters)
                    return 0;

                List<string> nomesFaltantes = BelravelV334NomesParametrosFiacao()
                    .Where(nome => !BelravelV334ExisteParametroNomeNoCableTray(doc, nome))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (nomesFaltantes.Count == 0)
                    return 0;

                string caminhoAnterior = app.SharedParametersFilename;
                string caminhoTemp = Path.Combine(Path.GetTempPath(), "BELRAVEL_Parametros_Fiacao_CableTray.txt");

                try
                {
                    File.WriteAllText(
                        caminhoTemp,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\n" +
                        "META\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                        Encoding.Unicode);

                    app.SharedParametersFilename = caminhoTemp;

                    DefinitionFile arquivoDefinicoes = app.OpenSharedParameterFile();
                    if (arquivoDefinicoes == null)
                        return 0;

                    DefinitionGroup grupo = arquivoDefinicoes.Groups.get_Item("BELRAVEL Electric Tools - Fiação Eletrocalha");

                    if (grupo == null)
                    {
                        grupo = arquivoDefinicoes.Groups.Create("BELRAVEL Electric Tools - Fiação Eletrocalha");
                    }

                    foreach (string nomeParametro in nomesFaltantes)
                    {
                        try
                        {
                            Definition def = grupo.Definitions.get_Item(nomeParametro);

                            if (def == null)
                            {
                                ExternalDefinitionCreationOptions opts =
                                    new ExternalDefinitionCreationOptions(nomeParametro, SpecTypeId.Int.Integer);

                                opts.Description = "Quantidade de condutores no trecho de eletrocalha/leito/perfilado - BELRAVEL Electric Tools.";
                                opts.Visible = true;
                                opts.UserModifiable = true;

                                // GUID determinístico reduz conflitos entre projetos e sincronizações.
                                try
                                {
                                    PropertyInfo guidProp = opts.GetType().GetProperty("GUID");
                                    if (guidProp != null && guidProp.CanWrite)
                                        guidProp.SetValue(opts, BelravelV335GuidDeterministico(nomeParametro), null);
                                }
                                catch { }

                                def = grupo.Definitions.Create(opts);
                            }

                            if (def == null)
                                continue;

                            CategorySet categorias = app.Create.NewCategorySet();
                            categorias.Insert(categoriaCableTray);

                            InstanceBinding binding = app.Create.NewInstanceBinding(categorias);

                            bool ok = false;
                            try
                            {
                                ok = doc.ParameterBindings.Insert(def, binding, GroupTypeId.Electrical);
                            }
                            catch
                            {
                                try
                                {
                                    ok = doc.ParameterBindings.Insert(def, binding);
                                }
                                catch
                                {
                                    ok = false;
                                }
                            }

                            if (ok)
                                inseridos++;
                        }
                        catch
                        {
                        }
                    }

                    try { doc.Regenerate(); } catch { }
                }
                finally
                {
                    try { app.SharedParametersFilename = caminhoAnterior; } catch { }
                }
            }
            catch
            {
            }

            return inseridos;
        }

        private void BelravelV336MigrarParametrosQuantidadeParaInteiro(Document doc)
        {
            try
            {
                if (doc == null) return;

                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category categoria = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (categoria == null) return;

                HashSet<string> nomes = new HashSet<string>(BelravelV334NomesParametrosFiacao(), StringComparer.OrdinalIgnoreCase);
                List<Tuple<Definition, ElementBinding>> alterar = new List<Tuple<Definition, ElementBinding>>();

                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                iter.Reset();
                while (iter.MoveNext())
                {
                    try
                    {
                        Definition def = iter.Key;
                        ElementBinding binding = iter.Current as ElementBinding;
                        if (def == null || binding == null || string.IsNullOrWhiteSpace(def.Name) || !nomes.Contains(def.Name))
                            continue;

                        bool contemCableTray = false;
                        foreach (Category cat in binding.Categories)
                        {
                            if (cat != null && BelravelIdInt(cat.Id) == BelravelIdInt(categoria.Id))
                            {
                                contemCableTray = true;
                                break;
                            }
                        }
                        if (!contemCableTray)
                            continue;

                        // V357: nunca recriar parâmetro que já é Quantidade/Integer.
                        if (BelravelV336DefinicaoEhInteger(def))
                            continue;

                        alterar.Add(Tuple.Create(def, binding));
                    }
                    catch { }
                }

                if (alterar.Count == 0)
                    return;

                foreach (Tuple<Definition, ElementBinding> item in alterar)
                {
                    try
                    {
                        Definition def = item.Item1;
                        ElementBinding binding = item.Item2;
                        if (def == null || binding == null)
                            continue;

                        CategorySet cats = app.Create.NewCategorySet();
                        foreach (Category cat in binding.Categories)
                        {
                            if (cat != null && BelravelIdInt(cat.Id) != BelravelIdInt(categoria.Id))
                            {
                                try { cats.Insert(cat); } catch { }
                            }
                        }

                        if (cats != null && cats.Size > 0)
                        {
                            Binding newBinding = null;
                            if (binding is InstanceBinding)
                                newBinding = app.Create.NewInstanceBinding(cats);
                            else if (binding is TypeBinding)
                                newBinding = app.Create.NewTypeBinding(cats);

                            if (newBinding == null) continue;

                            bool ok = false;
                            try { ok = doc.ParameterBindings.ReInsert(def, newBinding, GroupTypeId.Electrical); }
                            catch
                            {
                                try { ok = doc.ParameterBindings.ReInsert(def, newBinding); }
                                catch { ok = false; }
                            }
                            continue;
                        }

                        try { doc.ParameterBindings.Remove(def); } catch { }
                    }
                    catch { }
                }

                try { doc.Regenerate(); } catch { }
            }
            catch { }
        }

        private bool BelravelV336DefinicaoEhInteger(Definition def)
        {
            try
            {
                if (def == null)
                    return false;

                ForgeTypeId dataType = def.GetDataType();
                return dataType != null && dataType.Equals(SpecTypeId.Int.Integer);
            }
            catch
            {
                return false;
            }
        }

        private Guid BelravelV335GuidDeterministico(string nome)
        {
            try
            {
                string chave = "BELRAVEL|FIACAO_CABLETRAY_INTEGER|" + (nome ?? string.Empty).Trim().ToUpperInvariant();
                byte[] data = Encoding.UTF8.GetBytes(chave);
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(data);
                    return new Guid(hash);
                }
            }
            catch
            {
                return Guid.NewGuid();
            }
        }

        private Guid BelravelV334GuidDeterministico(string nome)
        {
            try
            {
                string chave = "BELRAVEL|FIACAO_CABLETRAY|" + (nome ?? string.Empty).Trim().ToUpperInvariant();
                byte[] data = Encoding.UTF8.GetBytes(chave);
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(data);
                    return new Guid(hash);
                }
            }
            catch
            {
                return Guid.NewGuid();
            }
        }
    }
}
