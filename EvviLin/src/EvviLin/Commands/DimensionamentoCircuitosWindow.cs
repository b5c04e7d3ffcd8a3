/*
 * Holds the state of a WPF window that works on a Revit document: observable item collections, the
 * data grids, combo boxes and check box of its controls, and a set of boolean flags. Most fields
 * are readonly, so they can only be assigned in a field initializer or a constructor of this
 * partial class. The one method builds frozen solid-colour brushes from RGB bytes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {
        /// <summary>
        /// The document reference is readonly, so after construction the window always refers to
        /// the same document.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// ObservableCollection raises change notifications when items are added, removed or
        /// replaced, so controls bound to it can follow those changes. Changes to properties inside
        /// an item raise nothing from the collection itself.
        /// </summary>
        private readonly ObservableCollection<CircuitoDimensionamentoItem> _itens;
        private readonly List<BelravelTipoCaboProjetoItem> _tiposCaboProjeto;
        private readonly List<BelravelSecaoCaboProjetoItem> _secoesCaboProjeto;
        private readonly DataGrid _gridAlimentadores;
        private readonly DataGrid _gridAlimentadoresGerais;
        private readonly DataGrid _gridCircuitosTerminais;
        private readonly DataGrid _gridProtecaoDisjuntores;
        private readonly DataGrid _gridDps;
        private readonly DataGrid _gridIdrPrincipal;
        private readonly DataGrid _gridIdrCircuitosTerminais;
        private readonly DataGrid _gridFonteCurto;
        private readonly ObservableCollection<CircuitoDimensionamentoItem> _itensAlimentadores;
        private readonly ObservableCollection<BelravelAlimentadorGeralConsolidadoItem> _alimentadoresGeraisConsolidados;
        private readonly ObservableCollection<CircuitoDimensionamentoItem> _itensCircuitosTerminais;
        private readonly TextBlock _resumo;
        private readonly ComboBox _comboResumoAlimentador;
        private readonly ComboBox _comboTemperaturaAmbiente;
        private readonly ComboBox _comboTemperaturaSolo;
        private readonly ComboBox _comboResistividadeSolo;
        private readonly ComboBox _comboTipoCaboEmMassa;
        private readonly CheckBox _chkDetalhesTecnicos;
        private readonly ComboBox _comboLimiteQuedaAlimentador;
        private readonly ComboBox _comboLimiteQuedaTerminal;
        private readonly ComboBox _comboLimiteQuedaGlobal;
        private readonly BelravelConfiguracoesDimensionamentoPersistidas _configuracoesGeraisPersistidas;
        /// <summary>
        /// These flags are not readonly and start as false, the default for bool, until some code
        /// sets them.
        /// </summary>
        private bool _atualizandoQuedasAcumuladas;
        private bool _suspenderAtualizacaoMed;
        private bool _suspenderAtualizacaoCatalogos;
        private bool _atualizacaoCurvaProtecaoAgendada;
        private bool _calculosPendentes;
        private bool _calculosPendentesCompletos;
        private bool _executandoAtualizacaoCompleta;
        /// <summary>
        /// This is the only nullable field here, so code that uses it must allow for null.
        /// </summary>
        private Button? _botaoAtualizarCalculos;
        private readonly ComboBox _comboRegraDemanda;
        private readonly ComboBox _comboFabricanteDisjuntor;
        private readonly ComboBox _comboFabricanteIdr;
        private readonly ComboBox _comboFabricanteIdrPrincipal;
        private readonly ComboBox _comboFabricanteDps;
        private readonly TextBlock _textoNormaDemanda;
        /// <summary>
        /// This count is readonly, so it keeps the value assigned at construction, or zero if none
        /// is assigned.
        /// </summary>
        private readonly int _ignoradosSemAlimentador;
        private readonly ObservableCollection<BelravelDpsPainelItem> _configuracoesDps;
        private readonly ObservableCollection<BelravelFonteCurtoItem> _fontesCurto;
        private readonly ObservableCollection<BelravelAterramentoItem> _aterramento;
        private readonly DataGrid _gridAterramento;
        private readonly DataGrid _gridAterramentoAlimentadores;
        private readonly DataGrid _gridAterramentoCircuitos;
        /// <summary>
        /// Unlike most collections here, this field is not readonly, so the whole collection can be
        /// replaced with a new instance.
        /// </summary>
        private ObservableCollection<BelravelCurtoPainelItem> _curtosPaineis;
        private readonly DataGrid _gridCurtoPaineis;
        private ObservableCollection<BelravelCurtoCircuitoItem> _curtosAlimentadores;
        private readonly DataGrid _gridCurtoAlimentadores;
        private ObservableCollection<BelravelCurtoCircuitoItem> _curtosCircuitos;
        private readonly DataGrid _gridCurtoCircuitos;
        private ObservableCollection<BelravelSelectividadeItem> _seletividades;
        private readonly DataGrid _gridSeletividade;
        private readonly DataGrid _gridCascata;
        private readonly ObservableCollection<BelravelVisaoGeralPainelItem> _visaoGeralPaineis;
        private readonly ObservableCollection<BelravelVisaoGeralCircuitoItem> _visaoGeralCircuitos;
        private readonly DataGrid _gridVisaoGeralPaineis;
        private readonly DataGrid _gridVisaoGeralCircuitos;
        private readonly WrapPanel _cardsResumoVisaoGeral;
        private readonly WrapPanel _cardsPaineisVisaoGeral;
        /// <summary>
        /// Each call makes a new opaque brush, with alpha 255, from the red, green and blue bytes
        /// given.
        /// </summary>
        private static SolidColorBrush BelravelBrush(byte r, byte g, byte b)
        {
            var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, so it can be shared and used from other threads.
            // Setting its properties afterwards throws InvalidOperationException.
            b2.Freeze();
            return b2;
        }
    }
}
