/*
 * Holds one row of the conduit-occupation grid: measured geometry, cable area, occupation against
 * a limit, grouping factor and the suggested and chosen commercial diameters. Most properties are
 * plain setters filled once by whoever builds the row, and they raise no change event. Only
 * Selecionado and DiametroEscolhido notify, so those are the only values the grid refreshes after
 * an edit. The *Texto properties format the numbers for display and show a dash when a value is
 * missing or zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal sealed class BelravelEletrodutoOcupacaoItem : INotifyPropertyChanged
    {
        /// <summary>
        /// These three flags default to true, so a row counts as evaluable and applicable unless
        /// its builder clears them.
        /// </summary>
        public bool FcaAutomaticoDisponivel { get; set; } = true;

        public bool AvaliacaoOcupacaoAplicavel { get; set; } = true;

        public bool PermiteAplicarDiametro { get; set; } = true;

        /// <summary>
        /// Backing fields for the two properties that raise PropertyChanged.
        /// </summary>
        private bool _selecionado;
        private BelravelDiametroComercialItem _diametroEscolhido;

        public ElementId ElementId { get; set; }

        /// <summary>
        /// A long copy of the id for display; zero or negative makes IdTexto show "-".
        /// </summary>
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
                // Written as !(x > 0) so NaN also falls into the dash branch; a plain x <= 0 would
                // let NaN through.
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
                // Unlike IdTexto, this uses the current culture.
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
                // Returning on an unchanged value avoids redundant notifications, which could
                // otherwise re-trigger grid bindings.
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
                if (_diametroEscolhido == value)
                    return;

                _diametroEscolhido = value;
                // The two derived properties read DiametroEscolhido, so their names are raised
                // too, or bound cells would show stale text.
                OnPropertyChanged("DiametroEscolhido");
                OnPropertyChanged("DiametroEscolhidoTexto");
                OnPropertyChanged("DiametroEscolhidoNominalMm");
            }
        }

        /// <summary>
        /// Exposes the choice as a nominal number so a grid cell can bind to it; null clears the
        /// choice.
        /// </summary>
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

                // Matches within 0.01 mm, so 32.005 selects the listed 32 mm item, but 32.02 does
                // not.
                var match = DiametrosDisponiveis != null
                    ? DiametrosDisponiveis.FirstOrDefault(x => Math.Abs(x.DiametroNominalMm - value.Value) < 0.01)
                    : null;

                // With no list or no match, a new item is built whose internal diameter equals the
                // nominal. No inner-diameter data is known for it.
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
                if (ElementId64 <= 0)
                    return "-";

                return ElementId64.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string ComprimentoTexto
        {
            get
            {
                // NaN and non-positive lengths show "-".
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
                // Both the wiring data and the complete external diameters are needed; otherwise
                // OcupacaoPercentual is shown as "-" whatever its value.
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
