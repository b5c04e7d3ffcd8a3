using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // ---------------------------------------------------------------
        // BELRAVEL v337 - Cache/REG3 e importação resumida para eletrocalha
        // ---------------------------------------------------------------

        /// <summary>
        /// Lê as linhas REG3 finais e grava resumos em parâmetros das
        /// eletrocalhas (Cable Tray).
        /// </summary>
        private void BelravelV337SincronizarResumoCableTray(Element elemento, string dadosStorage)
        {
            try
            {
                if (elemento == null || elemento.Category == null ||
                    elemento.Category.Id == null ||
                    BelravelIdInt(elemento.Category.Id) != (long)BuiltInCategory.OST_CableTray) return;

                List<BelravelV337Reg3Item> itens = new List<BelravelV337Reg3Item>();
                string[] linhas = (dadosStorage ?? string.Empty).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string linha in linhas)
                {
                    if (string.IsNullOrWhiteSpace(linha) || !linha.StartsWith("REG3\t", StringComparison.OrdinalIgnoreCase)) continue;
                    string[] p = linha.Split('\t');
                    if (p.Length < 8) continue;
                    if (!string.Equals(SafeString(p[7]).Trim(), "FINAL", StringComparison.OrdinalIgnoreCase)) continue;
                    int qtd = 0;
                    int.TryParse(SafeString(p[4]), NumberStyles.Integer, CultureInfo.InvariantCulture, out qtd);
                    if (qtd <= 0) continue;
                    string circuito = SafeString(p[1]).Trim();
                    string condutor = NormalizarCondutorParametroFiacao(SafeString(p[2]));
                    string secao = NormalizarSecaoParametroFiacao(SafeString(p[3]));
                    if (string.IsNullOrWhiteSpace(circuito) || string.IsNullOrWhiteSpace(condutor) || string.IsNullOrWhiteSpace(secao)) continue;
                    itens.Add(new BelravelV337Reg3Item
                    {
                        Circuito = circuito,
                        Condutor = condutor,
                        Secao = secao,
                        Quantidade = qtd
                    });
                }

                List<string> circuitos = itens
                    .Select(x => (x.Circuito ?? string.Empty).Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => BelravelV337PrimeiroNumeroCircuito(x))
                    .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                string listaCircuitos = string.Join(" | ", circuitos);

                List<string> resumosCondutores = circuitos
                    .Select(c => BelravelV337ResumoCircuito(c, itens))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
                string condutoresResumido = string.Join(" | ", resumosCondutores);
                string condutoresPorLinha = string.Join(Environment.NewLine, resumosCondutores);
                int linhasResumidas = resumosCondutores.Count;
                int quantidadeTotal = itens.Sum(x => Math.Max(0, x.Quantidade));

                double larguraMm = BelravelV337LerDimensaoMm(elemento, "Width", "Largura");
                double alturaMm = BelravelV337LerDimensaoMm(elemento, "Height", "Altura");
                string dimensoes = larguraMm > 0 && alturaMm > 0 ? larguraMm.ToString("0.##", CultureInfo.CurrentCulture) + " x " + alturaMm.ToString("0.##", CultureInfo.CurrentCulture) + " mm" : string.Empty;

                BelravelV337SetTexto(elemento, "BELRAVEL_Circuitos", listaCircuitos);
                BelravelV337SetTexto(elemento, "BELRAVEL_Condutores", condutoresResumido);
                BelravelV337SetTexto(elemento, "BELRAVEL_Condutores_Tag", condutoresPorLinha);
                BelravelV337SetInteiro(elemento, "BELRAVEL_Linhas_Condutores_Tag", linhasResumidas);
                BelravelV337SetInteiro(elemento, "BELRAVEL_Quantidade_Condutores", quantidadeTotal);
                BelravelV337SetTexto(elemento, "BELRAVEL_Dimensoes", dimensoes);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // BELRAVEL v333 - Parâmetros visíveis de fiação + sincronização robusta
        // ---------------------------------------------------------------

        private int BelravelV333GarantirListaCompartilhadaFiacao(Document doc)
        {
            int vinculados = 0;
            try
            {
                if (doc == null) return 0;
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category catConduit = null;
                Category catTray = null;
                try { catConduit = doc.Settings.Categories[BuiltInCategory.OST_Conduit]; } catch { }
                try { catTray = doc.Settings.Categories[BuiltInCategory.OST_CableTray]; } catch { }
                if (catTray == null || !catTray.AllowsBoundParameters) return 0;

                List<string> nomes = BelravelV333NomesParametrosFiacao();
                if (nomes.Count == 0) return 0;

                Dictionary<string, Definition> existentes = new Dictionary<string, Definition>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    DefinitionBindingMapIterator itMap = doc.ParameterBindings.ForwardIterator();
                    itMap.Reset();
                    while (itMap.MoveNext())
                    {
                        Definition def = itMap.Key;
                        if (def != null && !string.IsNullOrWhiteSpace(def.Name) && !existentes.ContainsKey(def.Name))
                            existentes[def.Name] = def;
                    }
                }
                catch { }

                List<string> faltantes = nomes.Where(x => !existentes.ContainsKey(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (faltantes.Count == 0) return 0;

                string arquivoAnterior = app.SharedParametersFilename;
                string arquivoTemp = Path.Combine(Path.GetTempPath(), "BELRAVEL_Parametros_Fiacao_Visivel.txt");
                try
                {
                    File.WriteAllText(arquivoTemp, "# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n", Encoding.Unicode);
                    app.SharedParametersFilename = arquivoTemp;
                    DefinitionFile defFile = app.OpenSharedParameterFile();
                    if (defFile == null) return 0;
                    DefinitionGroup grupo = defFile.Groups["BELRAVEL Electric Tools - Fiação"] ?? defFile.Groups.Create("BELRAVEL Electric Tools - Fiação");
                    ForgeTypeId spec = BelravelV333SpecQuantidade();

                    foreach (string nome in faltantes)
                    {
                        try
                        {
                            Definition definicao = grupo.Definitions[nome];
                            if (definicao == null)
                            {
                                ExternalDefinitionCreationOptions opt = new ExternalDefinitionCreationOptions(nome, spec);
                                opt.Description = "Quantidade de condutores BELRAVEL Electric Tools. Parâmetro visível para eletrodutos e eletrocalhas.";
                                opt.Visible = true;
                                opt.UserModifiable = true;
                                // GUID determinístico evita duplicidade ao reexecutar.
                                try
                                {
                                    var pGuid = opt.GetType().GetProperty("GUID");
                                    if (pGuid != null && pGuid.CanWrite) pGuid.SetValue(opt, BelravelV333GuidDeterministico(nome), null);
                                }
                                catch { }
                                definicao = grupo.Definitions.Create(opt);
                            }
                            if (definicao == null) continue;

                            CategorySet cats = app.Create.NewCategorySet();
                            if (catConduit != null && catConduit.AllowsBoundParameters) cats.Insert(catConduit);
                            cats.Insert(catTray);
                            InstanceBinding binding = app.Create.NewInstanceBinding(cats);
                            bool ok = false;
                            try { ok = doc.ParameterBindings.Insert(definicao, binding, GroupTypeId.Electrical); }
                            catch
                            {
                                try { ok = doc.ParameterBindings.Insert(definicao, binding); } catch { ok = false; }
                            }
                            if (ok) vinculados++;
                        }
                        catch { }
                    }
                    try { doc.Regenerate(); } catch { }
                }
                finally
                {
                    try { app.SharedParametersFilename = arquivoAnterior; } catch { }
                }
            }
            catch { }
            return vinculados;
        }

        private List<string> BelravelV333NomesParametrosFiacao()
        {
            List<string> nomes = new List<string>();
            string[] secoes = new string[] { "0,5", "0,75", "1", "1,5", "2,5", "4", "6", "10", "16", "25", "35", "50", "70", "95", "120", "150", "185", "240", "270" };
            string[] condutores = new string[] { "Fase A", "Fase B", "Fase C", "Neutro", "Terra", "Retorno", "Paralelo" };
            foreach (string s in secoes)
                foreach (string c in condutores)
                    nomes.Add(s + "mm²_" + c);
            return nomes;
        }

        private ForgeTypeId BelravelV333SpecQuantidade()
        {
            try
            {
                Type tipo = typeof(SpecTypeId).GetNestedType("Int", System.Reflection.BindingFlags.Public);
                if (tipo != null)
                {
                    var prop = tipo.GetProperty("Integer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    ForgeTypeId spec = prop != null ? prop.GetValue(null, null) as ForgeTypeId : null;
                    if (spec != null) return spec;
                }
            }
            catch { }
            return SpecTypeId.String.Text;
        }

        private Guid BelravelV333GuidDeterministico(string nome)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes("BELRAVEL|FIACAO_VISIVEL|" + (nome ?? string.Empty).Trim().ToUpperInvariant());
                using (MD5 md5 = MD5.Create()) { return new Guid(md5.ComputeHash(bytes)); }
            }
            catch { return Guid.NewGuid(); }
        }

        // ---------------------------------------------------------------
        // BELRAVEL v332 - Parâmetros de fiação visíveis também em eletrocalha
        // ---------------------------------------------------------------

        private bool BelravelV332ParametroEstaVinculadoACableTray(Document doc, string nomeParametro)
        {
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(nomeParametro)) return false;
                Category catTray = doc.Settings.Categories[BuiltInCategory.OST_CableTray];
                if (catTray == null) return false;
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    ElementBinding binding = it.Current as ElementBinding;
                    if (def == null || binding == null) continue;
                    if (!string.Equals(def.Name, nomeParametro, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (Category cat in binding.Categories)
                    {
                        if (cat != null && BelravelIdInt(cat.Id) == BelravelIdInt(catTray.Id)) return true;
                    }
                    return false;
                }
            }
            catch { }
            return false;
        }

        private void BelravelV332AtualizarDiagnosticoParametrosCableTray(Document doc)
        {
            _belravelV331ParametrosNoTray = 0;
            _belravelV331ParametrosComValorNoTray = 0;
            try
            {
                if (doc == null) return;
                List<Element> trays = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_CableTray)
                    .WhereElementIsNotElementType()
                    .ToElements().Where(x => x != null).ToList();
                if (trays.Count == 0) return;

                HashSet<string> nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int itensComValor = 0;
                foreach (Element tray in trays)
                {
                    foreach (Parameter p in tray.Parameters)
                    {
                        try
                        {
                            if (p == null || p.Definition == null) continue;
                            string secao, condutor;
                            if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out secao, out condutor)) continue;
                            double valor = 0;
                            double.TryParse((secao ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
                            if (valor < 1.4999) continue;
                            nomes.Add(p.Definition.Name);
                            if (BelravelParametroCondutorFiacaoTemValor(p)) itensComValor++;
                        }
                        catch { }
                    }
                }
                _belravelV331ParametrosNoTray = nomes.Count;
                _belravelV331ParametrosComValorNoTray = itensComValor;
            }
            catch { }
        }

        private List<BelravelV331ValorParametro> BelravelV331CapturarValoresParametrosFiacao(Document doc, HashSet<string> nomes)
        {
            List<BelravelV331ValorParametro> resultado = new List<BelravelV331ValorParametro>();
            try
            {
                if (doc == null || nomes == null || nomes.Count == 0) return resultado;
                List<Element> elementos = new List<Element>();
                try { elementos.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Conduit).WhereElementIsNotElementType().ToElements()); } catch { }
                try { elementos.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsNotElementType().ToElements()); } catch { }
                foreach (Element e in elementos.Where(x => x != null).GroupBy(x => BelravelIdInt(x.Id)).Select(g => g.First()))
                {
                    foreach (string nome in nomes)
                    {
                        try
                        {
                            Parameter p = e.LookupParameter(nome);
                            if (p == null || !p.HasValue) continue;
                            BelravelV331ValorParametro v = new BelravelV331ValorParametro { ElementId64 = BelravelIdInt(e.Id), NomeParametro = nome, StorageType = p.StorageType };
                            if (p.StorageType == StorageType.Integer) v.ValorInteiro = p.AsInteger();
                            else if (p.StorageType == StorageType.Double) v.ValorDouble = p.AsDouble();
                            else if (p.StorageType == StorageType.String) v.ValorString = p.AsString();
                            else if (p.StorageType == StorageType.ElementId) { ElementId eid = p.AsElementId(); v.ValorElementId64 = eid != null ? BelravelIdInt(eid) : -1; }
                            resultado.Add(v);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return resultado;
        }

        private void BelravelV331RestaurarValoresParametrosFiacao(Document doc, IEnumerable<BelravelV331ValorParametro> valores)
        {
            try
            {
                if (doc == null || valores == null) return;
                foreach (BelravelV331ValorParametro v in valores)
                {
                    try
                    {
                        if (v == null || v.ElementId64 <= 0 || string.IsNullOrWhiteSpace(v.NomeParametro)) continue;
                        Element e = doc.GetElement(BelravelElementId(v.ElementId64));
                        if (e == null) continue;
                        Parameter p = e.LookupParameter(v.NomeParametro);
                        if (p == null || p.IsReadOnly) continue;
                        if (v.StorageType == StorageType.Integer) p.Set(v.ValorInteiro);
                        else if (v.StorageType == StorageType.Double) p.Set(v.ValorDouble);
                        else if (v.StorageType == StorageType.String) p.Set(v.ValorString ?? string.Empty);
                        else if (v.StorageType == StorageType.ElementId) p.Set(BelravelElementId(v.ValorElementId64));
                    }
                    catch { }
                }
            }
            catch { }
        }



        private static SolidColorBrush BelravelBrush(byte r, byte g, byte b)
        {
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        }

        private static void BelravelStyleTextBox(System.Windows.Controls.TextBox txt)
        {
            if (!BELRAVEL_DIAG_MOVE_SEM_LEADER_ATIVO) return;
            try
            {
                if (txt == null) return;
                txt.Background = BelravelBrush(51, 65, 85);
                txt.Foreground = Brushes.White;
                txt.BorderBrush = BelravelBrush(14, 165, 233);
                txt.BorderThickness = new Thickness(1);
                txt.Padding = new Thickness(6, 2, 6, 2);
            }
            catch { }
        }

        private static void BelravelStyleComboBox(System.Windows.Controls.ComboBox combo)
        {
            try
            {
                if (combo == null) return;
                combo.Background = BelravelBrush(51, 65, 85);
                combo.Foreground = Brushes.White;
                combo.BorderBrush = BelravelBrush(14, 165, 233);
                combo.BorderThickness = new Thickness(1);
                combo.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                combo.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                combo.Padding = new Thickness(0);
                foreach (object it in combo.Items)
                {
                    ComboBoxItem cbi = it as ComboBoxItem;
                    if (cbi != null)
                    {
                        cbi.Background = BelravelBrush(51, 65, 85);
                        cbi.Foreground = Brushes.White;
                    }
                }
                combo.ItemContainerStyle = BelravelComboBoxItemStyle();
                BelravelApplyComboBoxTemplate(combo);
            }
            catch { }
        }

        private static Style BelravelComboBoxItemStyle()
        {
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(51, 65, 85)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));

            Trigger selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(14, 165, 233)));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Triggers.Add(selected);

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(30, 64, 105)));
            hover.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Triggers.Add(hover);

            return style;
        }
    }
}
