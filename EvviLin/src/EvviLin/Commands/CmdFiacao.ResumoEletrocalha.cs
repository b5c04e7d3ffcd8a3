using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // V334 + V335: remove definitivamente os parâmetros dinâmicos criados na v333 e inibidos na v334.
        // A limpeza NÃO remove valores preenchidos em parâmetros compartilhados existentes. Ela apenas deleta os
        // parâmetros dinâmicos artificiais no formato "0,5mm²_Fase A", "0,75mm²_Fase A", "1mm²_Fase A" etc.
        // O motivo: o PNG já exporta uma linha por condutor. Repetir a tabela no carimbo por parâmetros dinâmicos
        // faz com que apareçam cabos a mais no texto/rodapé, mesmo quando o PNG está correto.
        //
        // SegurançaProfunda: a remoção aceita APENAS os GUIDs determinísticos criados pela v333. Se o parâmetro
        // tiver outro GUID/nome, não será removido.
        private void BelravelV334LimparParametrosV333Abaixo15(Document doc)
        {
            try
            {
                if (doc == null) return;
                HashSet<Guid> remover = new HashSet<Guid>();
                string[] secoes = new string[] { "0,5", "0,75", "1" };
                string[] grupos = new string[] { "Fase A", "Fase B", "Fase C", "Neutro", "Terra", "Retorno", "Paralelo" };
                foreach (string sec in secoes)
                {
                    foreach (string grupo in grupos)
                    {
                        string nome = sec + "mm²_" + grupo;
                        remover.Add(BelravelV333GuidDeterministico(nome));
                    }
                }

                List<ElementId> ids = new List<ElementId>();
                foreach (SharedParameterElement spe in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                {
                    try
                    {
                        if (spe != null && remover.Contains(spe.GuidValue)) ids.Add(spe.Id);
                    }
                    catch {}
                }

                foreach (ElementId id in ids)
                {
                    try { doc.Delete(id); } catch {}
                }
                if (ids.Count > 0)
                {
                    try { doc.Regenerate(); } catch {}
                }
            }
            catch {}
        }

        // Compatibilidade com chamadas existentes. Não cria parâmetros por condutor; apenas atualiza os já existentes
        // (seção a partir de 1,5) com as quantidades agregadas dos registros REG3 finais.
        private int BelravelV334SincronizarParametrosCableTrayDeReg3(Element elemento, string dadosStorage)
        {
            int gravados = 0;
            try
            {
                if (elemento == null || elemento.Category == null || elemento.Category.Id == null || elemento.Document == null) return 0;
                if (BelravelIdInt(elemento.Category.Id) != (long)BuiltInCategory.OST_CableTray) return 0;

                Dictionary<string, int> agregado = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string rawLinha in (dadosStorage ?? string.Empty).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.IsNullOrWhiteSpace(rawLinha) || !rawLinha.StartsWith("REG3\t", StringComparison.OrdinalIgnoreCase)) continue;
                    string[] p = rawLinha.Split('\t');
                    // Registro final v334 perdeu o campo BITOLA: REG3 | Travado | Condutor | Secao | Qtd | Fase | Circuitos | Origem.
                    if (p.Length < 8 || !string.Equals(SafeString(p[7]).Trim(), "FINAL", StringComparison.OrdinalIgnoreCase)) continue;
                    string secao = NormalizarSecaoParametroFiacao(SafeString(p[3]));
                    string grupo = NormalizarCondutorParametroFiacao(SafeString(p[2]));
                    double secaoNum = 0;
                    double.TryParse(secao.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out secaoNum);
                    if (secaoNum < 1.4999 || string.IsNullOrWhiteSpace(grupo)) continue;
                    int qtd = 0;
                    int.TryParse(SafeString(p[4]), NumberStyles.Integer, CultureInfo.InvariantCulture, out qtd);
                    if (qtd <= 0) continue;
                    string key = ChaveParametroCondutor(secao, grupo);
                    int atual = 0;
                    agregado.TryGetValue(key, out atual);
                    agregado[key] = atual + qtd;
                }

                // Remove/zera somente os campos v333 já existentes; não cria 5/10/15 parâmetros por condutor.
                foreach (Parameter p in elemento.Parameters)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly || p.Definition == null) continue;
                        string secaoTmp, grupoTmp;
                        if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out secaoTmp, out grupoTmp)) continue;
                        double secNum = 0;
                        double.TryParse(secaoTmp.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out secNum);
                        if (secNum < 1.4999) continue;
                        string key = ChaveParametroCondutor(secaoTmp, grupoTmp);
                        int qtd = 0;
                        agregado.TryGetValue(key, out qtd);
                        SetQuantidadeParametroCondutorFiacao(p, qtd);
                        if (qtd > 0) gravados++;
                    }
                    catch {}
                }

                // Preenche os campos necessários para o agregado, sem expandir o registro por quantidade.
                foreach (KeyValuePair<string, int> kv in agregado)
                {
                    string[] bits = (kv.Key ?? string.Empty).Split(new char[] { '|' });
                    if (bits.Length != 2) continue;
                    string nome = NormalizarSecaoParametroFiacao(bits[0]) + "mm²_" + NormalizarCondutorParametroFiacao(bits[1]);
                    IList<Parameter> ps = elemento.GetParameters(nome);
                    if (ps == null) continue;
                    foreach (Parameter p in ps)
                    {
                        try
                        {
                            if (p == null || p.IsReadOnly) continue;
                            SetQuantidadeParametroCondutorFiacao(p, kv.Value);
                        }
                        catch {}
                    }
                }
            }
            catch {}
            return gravados;
        }


        private bool BelravelV337ExisteParametroNoCableTray(Document doc, string nomeParametro)
        {
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(nomeParametro)) return false;
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (cat == null) return false;
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    ElementBinding bind = it.Current as ElementBinding;
                    if (def == null || bind == null) continue;
                    if (!string.Equals(def.Name, nomeParametro, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (Category c in bind.Categories)
                    {
                        if (c != null && BelravelIdInt(c.Id) == BelravelIdInt(cat.Id)) return true;
                    }
                }
            }
            catch {}
            return false;
        }

        private Guid BelravelV337GuidResumoCableTray(string nome)
        {
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes("BELRAVEL|CABLETRAY_RESUMO|" + (nome ?? string.Empty).Trim().ToUpperInvariant());
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] h = md5.ComputeHash(bytes);
                    return new Guid(h);
                }
            }
            catch { return Guid.NewGuid(); }
        }

        // Reinsere no grupo Data os bindings dos parâmetros de resumo que estão vinculados à categoria de eletrocalhas.
        private void BelravelV338MoverParametrosResumoParaDados(Document doc)
        {
            try
            {
                if (doc == null) return;
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category catCable = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (catCable == null) return;

                List<Tuple<Definition, ElementBinding>> encontrados = new List<Tuple<Definition, ElementBinding>>();
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    try
                    {
                        Definition def = it.Key;
                        ElementBinding bind = it.Current as ElementBinding;
                        if (def == null || bind == null || string.IsNullOrWhiteSpace(def.Name)) continue;
                        if (!BelravelV337ParametrosResumoCableTray.Contains(def.Name, StringComparer.OrdinalIgnoreCase)) continue;
                        bool aplicaCable = false;
                        foreach (Category c in bind.Categories)
                        {
                            if (c != null && c.Id != null && catCable.Id != null
                                && c.Id.Equals(catCable.Id))
                            {
                                aplicaCable = true; break;
                            }
                        }
                        if (aplicaCable) encontrados.Add(Tuple.Create(def, bind));
                    }
                    catch {}
                }

                foreach (Tuple<Definition, ElementBinding> item in encontrados)
                {
                    try
                    {
                        Definition def = item.Item1;
                        ElementBinding bindAntigo = item.Item2;
                        if (def == null || bindAntigo == null) continue;
                        CategorySet cats = app.Create.NewCategorySet();
                        foreach (Category c in bindAntigo.Categories)
                        {
                            if (c == null) continue;
                            try { cats.Insert(c); } catch {}
                        }
                        if (cats.Size <= 0) continue;
                        Binding novo = null;
                        if (bindAntigo is InstanceBinding) novo = app.Create.NewInstanceBinding(cats);
                        else if (bindAntigo is TypeBinding) novo = app.Create.NewTypeBinding(cats);
                        if (novo == null) continue;
                        try
                        {
                            doc.ParameterBindings.ReInsert(def, novo, GroupTypeId.Data);
                        }
                        catch
                        {
                            try { doc.ParameterBindings.ReInsert(def, novo); } catch {}
                        }
                    }
                    catch {}
                }
                try { doc.Regenerate(); } catch {}
            }
            catch {}
        }


        private int BelravelV337GarantirParametrosResumoCableTray(Document doc)
        {
            int admitidos = 0;
            try
            {
                if (doc == null) return 0;
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category catCable = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (catCable == null || !catCable.AllowsBoundParameters) return 0;

                // Antes de criar parâmetros, traz os auxiliares antigos para Data.
                BelravelV338MoverParametrosResumoParaDados(doc);

                List<string> faltantes = BelravelV337ParametrosResumoCableTray.Where(x => !BelravelV337ExisteParametroNoCableTray(doc, x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (faltantes.Count == 0) return 0;

                string oldFile = app.SharedParametersFilename;
                string arquivoAux = Path.Combine(Path.GetTempPath(), "BELRAVEL_Parametros_Resumo_CableTray.txt");
                try
                {
                    File.WriteAllText(arquivoAux,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\n" +
                        "META\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                        System.Text.Encoding.Unicode);

                    app.SharedParametersFilename = arquivoAux;
                    DefinitionFile df = app.OpenSharedParameterFile();
                    if (df == null) return 0;
                    DefinitionGroup grupo = df.Groups.get_Item("BELRAVEL Electric Tools - Resumo Eletrocalha") ?? df.Groups.Create("BELRAVEL Electric Tools - Resumo Eletrocalha");

                    foreach (string nome in faltantes)
                    {
                        try
                        {
                            Definition def = grupo.Definitions.get_Item(nome);
                            if (def == null)
                            {
                                ForgeTypeId spec = (string.Equals(nome, "BELRAVEL_Quantidade_Condutores", StringComparison.OrdinalIgnoreCase) || string.Equals(nome, "BELRAVEL_Linhas_Condutores_Tag", StringComparison.OrdinalIgnoreCase)) ? SpecTypeId.Int.Integer : SpecTypeId.String.Text;
                                ExternalDefinitionCreationOptions options = new ExternalDefinitionCreationOptions(nome, spec);
                                options.Description = "Resumo técnico do trecho de eletrocalha/leito/perfilado - BELRAVEL Electric Tools.";
                                options.Visible = true;
                                options.UserModifiable = true;
                                try
                                {
                                    var prop = options.GetType().GetProperty("GUID");
                                    if (prop != null && prop.CanWrite) prop.SetValue(options, BelravelV337GuidResumoCableTray(nome), null);
                                }
                                catch {}
                                def = grupo.Definitions.Create(options);
                            }
                            if (def == null) continue;
                            CategorySet cats = app.Create.NewCategorySet();
                            cats.Insert(catCable);
                            InstanceBinding bind = app.Create.NewInstanceBinding(cats);
                            bool ok = false;
                            try { ok = doc.ParameterBindings.Insert(def, bind, GroupTypeId.Data); }
                            catch
                            {
                                try { ok = doc.ParameterBindings.Insert(def, bind); }
                                catch { ok = false; }
                            }
                            if (ok) admitidos++;
                        }
                        catch {}
                    }

                    try { doc.Regenerate(); } catch {}
                }
                finally
                {
                    try { app.SharedParametersFilename = oldFile; } catch {}
                }
            }
            catch {}
            return admitidos;
        }

        private void BelravelV337SetTexto(Element elemento, string nome, string valor)
        {
            try
            {
                if (elemento == null || string.IsNullOrWhiteSpace(nome)) return;
                IList<Parameter> ps = elemento.GetParameters(nome);
                if (ps == null) return;
                foreach (Parameter p in ps)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                        p.Set(valor ?? string.Empty);
                    }
                    catch {}
                }
            }
            catch {}
        }

        private void BelravelV337SetInteiro(Element elemento, string nome, int valor)
        {
            try
            {
                if (elemento == null || string.IsNullOrWhiteSpace(nome)) return;
                IList<Parameter> ps = elemento.GetParameters(nome);
                if (ps == null) return;
                foreach (Parameter p in ps)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly) continue;
                        if (p.StorageType == StorageType.Integer) p.Set(valor);
                        else if (p.StorageType == StorageType.Double) p.Set((double)valor);
                        else if (p.StorageType == StorageType.String) p.Set(valor.ToString(CultureInfo.InvariantCulture));
                    }
                    catch {}
                }
            }
            catch {}
        }

        private double BelravelV337LerDimensaoMm(Element elemento, params string[] nomes)
        {
            try
            {
                if (elemento == null) return 0;
                foreach (string nome in nomes ?? new string[0])
                {
                    if (string.IsNullOrWhiteSpace(nome)) continue;
                    Parameter p = elemento.LookupParameter(nome);
                    if (p == null) continue;
                    try
                    {
                        if (p.StorageType == StorageType.Double)
                        {
                            double d = p.AsDouble();
                            if (d > 0) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters);
                        }
                        string txt = p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(txt))
                        {
                            Match m2 = Regex.Match(txt.Replace(",", "."), @"[-+]?\d+(?:\.\d+)?");
                            double v2;
                            if (m2.Success && double.TryParse(m2.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v2) && v2 > 0) return v2;
                        }
                    }
                    catch {}
                }
            }
            catch {}
            return 0;
        }

        private int BelravelV337PrimeiroNumeroCircuito(string circuito)
        {
            try
            {
                Match m = Regex.Match(circuito ?? string.Empty, @"\d+");
                int n;
                if (m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            }
            catch {}
            return int.MaxValue;
        }

        private string BelravelV337SecaoExibicao(string secao)
        {
            string s = NormalizarSecaoParametroFiacao(secao);
            return string.IsNullOrWhiteSpace(s) ? "-" : s;
        }

        private string BelravelV337ParteCondutor(IEnumerable<BelravelV337Reg3Item> itens, string tipo, string sigla)
        {
            try
            {
                List<BelravelV337Reg3Item> lista = (itens ?? Enumerable.Empty<BelravelV337Reg3Item>()).Where(x => x != null && string.Equals(x.Condutor, tipo, StringComparison.OrdinalIgnoreCase) && x.Quantidade > 0).ToList();
                if (lista.Count == 0) return string.Empty;
                List<string> partes = lista.GroupBy(x => BelravelV337SecaoExibicao(x.Secao), StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => { double d; return double.TryParse(g.Key.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.MaxValue; })
                    .Select(g => { int q = g.Sum(x => Math.Max(0, x.Quantidade)); return (q > 1 ? q.ToString(CultureInfo.InvariantCulture) : string.Empty) + sigla + " #" + g.Key; }).ToList();
                return string.Join(" + ", partes);
            }
            catch { return string.Empty; }
        }


        private string BelravelV337ResumoCircuito(string circuito, IEnumerable<BelravelV337Reg3Item> itens)
        {
            try
            {
                List<BelravelV337Reg3Item> doCircuito = (itens ?? Enumerable.Empty<BelravelV337Reg3Item>()).Where(x => x != null && string.Equals(x.Circuito, circuito, StringComparison.OrdinalIgnoreCase)).ToList();
                List<string> itensResumo = new List<string>();

                var fases = doCircuito
                    .Where(x => string.Equals(x.Condutor, "Fase A", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(x.Condutor, "Fase B", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(x.Condutor, "Fase C", StringComparison.OrdinalIgnoreCase))
                    .ToList()
                    .GroupBy(x => BelravelV337SecaoExibicao(x.Secao), StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => { double d; return double.TryParse(g.Key.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.MaxValue; });

                foreach (var g in fases)
                {
                    int q = g.Sum(x => Math.Max(0, x.Quantidade));
                    if (q > 0) itensResumo.Add(q.ToString(CultureInfo.InvariantCulture) + "F #" + g.Key);
                }

                string n = BelravelV337ParteCondutor(doCircuito, "Neutro", "N");
                string pe = BelravelV337ParteCondutor(doCircuito, "Terra", "PE");
                string r = BelravelV337ParteCondutor(doCircuito, "Retorno", "R");
                string p = BelravelV337ParteCondutor(doCircuito, "Paralelo", "P");
                if (!string.IsNullOrWhiteSpace(n)) itensResumo.Add(n);
                if (!string.IsNullOrWhiteSpace(pe)) itensResumo.Add(pe);
                if (!string.IsNullOrWhiteSpace(r)) itensResumo.Add(r);
                if (!string.IsNullOrWhiteSpace(p)) itensResumo.Add(p);

                if (itensResumo.Count == 0) return (circuito ?? string.Empty).Trim();
                return (circuito ?? string.Empty).Trim() + ": " + string.Join(" + ", itensResumo);
            }
            catch { return (circuito ?? string.Empty).Trim(); }
        }

    }
}
