/*
 * Holds the sizing state of one electrical circuit as a WPF-bindable row. It mixes inputs read
 * from the Revit model and route analysis, the designer's choices (breaker, cross-section,
 * residual-current device, surge protector, demand factor) and derived results such as corrected
 * ampacity, voltage drop, a status text and a final verdict. Most results are computed on read
 * from the current fields, so each setter stores its value and raises PropertyChanged for the
 * dependent properties a grid shows. Feeders (TipoCircuito "Alimentador") take a separate path:
 * their current comes from downstream installed power times a demand factor, and their section and
 * parallel count come from a search over standard sizes. RecalcularPorDisjuntorAdotado is the
 * central step that refreshes the suggested and adopted section, the voltage drop and the status,
 * and many setters end by calling it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// PropertyChanged is raised by hand. Computed properties never notify on their own, so any
    /// setter that changes an input must also raise events for every derived name it affects. If a
    /// dependent name is left out, a bound view keeps showing a stale value until something else
    /// triggers it.
    /// </summary>
    internal sealed class CircuitoDimensionamentoItem : INotifyPropertyChanged
    {
        public ElementId CircuitoId { get; set; }
        public long CircuitoId64 { get; set; }
        public string Numero { get; set; }
        public string NumeroExibicao { get; set; }
        public string Nome { get; set; }
        public string Painel { get; set; }
        public string PainelDestino { get; set; } = string.Empty;
        public double PotenciaVA { get; set; }

        /// <summary>
        /// Both drop limits start at 4 %. Their getters also fall back to 4 % whenever the stored
        /// value is not positive, so a zeroed field still gives a usable limit.
        /// </summary>
        private double _limiteQuedaTrechoPercentual = 4.0;
        private double _limiteQuedaGlobalPercentual = 4.0;
        /// <summary>
        /// Stored as the default text for OrigemQuedaAcumulada. The getter returns the same default
        /// whenever the field is blank, so readers never see an empty origin.
        /// </summary>
        private string _origemQuedaAcumulada = "Trecho isolado";
        /// <summary>
        /// Upstream drop shown for information only. QuedaAcumuladaPercentual, below, is the value
        /// that the status and the verdict actually compare against the global limit.
        /// </summary>
        private double _quedaAnteriorPercentual;
        private double _quedaAcumuladaPercentual;

        // Estado/configuração do IDR são decisões do projetista.
        private bool _idrConfigurado;
        private bool _usaIdr;
        /// <summary>
        /// The code compares this mode case-insensitively against "Sem IDR", "Individual" and
        /// "Compartilhado". Only "Compartilhado" lets the user edit a group number; the other two
        /// modes force GrupoIdr back to 0.
        /// </summary>
        private string _modoIdr = "Sem IDR";
        private int _grupoIdr;
        private double _correnteIdrA;
        /// <summary>
        /// The 30 mA, type "A" and 2-pole defaults are restored by the setters whenever they
        /// receive a non-positive or blank value. The getters repeat the same fallback.
        /// </summary>
        private double _sensibilidadeIdrMa = 30.0;
        private string _tipoIdr = "A";
        private int _polosIdr = 2;
        /// <summary>
        /// A stored zero means "follow TensaoV"; the getter then returns the circuit voltage live.
        /// The setter behaves differently: given a non-positive value it stores the current
        /// TensaoV, which freezes that number from then on.
        /// </summary>
        private double _tensaoNominalIdrV;
        private string _origemIdr = "Dimensionamento";
        private string _statusIdr = "Pendente";

        // Dados oficiais do catálogo são cache informativo, não decisão do projetista.
        private string _fabricanteIdrCatalogoCircuito = string.Empty;
        private string _linhaIdrCatalogoCircuito = string.Empty;
        private string _modeloIdrCatalogoCircuito = string.Empty;
        private string _classeIdrCatalogoCircuito = string.Empty;
        private string _fonteIdrCatalogoCircuito = string.Empty;

        // DPS gravado no circuito. UsarDps decide projeto/omissão; O tipo e os
        // parâmetros representam o DPS adotado/sugerido — jamais o catálogo inteiro.
        private bool _usarDps;
        /// <summary>
        /// The DPS fields hold a single adopted or suggested device. Uc is in volts, and In and
        /// Imax are in kiloamperes, as the text properties below format them.
        /// </summary>
        private string _tipoDps = string.Empty;
        private double _dpsUcV;
        private double _dpsInKa;
        private double _dpsImaxKa;

        /// <summary>
        /// The equality guard keeps redundant writes from re-rendering the grid.
        /// IdrDimensionamentoTexto is raised because it returns "Configurar" until this flag
        /// becomes true.
        /// </summary>
        public bool IdrConfigurado
        {
            get => _idrConfigurado;
            set
            {
                if (_idrConfigurado == value) return;
                _idrConfigurado = value;
                OnPropertyChanged(nameof(IdrConfigurado));
                OnPropertyChanged(nameof(IdrDimensionamentoTexto));
            }
        }

        /// <summary>
        /// Turning the device off resets mode, group and current by writing the fields directly
        /// rather than through their setters, so their change events are raised here by hand.
        /// Turning it back on does not restore the earlier values; the user has to choose them
        /// again.
        /// </summary>
        public bool UsaIdr
        {
            get => _usaIdr;
            set
            {
                if (_usaIdr == value) return;
                _usaIdr = value;
                if (!_usaIdr)
                {
                    _modoIdr = "Sem IDR";
                    _grupoIdr = 0;
                    _correnteIdrA = 0;
                    OnPropertyChanged(nameof(ModoIdr));
                    OnPropertyChanged(nameof(GrupoIdr));
                    OnPropertyChanged(nameof(CorrenteIdrA));
                }
                OnPropertyChanged(nameof(UsaIdr));
                OnPropertyChanged(nameof(PodeEditarGrupoIdr));
                OnPropertyChanged(nameof(IdrDimensionamentoTexto));
            }
        }

        /// <summary>
        /// A blank value is normalized to "Sem IDR" and any other value is trimmed. The
        /// "Individual" and "Sem IDR" modes clear a stale group number. ModoIdr itself is only
        /// announced when the text changes ignoring case, but PodeEditarGrupoIdr and the summary
        /// are always refreshed. The setter does not consult UsaIdr.
        /// </summary>
        public string ModoIdr
        {
            get => _modoIdr ?? "Sem IDR";
            set
            {
                var modoNormalizado = string.IsNullOrWhiteSpace(value) ? "Sem IDR" : value.Trim();
                var modoAlterado = !string.Equals(_modoIdr, modoNormalizado, StringComparison.OrdinalIgnoreCase);
                _modoIdr = modoNormalizado;
                if (string.Equals(_modoIdr, "Individual", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(_modoIdr, "Sem IDR", StringComparison.OrdinalIgnoreCase))
                {
                    if (_grupoIdr != 0)
                    {
                        _grupoIdr = 0;
                        OnPropertyChanged(nameof(GrupoIdr));
                    }
                }
                if (modoAlterado)
                    OnPropertyChanged(nameof(ModoIdr));
                OnPropertyChanged(nameof(PodeEditarGrupoIdr));
                OnPropertyChanged(nameof(IdrDimensionamentoTexto));
            }
        }

        /// <summary>
        /// Drives whether the group cell is editable. Both conditions are needed, because a circuit
        /// in shared mode with the device switched off must not expose a group.
        /// </summary>
        public bool PodeEditarGrupoIdr => UsaIdr && string.Equals(ModoIdr, "Compartilhado", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Negative input is clamped to 0, and 0 means "no group chosen". IdrDimensionamentoTexto
        /// still displays at least "Grupo 1" for a non-individual mode.
        /// </summary>
        public int GrupoIdr
        {
            get => _grupoIdr;
            set
            {
                var grupo = Math.Max(0, value);
                if (_grupoIdr == grupo) return;
                _grupoIdr = grupo;
                OnPropertyChanged(nameof(GrupoIdr));
                OnPropertyChanged(nameof(IdrDimensionamentoTexto));
            }
        }

        /// <summary>
        /// Negative currents are clamped to 0. Changes smaller than 0.0001 A are treated as equal,
        /// so floating-point noise from the grid does not raise events.
        /// </summary>
        public double CorrenteIdrA
        {
            get => _correnteIdrA;
            set
            {
                var corrente = Math.Max(0, value);
                if (Math.Abs(_correnteIdrA - corrente) < 0.0001) return;
                _correnteIdrA = corrente;
                OnPropertyChanged(nameof(CorrenteIdrA));
                OnPropertyChanged(nameof(IdrDimensionamentoTexto));
            }
        }

        /// <summary>
        /// This setter has no equality guard, so every write raises both events even when the value
        /// does not change. Zero or a negative value becomes the 30 mA default.
        /// </summary>
        public double SensibilidadeIdrMa
        {
            get => _sensibilidadeIdrMa;
            set
            {
                _sensibilidadeIdrMa = value > 0 ? value : 30.0;
                OnPropertyChanged(nameof(SensibilidadeIdrMa));
                OnPropertyChanged(nameof(SensibilidadeIdrTexto));
            }
        }

        public string TipoIdr
        {
            get => string.IsNullOrWhiteSpace(_tipoIdr) ? "A" : _tipoIdr;
            set
            {
                _tipoIdr = string.IsNullOrWhiteSpace(value) ? "A" : value.Trim();
                OnPropertyChanged(nameof(TipoIdr));
            }
        }

        public int PolosIdr
        {
            // The getter repeats the non-positive check, so 2 poles are shown even if the field is
            // ever zero.
            get => _polosIdr <= 0 ? 2 : _polosIdr;
            set
            {
                _polosIdr = value > 0 ? value : 2;
                OnPropertyChanged(nameof(PolosIdr));
                OnPropertyChanged(nameof(PolosIdrTexto));
            }
        }

        public double TensaoNominalIdrV
        {
            // Example: the field is 0 and TensaoV is 220, so the getter reports 220 V. Calling the
            // setter with 0 while TensaoV is 127 stores 127 permanently.
            get => _tensaoNominalIdrV > 0.0001 ? _tensaoNominalIdrV : TensaoV;
            set
            {
                _tensaoNominalIdrV = value > 0 ? value : TensaoV;
                OnPropertyChanged(nameof(TensaoNominalIdrV));
                OnPropertyChanged(nameof(TensaoNominalIdrTexto));
            }
        }

        public string OrigemIdr
        {
            get => string.IsNullOrWhiteSpace(_origemIdr) ? "Dimensionamento" : _origemIdr;
            set
            {
                _origemIdr = string.IsNullOrWhiteSpace(value) ? "Dimensionamento" : value.Trim();
                OnPropertyChanged(nameof(OrigemIdr));
            }
        }

        public string StatusIdr
        {
            get => string.IsNullOrWhiteSpace(_statusIdr) ? "Pendente" : _statusIdr;
            set
            {
                _statusIdr = string.IsNullOrWhiteSpace(value) ? "Pendente" : value.Trim();
                OnPropertyChanged(nameof(StatusIdr));
            }
        }

        /// <summary>
        /// These catalog values are plain cache strings. Both get and set coalesce null to empty so
        /// the grid never binds to null. Nothing in this class derives a result from them.
        /// </summary>
        public string FabricanteIdrCatalogoCircuito
        {
            get => _fabricanteIdrCatalogoCircuito ?? string.Empty;
            set
            {
                _fabricanteIdrCatalogoCircuito = value ?? string.Empty;
                OnPropertyChanged(nameof(FabricanteIdrCatalogoCircuito));
            }
        }

        public string LinhaIdrCatalogoCircuito
        {
            get => _linhaIdrCatalogoCircuito ?? string.Empty;
            set
            {
                _linhaIdrCatalogoCircuito = value ?? string.Empty;
                OnPropertyChanged(nameof(LinhaIdrCatalogoCircuito));
            }
        }

        public string ModeloIdrCatalogoCircuito
        {
            get => _modeloIdrCatalogoCircuito ?? string.Empty;
            set
            {
                _modeloIdrCatalogoCircuito = value ?? string.Empty;
                OnPropertyChanged(nameof(ModeloIdrCatalogoCircuito));
            }
        }

        public string ClasseIdrCatalogoCircuito
        {
            get => _classeIdrCatalogoCircuito ?? string.Empty;
            set
            {
                _classeIdrCatalogoCircuito = value ?? string.Empty;
                OnPropertyChanged(nameof(ClasseIdrCatalogoCircuito));
            }
        }

        public string FonteIdrCatalogoCircuito
        {
            get => _fonteIdrCatalogoCircuito ?? string.Empty;
            set
            {
                _fonteIdrCatalogoCircuito = value ?? string.Empty;
                OnPropertyChanged(nameof(FonteIdrCatalogoCircuito));
            }
        }


        /// <summary>
        /// Only DpsStatusTexto is raised here. The Uc, In and Imax texts also read UsarDps and fall
        /// back to "—" when it is false.
        /// </summary>
        public bool UsarDps
        {
            get => _usarDps;
            set
            {
                if (_usarDps == value) return;
                _usarDps = value;
                OnPropertyChanged(nameof(UsarDps));
                OnPropertyChanged(nameof(DpsStatusTexto));
            }
        }

        public string TipoDps
        {
            get => _tipoDps ?? string.Empty;
            set
            {
                var tipo = value ?? string.Empty;
                // The comparison is ordinal and case-sensitive, unlike the mode comparisons of the
                // residual-current device, so a change in casing alone counts as a change.
                if (string.Equals(_tipoDps, tipo, StringComparison.Ordinal)) return;
                _tipoDps = tipo;
                OnPropertyChanged(nameof(TipoDps));
            }
        }

        public double DpsUcV
        {
            get => _dpsUcV;
            set
            {
                if (Math.Abs(_dpsUcV - value) < 0.0001) return;
                _dpsUcV = value;
                OnPropertyChanged(nameof(DpsUcV));
                OnPropertyChanged(nameof(DpsUcTexto));
            }
        }

        public double DpsInKa
        {
            get => _dpsInKa;
            set
            {
                if (Math.Abs(_dpsInKa - value) < 0.0001) return;
                _dpsInKa = value;
                OnPropertyChanged(nameof(DpsInKa));
                OnPropertyChanged(nameof(DpsInTexto));
            }
        }

        public double DpsImaxKa
        {
            get => _dpsImaxKa;
            set
            {
                if (Math.Abs(_dpsImaxKa - value) < 0.0001) return;
                _dpsImaxKa = value;
                OnPropertyChanged(nameof(DpsImaxKa));
                OnPropertyChanged(nameof(DpsImaxTexto));
            }
        }

        /// <summary>
        /// Each DPS text shows "—" when the device is not used or its value is about zero. Example:
        /// UsarDps true and DpsInKa 20 give "20 kA"; UsarDps false gives "—" whatever is stored.
        /// </summary>
        public string DpsStatusTexto => UsarDps ? "Sim" : "Não";
        public string DpsUcTexto => UsarDps && DpsUcV > 0.0001 ? DpsUcV.ToString("0.##", CultureInfo.CurrentCulture) + " V" : "—";
        public string DpsInTexto => UsarDps && DpsInKa > 0.0001 ? DpsInKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA" : "—";
        public string DpsImaxTexto => UsarDps && DpsImaxKa > 0.0001 ? DpsImaxKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA" : "—";

        /// <summary>
        /// The sensitivity text returns "X" rather than a dash when the device is unconfigured or
        /// unused, matching the "X" that IdrDimensionamentoTexto shows for a circuit without the
        /// device.
        /// </summary>
        public string SensibilidadeIdrTexto => IdrConfigurado && UsaIdr ? SensibilidadeIdrMa.ToString("0.##", CultureInfo.CurrentCulture) + " mA" : "X";
        public string PolosIdrTexto => IdrConfigurado && UsaIdr ? PolosIdr.ToString(CultureInfo.CurrentCulture) + "P" : "—";
        public string TensaoNominalIdrTexto => IdrConfigurado && UsaIdr && TensaoNominalIdrV > 0.0001 ? TensaoNominalIdrV.ToString("0", CultureInfo.CurrentCulture) + " V" : "—";
        /// <summary>
        /// The checks run in a fixed order. Feeders always show "—", then an unconfigured circuit
        /// shows "Configurar", and a circuit without the device shows "X". Any mode other than
        /// "Individual" falls into the group branch. Example: mode "Compartilhado", GrupoIdr 0 and
        /// 25 A give "Grupo 1 - 25 A"; with 0 A the current part becomes "—".
        /// </summary>
        public string IdrDimensionamentoTexto
        {
            get
            {
                if (EhAlimentadorDemanda) return "—";
                if (!IdrConfigurado) return "Configurar";
                if (!UsaIdr) return "X";

                var correnteTexto = CorrenteIdrA > 0.0001
                    ? CorrenteIdrA.ToString("0.##", CultureInfo.CurrentCulture) + " A"
                    : "—";

                if (string.Equals(ModoIdr, "Individual", StringComparison.OrdinalIgnoreCase))
                    return "Individual - " + correnteTexto;

                return "Grupo " + Math.Max(1, GrupoIdr).ToString(CultureInfo.CurrentCulture) + " - " + correnteTexto;
            }
        }

        /// <summary>
        /// Many getters and setters branch on this flag. TipoCircuito is a plain auto-property with
        /// no notification, so changing it after loading does not refresh any dependent value.
        /// </summary>
        public bool EhAlimentadorDemanda => string.Equals(TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase);

        private double _correnteInstaladaA;
        /// <summary>
        /// A stored 0 means "not captured yet", and the getter then falls back to the live
        /// CorrenteA. AplicarEstruturaDemanda captures the value before demand recalculation
        /// overwrites CorrenteA for feeders.
        /// </summary>
        public double CorrenteInstaladaA
        {
            get => _correnteInstaladaA > 0.0001 ? _correnteInstaladaA : CorrenteA;
            set
            {
                _correnteInstaladaA = Math.Max(0.0, value);
                OnPropertyChanged(nameof(CorrenteInstaladaA));
                OnPropertyChanged(nameof(CorrenteInstaladaTexto));
            }
        }

        private double _potenciaInstaladaJusanteVA;
        /// <summary>
        /// This setter is private and is assigned only by AplicarEstruturaDemanda. Negative power
        /// is clamped to 0.
        /// </summary>
        public double PotenciaInstaladaJusanteVA
        {
            get => _potenciaInstaladaJusanteVA;
            private set
            {
                _potenciaInstaladaJusanteVA = Math.Max(0.0, value);
                OnPropertyChanged(nameof(PotenciaInstaladaJusanteVA));
                OnPropertyChanged(nameof(PotenciaInstaladaJusanteTexto));
            }
        }

        /// <summary>
        /// Non-feeders always read 1.0. For feeders the setter clamps the input to [0, 1], so
        /// typing 1.2 stores 1.0. Any accepted change marks the demand as manual and replaces the
        /// origin and rule texts, then runs RecalcularDemandaAlimentador so current, breaker and
        /// section follow the new factor.
        /// </summary>
        public double FatorDemandaAdotado
        {
            get => EhAlimentadorDemanda ? _fatorDemandaAdotado : 1.0;
            set
            {
                var fator = EhAlimentadorDemanda ? Math.Max(0.0, Math.Min(1.0, value)) : 1.0;
                // The comparison is against the stored field. Re-entering the factor that is
                // already adopted returns here and does not switch the demand to manual.
                if (Math.Abs(_fatorDemandaAdotado - fator) < 0.0001) return;
                _fatorDemandaAdotado = fator;
                _demandaManual = EhAlimentadorDemanda;
                if (EhAlimentadorDemanda)
                {
                    _origemDemanda = "Manual pelo projetista";
                    _regraDemandaSelecionada = "Manual pelo projetista";
                    OnPropertyChanged(nameof(RegraDemandaSelecionada));
                    OnPropertyChanged(nameof(OrigemDemanda));
                    OnPropertyChanged(nameof(OrigemDemandaTexto));
                    OnPropertyChanged(nameof(ResultadoDimensionamento));
                    OnPropertyChanged(nameof(DiagnosticoDimensionamento));
                }
                OnPropertyChanged(nameof(FatorDemandaAdotado));
                OnPropertyChanged(nameof(FatorDemandaAdotadoTexto));
                OnPropertyChanged(nameof(FatorDemandaEdicaoTexto));
                RecalcularDemandaAlimentador();
            }
        }

        private double _potenciaDemandadaAdotadaVA;
        /// <summary>
        /// Feeders report installed power times the factor, computed in
        /// RecalcularDemandaAlimentador. Other circuits simply mirror their own PotenciaVA.
        /// </summary>
        public double PotenciaDemandadaAdotadaVA
        {
            get => EhAlimentadorDemanda ? _potenciaDemandadaAdotadaVA : PotenciaVA;
            private set
            {
                _potenciaDemandadaAdotadaVA = Math.Max(0.0, value);
                OnPropertyChanged(nameof(PotenciaDemandadaAdotadaVA));
                OnPropertyChanged(nameof(PotenciaDemandadaTexto));
            }
        }

        private double _potenciaDemandadaSugeridaVA;
        /// <summary>
        /// The suggested values are zeroed for non-feeders, and OrigemDemanda shows "—" for them,
        /// so the demand columns stay blank outside feeders.
        /// </summary>
        public double PotenciaDemandadaSugeridaVA => EhAlimentadorDemanda ? _potenciaDemandadaSugeridaVA : 0.0;
        public double FatorDemandaSugerido => EhAlimentadorDemanda ? _fatorDemandaSugerido : 0.0;
        public string OrigemDemanda => EhAlimentadorDemanda ? (_origemDemanda ?? "Demanda não definida") : "—";

        private bool _demandaManual;
        public bool DemandaManual => _demandaManual;

        /// <summary>
        /// Non-feeders always count as defined. A feeder needs both a positive installed power and
        /// a positive demanded power; otherwise RecalcularPorDisjuntorAdotado sets the status
        /// "Validar demanda".
        /// </summary>
        public bool DemandaDefinida => !EhAlimentadorDemanda ||
                                       (PotenciaInstaladaJusanteVA > 0.0001 && PotenciaDemandadaAdotadaVA > 0.0001);

        public double TensaoV { get; set; }
        public int Polos { get; set; }
        public string Fases { get; set; }
        public double CorrenteA { get; set; }
        public double DisjuntorSugeridoA { get; set; }
        public string TipoCircuito { get; set; }
        public string Uso { get; set; }
        public string DescricaoCargaQdc { get; set; }
        /// <summary>
        /// Computed on every read by a static service from DescricaoCargaQdc and Uso. Nothing
        /// caches it, and no event is raised when either input changes.
        /// </summary>
        public string CategoriaDemandaIdentificada => BelravelDemandaEnergisaMsService.ObterCategoriaPublica(DescricaoCargaQdc, Uso);
        public string Justificativa { get; set; }
        public string Status { get; set; }
        public double SecaoMinimaUsoMm2 { get; set; }
        public double ComprimentoRevitM { get; set; }
        public double ComprimentoBelravelM { get; set; }
        public double RotaCriticaBelravelM { get; set; }
        public int TrechosBelravel { get; set; }
        public int TerminaisRotaBelravel { get; set; }
        public bool RotaCriticaBelravelValida { get; set; }
        public string OrigemComprimento { get; set; }
        public string DiagnosticoRotaBelravel { get; set; }
        public bool IluminacaoSimplesValida { get; set; }
        public double LacoIluminacaoSimplesM { get; set; }
        public string DiagnosticoIluminacao { get; set; }
        public string ReferenciaCriticaIluminacao { get; set; }
        private BelravelTipoCaboProjetoItem _tipoCaboAdotado;
        /// <summary>
        /// The options offered for TipoCaboAdotado. The collection is created empty, so the list
        /// binding never sees null unless a caller replaces it.
        /// </summary>
        public ObservableCollection<BelravelTipoCaboProjetoItem> TiposCaboDisponiveis { get; set; } = new ObservableCollection<BelravelTipoCaboProjetoItem>();

        /// <summary>
        /// The cable type determines the installation method, the loaded conductors, the
        /// temperature factor and the tabled ampacity, so the whole thermal chain is announced.
        /// Reference equality is used, so an equal but distinct instance still counts as a change.
        /// The setter does not call RecalcularPorDisjuntorAdotado, so the adopted section is not
        /// re-suggested here.
        /// </summary>
        public BelravelTipoCaboProjetoItem TipoCaboAdotado
        {
            get => _tipoCaboAdotado;
            set
            {
                if (ReferenceEquals(_tipoCaboAdotado, value)) return;
                _tipoCaboAdotado = value;
                OnPropertyChanged(nameof(TipoCaboAdotado));
                OnPropertyChanged(nameof(TipoCaboTexto));
                OnPropertyChanged(nameof(TipoCaboFonteTexto));
                OnPropertyChanged(nameof(MetodoInstalacao));
                OnPropertyChanged(nameof(DescricaoMetodoInstalacao));
                OnPropertyChanged(nameof(CondutoresCarregados));
                OnPropertyChanged(nameof(CondutoresCarregadosTexto));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTemperatura));
                OnPropertyChanged(nameof(FatorCorrecaoTemperaturaTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTotal));
                OnPropertyChanged(nameof(FatorCorrecaoTotalTexto));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(CriterioGovernanteTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
                OnPropertyChanged(nameof(ResultadoTermico));
                OnPropertyChanged(nameof(DiagnosticoTermico));
                OnPropertyChanged(nameof(TemperaturaCondutorEstimadaC));
                OnPropertyChanged(nameof(TemperaturaCondutorEstimadaTexto));
                OnPropertyChanged(nameof(CapacidadeTabeladaA));
                OnPropertyChanged(nameof(CapacidadeTabeladaTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
                OnPropertyChanged(nameof(ResultadoTermico));
                OnPropertyChanged(nameof(DiagnosticoTermico));
                // The parallel count is refreshed before the drop is recomputed, because for
                // feeders the drop divides by the number of parallel conductors.
                AtualizarParalelismoAutomatico();
                RecalcularQuedaTensao();
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }

        public string TipoCaboTexto => TipoCaboAdotado?.Nome ?? "Não definido";
        public string TipoCaboFonteTexto => TipoCaboAdotado?.Fonte ?? "-";
        /// <summary>
        /// Ambient temperature feeds the correction factor for non-underground methods. It also
        /// feeds the estimated conductor temperature, which scales copper resistance, so the
        /// voltage drop is recomputed here as well.
        /// </summary>
        public double TemperaturaAmbienteC
        {
            get => _temperaturaAmbienteC;
            set
            {
                if (Math.Abs(_temperaturaAmbienteC - value) < 0.0001) return;
                _temperaturaAmbienteC = value;
                OnPropertyChanged(nameof(TemperaturaAmbienteC));
                OnPropertyChanged(nameof(TemperaturaAmbienteTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTemperatura));
                OnPropertyChanged(nameof(FatorCorrecaoTemperaturaTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTotal));
                OnPropertyChanged(nameof(FatorCorrecaoTotalTexto));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
                OnPropertyChanged(nameof(TemperaturaCondutorEstimadaC));
                OnPropertyChanged(nameof(TemperaturaCondutorEstimadaTexto));
                RecalcularQuedaTensao();
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }

        public string TemperaturaAmbienteTexto => TemperaturaAmbienteC.ToString("0", CultureInfo.CurrentCulture) + " °C";

        /// <summary>
        /// Soil temperature only matters when MetodoSubterraneo is true. The conductor temperature
        /// estimate still uses ambient temperature, so no drop recalculation happens here.
        /// </summary>
        public double TemperaturaSoloC
        {
            get => _temperaturaSoloC;
            set
            {
                if (Math.Abs(_temperaturaSoloC - value) < 0.0001) return;
                _temperaturaSoloC = value;
                OnPropertyChanged(nameof(TemperaturaSoloC));
                OnPropertyChanged(nameof(TemperaturaSoloTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTemperatura));
                OnPropertyChanged(nameof(FatorCorrecaoTemperaturaTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTotal));
                OnPropertyChanged(nameof(FatorCorrecaoTotalTexto));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
                OnPropertyChanged(nameof(ResultadoTermico));
                OnPropertyChanged(nameof(DiagnosticoTermico));
            }
        }

        public string TemperaturaSoloTexto => TemperaturaSoloC.ToString("0", CultureInfo.CurrentCulture) + " °C";

        /// <summary>
        /// Soil resistivity changes only FatorCorrecaoResistividadeSolo, which stays at 1.0 unless
        /// the method is exactly "D".
        /// </summary>
        public double ResistividadeTermicaSolo
        {
            get => _resistividadeTermicaSolo;
            set
            {
                if (Math.Abs(_resistividadeTermicaSolo - value) < 0.0001) return;
                _resistividadeTermicaSolo = value;
                OnPropertyChanged(nameof(ResistividadeTermicaSolo));
                OnPropertyChanged(nameof(ResistividadeTermicaSoloTexto));
                OnPropertyChanged(nameof(FatorCorrecaoResistividadeSolo));
                OnPropertyChanged(nameof(FatorCorrecaoResistividadeSoloTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTotal));
                OnPropertyChanged(nameof(FatorCorrecaoTotalTexto));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
            }
        }

        public string ResistividadeTermicaSoloTexto => ResistividadeTermicaSolo.ToString("0.##", CultureInfo.CurrentCulture) + " K·m/W";
        public bool MetodoSubterraneo => string.Equals(MetodoInstalacao, "D", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The underground case selects soil temperature and the resistivity factor; every other
        /// method uses ambient temperature and a resistivity factor of 1.0. The service receives
        /// the cable type and the underground flag so it can pick the matching table.
        /// </summary>
        public double FatorCorrecaoResistividadeSolo => MetodoSubterraneo ? BelravelFatorCorrecaoSoloService.Calcular(ResistividadeTermicaSolo) : 1.0;
        public string FatorCorrecaoResistividadeSoloTexto => MetodoSubterraneo ? FatorCorrecaoResistividadeSolo.ToString("0.00", CultureInfo.CurrentCulture) : "1,00";
        public double FatorCorrecaoTemperatura => BelravelFatorCorrecaoTemperaturaService.Calcular(
            TipoCaboAdotado,
            MetodoSubterraneo ? TemperaturaSoloC : TemperaturaAmbienteC,
            MetodoSubterraneo);
        /// <summary>
        /// A non-positive factor from the service is shown as "—" rather than "0,00".
        /// </summary>
        public string FatorCorrecaoTemperaturaTexto => FatorCorrecaoTemperatura > 0.0
            ? FatorCorrecaoTemperatura.ToString("0.00", CultureInfo.CurrentCulture)
            : "—";

        /// <summary>
        /// Values at or below 0.0001 are replaced by 1.0, meaning no derating. Example: 0 becomes
        /// 1.0 and 0.7 is kept. Feeders then refresh their parallel count, because the total factor
        /// changes the ampacity per conductor.
        /// </summary>
        public double FatorCorrecaoAgrupamento
        {
            get => _fatorCorrecaoAgrupamento;
            set
            {
                var fator = value > 0.0001 ? value : 1.0;
                if (Math.Abs(_fatorCorrecaoAgrupamento - fator) < 0.0001) return;
                _fatorCorrecaoAgrupamento = fator;
                OnPropertyChanged(nameof(FatorCorrecaoAgrupamento));
                OnPropertyChanged(nameof(FatorCorrecaoAgrupamentoTexto));
                OnPropertyChanged(nameof(FatorCorrecaoTotal));
                OnPropertyChanged(nameof(FatorCorrecaoTotalTexto));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(CriterioGovernanteTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
                OnPropertyChanged(nameof(ResultadoTermico));
                OnPropertyChanged(nameof(DiagnosticoTermico));
                AtualizarParalelismoAutomatico();
            }
        }

        private bool _fcaDeterminado;
        /// <summary>
        /// This is the gate for every thermal result. While it is false, FatorCorrecaoTotal, the
        /// required ampacity and the thermal section are all 0, ResultadoTermico reads "PENDENTE"
        /// and the verdict stays at "ATENÇÃO".
        /// </summary>
        public bool FcaDeterminado
        {
            get => _fcaDeterminado;
            set
            {
                if (_fcaDeterminado == value) return;
                _fcaDeterminado = value;
                OnPropertyChanged(nameof(FcaDeterminado));
                OnPropertyChanged(nameof(FatorCorrecaoAgrupamentoTexto));
                OnPropertyChanged(nameof(QuantidadeCircuitosAgrupadosTexto));
                OnPropertyChanged(nameof(OrigemFcaTexto));
                AtualizarParalelismoAutomatico();
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }

        public string FatorCorrecaoAgrupamentoTexto => FcaDeterminado
            ? FatorCorrecaoAgrupamento.ToString("0.00", CultureInfo.CurrentCulture)
            : "—";
        public string OrigemFcaTexto => FcaDeterminado ? "Calculado pela rota BELRAVEL" : "Não determinado";

        /// <summary>
        /// Clamped to at least 1. The value is only displayed, and only once FcaDeterminado is
        /// true; the grouping factor itself is set separately.
        /// </summary>
        private int _quantidadeCircuitosAgrupados = 1;
        public int QuantidadeCircuitosAgrupados
        {
            get => _quantidadeCircuitosAgrupados;
            set
            {
                var quantidade = Math.Max(1, value);
                if (_quantidadeCircuitosAgrupados == quantidade) return;
                _quantidadeCircuitosAgrupados = quantidade;
                OnPropertyChanged(nameof(QuantidadeCircuitosAgrupados));
                OnPropertyChanged(nameof(QuantidadeCircuitosAgrupadosTexto));
            }
        }

        public string QuantidadeCircuitosAgrupadosTexto => FcaDeterminado
            ? QuantidadeCircuitosAgrupados.ToString(CultureInfo.CurrentCulture)
            : "—";

        /// <summary>
        /// Product of the three factors. Example: temperature 0.87, grouping 0.80 and soil 1.00
        /// give 0.696. It stays 0 until FcaDeterminado so that no check can pass on an unverified
        /// factor.
        /// </summary>
        public double FatorCorrecaoTotal => FcaDeterminado
            ? FatorCorrecaoTemperatura * FatorCorrecaoAgrupamento * FatorCorrecaoResistividadeSolo
            : 0.0;
        public string FatorCorrecaoTotalTexto => FcaDeterminado ? FatorCorrecaoTotal.ToString("0.000", CultureInfo.CurrentCulture) : "—";
        /// <summary>
        /// The reference current is the suggested breaker, or the load current when there is none.
        /// It is divided by the total factor and, for feeders, by the parallel count that the
        /// combination search suggests, not by the adopted count. Example: 32 A, factor 0.8 and one
        /// conductor require 40 A of tabled ampacity.
        /// </summary>
        public double CorrenteTabeladaMinimaRequeridaA
        {
            get
            {
                if (!FcaDeterminado) return 0.0;
                var fatorTotal = FatorCorrecaoTotal;
                var correnteReferencia = DisjuntorSugeridoA > 0.0001 ? DisjuntorSugeridoA : CorrenteA;
                if (correnteReferencia <= 0.0001 || fatorTotal <= 0.0001) return 0;

                var paralelos = 1;
                if (EhAlimentadorDemanda)
                    CalcularCombinacaoSugeridaAlimentador(out paralelos, out _, out _, out _);

                return correnteReferencia / (fatorTotal * Math.Max(1, paralelos));
            }
        }
        public string CorrenteTabeladaMinimaRequeridaTexto => CorrenteTabeladaMinimaRequeridaA > 0.0001
            ? CorrenteTabeladaMinimaRequeridaA.ToString("0.00", CultureInfo.CurrentCulture) + " A"
            : "—";
        /// <summary>
        /// Feeders take the thermal section from the combined search. Other circuits ask the
        /// service for the smallest section whose tabled ampacity, for this method and conductor
        /// count, reaches CorrenteTabeladaMinimaRequeridaA.
        /// </summary>
        public double SecaoTermicaSugeridaMm2
        {
            get
            {
                if (!FcaDeterminado) return 0.0;
                if (EhAlimentadorDemanda)
                {
                    CalcularCombinacaoSugeridaAlimentador(out _, out var secaoTermica, out _, out _);
                    return secaoTermica;
                }

                return BelravelCapacidadeConducaoService.ObterMenorSecaoQueAtende(
                    MetodoInstalacao,
                    CondutoresCarregados,
                    CorrenteTabeladaMinimaRequeridaA,
                    TipoCaboAdotado);
            }
        }
        public string SecaoTermicaSugeridaTexto => SecaoTermicaSugeridaMm2 > 0.0001
            ? SecaoTermicaSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
            : "—";

        /// <summary>
        /// For non-feeders the section is scaled on the assumption that drop falls in inverse
        /// proportion to section. Example: 2.5 mm² gives 6 % against a 4 % limit, so 2.5 × 6 / 4 =
        /// 3.75, which rounds up to 4 mm². When the drop is already within the limit, the scaled
        /// section comes out smaller (2 % gives 1.25, then 1.5). SecaoFinalSugeridaMm2 takes the
        /// maximum, so that smaller value never governs.
        /// </summary>
        public double SecaoQuedaSugeridaMm2
        {
            get
            {
                if (EhAlimentadorDemanda)
                {
                    CalcularCombinacaoSugeridaAlimentador(out _, out var secaoTermica, out var secaoQueda, out _);
                    return secaoQueda;
                }

                var secaoRequerida = Math.Max(SecaoSugeridaMm2, SecaoTermicaSugeridaMm2);
                // A zero required section, or a zero drop (no valid loop, no current or no
                // voltage), returns 0, which the text shows as "—".
                if (secaoRequerida <= 0.0001) return 0.0;

                var quedaAtual = CalcularQuedaPercentualParaSecao(secaoRequerida);
                if (quedaAtual <= 0.0001) return 0.0;

                // The 0.1 floor only guards the division; the setter already keeps the limit
                // between 0.1 and 10.
                var secaoCalculadaQueda = secaoRequerida * quedaAtual / Math.Max(0.1, LimiteQuedaTrechoPercentual);
                return ProximaSecaoPadronizada(secaoCalculadaQueda);
            }
        }

        public string SecaoQuedaSugeridaTexto => SecaoQuedaSugeridaMm2 > 0.0001
            ? SecaoQuedaSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
            : "—";

        /// <summary>
        /// For non-feeders the final section is the largest of the base, thermal and drop sections.
        /// Example: 2.5, 4 and 6 give 6 mm². Feeders return the final section of the combined
        /// search.
        /// </summary>
        public double SecaoFinalSugeridaMm2
        {
            get
            {
                if (EhAlimentadorDemanda)
                {
                    CalcularCombinacaoSugeridaAlimentador(out _, out _, out _, out var secaoFinal);
                    return secaoFinal;
                }
                return Math.Max(SecaoSugeridaMm2, Math.Max(SecaoTermicaSugeridaMm2, SecaoQuedaSugeridaMm2));
            }
        }

        public string SecaoFinalSugeridaTexto => SecaoFinalSugeridaMm2 > 0.0001
            ? SecaoFinalSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
            : "—";

        /// <summary>
        /// Drop governs only if it reaches the final section and is strictly larger than both other
        /// criteria. Thermal governs under the same rule against the base, so ties fall to the
        /// lower-priority label. Example: base 2.5, thermal 4 and drop 4 give "Capacidade térmica".
        /// </summary>
        public string CriterioGovernanteTexto
        {
            get
            {
                var secaoFinal = SecaoFinalSugeridaMm2;
                if (secaoFinal <= 0.0001) return "Não determinado";

                if (SecaoQuedaSugeridaMm2 >= (secaoFinal - 0.0001) &&
                    SecaoQuedaSugeridaMm2 > Math.Max(SecaoSugeridaMm2, SecaoTermicaSugeridaMm2) + 0.0001)
                    return "Queda de tensão";

                if (SecaoTermicaSugeridaMm2 >= (secaoFinal - 0.0001) &&
                    SecaoTermicaSugeridaMm2 > SecaoSugeridaMm2 + 0.0001)
                    return "Capacidade térmica";

                return "Seção mínima/critério inicial";
            }
        }

        /// <summary>
        /// Returns the first standard size at or above the value, with a 0.0001 tolerance so that
        /// 2.4999 still maps to 2.5. Above 240 mm² it returns 0.0, which callers show as "—" or
        /// treat as no suggestion.
        /// </summary>
        private static double ProximaSecaoPadronizada(double secaoCalculada)
        {
            var secoesPadronizadas = new[] { 1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 120.0, 150.0, 185.0, 240.0 };
            foreach (var secao in secoesPadronizadas)
            {
                if (secao + 0.0001 >= secaoCalculada)
                    return secao;
            }
            return 0.0;
        }

        /// <summary>
        /// The feeder list starts at 2.5 mm² and has no 1.5, so no feeder candidate is ever smaller
        /// than 2.5.
        /// </summary>
        private static readonly double[] SecoesPadronizadasAlimentadorMm2 = new[]
        {
            2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 120.0, 150.0, 185.0, 240.0
        };

        /// <summary>
        /// Tries 1 to 8 parallel conductors per phase. For each count it looks for the smallest
        /// standard section at or above the base whose corrected ampacity times the count covers
        /// the reference current, and the smallest whose drop with that count stays within the
        /// trecho limit. The first count where both searches succeed wins. Several getters call
        /// this, so each read reruns the search and the service lookups.
        /// </summary>
        private void CalcularCombinacaoSugeridaAlimentador(
            out int paralelos,
            out double secaoTermicaMm2,
            out double secaoQuedaMm2,
            out double secaoFinalMm2)
        {
            paralelos = 1;
            secaoTermicaMm2 = 0.0;
            secaoQuedaMm2 = 0.0;
            secaoFinalMm2 = 0.0;

            if (!EhAlimentadorDemanda) return;

            // The reference current is chosen in order: suggested breaker, adopted breaker, load
            // current. This differs from CorrenteTabeladaMinimaRequeridaA, which skips the adopted
            // breaker.
            var correnteReferencia = DisjuntorSugeridoA > 0.0001
                ? DisjuntorSugeridoA
                : DisjuntorAdotadoA > 0.0001 ? DisjuntorAdotadoA : CorrenteA;
            var secaoBase = Math.Max(2.5, SecaoMinimaUsoMm2);
            // With no current at all, only the base section is reported: the larger of 2.5 mm² and
            // the minimum for the use, with one conductor and no thermal or drop section.
            if (correnteReferencia <= 0.0001)
            {
                secaoFinalMm2 = secaoBase;
                return;
            }

            var fatorTotal = FatorCorrecaoTotal;
            // The thermal search runs only when the grouping factor is known, the total factor is
            // positive, a cable type is adopted and the method is not the "Não definido" value.
            // Otherwise the base section stands in for the thermal criterion.
            var termicaHabilitada = FcaDeterminado && fatorTotal > 0.0001 &&
                                    TipoCaboAdotado != null &&
                                    !string.Equals(MetodoInstalacao, "Não definido", StringComparison.OrdinalIgnoreCase);
            // The drop search needs a voltage and a positive one-way route; without them the drop
            // criterion is skipped, not failed.
            var quedaHabilitada = TensaoV > 0.0001 && RotaUmSentidoM > 0.0001;

            for (var candidato = 1; candidato <= 8; candidato++)
            {
                var termica = 0.0;
                if (termicaHabilitada)
                {
                    foreach (var candidatoSecao in SecoesPadronizadasAlimentadorMm2)
                    {
                        if (candidatoSecao + 0.0001 < secaoBase) continue;

                        var capacidadeUnitaria = BelravelCapacidadeConducaoService.ObterCapacidadeA(
                            MetodoInstalacao,
                            CondutoresCarregados,
                            candidatoSecao,
                            TipoCaboAdotado);
                        // Example: a candidate that the service rates at 200 A, with factor 0.8
                        // and 2 conductors, gives 320 A and therefore covers a 300 A breaker. A
                        // zero unit rating never qualifies, even when multiplied.
                        var capacidadeTotal = capacidadeUnitaria * fatorTotal * candidato;

                        if (capacidadeUnitaria > 0.0001 && capacidadeTotal + 0.0001 >= correnteReferencia)
                        {
                            termica = candidatoSecao;
                            break;
                        }
                    }

                    // If no size up to 240 mm² carries the current with this count, the loop moves
                    // on to the next, larger parallel count.
                    if (termica <= 0.0001) continue;
                }
                else
                {
                    termica = secaoBase;
                }

                var queda = 0.0;
                if (quedaHabilitada)
                {
                    foreach (var candidatoSecao in SecoesPadronizadasAlimentadorMm2)
                    {
                        if (candidatoSecao + 0.0001 < secaoBase) continue;

                        // The drop is evaluated with the candidate count. The voltage-drop helper
                        // multiplies the section by that count, so more conductors lower the drop.
                        var percentual = CalcularQuedaPercentualParaSecaoEParalelos(candidatoSecao, candidato);
                        if (percentual <= LimiteQuedaTrechoPercentual + 0.0001)
                        {
                            queda = candidatoSecao;
                            break;
                        }
                    }

                    // If no size meets the drop limit with this count, the loop moves on as well,
                    // even though the thermal search succeeded.
                    if (queda <= 0.0001) continue;
                }

                var secaoFinal = Math.Max(secaoBase, Math.Max(termica, queda));
                paralelos = candidato;
                // A disabled criterion is reported as 0 so its text shows "—". The final section
                // still honors the base.
                secaoTermicaMm2 = termicaHabilitada ? termica : 0.0;
                secaoQuedaMm2 = quedaHabilitada ? queda : 0.0;
                secaoFinalMm2 = secaoFinal;
                return;
            }

            // When no combination works up to 8 × 240 mm², the largest combination is returned as
            // the answer instead of zeros.
            paralelos = 8;
            secaoTermicaMm2 = 240.0;
            secaoQuedaMm2 = quedaHabilitada ? 240.0 : 0.0;
            secaoFinalMm2 = 240.0;
        }

        /// <summary>
        /// The method and its description come from the cable type through the service. Other
        /// checks compare the result with "Não definido" and "D" to detect a missing method and the
        /// underground case.
        /// </summary>
        public string MetodoInstalacao => BelravelCapacidadeConducaoService.ObterMetodoDoTipoCabo(TipoCaboAdotado);
        public string DescricaoMetodoInstalacao => BelravelCapacidadeConducaoService.ObterDescricaoMetodo(MetodoInstalacao);
        public int CondutoresCarregados
        {
            // The loaded-conductor count depends on both the cable type and Polos, so it changes
            // when either input changes.
            get => BelravelCapacidadeConducaoService.ObterCondutoresCarregadosDoTipoCabo(TipoCaboAdotado, Polos);
        }
        public string CondutoresCarregadosTexto => CondutoresCarregados.ToString(CultureInfo.CurrentCulture);

        private int _condutoresParalelosPorFase = 1;
        /// <summary>
        /// Non-feeders always read and store 1. Feeders are clamped to 1..8. A write made outside
        /// an automatic update marks the count as manual, and no member here resets that flag, so
        /// AtualizarParalelismoAutomatico stops adjusting the count after the first user edit.
        /// </summary>
        public int CondutoresParalelosPorFase
        {
            get => EhAlimentadorDemanda ? Math.Max(1, _condutoresParalelosPorFase) : 1;
            set
            {
                var paralelos = EhAlimentadorDemanda ? Math.Max(1, Math.Min(8, value)) : 1;
                if (_condutoresParalelosPorFase == paralelos) return;
                if (!_atualizacaoAutomaticaParalelismo)
                    _paralelismoAlteradoManualmente = true;
                _condutoresParalelosPorFase = paralelos;
                OnPropertyChanged(nameof(CondutoresParalelosPorFase));
                OnPropertyChanged(nameof(CondutoresParalelosTexto));
                OnPropertyChanged(nameof(CondutoresParalelosSugeridosPorFase));
                OnPropertyChanged(nameof(CondutoresParalelosSugeridosTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
                OnPropertyChanged(nameof(ResultadoTermico));
                OnPropertyChanged(nameof(DiagnosticoTermico));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                RecalcularQuedaTensao();
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }
        public string CondutoresParalelosTexto => EhAlimentadorDemanda ? CondutoresParalelosPorFase.ToString(CultureInfo.CurrentCulture) : "1";
        /// <summary>
        /// Suggested count taken from the combined search and clamped to 1..8. Non-feeders always
        /// get 1.
        /// </summary>
        public int CondutoresParalelosSugeridosPorFase
        {
            get
            {
                if (!EhAlimentadorDemanda) return 1;
                CalcularCombinacaoSugeridaAlimentador(out var paralelos, out _, out _, out _);
                return Math.Max(1, Math.Min(8, paralelos));
            }
        }
        public string CondutoresParalelosSugeridosTexto => CondutoresParalelosSugeridosPorFase.ToString(CultureInfo.CurrentCulture);

        private bool _paralelismoAlteradoManualmente;
        private bool _atualizacaoAutomaticaParalelismo;
        public bool ParalelismoManual => EhAlimentadorDemanda && _paralelismoAlteradoManualmente;

        /// <summary>
        /// Skipped for non-feeders and after a manual edit. The method starts from the suggested
        /// count; if a section is already adopted and thermal data exist, it recomputes how many
        /// conductors of that adopted section the breaker needs. The 1e-7 keeps exact multiples
        /// exact. Example: a 250 A breaker with 120 A × 0.87 = 104.4 A per conductor gives 2.39,
        /// which rounds up to 3. A ratio of 2.0000000001 gives 2.
        /// </summary>
        public void AtualizarParalelismoAutomatico()
        {
            if (!EhAlimentadorDemanda || _paralelismoAlteradoManualmente) return;

            var paralelos = CondutoresParalelosSugeridosPorFase;
            if (SecaoAdotadaMm2 > 0.0001 &&
                FcaDeterminado &&
                FatorCorrecaoTotal > 0.0001 &&
                TipoCaboAdotado != null)
            {
                var capacidadeUnitaria = BelravelCapacidadeConducaoService.ObterCapacidadeA(
                    MetodoInstalacao,
                    CondutoresCarregados,
                    SecaoAdotadaMm2,
                    TipoCaboAdotado);
                var capacidadeTotal = capacidadeUnitaria * FatorCorrecaoTotal;
                // Only breaker currents are used here, with no fallback to the load current.
                // Without a breaker the suggested count from the search is kept.
                var correnteReferencia = DisjuntorSugeridoA > 0.0001 ? DisjuntorSugeridoA : DisjuntorAdotadoA;
                if (capacidadeTotal > 0.0001 && correnteReferencia > 0.0001)
                {
                    paralelos = Math.Max(1, Math.Min(8,
                        (int)Math.Ceiling((correnteReferencia / capacidadeTotal) - 1e-7)));
                }
            }

            // An unchanged count returns before any event, avoiding a cascade of notifications and
            // a drop recalculation.
            if (_condutoresParalelosPorFase == paralelos) return;

            _atualizacaoAutomaticaParalelismo = true;
            try
            {
                _condutoresParalelosPorFase = Math.Max(1, Math.Min(8, paralelos));
            }
            finally
            {
                _atualizacaoAutomaticaParalelismo = false;
            }

            // The field was written directly, so every dependent ampacity, section and drop value
            // is announced here. The drop is then recomputed with the new count.
            OnPropertyChanged(nameof(CondutoresParalelosPorFase));
            OnPropertyChanged(nameof(CondutoresParalelosTexto));
            OnPropertyChanged(nameof(CondutoresParalelosSugeridosPorFase));
            OnPropertyChanged(nameof(CondutoresParalelosSugeridosTexto));
            OnPropertyChanged(nameof(CapacidadeCorrigidaA));
            OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
            OnPropertyChanged(nameof(ResultadoTermico));
            OnPropertyChanged(nameof(DiagnosticoTermico));
            OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
            OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
            OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
            OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
            OnPropertyChanged(nameof(SecaoQuedaSugeridaMm2));
            OnPropertyChanged(nameof(SecaoQuedaSugeridaTexto));
            OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
            OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
            RecalcularQuedaTensao();
            OnPropertyChanged(nameof(ResultadoDimensionamento));
            OnPropertyChanged(nameof(DiagnosticoDimensionamento));
        }
        /// <summary>
        /// The tabled ampacity is for the adopted section, not the suggested one. It drives
        /// ResultadoTermico and the paralleling check.
        /// </summary>
        public double CapacidadeTabeladaA => BelravelCapacidadeConducaoService.ObterCapacidadeA(
            MetodoInstalacao,
            CondutoresCarregados,
            SecaoAdotadaMm2,
            TipoCaboAdotado);
        public string CapacidadeTabeladaTexto => CapacidadeTabeladaA > 0.0001
            ? CapacidadeTabeladaA.ToString("0.00", CultureInfo.CurrentCulture) + " A"
            : "—";
        /// <summary>
        /// The per-conductor capacity is 0 until FcaDeterminado. CapacidadeCorrigidaA then
        /// multiplies it by the adopted parallel count for feeders only.
        /// </summary>
        public double CapacidadeCorrigidaPorCondutorA
        {
            get
            {
                if (!FcaDeterminado) return 0.0;
                return CapacidadeTabeladaA * FatorCorrecaoTotal;
            }
        }
        public double CapacidadeCorrigidaA => CapacidadeCorrigidaPorCondutorA * (EhAlimentadorDemanda ? CondutoresParalelosPorFase : 1);
        public string CapacidadeCorrigidaTexto => CapacidadeCorrigidaA > 0.0001
            ? CapacidadeCorrigidaA.ToString("0.00", CultureInfo.CurrentCulture) + " A"
            : "—";
        /// <summary>
        /// The check is In ≤ Iz, the adopted breaker against the corrected capacity, with a small
        /// tolerance. Example: 120 A tabled × 0.8 × 2 conductors = 192 A, so a 175 A breaker is
        /// "OK" and a 200 A breaker is "NÃO OK". A missing factor, method or table entry gives
        /// "PENDENTE".
        /// </summary>
        public string ResultadoTermico
        {
            get
            {
                if (!FcaDeterminado) return "PENDENTE";
                if (string.Equals(MetodoInstalacao, "Não definido", StringComparison.OrdinalIgnoreCase)) return "PENDENTE";
                if (CapacidadeTabeladaA <= 0.0001) return "PENDENTE";
                return DisjuntorAdotadoA <= (CapacidadeCorrigidaA + 0.0001) ? "OK" : "NÃO OK";
            }
        }
        /// <summary>
        /// Follows the same order as ResultadoTermico so the message matches the result. When the
        /// table lookup fails, it names the known method codes that have no table entry.
        /// </summary>
        public string DiagnosticoTermico
        {
            get
            {
                if (!FcaDeterminado)
                    return "Resultado preliminar: execute Verificar Eletrodutos e salve o FCA nos circuitos para concluir o dimensionamento.";
                if (string.Equals(MetodoInstalacao, "Não definido", StringComparison.OrdinalIgnoreCase))
                    return "Método de instalação não identificado no tipo de cabo adotado.";
                if (CapacidadeTabeladaA <= 0.0001)
                {
                    if (string.Equals(MetodoInstalacao, "D1", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(MetodoInstalacao, "D2", StringComparison.OrdinalIgnoreCase))
                        return "Tipo antigo D1/D2: renomeie para D-2Cc ou D-3Cc.";
                    if (string.Equals(MetodoInstalacao, "G", StringComparison.OrdinalIgnoreCase))
                        return "Método G genérico: use GH-3Cc ou GV-3Cc.";
                    if ((string.Equals(MetodoInstalacao, "GH", StringComparison.OrdinalIgnoreCase) || string.Equals(MetodoInstalacao, "GV", StringComparison.OrdinalIgnoreCase)) && CondutoresCarregados != 3)
                        return "GH e GV são válidos somente para três condutores carregados.";
                    return "Sem capacidade tabelada para a combinação adotada.";
                }
                if (DisjuntorAdotadoA > (CapacidadeCorrigidaA + 0.0001))
                    return "A capacidade corrigida do cabo é menor que o disjuntor adotado.";

                if (EhAlimentadorDemanda && CondutoresParalelosPorFase > 1)
                    return "Atende à verificação térmica In ≤ Iz total com " + CondutoresParalelosPorFase.ToString(CultureInfo.CurrentCulture) + " condutor(es) em paralelo por fase.";
                return "Atende à verificação térmica In ≤ Iz.";
            }
        }

        /// <summary>
        /// Loading is the load current divided by the adopted breaker, clamped to 0..1. The
        /// temperature rise is (maximum − 30) × loading², and the result is clamped between ambient
        /// and the maximum. Example: maximum 70 °C, ambient 30 °C, 16 A on a 20 A breaker: 0.8² ×
        /// 40 = 25.6, giving 55.6 °C. Ambient temperature is used for every method.
        /// </summary>
        public double TemperaturaCondutorEstimadaC
        {
            get
            {
                var temperaturaMaxima = BelravelFatorCorrecaoTemperaturaService.ObterTemperaturaMaximaCondutor(TipoCaboAdotado);
                var temperaturaReferenciaNominal = 30.0;
                var carregamento = DisjuntorAdotadoA > 0.0001 ? CorrenteA / Math.Max(0.0001, DisjuntorAdotadoA) : 0.0;
                carregamento = Math.Max(0.0, Math.Min(1.0, carregamento));
                var estimativa = TemperaturaAmbienteC + (Math.Max(0.0, temperaturaMaxima - temperaturaReferenciaNominal) * carregamento * carregamento);
                return Math.Max(TemperaturaAmbienteC, Math.Min(temperaturaMaxima, estimativa));
            }
        }

        public string TemperaturaCondutorEstimadaTexto => TemperaturaCondutorEstimadaC.ToString("0.0", CultureInfo.CurrentCulture) + " °C";

        /// <summary>
        /// Lighting circuits use the lighting reference. Other circuits use the branch reference
        /// only when the branch analysis is valid; "-" stands in for null or invalid data.
        /// </summary>
        public string ReferenciaCriticaGeral
        {
            get
            {
                if (EhIluminacaoComandada)
                    return ReferenciaCriticaIluminacao ?? "-";

                if (!TugTueRamosValido)
                    return "-";

                return ReferenciaCriticaTugTue ?? "-";
            }
        }
        public double QdcAteInterruptorM { get; set; }
        public double InterruptorAteLuminariaM { get; set; }
        public double LuminariaAteQdcM { get; set; }
        public double MomentoEletricoIluminacaoAm { get; set; }
        public bool TugTueRamosValido { get; set; }
        public double MomentoEletricoTugTueAm { get; set; }
        public double RotaCriticaTugTueM { get; set; }
        public string ReferenciaCriticaTugTue { get; set; }
        public string TopologiaCircuitoTexto { get; set; }
        public List<BelravelComandoIluminacaoDiagnostico> ComandosIluminacaoDiagnostico { get; set; }
        public string DiagnosticoComandosTexto { get; set; }
        public string QdcAteInterruptorTexto => QdcAteInterruptorM > 0.0001
            ? QdcAteInterruptorM.ToString("N2", CultureInfo.CurrentCulture) + " m"
            : "-";
        public string InterruptorAteLuminariaTexto => InterruptorAteLuminariaM > 0.0001
            ? InterruptorAteLuminariaM.ToString("N2", CultureInfo.CurrentCulture) + " m"
            : "-";
        public string LuminariaAteQdcTexto => LuminariaAteQdcM > 0.0001
            ? LuminariaAteQdcM.ToString("N2", CultureInfo.CurrentCulture) + " m"
            : "-";
        /// <summary>
        /// Feeders never count as lighting. Otherwise the use text is normalized by the service and
        /// searched for the fragment "ilumin".
        /// </summary>
        public bool EhIluminacaoComandada
        {
            get
            {
                if (string.Equals(TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase)) return false;
                return CircuitoDimensionamentoService.NormalizarTextoPublico(Uso).Contains("ilumin");
            }
        }

        /// <summary>
        /// Rota mais crítica: ponto elétrico mais distante, sem contar ida e volta.
        /// Prioriza a rota BELRAVEL validada; usa Revit apenas quando a rota BELRAVEL é inválida.
        /// </summary>
        public double RotaUmSentidoM => RotaCriticaBelravelValida && RotaCriticaBelravelM > 0.0001
            ? RotaCriticaBelravelM
            : ComprimentoRevitM;

        /// <summary>
        /// A loop needs a positive one-way route and is never valid for feeders. A lighting circuit
        /// additionally needs a valid simple loop with a positive length.
        /// </summary>
        public bool LacoEletricoValido
        {
            get
            {
                if (RotaUmSentidoM <= 0.0001) return false;
                if (string.Equals(TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase)) return false;
                if (EhIluminacaoComandada) return IluminacaoSimplesValida && LacoIluminacaoSimplesM > 0.0001;
                return true;
            }
        }

        /// <summary>
        /// Lighting uses its measured loop directly. Other circuits take the branch critical route
        /// when it is valid, else the one-way route, doubled below 3 poles. Example: a 15 m route
        /// gives 30 m single-phase and 15 m three-phase.
        /// </summary>
        public double ComprimentoLacoEletricoM
        {
            get
            {
                if (!LacoEletricoValido) return 0.0;
                if (EhIluminacaoComandada) return LacoIluminacaoSimplesM;

                var rotaUm = TugTueRamosValido && RotaCriticaTugTueM > 0.0001 ? RotaCriticaTugTueM : RotaUmSentidoM;

                // Trifásico: a seção calculada é por fase; a corrente nominal aplica o fator sqrt(3).
                return Polos < 3 ? rotaUm * 2.0 : rotaUm;
            }
        }

        /// <summary>
        /// A label for the drop model in use. Its order mirrors ComprimentoLacoEletricoM, so the
        /// label always names the path that produced the length.
        /// </summary>
        public string TipoLacoEletrico
        {
            get
            {
                if (string.Equals(TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase))
                    return "Alimentador — validar demanda";
                if (EhIluminacaoComandada)
                    return IluminacaoSimplesValida
                        ? "QDC → interruptor → luminária → QDC"
                        : "Aguardando fase/retorno/fase-neutro";
                if (!LacoEletricoValido) return "Laço não comprovado";
                if (TugTueRamosValido) return "Queda por ramos até o ponto crítico";
                return Polos >= 3 ? "Trifásico — rota de um sentido" : "Ida + volta dos condutores ativos";
            }
        }

        /// <summary>
        /// Clamped to 0.1..10 %, so 12 becomes 10. Section suggestions are announced and
        /// RecalcularPorDisjuntorAdotado re-evaluates the status. A non-manual adopted section can
        /// change here, since the drop section depends on this limit.
        /// </summary>
        public double LimiteQuedaTrechoPercentual
        {
            get => _limiteQuedaTrechoPercentual > 0.0001 ? _limiteQuedaTrechoPercentual : 4.0;
            set
            {
                var limite = Math.Max(0.1, Math.Min(10.0, value));
                if (Math.Abs(_limiteQuedaTrechoPercentual - limite) < 0.0001) return;
                _limiteQuedaTrechoPercentual = limite;
                OnPropertyChanged(nameof(LimiteQuedaTrechoPercentual));
                OnPropertyChanged(nameof(LimiteQuedaTrechoTexto));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
                RecalcularPorDisjuntorAdotado();
            }
        }

        /// <summary>
        /// Also clamped to 0.1..10 %. The global limit is only compared with
        /// QuedaAcumuladaPercentual in the status and verdict; it does not affect any section
        /// suggestion.
        /// </summary>
        public double LimiteQuedaGlobalPercentual
        {
            get => _limiteQuedaGlobalPercentual > 0.0001 ? _limiteQuedaGlobalPercentual : 4.0;
            set
            {
                var limite = Math.Max(0.1, Math.Min(10.0, value));
                if (Math.Abs(_limiteQuedaGlobalPercentual - limite) < 0.0001) return;
                _limiteQuedaGlobalPercentual = limite;
                OnPropertyChanged(nameof(LimiteQuedaGlobalPercentual));
                OnPropertyChanged(nameof(LimiteQuedaGlobalTexto));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
                RecalcularPorDisjuntorAdotado();
            }
        }

        /// <summary>
        /// This setter raises only its own events. Nothing in the result chain reads this value.
        /// </summary>
        public double QuedaAnteriorPercentual
        {
            get => _quedaAnteriorPercentual;
            set
            {
                var valor = Math.Max(0.0, value);
                if (Math.Abs(_quedaAnteriorPercentual - valor) < 0.0001) return;
                _quedaAnteriorPercentual = valor;
                OnPropertyChanged(nameof(QuedaAnteriorPercentual));
                OnPropertyChanged(nameof(QuedaAnteriorTexto));
            }
        }

        /// <summary>
        /// The accumulated drop is checked against the global limit, so a change triggers a full
        /// status recalculation. Negative input is clamped to 0.
        /// </summary>
        public double QuedaAcumuladaPercentual
        {
            get => _quedaAcumuladaPercentual;
            set
            {
                var valor = Math.Max(0.0, value);
                if (Math.Abs(_quedaAcumuladaPercentual - valor) < 0.0001) return;
                _quedaAcumuladaPercentual = valor;
                OnPropertyChanged(nameof(QuedaAcumuladaPercentual));
                OnPropertyChanged(nameof(QuedaAcumuladaTexto));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
                RecalcularPorDisjuntorAdotado();
            }
        }

        public string OrigemQuedaAcumulada
        {
            get => string.IsNullOrWhiteSpace(_origemQuedaAcumulada) ? "Trecho isolado" : _origemQuedaAcumulada;
            set
            {
                var valor = string.IsNullOrWhiteSpace(value) ? "Trecho isolado" : value.Trim();
                if (string.Equals(_origemQuedaAcumulada, valor, StringComparison.Ordinal)) return;
                _origemQuedaAcumulada = valor;
                OnPropertyChanged(nameof(OrigemQuedaAcumulada));
            }
        }

        public string LimiteQuedaTrechoTexto => LimiteQuedaTrechoPercentual.ToString("0.00", CultureInfo.CurrentCulture) + " %";
        public string LimiteQuedaGlobalTexto => LimiteQuedaGlobalPercentual.ToString("0.00", CultureInfo.CurrentCulture) + " %";
        public string QuedaAnteriorTexto => QuedaAnteriorPercentual.ToString("0.00", CultureInfo.CurrentCulture) + " %";
        public string QuedaAcumuladaTexto => QuedaAcumuladaPercentual.ToString("0.00", CultureInfo.CurrentCulture) + " %";

        private double _quedaTensaoV;
        /// <summary>
        /// Written only by RecalcularQuedaTensao, with no equality guard, so every recalculation
        /// announces the value.
        /// </summary>
        public double QuedaTensaoV
        {
            get => _quedaTensaoV;
            private set
            {
                _quedaTensaoV = value;
                OnPropertyChanged(nameof(QuedaTensaoV));
                OnPropertyChanged(nameof(QuedaTensaoTexto));
            }
        }

        private double _quedaTensaoPercentual;
        /// <summary>
        /// Raises the section and verdict names too, because SecaoQuedaSugeridaMm2 and the status
        /// checks compare the drop with the limit.
        /// </summary>
        public double QuedaTensaoPercentual
        {
            get => _quedaTensaoPercentual;
            private set
            {
                _quedaTensaoPercentual = value;
                OnPropertyChanged(nameof(QuedaTensaoPercentual));
                OnPropertyChanged(nameof(QuedaTensaoTexto));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(CriterioGovernanteTexto));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }

        private bool _disjuntorAlteradoManualmente;
        private double _disjuntorAdotadoA;

        /// <summary>
        /// The manual flag is set before the equality check, so re-entering the same value still
        /// marks the breaker as manual. After that, RecalcularDemandaAlimentador no longer replaces
        /// the adopted breaker with the suggestion. The recalculation runs before the events so
        /// that listeners read fresh results.
        /// </summary>
        public double DisjuntorAdotadoA
        {
            get => _disjuntorAdotadoA;
            set
            {
                _disjuntorAlteradoManualmente = true;
                if (Math.Abs(_disjuntorAdotadoA - value) < 0.0001) return;
                _disjuntorAdotadoA = value;
                RecalcularPorDisjuntorAdotado();
                OnPropertyChanged(nameof(DisjuntorAdotadoA));
                OnPropertyChanged(nameof(DisjuntorAdotadoTexto));
                OnPropertyChanged(nameof(DisjuntorAdotadoManual));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaA));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoTermicaSugeridaTexto));
                OnPropertyChanged(nameof(CorrenteTabeladaMinimaRequeridaTexto));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }
        public bool DisjuntorAdotadoManual => _disjuntorAlteradoManualmente;
        /// <summary>
        /// Uses the saved value only when it was manual and is positive; otherwise the breaker
        /// follows the suggestion. The method reads DisjuntorSugeridoA, so it must run after that
        /// value is set, for example by InicializarDimensionamento, or it adopts 0.
        /// </summary>
        public void AplicarDisjuntorAdotadoGravado(double valorGravadoA, bool alteradoManualmente)
        {
            _disjuntorAlteradoManualmente = alteradoManualmente;
            _disjuntorAdotadoA = alteradoManualmente && valorGravadoA > 0.0001
                ? valorGravadoA
                : DisjuntorSugeridoA;
            RecalcularPorDisjuntorAdotado();
            OnPropertyChanged(nameof(DisjuntorAdotadoA));
            OnPropertyChanged(nameof(DisjuntorAdotadoTexto));
            OnPropertyChanged(nameof(DisjuntorAdotadoManual));
            OnPropertyChanged(nameof(ResultadoDimensionamento));
            OnPropertyChanged(nameof(DiagnosticoDimensionamento));
        }

        private double _secaoSugeridaMm2;
        /// <summary>
        /// The base section for the circuit, written only inside this class. Equal values are
        /// ignored so that the frequent recalculations do not flood the grid.
        /// </summary>
        public double SecaoSugeridaMm2
        {
            get => _secaoSugeridaMm2;
            private set
            {
                if (Math.Abs(_secaoSugeridaMm2 - value) < 0.0001) return;
                _secaoSugeridaMm2 = value;
                OnPropertyChanged(nameof(SecaoSugeridaMm2));
                OnPropertyChanged(nameof(SecaoSugeridaTexto));
            }
        }

        private bool _secaoAlteradaManualmente;
        private bool _atualizacaoAutomaticaSecao;
        private double _secaoAdotadaMm2;

        /// <summary>
        /// A write made outside AplicarSecaoAdotadaGravada marks the section as manual before the
        /// equality check, so later recalculations stop overwriting it. The new section then
        /// refreshes neutral, PE, ampacity, feeder paralleling and drop. A status is chosen from
        /// the checks that follow.
        /// </summary>
        public double SecaoAdotadaMm2
        {
            get => _secaoAdotadaMm2;
            set
            {
                if (!_atualizacaoAutomaticaSecao)
                    _secaoAlteradaManualmente = true;
                if (Math.Abs(_secaoAdotadaMm2 - value) < 0.0001) return;
                _secaoAdotadaMm2 = value;
                OnPropertyChanged(nameof(SecaoAdotadaMm2));
                OnPropertyChanged(nameof(SecaoAdotadaTexto));
                OnPropertyChanged(nameof(SecaoNeutroSugeridaMm2));
                OnPropertyChanged(nameof(SecaoNeutroSugeridaTexto));
                OnPropertyChanged(nameof(SecaoPeSugeridaMm2));
                OnPropertyChanged(nameof(SecaoPeSugeridaTexto));
                OnPropertyChanged(nameof(CriterioSecaoNeutroTexto));
                OnPropertyChanged(nameof(CriterioSecaoPeTexto));
                OnPropertyChanged(nameof(CapacidadeTabeladaA));
                OnPropertyChanged(nameof(CapacidadeTabeladaTexto));
                OnPropertyChanged(nameof(CapacidadeCorrigidaA));
                OnPropertyChanged(nameof(CapacidadeCorrigidaTexto));
                OnPropertyChanged(nameof(ResultadoTermico));
                OnPropertyChanged(nameof(DiagnosticoTermico));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
                AtualizarParalelismoAutomatico();
                RecalcularQuedaTensao();
                OnPropertyChanged(nameof(QuedaTensaoV));
                OnPropertyChanged(nameof(QuedaTensaoPercentual));
                OnPropertyChanged(nameof(QuedaTensaoTexto));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaMm2));
                OnPropertyChanged(nameof(SecaoQuedaSugeridaTexto));
                OnPropertyChanged(nameof(SecaoFinalSugeridaMm2));
                OnPropertyChanged(nameof(SecaoFinalSugeridaTexto));
                OnPropertyChanged(nameof(SecaoMinimaObrigatoriaMm2));
                OnPropertyChanged(nameof(SecaoAdotadaSuperdimensionada));
                OnPropertyChanged(nameof(CriterioGovernanteTexto));
                // Status priority: below the final suggestion, then oversized, then excessive
                // trecho drop. Only non-feeders then distinguish the suggested section from the
                // user's own choice; a feeder otherwise keeps its previous status.
                if (SecaoAdotadaMm2 + 0.0001 < SecaoMinimaObrigatoriaMm2)
                    StatusDimensionamento = "Seção adotada menor que a seção final sugerida";
                else if (SecaoAdotadaSuperdimensionada)
                    StatusDimensionamento = "Seção adotada excessivamente superdimensionada";
                else if (QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001))
                    StatusDimensionamento = "Queda de tensão elevada";
                else if (!string.Equals(TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase))
                    StatusDimensionamento = Math.Abs(SecaoAdotadaMm2 - SecaoMinimaObrigatoriaMm2) < 0.0001
                        ? "Seção sugerida adotada"
                        : "Seção adotada pelo usuário";
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }
        public bool SecaoAdotadaManual => _secaoAlteradaManualmente;

        /// <summary>
        /// Non-positive saved values are ignored. The automatic flag lets the setter run without
        /// forcing manual mode, and the saved manual flag is applied afterwards. If the saved value
        /// equals the current one, the setter returns early and only the flag changes.
        /// </summary>
        public void AplicarSecaoAdotadaGravada(double valorMm2, bool alteradaManualmente)
        {
            if (valorMm2 <= 0.0001) return;
            _atualizacaoAutomaticaSecao = true;
            try
            {
                SecaoAdotadaMm2 = valorMm2;
            }
            finally
            {
                _atualizacaoAutomaticaSecao = false;
            }
            _secaoAlteradaManualmente = alteradaManualmente;
        }

        /// <summary>
        /// Feeders use the result of the combined search. For other circuits this is the same
        /// maximum that SecaoFinalSugeridaMm2 computes.
        /// </summary>
        public double SecaoMinimaObrigatoriaMm2 => EhAlimentadorDemanda
            ? SecaoFinalSugeridaMm2
            : Math.Max(SecaoSugeridaMm2, Math.Max(SecaoTermicaSugeridaMm2, SecaoQuedaSugeridaMm2));

        /// <summary>
        /// A section counts as oversized only if it is at least 4× the reference and at least 4
        /// standard steps above it. Example: reference 2.5 and adopted 10 is 4× but only 3 steps,
        /// so it is not oversized; adopted 16 is 4 steps and is. Sizes outside the table fall back
        /// to the ratio test alone.
        /// </summary>
        public bool SecaoAdotadaSuperdimensionada
        {
            get
            {
                var referencia = SecaoMinimaObrigatoriaMm2;
                if (referencia <= 0.0001 || SecaoAdotadaMm2 <= referencia + 0.0001) return false;
                if (SecaoAdotadaMm2 < (referencia * 4.0) - 0.0001) return false;

                var secoes = new[] { 1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 120.0, 150.0, 185.0, 240.0 };
                var idxReferencia = Array.FindIndex(secoes, x => x + 0.0001 >= referencia);
                var idxAdotada = Array.FindIndex(secoes, x => x + 0.0001 >= SecaoAdotadaMm2);
                if (idxReferencia < 0 || idxAdotada < 0) return SecaoAdotadaMm2 >= (referencia * 4.0);
                return (idxAdotada - idxReferencia) >= 4;
            }
        }

        private string _statusDimensionamento;
        /// <summary>
        /// The private setter always notifies and has no equality guard. The verdict and the
        /// diagnosis both parse this text, so they are raised with it.
        /// </summary>
        public string StatusDimensionamento
        {
            get => _statusDimensionamento;
            private set
            {
                _statusDimensionamento = value;
                OnPropertyChanged(nameof(StatusDimensionamento));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }
        /// <summary>
        /// The status text is classified first by keyword, and the pending keywords win over the
        /// failing ones. Example: "Laço elétrico não comprovado" gives "ATENÇÃO", "Disjuntor abaixo
        /// da corrente" and "Queda de tensão elevada" give "NÃO OK", and "Rota BELRAVEL incompleta;
        /// usando Revit" gives "ATENÇÃO". Statuses without those words go on to the direct checks.
        /// </summary>
        public string ResultadoDimensionamento
        {
            get
            {
                var status = StatusDimensionamento ?? string.Empty;

                // Pendência acadêmica/mínima não é reprovação normativa.
                if (string.IsNullOrWhiteSpace(status) ||
                    string.Equals(status, "Não calculado", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "Aguardando dados", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "Validar demanda", StringComparison.OrdinalIgnoreCase) ||
                    status.IndexOf("aguardando", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("não comprovado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("incompleta", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("superdimensionado", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "ATENÇÃO";

                if (status.IndexOf("abaixo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("elevada", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("não definido", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("menor", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "NÃO OK";

                // Critérios mínimos normativos/projetuais
                if (TipoCaboAdotado == null) return "ATENÇÃO";
                if (!FcaDeterminado) return "ATENÇÃO";
                if (SecaoAdotadaMm2 + 0.0001 < SecaoMinimaObrigatoriaMm2) return "NÃO OK";
                if (SecaoAdotadaSuperdimensionada) return "ATENÇÃO";
                if (DisjuntorAdotadoA + 0.0001 < CorrenteA) return "NÃO OK";
                if (QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001)) return "NÃO OK";
                if (QuedaAcumuladaPercentual > (LimiteQuedaGlobalPercentual + 0.0001)) return "NÃO OK";
                if (string.Equals(ResultadoTermico, "NÃO OK", StringComparison.OrdinalIgnoreCase)) return "NÃO OK";
                if (string.Equals(ResultadoTermico, "PENDENTE", StringComparison.OrdinalIgnoreCase)) return "ATENÇÃO";

                // Demanda manual pelo projetista nunca bloqueia o resultado:
                // FD 1,000 representa responsabilidade técnica do projetista.
                if (EhAlimentadorDemanda && DemandaManual)
                {
                    // A manual factor outside (0, 1] is flagged. A valid one yields "INFORMAÇÃO"
                    // instead of "OK", marking a result that rests on a factor the designer
                    // entered.
                    if (FatorDemandaAdotado <= 0.0 || FatorDemandaAdotado > 1.0001)
                        return "ATENÇÃO";
                    return "INFORMAÇÃO";
                }

                return "OK";
            }
        }
        /// <summary>
        /// Explains the first failing check in roughly the verdict's order, but without the status
        /// keyword step. Feeders end with a demand description; other circuits end with the status
        /// text, or a generic pass message when it is empty.
        /// </summary>
        public string DiagnosticoDimensionamento
        {
            get
            {

                if (TipoCaboAdotado == null) return "Tipo de cabo não definido.";
                if (!FcaDeterminado) return "Resultado preliminar: execute Verificar Eletrodutos e salve o FCA nos circuitos para concluir o dimensionamento.";
                if (SecaoAdotadaMm2 + 0.0001 < SecaoMinimaObrigatoriaMm2)
                    return "Seção adotada menor que a seção final sugerida (" + SecaoMinimaObrigatoriaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²). Critério governante: " + CriterioGovernanteTexto + ".";
                if (SecaoAdotadaSuperdimensionada)
                    return "Seção adotada excessivamente superdimensionada: " + SecaoAdotadaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm² para uma seção final necessária de " + SecaoMinimaObrigatoriaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm². Revise a seleção.";
                if (DisjuntorAdotadoA + 0.0001 < CorrenteA) return "Disjuntor adotado abaixo da corrente calculada.";
                if (QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001)) return "Queda do trecho acima do limite configurado de " + LimiteQuedaTrechoTexto + ".";
                if (QuedaAcumuladaPercentual > (LimiteQuedaGlobalPercentual + 0.0001))
                    return "Queda acumulada de " + QuedaAcumuladaTexto + " acima do limite global de " + LimiteQuedaGlobalTexto + ". Origem: " + OrigemQuedaAcumulada + ".";
                if (!string.Equals(ResultadoTermico, "OK", StringComparison.OrdinalIgnoreCase)) return DiagnosticoTermico;

                if (EhAlimentadorDemanda)
                {
                    if (!DemandaDefinida) return "Demanda do alimentador ainda não definida.";
                    if (DemandaManual)
                    {
                        if (FatorDemandaAdotado <= 0.0 || FatorDemandaAdotado > 1.0001)
                            return "FD manual inválido. Adote um valor maior que 0 e menor ou igual a 1,00.";
                        return "Alimentador dimensionado pelo FD global adotado pelo projetista (FD = " + FatorDemandaAdotado.ToString("0.000", CultureInfo.CurrentCulture) + "). Valor informado sob responsabilidade técnica do projetista.";
                    }
                    return "Alimentador dimensionado pela potência demandada adotada (FD = " + FatorDemandaAdotado.ToString("0.000", CultureInfo.CurrentCulture) + "). Origem: " + OrigemDemanda + ".";
                }

                return string.IsNullOrWhiteSpace(StatusDimensionamento) ? "Atende aos critérios atuais." : StatusDimensionamento;
            }
        }

        /// <summary>
        /// Defaults: 30 °C ambient, 20 °C soil, 2.5 K·m/W soil resistivity, no grouping derating
        /// and a demand factor of 1.
        /// </summary>
        private double _temperaturaAmbienteC = 30;
        private double _temperaturaSoloC = 20;
        private double _resistividadeTermicaSolo = 2.5;
        private double _fatorCorrecaoAgrupamento = 1.0;
        private double _fatorDemandaAdotado = 1.0;
        private double _fatorDemandaSugerido = 1.0;
        private string _origemDemanda = "Manual";
        private string _regraDemandaSelecionada = "Manual pelo projetista";

        public string CorrenteInstaladaTexto => CorrenteInstaladaA > 0.0
            ? CorrenteInstaladaA.ToString("N2", CultureInfo.CurrentCulture) + " A"
            : "—";

        public string PotenciaInstaladaJusanteTexto => EhAlimentadorDemanda && PotenciaInstaladaJusanteVA > 0.0
            ? PotenciaInstaladaJusanteVA.ToString("N0", CultureInfo.CurrentCulture) + " VA"
            : "—";

        public string FatorDemandaSugeridoTexto => EhAlimentadorDemanda && FatorDemandaSugerido > 0.0001
            ? FatorDemandaSugerido.ToString("0.000", CultureInfo.CurrentCulture)
            : "—";

        public string PotenciaDemandadaSugeridaTexto => EhAlimentadorDemanda && PotenciaDemandadaSugeridaVA > 0.0001
            ? PotenciaDemandadaSugeridaVA.ToString("N0", CultureInfo.CurrentCulture) + " VA"
            : "—";

        public string OrigemDemandaTexto => OrigemDemanda;

        public string FatorDemandaAdotadoTexto => EhAlimentadorDemanda
            ? FatorDemandaAdotado.ToString("0.000", CultureInfo.CurrentCulture)
            : "—";

        /// <summary>
        /// Input is parsed with the current culture first, then again with the comma replaced by a
        /// dot under the invariant culture, so both "0,8" and "0.8" are accepted. Unparsable or
        /// blank text is ignored. The event is still raised, so the box can re-read the formatted
        /// value.
        /// </summary>
        public string FatorDemandaEdicaoTexto
        {
            // WPF chama o setter a cada alteração intermediária (inclui backspace e
            // remoção da vírgula); nesses momentos o campo fica vazio e é ignorado.

            get => FatorDemandaAdotadoTexto;
            set
            {
                if (!EhAlimentadorDemanda || string.IsNullOrWhiteSpace(value)) return;
                var texto = value.Trim();
                if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out var fd) ||
                    double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out fd))
                {
                    FatorDemandaAdotado = fd;
                }
                OnPropertyChanged(nameof(FatorDemandaEdicaoTexto));
            }
        }

        public bool FatorDemandaSomenteLeitura => !EhAlimentadorDemanda;

        public string PotenciaDemandadaTexto => EhAlimentadorDemanda && PotenciaDemandadaAdotadaVA > 0.0
            ? PotenciaDemandadaAdotadaVA.ToString("N0", CultureInfo.CurrentCulture) + " VA"
            : "—";
        public string PotenciaTexto => PotenciaVA > 0.0 ? PotenciaVA.ToString("N0", CultureInfo.CurrentCulture) + " VA" : "—";
        public string TensaoTexto => TensaoV > 0.0 ? TensaoV.ToString("N0", CultureInfo.CurrentCulture) + " V" : "—";
        public string CorrenteTexto => CorrenteA > 0.0 ? CorrenteA.ToString("N2", CultureInfo.CurrentCulture) + " A" : "—";
        public string DisjuntorSugeridoTexto => DisjuntorSugeridoA > 0.0 ? DisjuntorSugeridoA.ToString("N0", CultureInfo.CurrentCulture) + " A" : "—";
        public string DisjuntorAdotadoTexto => DisjuntorAdotadoA > 0.0 ? DisjuntorAdotadoA.ToString("N0", CultureInfo.CurrentCulture) + " A" : "—";
        public string SecaoSugeridaTexto => SecaoSugeridaMm2 > 0.0 ? SecaoSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" : "—";
        public string SecaoAdotadaTexto => SecaoAdotadaMm2 > 0.0 ? SecaoAdotadaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" : "—";

        // Neutro e PE são fixados de forma automática a partir da seção adotada.
        public bool TemNeutroDimensionado => Polos <= 1 || EhAlimentadorDemanda;
        public double SecaoNeutroSugeridaMm2 => TemNeutroDimensionado && SecaoAdotadaMm2 > 0.0001
            ? SecaoAdotadaMm2
            : 0.0;
        public double SecaoPeSugeridaMm2 => CalcularSecaoPeAutomatica(SecaoAdotadaMm2);
        public string SecaoNeutroSugeridaTexto => SecaoNeutroSugeridaMm2 > 0.0001
            ? SecaoNeutroSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
            : "N/A";
        public string SecaoPeSugeridaTexto => SecaoPeSugeridaMm2 > 0.0001
            ? SecaoPeSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
            : "—";
        public string CriterioSecaoNeutroTexto => TemNeutroDimensionado
            ? "Neutro = fase (critério conservador; não reduzido por harmônicas/desequilíbrio)"
            : "Circuito sem neutro identificado";
        public string CriterioSecaoPeTexto => "PE automático pela relação com a seção da fase; cobre e mesmo encaminhamento";

        /// <summary>
        /// The PE section equals the phase up to 16 mm², is 16 mm² up to 35 mm², and is half the
        /// phase above that, rounded up to a standard size. Example: 50 gives 25, 95 gives 47.5 and
        /// then 50, and 240 gives 120.
        /// </summary>
        private static double CalcularSecaoPeAutomatica(double secaoFaseMm2)
        {
            if (secaoFaseMm2 <= 0.0001) return 0.0;
            double secaoPeInicial;
            if (secaoFaseMm2 <= 16.0 + 0.0001) secaoPeInicial = secaoFaseMm2;
            else if (secaoFaseMm2 <= 35.0 + 0.0001) secaoPeInicial = 16.0;
            else secaoPeInicial = secaoFaseMm2 / 2.0;
            return ProximaSecaoPadronizada(secaoPeInicial);
        }

        public string ComprimentoRevitTexto => ComprimentoRevitM > 0.0 ? ComprimentoRevitM.ToString("N2", CultureInfo.CurrentCulture) + " m" : "—";
        public string ComprimentoBelravelTexto => ComprimentoBelravelM > 0.0 ? ComprimentoBelravelM.ToString("N2", CultureInfo.CurrentCulture) + " m" : "Sem dados BELRAVEL";

        /// <summary>
        /// Comprimento do circuito para INFORMAÇÃO da tabela: rota BELRAVEL/usada no cálculo,
        /// com fallback no Revit.
        /// Esta propriedade é somente de leitura e não participa das fórmulas elétricas.
        /// </summary>
        public double ComprimentoTotalCircuitoM => ComprimentoBelravelM > 0.0001 ? ComprimentoBelravelM : ComprimentoRevitM;

        /// <summary>
        /// Comprimento total considerado = rota elétrica do circuito + sobra/fiação adotada.
        /// Esta propriedade é somente de leitura e não participa das fórmulas elétricas.
        /// </summary>
        public double ComprimentoTotalConsideradoM => ComprimentoTotalCircuitoM > 0.0001
            ? Math.Ceiling((ComprimentoTotalCircuitoM * (1.0 + (SobraFiacaoPercentual / 100.0))) - 0.0000001)
            : 0.0;

        /// <summary>
        /// These length and drop texts fix the pt-BR culture, unlike most texts here, which follow
        /// CurrentCulture.
        /// </summary>
        public string ComprimentoTotalCircuitoTexto => ComprimentoTotalCircuitoM > 0.0001
            ? ComprimentoTotalCircuitoM.ToString("N2", new CultureInfo("pt-BR")) + " m"
            : "—";

        public string ComprimentoTotalConsideradoTexto => ComprimentoTotalConsideradoM > 0.0001
            ? ComprimentoTotalConsideradoM.ToString("N0", new CultureInfo("pt-BR")) + " m"
            : "—";

        public double SobraFiacaoPercentual { get; set; } = 10.0;
        public string RotaCriticaBelravelTexto => RotaCriticaBelravelValida && RotaCriticaBelravelM > 0.0
            ? RotaCriticaBelravelM.ToString("N2", new CultureInfo("pt-BR")) + " m"
            : "Não encontrada";
        public string ComprimentoLacoEletricoTexto => LacoEletricoValido && ComprimentoLacoEletricoM > 0.0
            ? ComprimentoLacoEletricoM.ToString("N2", new CultureInfo("pt-BR")) + " m"
            : "Aguardando";
        public string TrechosBelravelTexto => TrechosBelravel > 0 ? TrechosBelravel.ToString(CultureInfo.CurrentCulture) : "—";
        public string TerminaisRotaBelravelTexto => TerminaisRotaBelravel > 0 ? TerminaisRotaBelravel.ToString(CultureInfo.CurrentCulture) : "—";
        public string QuedaTensaoTexto => QuedaTensaoPercentual > 0.0 ? QuedaTensaoPercentual.ToString("0.00", new CultureInfo("pt-BR")) + " %" : "—";

        /// <summary>
        /// CorrenteInstaladaA is captured first, because RecalcularDemandaAlimentador later
        /// replaces CorrenteA with the demanded current for feeders. Non-feeders get their own
        /// power and a factor of 1. Feeders take the downstream power, falling back to their own,
        /// and the suggestion is seeded to 100 % only when none exists yet.
        /// </summary>
        public void AplicarEstruturaDemanda(double potenciaInstaladaJusanteVA)
        {
            CorrenteInstaladaA = CorrenteA;

            if (!EhAlimentadorDemanda)
            {
                PotenciaInstaladaJusanteVA = PotenciaVA;
                _fatorDemandaAdotado = 1.0;
                _potenciaDemandadaAdotadaVA = PotenciaVA;
                _demandaManual = false;
                return;
            }

            PotenciaInstaladaJusanteVA = potenciaInstaladaJusanteVA > 0.0001 ? potenciaInstaladaJusanteVA : PotenciaVA;
            if (_fatorDemandaAdotado <= 0.0001) _fatorDemandaAdotado = 1.0;
            if (_potenciaDemandadaSugeridaVA <= 0.0001)
            {
                _potenciaDemandadaSugeridaVA = PotenciaInstaladaJusanteVA;
                _fatorDemandaSugerido = 1.0;
            }

            RecalcularDemandaAlimentador();
        }

        /// <summary>
        /// Needs installed power, so it has no effect before AplicarEstruturaDemanda. The suggested
        /// factor is suggested divided by installed power; example: 30 000 / 50 000 VA = 0.6. The
        /// suggestion is adopted, clamped to 1, unless the demand is manual and forcarAdocao is
        /// false.
        /// </summary>
        public void AplicarDemandaNormativa(double potenciaDemandadaSugeridaVA, string origem, bool forcarAdocao)
        {
            if (!EhAlimentadorDemanda || PotenciaInstaladaJusanteVA <= 0.0001) return;

            _potenciaDemandadaSugeridaVA = Math.Max(0.0, potenciaDemandadaSugeridaVA);
            _fatorDemandaSugerido = _potenciaDemandadaSugeridaVA > 0.0001
                ? _potenciaDemandadaSugeridaVA / PotenciaInstaladaJusanteVA
                : 1.0;
            _origemDemanda = string.IsNullOrWhiteSpace(origem) ? "Demanda normativa" : origem.Trim();
            OnPropertyChanged(nameof(PotenciaDemandadaSugeridaVA));
            OnPropertyChanged(nameof(PotenciaDemandadaSugeridaTexto));
            OnPropertyChanged(nameof(FatorDemandaSugerido));
            OnPropertyChanged(nameof(FatorDemandaSugeridoTexto));
            OnPropertyChanged(nameof(OrigemDemanda));
            OnPropertyChanged(nameof(OrigemDemandaTexto));

            if (forcarAdocao || !_demandaManual)
            {
                _fatorDemandaAdotado = Math.Max(0.0, Math.Min(1.0, _fatorDemandaSugerido));
                _demandaManual = false;
                RecalcularDemandaAlimentador();
                OnPropertyChanged(nameof(FatorDemandaAdotado));
                OnPropertyChanged(nameof(FatorDemandaAdotadoTexto));
                OnPropertyChanged(nameof(FatorDemandaEdicaoTexto));
            }
        }

        /// <summary>
        /// Returns a feeder to the suggested factor and clears manual mode. Nothing happens if no
        /// suggestion exists.
        /// </summary>
        public void RestaurarDemandaSugerida()
        {
            if (!EhAlimentadorDemanda || _potenciaDemandadaSugeridaVA <= 0.0001) return;
            _fatorDemandaAdotado = Math.Max(0.0, Math.Min(1.0, _fatorDemandaSugerido));
            _demandaManual = false;
            RecalcularDemandaAlimentador();
            OnPropertyChanged(nameof(FatorDemandaAdotado));
            OnPropertyChanged(nameof(FatorDemandaAdotadoTexto));
            OnPropertyChanged(nameof(FatorDemandaEdicaoTexto));
        }

        /// <summary>
        /// Only flags the demand and the texts as manual. The factor and the current are left
        /// unchanged until FatorDemandaAdotado is edited.
        /// </summary>
        public void AtivarDemandaManual()
        {
            if (!EhAlimentadorDemanda) return;
            _demandaManual = true;
            _origemDemanda = "Manual pelo projetista";
            _regraDemandaSelecionada = "Manual pelo projetista";
            OnPropertyChanged(nameof(RegraDemandaSelecionada));
            OnPropertyChanged(nameof(DemandaManual));
            OnPropertyChanged(nameof(OrigemDemanda));
            OnPropertyChanged(nameof(OrigemDemandaTexto));
        }

        /// <summary>
        /// An explicit rule text wins. Otherwise manual demand reads "Manual pelo projetista" and
        /// automatic demand reads empty.
        /// </summary>
        public string RegraDemandaSelecionada
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_regraDemandaSelecionada)) return _regraDemandaSelecionada;
                if (!_demandaManual) return string.Empty;
                return "Manual pelo projetista";
            }
        }

        /// <summary>
        /// Sets the rule text and the manual flag together. A blank rule becomes the manual label
        /// only when manual is true. No recalculation happens here.
        /// </summary>
        public void DefinirRegraDemandaSelecionada(string regra, bool manual)
        {
            _regraDemandaSelecionada = string.IsNullOrWhiteSpace(regra)
                ? (manual ? "Manual pelo projetista" : string.Empty)
                : regra.Trim();
            _demandaManual = manual;
            OnPropertyChanged(nameof(RegraDemandaSelecionada));
            OnPropertyChanged(nameof(DemandaManual));
        }

        /// <summary>
        /// A saved factor is preferred. Otherwise the factor is derived from the saved demanded
        /// power over the installed power; example: 40 000 / 50 000 = 0.8. If neither is usable,
        /// the factor and manual flag keep their current values and only the rule and origin texts
        /// are refreshed.
        /// </summary>
        public void AplicarDemandaGravada(double fatorDemanda, double potenciaDemandada, string regraDemandaSelecionada, bool demandaManual)
        {
            if (!EhAlimentadorDemanda) return;

            if (fatorDemanda > 0.0001)
            {
                _fatorDemandaAdotado = Math.Max(0.0, Math.Min(1.0, fatorDemanda));
                _demandaManual = demandaManual;
            }
            else if (potenciaDemandada > 0.0001 && PotenciaInstaladaJusanteVA > 0.0001)
            {
                _fatorDemandaAdotado = potenciaDemandada / PotenciaInstaladaJusanteVA;
                _demandaManual = demandaManual;
            }

            _regraDemandaSelecionada = string.IsNullOrWhiteSpace(regraDemandaSelecionada)
                ? (_demandaManual ? "Manual pelo projetista" : string.Empty)
                : regraDemandaSelecionada.Trim();
            if (_demandaManual)
                _origemDemanda = "Manual pelo projetista";
            OnPropertyChanged(nameof(RegraDemandaSelecionada));
            OnPropertyChanged(nameof(DemandaManual));
            OnPropertyChanged(nameof(OrigemDemanda));
            OnPropertyChanged(nameof(OrigemDemandaTexto));
            OnPropertyChanged(nameof(FatorDemandaAdotado));
            OnPropertyChanged(nameof(FatorDemandaAdotadoTexto));
            RecalcularDemandaAlimentador();
        }

        /// <summary>
        /// The automatic-adoption decision is captured before anything is overwritten. The steps
        /// then run in order: demanded power, current, suggested breaker, optional adoption,
        /// section recalculation and paralleling. CorrenteA and DisjuntorSugeridoA are overwritten,
        /// replacing any values loaded for the feeder.
        /// </summary>
        private void RecalcularDemandaAlimentador()
        {
            if (!EhAlimentadorDemanda) return;

            var disjuntorAdotarAutomaticamente = !_disjuntorAlteradoManualmente || DisjuntorAdotadoA <= 0.0001;
            PotenciaDemandadaAdotadaVA = PotenciaInstaladaJusanteVA * FatorDemandaAdotado;
            CorrenteA = CalcularCorrenteDemanda(PotenciaDemandadaAdotadaVA, TensaoV, Polos);
            DisjuntorSugeridoA = CircuitoDimensionamentoService.SugerirDisjuntorPadraoPublico(CorrenteA);
            if (disjuntorAdotarAutomaticamente)
            {
                _disjuntorAdotadoA = DisjuntorSugeridoA;
                _disjuntorAlteradoManualmente = false;
            }

            OnPropertyChanged(nameof(CorrenteA));
            OnPropertyChanged(nameof(CorrenteTexto));
            OnPropertyChanged(nameof(DisjuntorSugeridoA));
            OnPropertyChanged(nameof(DisjuntorSugeridoTexto));
            OnPropertyChanged(nameof(DisjuntorAdotadoA));
            OnPropertyChanged(nameof(DisjuntorAdotadoTexto));
            OnPropertyChanged(nameof(DisjuntorAdotadoManual));
            OnPropertyChanged(nameof(DemandaDefinida));
            RecalcularPorDisjuntorAdotado();
            AjustarSecaoAdotadaParaFinal();
            AtualizarParalelismoAutomatico();
        }

        /// <summary>
        /// Three or more poles use P / (√3 · V); other circuits use P / V. Example: 50 000 VA at
        /// 380 V three-phase gives 75.97 A, and 10 000 VA at 220 V gives 45.45 A. Zero power or
        /// zero voltage gives 0.
        /// </summary>
        private static double CalcularCorrenteDemanda(double potenciaVA, double tensaoV, int polos)
        {
            if (potenciaVA <= 0.0001 || tensaoV <= 0.0001) return 0.0;
            if (polos >= 3) return potenciaVA / (Math.Sqrt(3) * tensaoV);
            return potenciaVA / tensaoV;
        }
        /// <summary>
        /// Resets both manual flags and seeds breaker and section by writing the fields directly,
        /// then recalculates once. Feeders ignore the section passed in and start from the larger
        /// of 2.5 mm² and the minimum for the use.
        /// </summary>
        public void InicializarDimensionamento(
            double disjuntorSugeridoA,
            double secaoInicialMm2,
            string statusDimensionamento)
        {
            DisjuntorSugeridoA = disjuntorSugeridoA;
            _disjuntorAdotadoA = disjuntorSugeridoA;
            _disjuntorAlteradoManualmente = false;
            var secaoInicialOperacional = EhAlimentadorDemanda
                ? Math.Max(2.5, SecaoMinimaUsoMm2)
                : secaoInicialMm2;
            _secaoSugeridaMm2 = secaoInicialOperacional;
            _secaoAdotadaMm2 = secaoInicialOperacional;
            _secaoAlteradaManualmente = false;
            _statusDimensionamento = statusDimensionamento;
            RecalcularPorDisjuntorAdotado();
        }

        /// <summary>
        /// The base section comes from the breaker for ordinary circuits, or from the 2.5 mm²/use
        /// minimum for feeders, and is never below SecaoMinimaUsoMm2. A non-manual adopted section
        /// takes the recommendation. The drop is recomputed, then the status is chosen.
        /// </summary>
        private void RecalcularPorDisjuntorAdotado()
        {
            var disjuntorBase = DisjuntorSugeridoA > 0.0001 ? DisjuntorSugeridoA : DisjuntorAdotadoA;
            var secaoBase = EhAlimentadorDemanda
                ? Math.Max(2.5, SecaoMinimaUsoMm2)
                : CircuitoDimensionamentoService.SugerirSecaoInicialPublica(disjuntorBase);
            secaoBase = Math.Max(secaoBase, SecaoMinimaUsoMm2);
            SecaoSugeridaMm2 = secaoBase;
            if (!_secaoAlteradaManualmente)
            {
                var secaoRecomendada = EhAlimentadorDemanda
                    ? SecaoFinalSugeridaMm2
                    : Math.Max(secaoBase, Math.Max(SecaoTermicaSugeridaMm2, SecaoQuedaSugeridaMm2));
                _secaoAdotadaMm2 = secaoRecomendada > 0.0001 ? secaoRecomendada : secaoBase;
            }
            OnPropertyChanged(nameof(SecaoAdotadaMm2));
            OnPropertyChanged(nameof(SecaoAdotadaTexto));
            RecalcularQuedaTensao();
            // After the drop is recomputed, the adopted section is realigned with
            // SecaoFinalSugeridaMm2 if the two still differ, again only when the section is not
            // manual.
            if (!_secaoAlteradaManualmente && SecaoFinalSugeridaMm2 > 0.0001 && Math.Abs(SecaoAdotadaMm2 - SecaoFinalSugeridaMm2) > 0.0001)
            {
                _secaoAdotadaMm2 = SecaoFinalSugeridaMm2;
                OnPropertyChanged(nameof(SecaoAdotadaMm2));
                OnPropertyChanged(nameof(SecaoAdotadaTexto));
                RecalcularQuedaTensao();
            }
            // The status is set by the first matching rule. In order: the read status must be
            // "Leitura OK", a breaker must exist and cover the current and must not be oversized;
            // then demand for feeders, the lighting loop, the electrical loop and the drop limits;
            // finally the source of the route length.
            if (!string.Equals(Status, "Leitura OK", StringComparison.Ordinal))
            {
                StatusDimensionamento = "Aguardando dados";
                return;
            }

            if (DisjuntorAdotadoA <= 0)
            {
                StatusDimensionamento = "Não calculado";
                return;
            }

            if (DisjuntorAdotadoA + 0.0001 < CorrenteA)
            {
                StatusDimensionamento = "Disjuntor abaixo da corrente";
                return;
            }

            // The oversize threshold is 1.5 × the larger of 6 A and the suggestion. Example:
            // suggested 20 A gives a 30 A threshold, so 32 A is oversized. Suggested 4 A uses 6 A,
            // giving a 9 A threshold.
            var limiteReferencia = DisjuntorSugeridoA > 0.0001 ? Math.Max(6.0, DisjuntorSugeridoA) : 0.0;
            if (limiteReferencia > 0.0001 && DisjuntorAdotadoA > (limiteReferencia * 1.5) + 0.0001)
            {
                StatusDimensionamento = "Disjuntor superdimensionado";
                return;
            }

            if (EhAlimentadorDemanda)
            {
                if (!DemandaDefinida)
                {
                    StatusDimensionamento = "Validar demanda";
                    return;
                }

                // Any factor below 1 is reported as applied demand. Exactly 1 reads as 100 %.
                StatusDimensionamento = FatorDemandaAdotado < 0.9999 ? "Demanda aplicada" : "Demanda 100%";
                return;
            }

            if (EhIluminacaoComandada && !IluminacaoSimplesValida)
            {
                StatusDimensionamento = "Aguardando laço de iluminação";
                return;
            }

            if (!LacoEletricoValido || ComprimentoLacoEletricoM <= 0.0001)
            {
                StatusDimensionamento = "Laço elétrico não comprovado";
                return;
            }

            // Both the trecho limit and the global limit are checked here, before the
            // route-specific labels.
            if (QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001) ||
                QuedaAcumuladaPercentual > (LimiteQuedaGlobalPercentual + 0.0001))
            {
                StatusDimensionamento = "Queda de tensão elevada";
                return;
            }

            if (EhIluminacaoComandada && IluminacaoSimplesValida)
            {
                StatusDimensionamento = QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001)
                    ? "Queda elevada na iluminação"
                    : "Queda por ramos do circuito";
                return;
            }

            if (!EhIluminacaoComandada && TugTueRamosValido)
            {
                StatusDimensionamento = QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001)
                    ? "Queda elevada por ramos"
                    : "Queda calculada até o ponto mais crítico";
                return;
            }

            // A validated BELRAVEL route takes precedence. "Valor editado" marks a breaker that differs
            // from the suggestion.
            if (RotaCriticaBelravelValida && RotaCriticaBelravelM > 0.0001)
            {
                StatusDimensionamento = QuedaTensaoPercentual > (LimiteQuedaTrechoPercentual + 0.0001)
                    ? "Queda elevada na rota BELRAVEL"
                    : (Math.Abs(DisjuntorAdotadoA - DisjuntorSugeridoA) < 0.0001
                        ? "Rota física BELRAVEL"
                        : "Rota BELRAVEL / valor editado");
                return;
            }

            // An BELRAVEL length without a valid critical route means the drop was computed from the
            // Revit length.
            if (ComprimentoBelravelM > 0.0001)
            {
                StatusDimensionamento = "Rota BELRAVEL incompleta; usando Revit";
                return;
            }

            StatusDimensionamento = Math.Abs(DisjuntorAdotadoA - DisjuntorSugeridoA) < 0.0001
                ? "Pré-dimensionado"
                : "Valor editado";
        }

        /// <summary>
        /// Alimentadores de demanda são pré-dimensionados por corrente efetiva da carga.
        /// Portanto a seção mínima do algoritmo inicial (ex.: 2,5 mm² indicativo) não deve
        /// perpetuar essa leitura quando disjuntor/queda/capacidade exigem seção maior.
        /// A seção manual prevalece.
        /// </summary>
        public void AjustarSecaoAdotadaParaFinal()
        {
            // Manual sections and an empty final suggestion are left untouched, and an
            // already-equal section returns without events.
            if (_secaoAlteradaManualmente || SecaoFinalSugeridaMm2 <= 0.0001) return;
            if (Math.Abs(SecaoAdotadaMm2 - SecaoFinalSugeridaMm2) < 0.0001) return;

            _secaoAdotadaMm2 = SecaoFinalSugeridaMm2;
            OnPropertyChanged(nameof(SecaoAdotadaMm2));
            OnPropertyChanged(nameof(SecaoAdotadaTexto));
            RecalcularQuedaTensao();
        }

        /// <summary>
        /// Uses the adopted section. The percentage is relative to TensaoV, so 3.3 V on 220 V gives
        /// 1.5 %. Without a section or a voltage the percentage is 0.
        /// </summary>
        private void RecalcularQuedaTensao()
        {
            var secao = SecaoAdotadaMm2;
            if (secao <= 0.0001)
            {
                QuedaTensaoV = 0.0;
                QuedaTensaoPercentual = 0.0;
                return;
            }

            QuedaTensaoV = CalcularQuedaVParaSecao(secao);
            QuedaTensaoPercentual = TensaoV > 0.0001 ? (QuedaTensaoV / TensaoV) * 100.0 : 0.0;
        }

        /// <summary>
        /// This wrapper and CalcularQuedaVParaSecao use the adopted parallel count. The combined
        /// search calls the explicit-count versions to test candidate counts.
        /// </summary>
        private double CalcularQuedaPercentualParaSecao(double secaoMm2)
        {
            var paralelos = EhAlimentadorDemanda ? CondutoresParalelosPorFase : 1;
            return CalcularQuedaPercentualParaSecaoEParalelos(secaoMm2, paralelos);
        }

        private double CalcularQuedaPercentualParaSecaoEParalelos(double secaoMm2, int paralelos)
        {
            if (secaoMm2 <= 0.0001 || TensaoV <= 0.0001) return 0.0;
            var quedaV = CalcularQuedaVParaSecaoEParalelos(secaoMm2, paralelos);
            return quedaV <= 0.0001 ? 0.0 : (quedaV / TensaoV) * 100.0;
        }

        private double CalcularQuedaVParaSecao(double secaoMm2)
        {
            var paralelos = EhAlimentadorDemanda ? CondutoresParalelosPorFase : 1;
            return CalcularQuedaVParaSecaoEParalelos(secaoMm2, paralelos);
        }

        /// <summary>
        /// The resistance factor is 1 + 0.00393 · (T − 20) at the estimated conductor temperature;
        /// at 70 °C that is 1.1965. A feeder passes its one-way route, a doubled distance below 3
        /// poles, and its section times the parallel count to the service, then applies the factor.
        /// </summary>
        private double CalcularQuedaVParaSecaoEParalelos(double secaoMm2, int paralelos)
        {
            if (secaoMm2 <= 0.0001 || CorrenteA <= 0.0001) return 0.0;

            // Correção do cobre pela temperatura estimada real do condutor.
            var temperaturaRealCondutor = TemperaturaCondutorEstimadaC;
            var fatorTemperaturaResistencia = 1.0 + (0.00393 * (temperaturaRealCondutor - 20.0));

            // Alimentador/demanda usa basicamente a rota da inserção até o QDC/painel.
            // Resultado já ajustado pela temperatura real de equilíbrio térmico do cabo.
            if (EhAlimentadorDemanda)
            {
                var rotaFinalizada = RotaUmSentidoM;
                if (rotaFinalizada <= 0.0001) return 0.0;

                var distanciaEletrica = Polos >= 3 ? rotaFinalizada : rotaFinalizada * 2.0;
                var secaoEfetiva = secaoMm2 * Math.Max(1, paralelos);
                return CircuitoDimensionamentoService.CalcularQuedaPorLacoEletrico(
                    CorrenteA,
                    rotaFinalizada,
                    distanciaEletrica,
                    secaoEfetiva,
                    Polos) * fatorTemperaturaResistencia;
            }

            if (!LacoEletricoValido) return 0.0;

            // Non-feeders with a valid electrical moment use ρ · M / S. Example: ρ 0.0175 at 20
            // °C, M 200 A·m and S 2.5 mm² give 1.4 V. Otherwise the service computes the drop from
            // current, route and loop length.
            var resistividadeDinamicaCobre = 0.0175 * fatorTemperaturaResistencia;
            if (EhIluminacaoComandada && IluminacaoSimplesValida && MomentoEletricoIluminacaoAm > 0.0001)
            {
                return resistividadeDinamicaCobre * MomentoEletricoIluminacaoAm / secaoMm2;
            }

            if (!EhIluminacaoComandada && TugTueRamosValido && MomentoEletricoTugTueAm > 0.0001)
            {
                return resistividadeDinamicaCobre * MomentoEletricoTugTueAm / secaoMm2;
            }

            return CircuitoDimensionamentoService.CalcularQuedaPorLacoEletrico(
                CorrenteA,
                RotaUmSentidoM,
                ComprimentoLacoEletricoM,
                secaoMm2,
                Polos) * fatorTemperaturaResistencia;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event with no check that the name exists. Callers pass nameof so that
        /// renaming a property keeps the bindings in sync.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
