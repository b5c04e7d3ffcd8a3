/*
 * Configures an electrical equipment instance. It picks the panel from the selection or by click,
 * reads its current name, distribution system, voltage and phases from parameters, shows the edit
 * dialog, and writes the edited values back in one transaction. Parameters are looked up by an
 * optional built-in parameter first, then by a list of Portuguese and English names. Values with
 * no writable parameter are collected and listed in the final message instead of failing the
 * command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    /// <summary>
    /// Configura o QDC/Painel: nome, sistema de distribuição, tensão e número de fases, gravados
    /// nos parâmetros que a circuitação, a fiação e o diagrama unifilar leem.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class CmdQDC : IExternalCommand
    {
        private const string TITULO = "BELRAVEL Electric Tools - Configurar QDC/Painel";

        /// <summary>
        /// The order of each list matters: the first name that resolves to a parameter wins.
        /// </summary>
        private static readonly string[] NOMES_PAINEL = { "Nome do painel", "Panel Name" };
        private static readonly string[] NOMES_SISTEMA = { "Sistema de distribuição", "Sistema de distribuicao", "Distribution System" };
        private static readonly string[] NOMES_TENSAO = { "Tensão", "Tensao", "Voltage", "Panel Voltage", "Tensão nominal", "Tensao nominal" };
        private static readonly string[] NOMES_FASES = { "Número de Fases", "Numero de Fases", "Nº de Fases", "N° de Fases", "Number of Phases", "Phases" };

        /// <summary>
        /// A voltage or phase count of zero means "not informed", and such values are never
        /// written.
        /// </summary>
        private class DadosQdc
        {
            public string Nome { get; set; } = string.Empty;
            public string SistemaDistribuicao { get; set; } = string.Empty;
            public double TensaoV { get; set; }
            public int NumeroFases { get; set; }
        }

        /// <summary>
        /// Lets the pick accept only elements that EhPainel recognizes as panels.
        /// </summary>
        private class FiltroPainel : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return EhPainel(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc != null ? uidoc.Document : null;

                if (uidoc == null || doc == null)
                    return Result.Cancelled;

                Element painel = SelecionarPainel(uidoc, doc);

                if (painel == null)
                    return Result.Cancelled;

                DadosQdc dados = MostrarJanelaQdc(LerDadosQdc(painel));

                if (dados == null)
                    return Result.Cancelled;

                List<string> naoGravados;

                using (Transaction tx = new Transaction(doc, "BELRAVEL - Configurar QDC/Painel"))
                {
                    tx.Start();
                    // Write failures come back as field names rather than exceptions, so the
                    // transaction still commits whatever succeeded.
                    naoGravados = GravarDadosQdc(doc, painel, dados);
                    tx.Commit();
                }

                string texto = "QDC/Painel " + dados.Nome + " configurado.";

                if (naoGravados.Count > 0)
                    texto += "\n\nO painel não tem parâmetro editável para: " + string.Join(", ", naoGravados) + ". Verifique a família do painel.";

                TaskDialog.Show(TITULO, texto);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// True only for family instances whose category id equals the electrical equipment
        /// category; a null category gives false.
        /// </summary>
        private static bool EhPainel(Element e)
        {
            return e is FamilyInstance && e.Category != null &&
                   RevitCompatibility.ObterValorId(e.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;
        }

        /// <summary>
        /// O painel já selecionado vale; sem ele, o usuário clica o painel na planta.
        /// </summary>
        private static Element SelecionarPainel(UIDocument uidoc, Document doc)
        {
            // The first panel in the current selection is used and any other selected elements are
            // ignored.
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element e = doc.GetElement(id);

                if (EhPainel(e))
                    return e;
            }

            // Pressing Esc here throws OperationCanceledException, which Execute turns into
            // Cancelled.
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, new FiltroPainel(), "Selecione o QDC/Painel a configurar.");
            return r != null ? doc.GetElement(r.ElementId) : null;
        }

        private static DadosQdc LerDadosQdc(Element painel)
        {
            DadosQdc dados = new DadosQdc();

            if (painel == null)
                return dados;

            // Reading accepts read-only parameters; without a name parameter, the element's own
            // name is shown.
            Parameter pNome = ObterParametro(painel, NOMES_PAINEL, BuiltInParameter.RBS_ELEC_PANEL_NAME, false);
            dados.Nome = pNome != null ? pNome.AsString() ?? string.Empty : painel.Name ?? string.Empty;

            Parameter pSistema = ObterParametro(painel, NOMES_SISTEMA, BuiltInParameter.INVALID, false);
            // A non-text system parameter, such as an element reference, is shown through its
            // display string.
            if (pSistema != null)
                dados.SistemaDistribuicao = pSistema.StorageType == StorageType.String ? pSistema.AsString() ?? string.Empty : pSistema.AsValueString() ?? string.Empty;

            Parameter pTensao = ObterParametro(painel, NOMES_TENSAO, BuiltInParameter.INVALID, false);
            // Double voltages are converted to volts only when the parameter is an electrical
            // potential, then rounded to one decimal. Integer or text values are parsed, so "220
            // V" reads as 220.
            if (pTensao != null && pTensao.StorageType == StorageType.Double)
                dados.TensaoV = Math.Round(pTensao.Definition.GetDataType() == SpecTypeId.ElectricalPotential ? UnitUtils.ConvertFromInternalUnits(pTensao.AsDouble(), UnitTypeId.Volts) : pTensao.AsDouble(), 1);
            else if (pTensao != null)
                dados.TensaoV = LerNumero(pTensao.StorageType == StorageType.Integer ? pTensao.AsInteger().ToString(CultureInfo.InvariantCulture) : pTensao.AsString());

            Parameter pFases = ObterParametro(painel, NOMES_FASES, BuiltInParameter.INVALID, false);
            // Integer phase parameters are read directly; a double or text parameter goes through
            // LerNumero and is truncated to int.
            if (pFases != null && pFases.StorageType == StorageType.Integer)
                dados.NumeroFases = pFases.AsInteger();
            else if (pFases != null)
                dados.NumeroFases = (int)LerNumero(pFases.StorageType == StorageType.Double ? pFases.AsDouble().ToString(CultureInfo.InvariantCulture) : pFases.AsString());

            return dados;
        }

        /// <summary>
        /// Grava os dados nos parâmetros do painel; precisa de uma transação aberta. Devolve os
        /// dados que o painel não tem onde gravar.
        /// </summary>
        private static List<string> GravarDadosQdc(Document doc, Element painel, DadosQdc dados)
        {
            // Blank texts and non-positive numbers are skipped without being reported as not
            // written.
            List<string> naoGravados = new List<string>();

            if (!string.IsNullOrWhiteSpace(dados.Nome) &&
                !GravarTexto(doc, ObterParametro(painel, NOMES_PAINEL, BuiltInParameter.RBS_ELEC_PANEL_NAME, true), dados.Nome.Trim()))
                naoGravados.Add("nome");

            if (!string.IsNullOrWhiteSpace(dados.SistemaDistribuicao) &&
                !GravarTexto(doc, ObterParametro(painel, NOMES_SISTEMA, BuiltInParameter.INVALID, true), dados.SistemaDistribuicao.Trim()))
                naoGravados.Add("sistema de distribuição");

            if (dados.TensaoV > 0 && !GravarNumero(ObterParametro(painel, NOMES_TENSAO, BuiltInParameter.INVALID, true), dados.TensaoV, UnitTypeId.Volts, "V"))
                naoGravados.Add("tensão");

            if (dados.NumeroFases > 0 && !GravarNumero(ObterParametro(painel, NOMES_FASES, BuiltInParameter.INVALID, true), dados.NumeroFases, null, string.Empty))
                naoGravados.Add("número de fases");

            return naoGravados;
        }

        /// <summary>
        /// The built-in parameter is tried before the name list. When only editable ones are
        /// accepted, a write may target a different parameter than the one that was read.
        /// </summary>
        private static Parameter ObterParametro(Element e, string[] nomes, BuiltInParameter bip, bool somenteEditavel)
        {
            if (e == null)
                return null;

            List<Parameter> candidatos = new List<Parameter>();

            if (bip != BuiltInParameter.INVALID)
                candidatos.Add(e.get_Parameter(bip));

            candidatos.AddRange(nomes.Select(n => e.LookupParameter(n)));

            return candidatos.FirstOrDefault(p => p != null && (!somenteEditavel || !p.IsReadOnly));
        }

        /// <summary>
        /// Um parâmetro de texto recebe o texto; um que aponta para um tipo recebe o tipo de sistema
        /// de distribuição de mesmo nome carregado no projeto.
        /// </summary>
        private static bool GravarTexto(Document doc, Parameter p, string texto)
        {
            if (p == null)
                return false;

            // Text parameters receive the text as given.
            if (p.StorageType == StorageType.String)
                return p.Set(texto);

            if (p.StorageType == StorageType.ElementId)
            {
                // A reference parameter is set to the distribution system type whose trimmed name
                // matches case-insensitively; with no match the write fails and is reported.
                Element tipo = new FilteredElementCollector(doc)
                    .OfClass(typeof(DistributionSysType))
                    .ToElements()
                    .FirstOrDefault(t => string.Equals((t.Name ?? string.Empty).Trim(), texto, StringComparison.OrdinalIgnoreCase));

                return tipo != null && p.Set(tipo.Id);
            }

            return false;
        }

        private static bool GravarNumero(Parameter p, double valor, ForgeTypeId unidade, string sufixo)
        {
            if (p == null)
                return false;

            switch (p.StorageType)
            {
                case StorageType.Double:
                    // Unit conversion happens only for electrical-potential parameters with a unit
                    // given; the phase count passes no unit and is stored as-is.
                    return p.Set(unidade != null && p.Definition.GetDataType() == SpecTypeId.ElectricalPotential ? UnitUtils.ConvertToInternalUnits(valor, unidade) : valor);
                case StorageType.Integer:
                    // Integer parameters get the rounded value, for example 2.6 becomes 3.
                    return p.Set((int)Math.Round(valor));
                case StorageType.String:
                    // Text parameters get the number plus its suffix, for example "220 V". An
                    // empty suffix is trimmed away, leaving "3".
                    return p.Set((valor.ToString("0.##", CultureInfo.InvariantCulture) + " " + sufixo).Trim());
            }

            return false;
        }

        private static double LerNumero(string texto)
        {
            // Only the leading run of digits, dots and commas is kept and commas become dots.
            // "127,5V" gives 127.5, while "V220", "-5" or "1.234,5" (which becomes "1.234.5")
            // yield 0.
            string digitos = new string((texto ?? string.Empty).Trim().TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray()).Replace(',', '.');
            double valor;
            return double.TryParse(digitos, NumberStyles.Any, CultureInfo.InvariantCulture, out valor) ? valor : 0.0;
        }
    }
}
