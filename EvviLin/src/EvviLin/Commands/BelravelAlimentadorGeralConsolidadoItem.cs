/*
 * Models the service-entrance row of a root panel. From installed power, a demand factor, voltage
 * and poles it derives the design current, a standard breaker and a conductor section, and it
 * keeps the adopted values, which the user may override. AtualizarEstrutura feeds the inputs: the
 * first call runs InicializarAdocao, and later calls refresh the lists and run AtualizarDemanda.
 * AplicarDemandaAutomatica pushes a computed demand factor. Setters mark a value as manual unless
 * _atualizacaoAutomatica is set. AtualizarDemanda replaces adopted values only where the user has
 * not diverged from the previous suggestion. Recalcular then checks Ib ≤ In ≤ Iz and publishes the
 * status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;

namespace EvviLin.Commands
{
    /// <summary>
    /// Implements INotifyPropertyChanged, so every setter and refresh method raises notices for the
    /// numeric property and for its formatted Texto companion, which is computed from it.
    /// </summary>
    internal sealed class BelravelAlimentadorGeralConsolidadoItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at one conductor per phase; the getter also floors the value at 1.
        /// </summary>
        private int _condutoresParalelosPorFase = 1;
        /// <summary>
        /// Stays PENDENTE until Recalcular sets a real status.
        /// </summary>
        private string _statusDimensionamento = "PENDENTE";
        /// <summary>
        /// Both factors start at 1, so before any demand is applied the demanded power equals the
        /// installed power.
        /// </summary>
        private double _fatorDemandaSugerido = 1d;
        private double _fatorDemandaAdotado = 1d;
        private double _disjuntorAdotadoA;
        private double _secaoAdotadaMm2;
        private BelravelTipoCaboProjetoItem _tipoCaboAdotado;
        /// <summary>
        /// These flags are raised by the public setters when no automatic update is running.
        /// AtualizarDemanda and AplicarDemandaAutomatica read the demand, breaker, section and
        /// paralleling flags to decide whether recomputed values may overwrite the adopted ones.
        /// </summary>
        private bool _demandaAlteradaManualmente;
        private bool _disjuntorAlteradoManualmente;
        private bool _secaoAlteradaManualmente;
        private bool _paralelismoAlteradoManualmente;
        private bool _tipoCaboAlteradoManualmente;
        /// <summary>
        /// Holds the sorted, distinct sections that AtualizarListasDisponiveis rebuilds;
        /// ObterSecaoComercial rounds a minimum section up to an entry of this list.
        /// </summary>
        private readonly List<double> _secoesDisponiveisMm2 = new List<double>();
        private string _regraDemandaSelecionada = string.Empty;
        private string _origemDemanda = string.Empty;
        /// <summary>
        /// True while the class writes values itself, so the setters do not mistake those writes
        /// for user edits.
        /// </summary>
        private bool _atualizacaoAutomatica;
        /// <summary>
        /// Makes the first AtualizarEstrutura call run the full InicializarAdocao instead of a
        /// refresh that preserves choices.
        /// </summary>
        private bool _inicializado;

        public string Painel { get; set; }
        public int QuantidadeSaidas { get; set; }
        public double PotenciaInstaladaVA { get; set; }
        /// <summary>
        /// Clamped on read, so a stored 1.2 reads as 1 and a stored -0.1 reads as 0.
        /// </summary>
        public double FatorDemandaSugerido => Math.Max(0d, Math.Min(1d, _fatorDemandaSugerido));
        /// <summary>
        /// A negative installed power counts as 0; for example 20000 VA with a factor of 0.8 gives
        /// 16000 VA.
        /// </summary>
        public double PotenciaDemandadaSugeridaVA => Math.Max(0d, PotenciaInstaladaVA) * FatorDemandaSugerido;
        public double PotenciaDemandadaVA => Math.Max(0d, PotenciaInstaladaVA) * FatorDemandaAdotado;

        /// <summary>
        /// The setter clamps the value to [0,1] and flags the demand as manual when the user
        /// changes it. It then reruns AtualizarDemanda, so current, breaker, section and
        /// paralleling follow the new factor.
        /// </summary>
        public double FatorDemandaAdotado
        {
            get => Math.Max(0d, Math.Min(1d, _fatorDemandaAdotado));
            set
            {
                var valor = Math.Max(0d, Math.Min(1d, value));
                // Changes below 0.000001 are ignored, so writing back the same value neither flags
                // the demand as manual nor triggers a recalculation.
                if (Math.Abs(_fatorDemandaAdotado - valor) < 0.000001) return;
                if (!_atualizacaoAutomatica) _demandaAlteradaManualmente = true;
                _fatorDemandaAdotado = valor;
                AtualizarDemanda();
            }
        }

        public bool DemandaManual => _demandaAlteradaManualmente;
        public string RegraDemandaSelecionada => _regraDemandaSelecionada ?? string.Empty;
        public string OrigemDemanda => _origemDemanda ?? string.Empty;

        public double TensaoV { get; set; }
        public int Polos { get; set; }
        public double CorrenteInstaladaA { get; set; }
        public double CorrenteProjetoA { get; set; }
        public double DisjuntorSugeridoA { get; set; }
        public double SecaoSugeridaMm2 { get; set; }
        public string Observacao { get; set; }
        /// <summary>
        /// Falls back to the literal "Painel" when no panel name is set.
        /// </summary>
        public string Identificacao => $"PADRÃO DE ENTRADA {Painel ?? "Painel"}";

        /// <summary>
        /// A negative value becomes 0. Changing the breaker only reruns Recalcular;
        /// AjustarParalelismoAutomatico is not called, so conductors per phase stay as they were.
        /// </summary>
        public double DisjuntorAdotadoA
        {
            get => _disjuntorAdotadoA;
            set
            {
                var valor = Math.Max(0d, value);
                if (Math.Abs(_disjuntorAdotadoA - valor) < 0.0001) return;
                if (!_atualizacaoAutomatica) _disjuntorAlteradoManualmente = true;
                _disjuntorAdotadoA = valor;
                OnPropertyChanged(nameof(DisjuntorAdotadoA));
                OnPropertyChanged(nameof(DisjuntorAdotadoTexto));
                Recalcular();
            }
        }

        /// <summary>
        /// A negative value becomes 0. The section is taken as typed, with no rounding to the
        /// commercial list, and only the status and capacity are re-evaluated.
        /// </summary>
        public double SecaoAdotadaMm2
        {
            get => _secaoAdotadaMm2;
            set
            {
                var valor = Math.Max(0d, value);
                if (Math.Abs(_secaoAdotadaMm2 - valor) < 0.0001) return;
                if (!_atualizacaoAutomatica) _secaoAlteradaManualmente = true;
                _secaoAdotadaMm2 = valor;
                OnPropertyChanged(nameof(SecaoAdotadaMm2));
                OnPropertyChanged(nameof(SecaoAdotadaTexto));
                Recalcular();
            }
        }

        /// <summary>
        /// Clamped to 1..8 on write, so 12 becomes 8 and 0 becomes 1. A user change here stops
        /// AtualizarDemanda from resizing the paralleling.
        /// </summary>
        public int CondutoresParalelosPorFase
        {
            get => Math.Max(1, _condutoresParalelosPorFase);
            set
            {
                var valor = Math.Max(1, Math.Min(8, value));
                if (_condutoresParalelosPorFase == valor) return;
                if (!_atualizacaoAutomatica) _paralelismoAlteradoManualmente = true;
                _condutoresParalelosPorFase = valor;
                OnPropertyChanged(nameof(CondutoresParalelosPorFase));
                OnPropertyChanged(nameof(ParalelismoTexto));
                Recalcular();
            }
        }

        /// <summary>
        /// Compares by reference, so another instance with the same Nome still counts as a change.
        /// The installation method and the number of loaded conductors are derived from the cable
        /// type, which is why their notices are raised as well.
        /// </summary>
        public BelravelTipoCaboProjetoItem TipoCaboAdotado
        {
            get => _tipoCaboAdotado;
            set
            {
                if (ReferenceEquals(_tipoCaboAdotado, value)) return;
                if (!_atualizacaoAutomatica) _tipoCaboAlteradoManualmente = true;
                _tipoCaboAdotado = value;
                OnPropertyChanged(nameof(TipoCaboAdotado));
                OnPropertyChanged(nameof(TipoCaboTexto));
                OnPropertyChanged(nameof(MetodoInstalacao));
                OnPropertyChanged(nameof(CondutoresCarregadosTexto));
                Recalcular();
            }
        }

        /// <summary>
        /// The capacity chain runs cable type → method and loaded conductors (Polos floored at 1) →
        /// per-conductor capacity from the service → total. For example, 101 A per conductor with 2
        /// per phase gives 202 A.
        /// </summary>
        public string MetodoInstalacao => BelravelCapacidadeConducaoService.ObterMetodoDoTipoCabo(TipoCaboAdotado);
        public int CondutoresCarregados => BelravelCapacidadeConducaoService.ObterCondutoresCarregadosDoTipoCabo(TipoCaboAdotado, Math.Max(1, Polos));
        public double CapacidadePorCondutorA => BelravelCapacidadeConducaoService.ObterCapacidadeA(MetodoInstalacao, CondutoresCarregados, SecaoAdotadaMm2, TipoCaboAdotado);
        public double CapacidadeTotalA => CapacidadePorCondutorA * CondutoresParalelosPorFase;

        /// <summary>
        /// The private setter maps a blank value to PENDENTE and trims any other value. It also
        /// notifies the two properties that are derived from the status text.
        /// </summary>
        public string StatusDimensionamento
        {
            get => _statusDimensionamento ?? "PENDENTE";
            private set
            {
                _statusDimensionamento = string.IsNullOrWhiteSpace(value) ? "PENDENTE" : value.Trim();
                OnPropertyChanged(nameof(StatusDimensionamento));
                OnPropertyChanged(nameof(ResultadoDimensionamento));
                OnPropertyChanged(nameof(DiagnosticoDimensionamento));
            }
        }

        /// <summary>
        /// Maps the status by its prefix, ignoring case. Anything that starts with neither "OK" nor
        /// "NÃO OK", including PENDENTE and the ATENÇÃO status, yields "ATENÇÃO".
        /// </summary>
        public string ResultadoDimensionamento
        {
            get
            {
                if (StatusDimensionamento.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return "OK";
                if (StatusDimensionamento.StartsWith("NÃO OK", StringComparison.OrdinalIgnoreCase)) return "NÃO OK";
                return "ATENÇÃO";
            }
        }

        /// <summary>
        /// Follows the same order and the same 0.0001 tolerances as Recalcular from the In &lt; Ib
        /// check onward, but gives a readable sentence instead of a status code.
        /// </summary>
        public string DiagnosticoDimensionamento
        {
            get
            {
                // The tolerance lets a 40 A breaker pass against a design current of 40.00005 A.
                if (DisjuntorAdotadoA + 0.0001 < CorrenteProjetoA)
                    return "Disjuntor adotado inferior à corrente de projeto da entrada.";
                if (TipoCaboAdotado == null) return "Selecione o tipo de cabo e o método de instalação.";
                if (SecaoAdotadaMm2 <= 0.0001) return "Selecione a seção adotada.";
                if (CapacidadeTotalA + 0.0001 < DisjuntorAdotadoA)
                    return "A capacidade total dos condutores é inferior ao disjuntor adotado.";
                return "O padrão de entrada atende a Ib ≤ In ≤ Iz total. A queda de tensão não foi verificada porque não existe percurso elétrico associado ao próprio painel raiz.";
            }
        }

        /// <summary>
        /// Clamps the inputs so that negatives become 0 and a null observation becomes empty. Later
        /// calls keep the user's manual flags and recompute demand under the automatic flag, so the
        /// adopted values the user edited survive a refresh.
        /// </summary>
        public void AtualizarEstrutura(
            string painel,
            int quantidadeSaidas,
            double potenciaInstaladaVA,
            double tensaoV,
            int polos,
            double correnteInstaladaA,
            string observacao,
            IList<BelravelTipoCaboProjetoItem> tipos,
            IList<BelravelSecaoCaboProjetoItem> secoes)
        {
            // Captured before InicializarAdocao sets _inicializado, so this call still knows it
            // was the first one.
            var primeiraInicializacao = !_inicializado;

            Painel = painel;
            QuantidadeSaidas = Math.Max(0, quantidadeSaidas);
            PotenciaInstaladaVA = Math.Max(0d, potenciaInstaladaVA);
            TensaoV = Math.Max(0d, tensaoV);
            Polos = Math.Max(0, polos);
            CorrenteInstaladaA = Math.Max(0d, correnteInstaladaA);
            Observacao = observacao ?? string.Empty;

            if (primeiraInicializacao)
            {
                InicializarAdocao(tipos, secoes);
            }
            else
            {
                AtualizarListasDisponiveis(tipos, secoes);
                // The try/finally makes sure the flag is cleared even if recalculation throws;
                // otherwise later user edits would never be flagged as manual.
                _atualizacaoAutomatica = true;
                try
                {
                    AtualizarDemanda();
                }
                finally
                {
                    _atualizacaoAutomatica = false;
                }
            }

            // Notifies the input properties and their Texto forms; the derived results were
            // already notified inside InicializarAdocao or AtualizarDemanda.
            OnPropertyChanged(nameof(Painel));
            OnPropertyChanged(nameof(PainelOrigem));
            OnPropertyChanged(nameof(Identificacao));
            OnPropertyChanged(nameof(QuantidadeSaidas));
            OnPropertyChanged(nameof(QuantidadeSaidasTexto));
            OnPropertyChanged(nameof(PotenciaInstaladaVA));
            OnPropertyChanged(nameof(PotenciaInstaladaTexto));
            OnPropertyChanged(nameof(PotenciaRegistradaTexto));
            OnPropertyChanged(nameof(PotenciaJusanteTexto));
            OnPropertyChanged(nameof(TensaoV));
            OnPropertyChanged(nameof(TensaoTexto));
            OnPropertyChanged(nameof(Polos));
            OnPropertyChanged(nameof(PolosTexto));
            OnPropertyChanged(nameof(CorrenteInstaladaA));
            OnPropertyChanged(nameof(CorrenteInstaladaTexto));
            OnPropertyChanged(nameof(Observacao));
        }

        /// <summary>
        /// The factor is demanded power divided by a reference installed power. The reference is
        /// the current PotenciaInstaladaVA when it is positive, otherwise the new calculated one.
        /// For example, current 40000 VA and demanded 35000 VA give 0.875; current 0, new 50000 and
        /// demanded 35000 give 0.7. A demand above the installed power clamps to 1.
        /// </summary>
        public void AplicarDemandaAutomatica(
            double potenciaInstaladaCalculadaVA,
            double potenciaDemandadaCalculadaVA,
            string regra,
            string origem,
            bool forcarAdocao)
        {
            var instaladaAtual = Math.Max(0d, PotenciaInstaladaVA);
            var instaladaNova = Math.Max(0d, potenciaInstaladaCalculadaVA);
            var demandadaNova = Math.Max(0d, potenciaDemandadaCalculadaVA);
            var referenciaInstalada = instaladaAtual > 0.0001 ? instaladaAtual : instaladaNova;
            var fatorCalculado = referenciaInstalada > 0.0001
                ? demandadaNova / referenciaInstalada
                : 0d;

            _fatorDemandaSugerido = Math.Max(0d, Math.Min(1d, fatorCalculado));
            _regraDemandaSelecionada = regra ?? string.Empty;
            _origemDemanda = origem ?? string.Empty;

            _atualizacaoAutomatica = true;
            try
            {
                // The field is written directly, so the setter's manual flagging is bypassed.
                // Without forcarAdocao a manual factor is kept and only the suggestion changes.
                if (forcarAdocao || !_demandaAlteradaManualmente)
                {
                    _fatorDemandaAdotado = _fatorDemandaSugerido;
                    _demandaAlteradaManualmente = false;
                }

                // Runs even when the adopted factor is unchanged, so a changed installed power or
                // voltage still reaches the current, breaker and section.
                AtualizarDemanda();
            }
            finally
            {
                _atualizacaoAutomatica = false;
            }

            OnPropertyChanged(nameof(FatorDemandaSugerido));
            OnPropertyChanged(nameof(FatorDemandaSugeridoTexto));
            OnPropertyChanged(nameof(PotenciaDemandadaSugeridaVA));
            OnPropertyChanged(nameof(PotenciaSugeridaTexto));
            OnPropertyChanged(nameof(FatorDemandaAdotado));
            OnPropertyChanged(nameof(FatorDemandaAdotadoTexto));
            OnPropertyChanged(nameof(PotenciaDemandadaVA));
            OnPropertyChanged(nameof(PotenciaDemandadaTexto));
            OnPropertyChanged(nameof(DemandaManual));
            OnPropertyChanged(nameof(RegraDemandaSelecionada));
            OnPropertyChanged(nameof(OrigemDemanda));
        }

        /// <summary>
        /// Usado quando a demanda é definida pelo projetista.
        /// </summary>
        public void AtivarDemandaManual(string regra)
        {
            // Neither the adopted factor nor the dimensioning is touched. The current adopted
            // factor becomes the suggestion and is marked manual, so a later
            // AplicarDemandaAutomatica without forcarAdocao keeps it.
            _regraDemandaSelecionada = regra ?? string.Empty;
            _origemDemanda = "Demanda total do painel raiz adotada manualmente pelo projetista.";
            _demandaAlteradaManualmente = true;
            _fatorDemandaSugerido = _fatorDemandaAdotado;

            OnPropertyChanged(nameof(FatorDemandaSugerido));
            OnPropertyChanged(nameof(FatorDemandaSugeridoTexto));
            OnPropertyChanged(nameof(PotenciaDemandadaSugeridaVA));
            OnPropertyChanged(nameof(PotenciaSugeridaTexto));
            OnPropertyChanged(nameof(DemandaManual));
            OnPropertyChanged(nameof(RegraDemandaSelecionada));
            OnPropertyChanged(nameof(OrigemDemanda));
        }

        /// <summary>
        /// Resets adoption. It picks the first available cable type, restores valid factors, runs
        /// the chain current → breaker → section, adopts the suggestions, clears every manual flag,
        /// sizes the paralleling and sets the status. It is public, so calling it again discards
        /// the user's choices.
        /// </summary>
        public void InicializarAdocao(IList<BelravelTipoCaboProjetoItem> tipos, IList<BelravelSecaoCaboProjetoItem> secoes)
        {
            AtualizarListasDisponiveis(tipos, secoes);
            _tipoCaboAdotado = TiposCaboDisponiveis.FirstOrDefault();
            // A factor of 0 or below the tolerance falls back to 1, and 0.6 stays 0.6. The adopted
            // factor falls back to the suggested one in the same way.
            _fatorDemandaSugerido = _fatorDemandaSugerido > 0.0001 ? Math.Min(1d, _fatorDemandaSugerido) : 1d;
            _fatorDemandaAdotado = _fatorDemandaAdotado > 0.0001
                ? Math.Min(1d, _fatorDemandaAdotado)
                : _fatorDemandaSugerido;
            // The order is required: the current needs the factors, voltage and poles; the breaker
            // needs the current; and the section needs the breaker.
            CorrenteProjetoA = CalcularCorrenteLocal(PotenciaDemandadaVA, TensaoV, Polos);
            DisjuntorSugeridoA = SugerirDisjuntorLocal(CorrenteProjetoA);
            SecaoSugeridaMm2 = SugerirSecaoLocal(DisjuntorSugeridoA);
            _disjuntorAdotadoA = DisjuntorSugeridoA;
            // Rounds the suggested section up to a commercial value from the rebuilt list.
            _secaoAdotadaMm2 = ObterSecaoComercial(SecaoSugeridaMm2);
            _condutoresParalelosPorFase = 1;
            _demandaAlteradaManualmente = false;
            _disjuntorAlteradoManualmente = false;
            _secaoAlteradaManualmente = false;
            _paralelismoAlteradoManualmente = false;
            _tipoCaboAlteradoManualmente = false;
            // Must come after the adopted breaker, section and cable type are set, because it
            // reads those fields to work out the capacity.
            AjustarParalelismoAutomatico();
            _inicializado = true;
            Recalcular();
        }

        /// <summary>
        /// Rebuilds the cable-type collection without nulls. It tries to keep the previous choice
        /// by matching Nome without regard to case. If no match exists, the old instance stays
        /// adopted even though it is no longer in the list.
        /// </summary>
        private void AtualizarListasDisponiveis(IList<BelravelTipoCaboProjetoItem> tipos, IList<BelravelSecaoCaboProjetoItem> secoes)
        {
            var tipoAnterior = _tipoCaboAdotado;
            var nomeTipoAnterior = tipoAnterior != null ? tipoAnterior.Nome : string.Empty;

            TiposCaboDisponiveis = new ObservableCollection<BelravelTipoCaboProjetoItem>(
                (tipos ?? new List<BelravelTipoCaboProjetoItem>()).Where(x => x != null));

            if (tipoAnterior != null)
            {
                // A previous type named "PVC" maps to a new instance named "pvc", so the selection
                // survives a catalogue reload.
                _tipoCaboAdotado = TiposCaboDisponiveis.FirstOrDefault(x =>
                    x != null && string.Equals(x.Nome, nomeTipoAnterior, StringComparison.OrdinalIgnoreCase))
                    ?? tipoAnterior;
            }
            else
            {
                _tipoCaboAdotado = TiposCaboDisponiveis.FirstOrDefault();
            }

            // Project sections are merged with the fixed commercial list, then made distinct and
            // sorted. The list therefore always holds at least those 15 values, and a project
            // section such as 300 raises the maximum.
            _secoesDisponiveisMm2.Clear();
            _secoesDisponiveisMm2.AddRange(
                (secoes ?? new List<BelravelSecaoCaboProjetoItem>())
                    .Where(x => x != null && x.SecaoMm2 > 0.0001)
                    .Select(x => x.SecaoMm2)
                    .Concat(new[] { 1.5d, 2.5d, 4d, 6d, 10d, 16d, 25d, 35d, 50d, 70d, 95d, 120d, 150d, 185d, 240d })
                    .Distinct()
                    .OrderBy(x => x));
            OnPropertyChanged(nameof(TiposCaboDisponiveis));
            OnPropertyChanged(nameof(TipoCaboAdotado));
            OnPropertyChanged(nameof(TipoCaboTexto));
        }

        /// <summary>
        /// The permissions are decided before recomputing, against the previous suggestion. An
        /// adopted value follows the new suggestion when it is not manual, is zero, or still equals
        /// the old suggestion. For example, if the suggestion was 50 A and the user left 50 A, a
        /// new suggestion of 63 A is adopted; if the user set 80 A, 80 A is kept.
        /// </summary>
        private void AtualizarDemanda()
        {
            var disjuntorSugeridoAntes = DisjuntorSugeridoA;
            var secaoSugeridaAntes = SecaoSugeridaMm2;
            var permitirDisjuntor = !_disjuntorAlteradoManualmente || _disjuntorAdotadoA <= 0.0001 ||
                                    Math.Abs(_disjuntorAdotadoA - disjuntorSugeridoAntes) < 0.0001;
            var permitirSecao = !_secaoAlteradaManualmente || _secaoAdotadaMm2 <= 0.0001 ||
                                Math.Abs(_secaoAdotadaMm2 - secaoSugeridaAntes) < 0.0001;

            CorrenteProjetoA = CalcularCorrenteLocal(PotenciaDemandadaVA, TensaoV, Polos);
            DisjuntorSugeridoA = SugerirDisjuntorLocal(CorrenteProjetoA);
            SecaoSugeridaMm2 = SugerirSecaoLocal(DisjuntorSugeridoA);

            if (permitirDisjuntor)
            {
                _disjuntorAdotadoA = DisjuntorSugeridoA;
                // Clearing the flag lets later recalculations keep tracking the suggestion.
                _disjuntorAlteradoManualmente = false;
            }

            if (permitirSecao)
            {
                _secaoAdotadaMm2 = ObterSecaoComercial(SecaoSugeridaMm2);
                _secaoAlteradaManualmente = false;
            }

            // Runs after the breaker and section are settled, because the paralleling depends on
            // both, unless the user fixed the count.
            if (!_paralelismoAlteradoManualmente)
                AjustarParalelismoAutomatico();

            OnPropertyChanged(nameof(FatorDemandaAdotado));
            OnPropertyChanged(nameof(FatorDemandaAdotadoTexto));
            OnPropertyChanged(nameof(PotenciaDemandadaVA));
            OnPropertyChanged(nameof(PotenciaDemandadaTexto));
            OnPropertyChanged(nameof(CorrenteProjetoA));
            OnPropertyChanged(nameof(CorrenteProjetoTexto));
            OnPropertyChanged(nameof(DisjuntorSugeridoA));
            OnPropertyChanged(nameof(DisjuntorSugeridoTexto));
            OnPropertyChanged(nameof(DisjuntorAdotadoA));
            OnPropertyChanged(nameof(DisjuntorAdotadoTexto));
            OnPropertyChanged(nameof(SecaoSugeridaMm2));
            OnPropertyChanged(nameof(SecaoSugeridaTexto));
            OnPropertyChanged(nameof(SecaoAdotadaMm2));
            OnPropertyChanged(nameof(SecaoAdotadaTexto));
            OnPropertyChanged(nameof(CondutoresParalelosPorFase));
            OnPropertyChanged(nameof(ParalelismoTexto));
            OnPropertyChanged(nameof(DemandaManual));
            Recalcular();
        }

        /// <summary>
        /// Computes n = ceil(In / capacity per conductor), clamped to 1..8. For example, In 250 A
        /// with 101 A per conductor gives 2.47, which becomes 3. When the capacity or the breaker
        /// is effectively zero, one conductor is used.
        /// </summary>
        private void AjustarParalelismoAutomatico()
        {
            var capacidadeUnitaria = BelravelCapacidadeConducaoService.ObterCapacidadeA(
                MetodoInstalacao,
                CondutoresCarregados,
                _secaoAdotadaMm2,
                _tipoCaboAdotado);
            if (capacidadeUnitaria <= 0.0001 || _disjuntorAdotadoA <= 0.0001)
            {
                _condutoresParalelosPorFase = 1;
                return;
            }

            _condutoresParalelosPorFase = _disjuntorAdotadoA <= capacidadeUnitaria
                ? 1
                : Math.Max(1, Math.Min(8, (int)Math.Ceiling(_disjuntorAdotadoA / capacidadeUnitaria)));
        }

        /// <summary>
        /// The list is sorted, so First returns the smallest section that meets the minimum within
        /// 0.0001. If none does, it returns the largest available section, or 240 if the list were
        /// empty. For example, 20 gives 25, and 300 against a maximum of 240 gives 240.
        /// </summary>
        private double ObterSecaoComercial(double minimaMm2)
        {
            return _secoesDisponiveisMm2
                .Where(x => x + 0.0001 >= minimaMm2)
                .DefaultIfEmpty(_secoesDisponiveisMm2.DefaultIfEmpty(240d).Max())
                .First();
        }

        /// <summary>
        /// The breaker is clamped to 0..500 A before the service is queried, and the result is
        /// capped at 240 mm², so a 630 A breaker is sized as 500 A.
        /// </summary>
        private static double SugerirSecaoLocal(double disjuntorA)
        {
            return Math.Min(240d, CircuitoDimensionamentoService.SugerirSecaoInicialPublica(Math.Min(Math.Max(0d, disjuntorA), 500d)));
        }

        /// <summary>
        /// With 3 or more poles, I = S / (√3·V); otherwise I = S / V, using V as given. For
        /// example, 30000 VA at 380 V with 3 poles gives 45.58 A, and 10000 VA at 220 V with 2
        /// poles gives 45.45 A. Zero power or voltage yields 0.
        /// </summary>
        private static double CalcularCorrenteLocal(double potenciaVA, double tensaoV, int polos)
        {
            if (potenciaVA <= 0.0001 || tensaoV <= 0.0001)
                return 0d;

            return polos >= 3
                ? potenciaVA / (Math.Sqrt(3d) * tensaoV)
                : potenciaVA / tensaoV;
        }

        /// <summary>
        /// Picks the smallest standard rating at or above the current, so 45.58 A gives 50 A and a
        /// current of 0 gives 2 A. FirstOrDefault yields 0 above 1600 A, and the &gt; 0.0001 test
        /// then falls back to the top rating of 1600 A.
        /// </summary>
        private static double SugerirDisjuntorLocal(double correnteA)
        {
            var padroes = new[] { 2d, 4d, 6d, 10d, 16d, 20d, 25d, 32d, 40d, 50d, 63d, 80d, 100d, 125d, 160d, 200d, 250d, 315d, 400d, 500d, 630d, 800d, 1000d, 1250d, 1600d };
            var escolhido = padroes.FirstOrDefault(x => x + 0.0001 >= correnteA);
            return escolhido > 0.0001 ? escolhido : padroes.Last();
        }

        /// <summary>
        /// Raises the capacity notices first, then applies the checks in order; the first failure
        /// sets a NÃO OK status and returns. Passing every check yields ATENÇÃO, because voltage
        /// drop is not evaluated for this row.
        /// </summary>
        public void Recalcular()
        {
            OnPropertyChanged(nameof(CapacidadePorCondutorA));
            OnPropertyChanged(nameof(CapacidadeTotalA));
            OnPropertyChanged(nameof(CapacidadePorCondutorTexto));
            OnPropertyChanged(nameof(CapacidadeTotalTexto));
            OnPropertyChanged(nameof(MetodoInstalacao));
            OnPropertyChanged(nameof(CondutoresCarregadosTexto));

            if (DisjuntorAdotadoA <= 0.0001)
            {
                StatusDimensionamento = "NÃO OK — definir disjuntor";
                return;
            }

            if (DisjuntorAdotadoA + 0.0001 < CorrenteProjetoA)
            {
                StatusDimensionamento = "NÃO OK — In < Ib";
                return;
            }

            if (TipoCaboAdotado == null)
            {
                StatusDimensionamento = "NÃO OK — definir cabo/método";
                return;
            }

            if (SecaoAdotadaMm2 <= 0.0001)
            {
                StatusDimensionamento = "NÃO OK — definir seção";
                return;
            }

            // For example, 2 × 101 A = 202 A against a 250 A breaker fails with Iz < In.
            if (CapacidadeTotalA + 0.0001 < DisjuntorAdotadoA)
            {
                StatusDimensionamento = "NÃO OK — Iz < In";
                return;
            }

            StatusDimensionamento = "ATENÇÃO — corrente/capacidade atendidas; queda não verificada";
        }

        /// <summary>
        /// The Texto properties format with the current culture and show "—" when the value is zero
        /// or within the 0.0001 tolerance.
        /// </summary>
        public string QuantidadeSaidasTexto => QuantidadeSaidas.ToString(CultureInfo.CurrentCulture);
        public string PotenciaInstaladaTexto => PotenciaInstaladaVA > 0.0001 ? PotenciaInstaladaVA.ToString("N0", CultureInfo.CurrentCulture) + " VA" : "—";
        public string PotenciaSugeridaTexto => PotenciaDemandadaSugeridaVA > 0.0001 ? PotenciaDemandadaSugeridaVA.ToString("N0", CultureInfo.CurrentCulture) + " VA" : "—";
        public string PotenciaDemandadaTexto => PotenciaDemandadaVA > 0.0001 ? PotenciaDemandadaVA.ToString("N0", CultureInfo.CurrentCulture) + " VA" : "—";
        public string TensaoTexto => TensaoV > 0.0001 ? TensaoV.ToString("N0", CultureInfo.CurrentCulture) + " V" : "—";
        public string PolosTexto => Polos > 0 ? Polos.ToString(CultureInfo.CurrentCulture) + "P" : "—";
        public string CorrenteInstaladaTexto => CorrenteInstaladaA > 0.0001 ? CorrenteInstaladaA.ToString("N2", CultureInfo.CurrentCulture) + " A" : "—";
        public string CorrenteProjetoTexto => CorrenteProjetoA > 0.0001 ? CorrenteProjetoA.ToString("N2", CultureInfo.CurrentCulture) + " A" : "—";
        public string DisjuntorSugeridoTexto => DisjuntorSugeridoA > 0.0001 ? DisjuntorSugeridoA.ToString("N0", CultureInfo.CurrentCulture) + " A" : "—";
        public string DisjuntorAdotadoTexto => DisjuntorAdotadoA > 0.0001 ? DisjuntorAdotadoA.ToString("N0", CultureInfo.CurrentCulture) + " A" : "—";
        public string SecaoSugeridaTexto => SecaoSugeridaMm2 > 0.0001 ? SecaoSugeridaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" : "—";
        public string SecaoAdotadaTexto => SecaoAdotadaMm2 > 0.0001 ? SecaoAdotadaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" : "—";
        public string ParalelismoTexto => CondutoresParalelosPorFase.ToString(CultureInfo.CurrentCulture) + " por fase";
        public string TipoCaboTexto => TipoCaboAdotado == null ? "Não definido" : TipoCaboAdotado.Nome;
        public string CondutoresCarregadosTexto => CondutoresCarregados > 0 ? CondutoresCarregados.ToString(CultureInfo.CurrentCulture) : "—";
        public string CapacidadePorCondutorTexto => CapacidadePorCondutorA > 0.0001 ? CapacidadePorCondutorA.ToString("N2", CultureInfo.CurrentCulture) + " A" : "—";
        public string CapacidadeTotalTexto => CapacidadeTotalA > 0.0001 ? CapacidadeTotalA.ToString("N2", CultureInfo.CurrentCulture) + " A" : "—";

        /// <summary>
        /// Fixed values cover the columns that do not apply to the entrance row; its destination,
        /// drop, limit, path and residual-current fields show "—".
        /// </summary>
        public string Numero => "GERAL";
        public string PainelOrigem => Painel ?? string.Empty;
        public string PainelDestino => "—";
        public string TipoCircuito => "Padrão de entrada";
        public string PotenciaRegistradaTexto => PotenciaInstaladaTexto;
        public string PotenciaJusanteTexto => PotenciaInstaladaTexto;
        public string FatorDemandaSugeridoTexto => FatorDemandaSugerido.ToString("N3", CultureInfo.CurrentCulture);
        public string FatorDemandaAdotadoTexto => FatorDemandaAdotado.ToString("N3", CultureInfo.CurrentCulture);
        /// <summary>
        /// The minimum required tabulated current shown is the adopted breaker itself, matching the
        /// In ≤ Iz check in Recalcular.
        /// </summary>
        public string CorrenteTabeladaMinimaRequeridaTexto => DisjuntorAdotadoA > 0.0001 ? DisjuntorAdotadoA.ToString("N2", CultureInfo.CurrentCulture) + " A" : "—";
        public string AgrupamentoTexto => CondutoresParalelosPorFase.ToString(CultureInfo.CurrentCulture);
        /// <summary>
        /// A literal string, so it keeps the comma whatever the current culture.
        /// </summary>
        public string FcaTexto => "1,00";
        public string CriterioGovernante => "Capacidade térmica";
        public string QuedaTrechoTexto => "—";
        public string LimiteQuedaTrechoTexto => "—";
        public string QuedaAnteriorTexto => "—";
        public string QuedaAcumuladaTexto => "—";
        public string LimiteGlobalTexto => "—";
        public string MaiorPercursoFaseTexto => "—";
        public string MaiorPercursoComSobraTexto => "—";
        public string SecaoFinalTexto => SecaoAdotadaTexto;
        public string ProtecaoIdrTexto => "—";
        public string SensibilidadeTexto => "—";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void OnPropertyChanged(string nome)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }

        /// <summary>
        /// AtualizarListasDisponiveis replaces the whole collection rather than editing it, then
        /// raises a notice for this property.
        /// </summary>
        public ObservableCollection<BelravelTipoCaboProjetoItem> TiposCaboDisponiveis { get; set; } = new ObservableCollection<BelravelTipoCaboProjetoItem>();
    }
}
