using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Interop;

namespace EvviLin.Commands
{
    /// <summary>
    /// Manual mode: Revit opens no transaction itself, so any change to the model must start its
    /// own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdVerificarEletrodutos : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CmdDiagnosticoRegressao.BelravelModuleDiagnosticSession diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(
                commandData,
                "VerificarEletrodutos");

            try
            {
                // The licence check runs inside the outer try so the diagnostic session is still
                // closed on a cancelled licence.
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                try
                {
                    UIApplication uiApp = commandData?.Application;
                    UIDocument uiDoc = uiApp?.ActiveUIDocument;
                    Document doc = uiDoc?.Document;

                    if (doc == null)
                    {
                        TaskDialog.Show(
                            "BELRAVEL Electric Tools - Verificar Eletrodutos",
                            "Nenhum projeto ativo foi encontrado.");

                        return Result.Cancelled;
                    }

                    VerificarEletrodutosWindow window = new VerificarEletrodutosWindow(uiApp, uiDoc, doc);

                    try
                    {
                        IntPtr revitMainHandle = uiApp.MainWindowHandle;

                        if (revitMainHandle != IntPtr.Zero)
                        {
                            // Setting the Revit main window as owner keeps the dialog on top of
                            // Revit and modal to it.
                            new WindowInteropHelper(window).Owner = revitMainHandle;
                        }
                    }
                    catch
                    {
                    }

                    window.ShowDialog();

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // The full exception, with stack trace, goes back to Revit through message,
                    // while the user only sees the short text.
                    message = ex.ToString();

                    TaskDialog.Show(
                        "BELRAVEL Electric Tools - Verificar Eletrodutos",
                        "Não foi possível abrir o comando.\n\n" + ex.Message);

                    return Result.Failed;
                }
            }
            finally
            {
                // Always ends the diagnostic session, on success, cancellation or failure alike.
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession);
            }
        }
    }

    internal static class BelravelElementIdCompatibilidadeEletrodutos
    {
        public static long ObterValor(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId)
                return -1;

            try
            {
                // The property is looked up by name so the same binary runs against API versions
                // where ElementId exposes a 64-bit Value and against ones that only have
                // IntegerValue; a direct reference would fail to compile or load on one of them.
                PropertyInfo valueProperty = typeof(ElementId).GetProperty("Value");

                if (valueProperty != null)
                {
                    object rawValue = valueProperty.GetValue(id, null);

                    if (rawValue != null)
                        return Convert.ToInt64(rawValue, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            // Reached when Value is absent, null or throws; IntegerValue is the older 32-bit id,
            // widened here to long.
            try
            {
                PropertyInfo integerValueProperty = typeof(ElementId).GetProperty("IntegerValue");

                if (integerValueProperty != null)
                {
                    object rawValue = integerValueProperty.GetValue(id, null);

                    if (rawValue != null)
                        return Convert.ToInt64(rawValue, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            // -1 means "no usable id" for both invalid ids and failed lookups, so callers cannot
            // tell the two apart.
            return -1;
        }
    }

    internal sealed class BelravelCaboCatalogoItem
    {
        public ElementId TipoRevitId { get; set; }

        public string Nome { get; set; }

        public string FonteRevit { get; set; }

        public string Fabricante { get; set; }

        public string LinhaProduto { get; set; }

        public string MaterialIsolacao { get; set; }

        public string ClasseTensao { get; set; }

        public bool Multipolar { get; set; }

        public bool Conservador { get; set; }

        public Dictionary<double, double> DiametroExternoPorSecaoMm { get; set; }

        public Dictionary<string, double> DiametroExternoMultipolarPorFormacaoMm { get; set; }

        public override string ToString()
        {
            return Nome ?? "-";
        }

        public double ObterDiametroMultipolar(int numeroVeias, double secaoMm2)
        {
            // A multipolar lookup needs at least two cores and a positive section; anything else
            // returns 0, the same value used for a missing catalogue entry.
            if (numeroVeias < 2 || secaoMm2 <= 0d)
                return 0d;

            // The key must be built by the same helper the catalogue used when filling the
            // dictionary, otherwise lookups silently miss.
            string chaveFormacao = BelravelCatalogoOcupacaoService.CriarChaveFormacao(numeroVeias, secaoMm2);

            double diametro;

            if (DiametroExternoMultipolarPorFormacaoMm != null
                && DiametroExternoMultipolarPorFormacaoMm.TryGetValue(chaveFormacao, out diametro)
                && diametro > 0d)
            {
                return diametro;
            }

            return 0d;
        }
    }

    internal sealed class BelravelDiametroComercialItem
    {
        public double DiametroNominalMm { get; set; }

        public double DiametroInternoMm { get; set; }

        public string Texto
        {
            get
            {
                return "Ø" + DiametroNominalMm.ToString("0.##", CultureInfo.CurrentCulture) + " mm";
            }
        }

        public override string ToString()
        {
            return Texto;
        }
    }

    internal sealed class BelravelEletrodutoCatalogoItem
    {
        public ElementId ConduitTypeId { get; set; }

        public bool TodosOsTipos { get; set; }

        public string Nome { get; set; }

        public string GrupoTamanhos { get; set; }

        public Dictionary<double, double> DiametroInternoPorNominalMm { get; set; }

        public override string ToString()
        {
            return Nome ?? "-";
        }

        public double ObterDiametroInternoMm(double diametroNominalMm)
        {
            if (DiametroInternoPorNominalMm == null || diametroNominalMm <= 0d)
                return 0d;

            foreach (KeyValuePair<double, double> item in DiametroInternoPorNominalMm)
            {
                // Nominal diameters are matched within 0.25 mm rather than exactly, because the
                // stored keys and the requested value may differ by rounding or unit conversion;
                // the first entry within tolerance wins, so overlapping keys would make the result
                // depend on dictionary order.
                if (Math.Abs(item.Key - diametroNominalMm) <= 0.25)
                    return item.Value;
            }

            // Zero signals "no inner diameter known" and must be treated by callers as missing
            // data, not as a real size.
            return 0d;
        }
    }

    internal sealed class BelravelCondutorOcupacaoItem
    {
        public string Circuito { get; set; }

        public string ChaveFca { get; set; }

        public bool PreliminarSemSecao { get; set; }

        public string Condutor { get; set; }

        public double SecaoMm2 { get; set; }

        public int Quantidade { get; set; }

        public double DiametroExternoMm { get; set; }

        public bool Multipolar { get; set; }

        public int NumeroVeias { get; set; }

        public string FormacaoTexto { get; set; }

        public string CatalogoAplicado { get; set; }

        public string FonteDimensional { get; set; }

        public double AreaTotalMm2
        {
            get
            {
                // Missing quantity or diameter yields 0 so the conductor adds nothing to the fill
                // total instead of a negative or NaN area.
                if (Quantidade <= 0 || DiametroExternoMm <= 0d)
                    return 0d;

                // Each cable is treated as a circle of its outer diameter: area = π·d²/4 ×
                // quantity. For d = 10 mm and 3 cables: 78.54 × 3 ≈ 235.6 mm².
                return Math.PI * DiametroExternoMm * DiametroExternoMm / 4d * Quantidade;
            }
        }

        public string Resumo
        {
            get
            {
                // Multipolar cables read as "n× cabo k×s mm²", e.g. "2× cabo 3×2.5 mm²"; single
                // conductors append the conductor name instead.
                if (Multipolar && NumeroVeias >= 2)
                {
                    return Quantidade.ToString(CultureInfo.CurrentCulture)
                        + "× cabo "
                        + NumeroVeias.ToString(CultureInfo.CurrentCulture)
                        + "×"
                        + SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture)
                        + " mm²";
                }

                return Quantidade.ToString(CultureInfo.CurrentCulture)
                    + "×"
                    + SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture)
                    + " mm² "
                    + Condutor;
            }
        }
    }

    internal sealed class BelravelEletrodutoOcupacaoItem : INotifyPropertyChanged
    {
        public bool FcaAutomaticoDisponivel { get; set; } = true;

        public bool AvaliacaoOcupacaoAplicavel { get; set; } = true;

        public bool PermiteAplicarDiametro { get; set; } = true;

        private bool _selecionado;
        private BelravelDiametroComercialItem _diametroEscolhido;

        public ElementId ElementId { get; set; }

        public long ElementId64 { get; set; }

        public string TipoNome { get; set; }

        public string Nivel { get; set; }

        public double ComprimentoM { get; set; }

        public double DiametroAtualMm { get; set; }

        public double DiametroInternoConsideradoMm { get; set; }

        public double AreaInternaMm2 { get; set; }

        public double AreaCabosMm2 { get; set; }

        public double OcupacaoPercentual { get; set; }

        public double LimitePercentual { get; set; }

        public int QuantidadeCondutores { get; set; }

        public int QuantidadeCircuitos { get; set; }

        public double FatorCorrecaoAgrupamento { get; set; }

        public string FatorCorrecaoAgrupamentoTexto
        {
            get
            {
                // The negated comparison also catches NaN, showing a dash rather than "NaN".
                if (!(FatorCorrecaoAgrupamento > 0d))
                    return "—";

                return FatorCorrecaoAgrupamento.ToString("0.00", CultureInfo.CurrentCulture);
            }
        }

        public string CircuitosTexto { get; set; }

        public string CircuitosNormalizadosTexto { get; set; }

        public string OrigemFca { get; set; }

        public string RegraContagemFca { get; set; }

        public string ClasseInfraestruturaFca { get; set; }

        public string MetodoReferenciaFca { get; set; }

        public string StatusTabelaFca { get; set; }

        public string QuantidadeCircuitosTexto
        {
            get
            {
                return QuantidadeCircuitos.ToString(CultureInfo.CurrentCulture);
            }
        }

        public string CabosTexto { get; set; }

        public string CatalogosAplicadosTexto { get; set; }

        public string FontesDimensionaisTexto { get; set; }

        public string Status { get; set; }

        public string Diagnostico { get; set; }

        public bool TemDadosFiacao { get; set; }

        public bool Atende { get; set; }

        public bool EhEletrocalha { get; set; }

        public bool DiametroExternoCompleto { get; set; }

        public BelravelDiametroComercialItem DiametroSugerido { get; set; }

        public ObservableCollection<BelravelDiametroComercialItem> DiametrosDisponiveis { get; set; }

        public List<BelravelCondutorOcupacaoItem> Condutores { get; set; }

        public bool Selecionado
        {
            get
            {
                return _selecionado;
            }
            set
            {
                if (_selecionado == value)
                    return;

                _selecionado = value;
                OnPropertyChanged("Selecionado");
            }
        }

        public BelravelDiametroComercialItem DiametroEscolhido
        {
            get
            {
                return _diametroEscolhido;
            }
            set
            {
                // Comparison is by reference; an equal-valued but distinct item still counts as a
                // change and raises notifications.
                if (_diametroEscolhido == value)
                    return;

                _diametroEscolhido = value;
                // The two derived properties are raised too, since bindings on the text and
                // nominal value would otherwise show stale values.
                OnPropertyChanged("DiametroEscolhido");
                OnPropertyChanged("DiametroEscolhidoTexto");
                OnPropertyChanged("DiametroEscolhidoNominalMm");
            }
        }

        public double? DiametroEscolhidoNominalMm
        {
            get
            {
                if (DiametroEscolhido == null)
                    return null;

                return DiametroEscolhido.DiametroNominalMm;
            }
            set
            {
                if (!value.HasValue)
                {
                    DiametroEscolhido = null;
                    return;
                }

                // Options are matched within 0.01 mm so a value round-tripped through the UI still
                // selects the existing list item rather than a new object.
                var match = DiametrosDisponiveis != null
                    ? DiametrosDisponiveis.FirstOrDefault(x => Math.Abs(x.DiametroNominalMm - value.Value) < 0.01)
                    : null;

                // When the value is not in the list, a stand-alone item is created with inner
                // diameter equal to nominal, so any fill worked out from it ignores wall
                // thickness.
                DiametroEscolhido = match ?? new BelravelDiametroComercialItem
                {
                    DiametroNominalMm = value.Value,
                    DiametroInternoMm = value.Value
                };
            }
        }

        public string IdTexto
        {
            get
            {
                // Ids of zero or below, including the -1 "unknown" value, show as a dash.
                if (ElementId64 <= 0)
                    return "-";

                return ElementId64.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string ComprimentoTexto
        {
            get
            {
                if (!(ComprimentoM > 0d))
                    return "-";

                return ComprimentoM.ToString("N2", CultureInfo.CurrentCulture) + " m";
            }
        }

        public string DiametroAtualTexto
        {
            get
            {
                if (!(DiametroAtualMm > 0d))
                    return "-";

                return "Ø" + DiametroAtualMm.ToString("0.##", CultureInfo.CurrentCulture) + " mm";
            }
        }

        public string OcupacaoTexto
        {
            get
            {
                // Fill is only shown when wiring data exists and every cable's outer diameter is
                // known; a partial sum would understate the occupancy.
                if (!TemDadosFiacao || !DiametroExternoCompleto)
                    return "-";

                return OcupacaoPercentual.ToString("N1", CultureInfo.CurrentCulture) + " %";
            }
        }

        public string DiametroSugeridoTexto
        {
            get
            {
                if (DiametroSugerido == null)
                    return "-";

                return DiametroSugerido.Texto;
            }
        }

        public string DiametroEscolhidoTexto
        {
            get
            {
                if (DiametroEscolhido == null)
                    return "-";

                return DiametroEscolhido.Texto;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string nome)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }
    }
}
