using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    internal static class BelravelResumoCableTrayVerificarService
    {
        private static readonly string[] Nomes = new[] { "BELRAVEL_Dimensoes", "BELRAVEL_Ocupacao" };

        public static int Gravar(Document doc, IEnumerable<BelravelEletrodutoOcupacaoItem> itens)
        {
            if (doc == null || itens == null) return 0;
            List<BelravelEletrodutoOcupacaoItem> lista = itens.Where(x => x != null && x.EhEletrocalha && x.ElementId != null && x.ElementId != ElementId.InvalidElementId).ToList();
            if (lista.Count == 0) return 0;

            int gravados = 0;
            using (Transaction t = new Transaction(doc, "BELRAVEL - Atualizar resumo de eletrocalhas"))
            {
                t.Start();
                GarantirParametros(doc);
                foreach (BelravelEletrodutoOcupacaoItem item in lista)
                {
                    try
                    {
                        Element e = doc.GetElement(item.ElementId);
                        if (e == null) continue;

                        double larguraMm = LerDimensaoMm(e, "Width", "Largura");
                        double alturaMm = LerDimensaoMm(e, "Height", "Altura");
                        string dimensoes = larguraMm > 0 && alturaMm > 0
                            ? larguraMm.ToString("0.##", CultureInfo.CurrentCulture) + " x " + alturaMm.ToString("0.##", CultureInfo.CurrentCulture) + " mm"
                            : string.Empty;
                        string ocupacao = item.TemDadosFiacao && item.DiametroExternoCompleto && item.AreaInternaMm2 > 0
                            ? item.OcupacaoPercentual.ToString("0.0", CultureInfo.CurrentCulture) + " %"
                            : string.Empty;

                        SetTexto(e, "BELRAVEL_Dimensoes", dimensoes);
                        SetTexto(e, "BELRAVEL_Ocupacao", ocupacao);
                        gravados++;
                    }
                    catch
                    {
                    }
                }
                t.Commit();
            }
            return gravados;
        }

        private static Guid GuidResumo(string nome)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes("BELRAVEL|CABLETRAY_RESUMO|" + (nome ?? string.Empty).Trim().ToUpperInvariant());
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                    return new Guid(md5.ComputeHash(bytes));
            }
            catch { return Guid.NewGuid(); }
        }

        private static bool ExisteNoCableTray(Document doc, string nome)
        {
            try
            {
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (cat == null) return false;
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition d = it.Key;
                    ElementBinding b = it.Current as ElementBinding;
                    if (d == null || b == null) continue;
                    if (!string.Equals(d.Name, nome, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (Category c in b.Categories)
                    {
                        if (c != null && c.Id != null && cat.Id != null && c.Id.Equals(cat.Id)) return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static void MoverParametrosResumoParaDados(Document doc)
        {
            try
            {
                if (doc == null) return;
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (cat == null) return;

                List<Tuple<Definition, ElementBinding>> alterar = new List<Tuple<Definition, ElementBinding>>();
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    try
                    {
                        Definition d = it.Key;
                        ElementBinding b = it.Current as ElementBinding;
                        if (d == null || b == null || string.IsNullOrWhiteSpace(d.Name)) continue;
                        if (!Nomes.Contains(d.Name, StringComparer.OrdinalIgnoreCase)) continue;

                        bool inclui = false;
                        foreach (Category c in b.Categories)
                        {
                            if (c != null && c.Id != null && cat.Id != null && c.Id.Equals(cat.Id))
                            {
                                inclui = true;
                                break;
                            }
                        }
                        if (inclui) alterar.Add(Tuple.Create(d, b));
                    }
                    catch
                    {
                    }
                }

                foreach (Tuple<Definition, ElementBinding> item in alterar)
                {
                    try
                    {
                        Definition d = item.Item1;
                        ElementBinding b = item.Item2;
                        if (d == null || b == null) continue;
                        CategorySet catsAntigas = app.Create.NewCategorySet();
                        foreach (Category c in b.Categories)
                        {
                            if (c == null) continue;
                            try { catsAntigas.Insert(c); } catch { }
                        }
                        if (catsAntigas.Size == 0) continue;

                        Binding nova = null;
                        if (b is InstanceBinding) nova = app.Create.NewInstanceBinding(catsAntigas);
                        else if (b is TypeBinding) nova = app.Create.NewTypeBinding(catsAntigas);
                        if (nova == null) continue;

                        try { doc.ParameterBindings.ReInsert(d, nova, GroupTypeId.Data); }
                        catch { try { doc.ParameterBindings.ReInsert(d, nova); } catch { } }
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

        private static void GarantirParametros(Document doc)
        {
            try
            {
                if (doc == null) return;
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (cat == null || !cat.AllowsBoundParameters) return;

                MoverParametrosResumoParaDados(doc);

                List<string> criar = Nomes.Where(x => !ExisteNoCableTray(doc, x)).ToList();
                if (criar.Count == 0) return;

                string original = app.SharedParametersFilename;
                string temp = Path.Combine(Path.GetTempPath(), "BELRAVEL_Parametros_Resumo_CableTray_Verificar.txt");
                try
                {
                    File.WriteAllText(temp,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                        Encoding.Unicode);
                    app.SharedParametersFilename = temp;
                    DefinitionFile file = app.OpenSharedParameterFile();
                    if (file == null) return;

                    DefinitionGroup grupo = file.Groups.get_Item("BELRAVEL Electric Tools - Resumo Eletrocalha") ?? file.Groups.Create("BELRAVEL Electric Tools - Resumo Eletrocalha");
                    foreach (string nome in criar)
                    {
                        try
                        {
                            Definition def = grupo.Definitions.get_Item(nome);
                            if (def == null)
                            {
                                ExternalDefinitionCreationOptions opt = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text);
                                opt.Visible = true;
                                opt.UserModifiable = true;
                                opt.Description = "Resumo técnico do trecho de eletrocalha/leito/perfilado - BELRAVEL Electric Tools.";
                                try
                                {
                                    System.Reflection.PropertyInfo pi = opt.GetType().GetProperty("GUID");
                                    if (pi != null && pi.CanWrite) pi.SetValue(opt, GuidResumo(nome), null);
                                }
                                catch { }
                                def = grupo.Definitions.Create(opt);
                            }
                            if (def == null) continue;

                            CategorySet cats = app.Create.NewCategorySet();
                            cats.Insert(cat);
                            InstanceBinding binding = app.Create.NewInstanceBinding(cats);
                            try { doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data); }
                            catch { try { doc.ParameterBindings.Insert(def, binding); } catch { } }
                        }
                        catch
                        {
                        }
                    }
                    try { doc.Regenerate(); } catch { }
                }
                finally
                {
                    try { app.SharedParametersFilename = original; } catch { }
                }
            }
            catch
            {
            }
        }

        private static void SetTexto(Element e, string nome, string valor)
        {
            try
            {
                IList<Parameter> ps = e.GetParameters(nome);
                if (ps == null) return;
                foreach (Parameter p in ps)
                {
                    try { if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(valor ?? string.Empty); } catch { }
                }
            }
            catch { }
        }

        private static double LerDimensaoMm(Element e, params string[] nomes)
        {
            try
            {
                foreach (string n in nomes ?? new string[0])
                {
                    Parameter p = e.LookupParameter(n);
                    if (p == null) continue;
                    if (p.StorageType == StorageType.Double)
                    {
                        double v = p.AsDouble();
                        if (v > 0) return UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Millimeters);
                    }
                    string s = p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        Match m = Regex.Match(s.Replace(",", "."), @"[-+]?\d+(?:\.\d+)?");
                        double v;
                        if (m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) return v;
                    }
                }
            }
            catch { }
            return 0;
        }
    }
}
