/*
 * Holds one grid row that checks the grounding of a feeder between an origin panel and a
 * destination panel under a chosen scheme (TN-S, TN-C, TN-C-S, TT or IT). Each settable input
 * raises PropertyChanged for itself and for every derived text that reads it, so bound views
 * refresh. Derived values chain: candidate split points feed split-point validity, which feeds
 * PenNoAlimentador, then StatusPen, then StatusTopologia and Resultado. Circuit and panel counts
 * are plain auto-properties that raise nothing, so callers fill them and then call
 * NotificarResumo. PEN data arrives through AtualizarDadosPen, and a stored RA value through
 * CarregarRaPersistido.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.ComponentModel;
namespace EvviLin.Commands
{
    // =======================
    // MODELO (LINHAS DA GRID)
    // =======================
    internal sealed class BelravelAterramentoItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Default scheme; the Esquema setter also falls back to this value when given null.
        /// </summary>
        private string _esquema = "TN-S";
        /// <summary>
        /// Phase-to-neutral voltage, which AtualizarU0PelaTensaoLinhaLinha can overwrite from a
        /// line-to-line value.
        /// </summary>
        private double _u0V = 127.0;
        private double _raOhm;
        /// <summary>
        /// Kept in step with _raOhm by the RaOhm setter and CarregarRaPersistido; RaInformado needs
        /// both this flag and a positive resistance.
        /// </summary>
        private bool _raInformado;
        /// <summary>
        /// Default residual rated current in mA and touch voltage limit in V; both setters clamp
        /// negative input to zero.
        /// </summary>
        private double _idrMa = 30.0;
        private double _ulV = 50.0;

        private string _pontoSeparacaoPen = string.Empty;
        private string _painelOrigem = string.Empty;
        private string _painelDestino = string.Empty;

        /// <summary>
        /// PEN cross-section, material and availability are written only through AtualizarDadosPen
        /// and are exposed read-only.
        /// </summary>
        private double _secaoPenMm2;
        private string _materialPen = string.Empty;
        private bool _dadosPenDisponiveis;

        /// <summary>
        /// A new origin can change the split-point list, its validity and whether the PEN runs in
        /// this feeder, so every dependent text is notified too.
        /// </summary>
        public string PainelOrigem
        {
            get => _painelOrigem ?? string.Empty;
            set
            {
                _painelOrigem = value ?? string.Empty;
                OnChanged(nameof(PainelOrigem));
                OnChanged(nameof(AlimentadorTexto));
                OnChanged(nameof(PontosSeparacaoDisponiveis));
                OnChanged(nameof(PontoSeparacaoValidoNoRamo));
                OnChanged(nameof(PenNoAlimentador));
                OnChanged(nameof(StatusPen));
                OnChanged(nameof(StatusTopologia));
                OnChanged(nameof(Resultado));
            }
        }

        public string PainelDestino
        {
            get => _painelDestino ?? string.Empty;
            set
            {
                _painelDestino = value ?? string.Empty;
                OnChanged(nameof(PainelDestino));
                OnChanged(nameof(AlimentadorTexto));
                OnChanged(nameof(PontosSeparacaoDisponiveis));
                OnChanged(nameof(PontoSeparacaoValidoNoRamo));
                OnChanged(nameof(PenNoAlimentador));
                OnChanged(nameof(StatusPen));
                OnChanged(nameof(StatusTopologia));
                OnChanged(nameof(Resultado));
            }
        }

        /// <summary>
        /// Shows "Configuração geral" only when both panels are blank; otherwise it shows, for
        /// example, "QGBT → QD1", and a blank side stays empty around the arrow.
        /// </summary>
        public string AlimentadorTexto
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PainelOrigem) &&
                    string.IsNullOrWhiteSpace(PainelDestino))
                    return "Configuração geral";

                return (PainelOrigem ?? string.Empty) + " → " + (PainelDestino ?? string.Empty);
            }
        }

        /// <summary>
        /// Builds a new list on each read: the trimmed origin, then the trimmed destination unless
        /// it normalizes to the same panel. For example, origin "QD-1" and destination "qd 1" give
        /// only ["QD-1"].
        /// </summary>
        public IList<string> PontosSeparacaoDisponiveis
        {
            get
            {
                var pontos = new List<string>();

                if (!string.IsNullOrWhiteSpace(PainelOrigem))
                    pontos.Add(PainelOrigem.Trim());

                if (!string.IsNullOrWhiteSpace(PainelDestino) &&
                    !pontos.Any(x => PainelLocalIgual(x, PainelDestino)))
                    pontos.Add(PainelDestino.Trim());

                return pontos;
            }
        }

        /// <summary>
        /// Only TN-C-S limits the split point to this feeder's panels. A blank split point counts
        /// as valid here, so the status texts report it as undefined rather than as invalid.
        /// </summary>
        public bool PontoSeparacaoValidoNoRamo
        {
            get
            {
                if (!EhTnCs)
                    return true;

                if (string.IsNullOrWhiteSpace(PontoSeparacaoPen))
                    return true;

                return PontosSeparacaoDisponiveis
                    .Any(x => PainelLocalIgual(x, PontoSeparacaoPen));
            }
        }

        /// <summary>
        /// Compares panel names after trimming, upper-casing and dropping every character that is
        /// not a letter or digit, so "Q.D-1" equals "qd 1". Blank values, and values with no
        /// letters or digits, all reduce to an empty string and compare equal.
        /// </summary>
        private static bool PainelLocalIgual(string a, string b)
        {
            static string Normalizar(string valor)
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return string.Empty;

                return new string(valor
                    .Trim()
                    .ToUpperInvariant()
                    .Where(char.IsLetterOrDigit)
                    .ToArray());
            }

            return string.Equals(
                Normalizar(a),
                Normalizar(b),
                StringComparison.OrdinalIgnoreCase);
        }


        // TN-S
        public int AlimentadoresConformes { get; set; }
        /// <summary>
        /// These counts raise no change notification; after setting them, call NotificarResumo so
        /// the summaries and Resultado refresh.
        /// </summary>
        public int CircuitosConformes { get; set; }
        public int Pendentes { get; set; }
        public int NaoConformes { get; set; }

        // detalhamento auditável das pendências TN
        public int PendentesCurvaTempo { get; set; }
        /// <summary>
        /// Breakdown of Pendentes by cause, read only by MotivoPendenciasTn to explain a pending TN
        /// result.
        /// </summary>
        public int PendentesIccMinimaOrigem { get; set; }
        public int PendentesXr { get; set; }
        public int PendentesProtecao { get; set; }
        public int PendentesOutros { get; set; }

        // TT
        public int CircuitosTtConformes { get; set; }
        /// <summary>
        /// TT counts that feed ResumoTt and decide the TT branch of Resultado.
        /// </summary>
        public int CircuitosTtSemIdr { get; set; }
        public int CircuitosTtNaoConformes { get; set; }
        public int PaineisTtConformes { get; set; }
        public int PaineisTtPendentes { get; set; }

        /// <summary>
        /// Numbers are formatted with the current culture, and the wording is fixed, so any change
        /// here also changes Resultado's text.
        /// </summary>
        public string ResumoTt => "Painéis conformes: " + PaineisTtConformes.ToString(CultureInfo.CurrentCulture) +
                                   " | Painéis pendentes: " + PaineisTtPendentes.ToString(CultureInfo.CurrentCulture) +
                                   " | Circuitos conformes: " + CircuitosTtConformes.ToString(CultureInfo.CurrentCulture) +
                                   " | Sem IDR: " + CircuitosTtSemIdr.ToString(CultureInfo.CurrentCulture) +
                                   " | Não conformes: " + CircuitosTtNaoConformes.ToString(CultureInfo.CurrentCulture);

        public string ResumoTn => "Alimentadores conformes: " + AlimentadoresConformes.ToString(CultureInfo.CurrentCulture) +
                                   " | Circuitos conformes: " + CircuitosConformes.ToString(CultureInfo.CurrentCulture) +
                                   " | Pendentes: " + Pendentes.ToString(CultureInfo.CurrentCulture) +
                                   " | Não conformes: " + NaoConformes.ToString(CultureInfo.CurrentCulture);

        // evita afirmação vaga quando falta curva/Icc mínima/X-R/proteção.
        public string MotivoPendenciasTn
        {
            // Returns empty when nothing is pending. With PendentesCurvaTempo = 2 and PendentesXr
            // = 1 it gives "2 dependem da curva tempo × corrente; Icc mínima informada; X/R não
            // informado (propagação conservadora)", and the X/R part carries no count. When
            // Pendentes > 0 but every breakdown count is zero, it falls back to a generic phrase.
            get
            {
                if (Pendentes <= 0)
                    return string.Empty;

                var partes = new List<string>();

                if (PendentesCurvaTempo > 0)
                    partes.Add(PendentesCurvaTempo.ToString(CultureInfo.CurrentCulture) + " dependem da curva tempo × corrente");

                if (PendentesIccMinimaOrigem > 0)
                    partes.Add(PendentesIccMinimaOrigem.ToString(CultureInfo.CurrentCulture) + " dependem da confirmação da Icc mínima da origem");

                if (PendentesXr > 0)
                    partes.Add("Icc mínima informada; X/R não informado (propagação conservadora)");

                if (PendentesProtecao > 0)
                    partes.Add(PendentesProtecao.ToString(CultureInfo.CurrentCulture) + " dependem de dados da proteção");

                if (PendentesOutros > 0)
                    partes.Add(PendentesOutros.ToString(CultureInfo.CurrentCulture) + " possuem outras verificações pendentes");

                return partes.Count > 0
                    ? string.Join("; ", partes)
                    : "verificações dependem de confirmação técnica";
            }
        }

        /// <summary>
        /// Stores any non-null string as given. An unknown scheme makes the conductor texts show
        /// "Não definido" and Resultado show "Esquema não definido.".
        /// </summary>
        public string Esquema
        {
            get => _esquema;
            set
            {
                _esquema = value ?? "TN-S";
                OnChanged(nameof(Esquema));
                OnChanged(nameof(EhTt));
                OnChanged(nameof(EhTnCs));
                OnChanged(nameof(PontoSeparacaoAplicavel));
                OnChanged(nameof(PenNoAlimentador));
                OnChanged(nameof(StatusPen));
                OnChanged(nameof(EntradaCondutoresTexto));
                OnChanged(nameof(SaidaCondutoresTexto));
                OnChanged(nameof(StatusTopologia));
                OnChanged(nameof(RaStatusTexto));
                OnChanged(nameof(Resultado));
            }
        }

        /// <summary>
        /// These checks trim the scheme and ignore case, so " tt " counts as TT.
        /// </summary>
        public bool EhTt => string.Equals((Esquema ?? string.Empty).Trim(), "TT", StringComparison.OrdinalIgnoreCase);
        public bool EhTnCs => string.Equals((Esquema ?? string.Empty).Trim(), "TN-C-S", StringComparison.OrdinalIgnoreCase);
        public bool PontoSeparacaoAplicavel => EhTnCs;

        /// <summary>
        /// A blank value means the TN-C-S split point is still undefined, which makes StatusPen,
        /// StatusTopologia and Resultado report it as pending.
        /// </summary>
        public string PontoSeparacaoPen
        {
            get => _pontoSeparacaoPen ?? string.Empty;
            set
            {
                _pontoSeparacaoPen = value ?? string.Empty;
                OnChanged(nameof(PontoSeparacaoPen));
                OnChanged(nameof(PontoSeparacaoValidoNoRamo));
                OnChanged(nameof(PenNoAlimentador));
                OnChanged(nameof(StatusPen));
                OnChanged(nameof(EntradaCondutoresTexto));
                OnChanged(nameof(SaidaCondutoresTexto));
                OnChanged(nameof(StatusTopologia));
                OnChanged(nameof(Resultado));
            }
        }

        public double SecaoPenMm2 => _secaoPenMm2;
        public string MaterialPen => _materialPen ?? string.Empty;
        public bool DadosPenDisponiveis => _dadosPenDisponiveis;

        /// <summary>
        /// O PEN existe no setor avaliado quando:
        /// - TN-C: o PEN percorre toda a instalação;
        /// - TN-C-S: a separação ocorre em algum ponto deste ramo.
        /// </summary>
        public bool PenNoAlimentador
        {
            // TN-C always carries the PEN. For TN-C-S, a blank or foreign split point gives false.
            // A split at the origin means N and PE were already separate on entry, so the result
            // is false. Only a split at the destination keeps the PEN in this feeder. Example:
            // origin QGBT, destination QD1, split "QD1" gives true; split "QGBT" gives false.
            get
            {
                var esquema = (Esquema ?? string.Empty).Trim().ToUpperInvariant();

                if (esquema == "TN-C")
                    return true;

                if (esquema != "TN-C-S" ||
                    string.IsNullOrWhiteSpace(PontoSeparacaoPen) ||
                    !PontoSeparacaoValidoNoRamo)
                    return false;

                if (PainelLocalIgual(PontoSeparacaoPen, PainelOrigem))
                    return false;

                return PainelLocalIgual(PontoSeparacaoPen, PainelDestino);
            }
        }

        private double SecaoMinimaPenMm2
        {
            // Minimum PEN section by material: aluminium ("ALUMINIO", "AL", "AL …") needs 16 mm²,
            // copper ("COBRE", "COPPER", "CU", "CU …") needs 10 mm². Aluminium is tested first.
            // Anything else returns 0, which StatusPen treats as an unknown material.
            get
            {
                var material = (MaterialPen ?? string.Empty)
                    .Trim()
                    .ToUpperInvariant();

                if (material.Contains("ALUM") || material == "AL" || material.StartsWith("AL "))
                    return 16.0;

                if (material.Contains("COBRE") || material.Contains("COPPER") || material == "CU" || material.StartsWith("CU "))
                    return 10.0;

                return 0.0;
            }
        }

        public string StatusPen
        {
            // Checks run in order: scheme applies, then (for TN-C-S) the split point is defined,
            // valid and in this feeder, then the section is known, then the material is known,
            // then the section is compared with the minimum. Sections up to 0.0001 mm² count as
            // missing.
            get
            {
                var esquema = (Esquema ?? string.Empty).Trim().ToUpperInvariant();

                if (esquema != "TN-C" && esquema != "TN-C-S")
                    return "Não aplicável";

                if (esquema == "TN-C-S")
                {
                    if (string.IsNullOrWhiteSpace(PontoSeparacaoPen))
                        return "PENDENTE — ponto de separação PEN não definido";

                    if (!PontoSeparacaoValidoNoRamo)
                        return "PENDENTE — ponto de separação PEN inválido para este alimentador";

                    if (!PenNoAlimentador)
                        return "Não aplicável — N e PE já estão separados antes deste alimentador";
                }

                if (!DadosPenDisponiveis || SecaoPenMm2 <= 0.0001)
                    return "PENDENTE — seção do PEN não determinada";

                var minimo = SecaoMinimaPenMm2;

                if (minimo <= 0.0001)
                    return "PENDENTE — material do PEN não identificado";

                // The 0.0001 tolerance stops rounding noise from failing an exact minimum. For
                // example, copper 6 mm² fails with "mínimo 10 mm²", while copper 10 mm² or 9.99995
                // mm² passes.
                if (SecaoPenMm2 + 0.0001 < minimo)
                    return "NÃO CONFORME — PEN " +
                        SecaoPenMm2.ToString("0.##", CultureInfo.CurrentCulture) +
                        " mm² " + MaterialPen +
                        "; mínimo " +
                        minimo.ToString("0.##", CultureInfo.CurrentCulture) + " mm²";

                return "CONFORME — PEN " +
                    SecaoPenMm2.ToString("0.##", CultureInfo.CurrentCulture) +
                    " mm² " + MaterialPen +
                    " (mínimo " +
                    minimo.ToString("0.##", CultureInfo.CurrentCulture) + " mm²)";
            }
        }

        /// <summary>
        /// A negative section is stored as 0, and a section of 0 keeps StatusPen pending even when
        /// disponiveis is true.
        /// </summary>
        internal void AtualizarDadosPen(double secaoMm2, string material, bool disponiveis)
        {
            _secaoPenMm2 = Math.Max(0.0, secaoMm2);
            _materialPen = material ?? string.Empty;
            _dadosPenDisponiveis = disponiveis;

            OnChanged(nameof(SecaoPenMm2));
            OnChanged(nameof(MaterialPen));
            OnChanged(nameof(DadosPenDisponiveis));
            OnChanged(nameof(StatusPen));
            OnChanged(nameof(StatusTopologia));
            OnChanged(nameof(Resultado));
        }

        public string EntradaCondutoresTexto
        {
            get
            {
                // Describes the conductors entering the feeder. The scheme is trimmed and
                // upper-cased, so "tn-s" also matches.
                var esquema = (Esquema ?? string.Empty).Trim().ToUpperInvariant();

                if (esquema == "TN-C-S")
                    return "Fases + PEN até o ponto de separação";

                if (esquema == "TN-C")
                    return "Fases + PEN em toda a instalação";

                if (esquema == "TN-S")
                    return "Fases + N + PE separados desde a origem";

                if (esquema == "TT")
                    return "Fases + N; PE por aterramento local";

                if (esquema == "IT")
                    return "Conforme configuração específica do sistema IT";

                return "Não definido";
            }
        }

        public string SaidaCondutoresTexto
        {
            get
            {
                // For TN-C-S the text names the split point exactly as typed, not its normalized
                // form.
                var esquema = (Esquema ?? string.Empty).Trim().ToUpperInvariant();

                if (esquema == "TN-C-S")
                {
                    if (!string.IsNullOrWhiteSpace(PontoSeparacaoPen))
                        return "Fases + N + PE após " + PontoSeparacaoPen;

                    return "N + PE separados após ponto ainda não definido";
                }

                if (esquema == "TN-C")
                    return "PEN permanece combinado";

                if (esquema == "TN-S")
                    return "N + PE permanecem separados";

                if (esquema == "TT")
                    return "N e PE permanecem independentes";

                if (esquema == "IT")
                    return "Conforme configuração específica do sistema IT";

                return "Não definido";
            }
        }

        public string StatusTopologia
        {
            // Builds on the leading words of StatusPen ("NÃO CONFORME", "PENDENTE", "Não
            // aplicável"), so rewording StatusPen changes what this method and Resultado pick. For
            // TN-C-S, "Não aplicável" there means the split is at the origin, which is reported
            // here as a defined split.
            get
            {
                if (!EhTnCs)
                    return "Não aplicável";

                if (string.IsNullOrWhiteSpace(PontoSeparacaoPen))
                    return "PENDENTE — informe onde o PEN é separado em N + PE";

                if (!PontoSeparacaoValidoNoRamo)
                    return "PENDENTE — o ponto de separação informado não pertence a " + AlimentadorTexto;

                var statusPen = StatusPen ?? string.Empty;

                if (statusPen.StartsWith("NÃO CONFORME", StringComparison.OrdinalIgnoreCase))
                    return statusPen + " — separe N e PE antes do alimentador ou revise a seção do PEN";

                if (statusPen.StartsWith("PENDENTE", StringComparison.OrdinalIgnoreCase))
                    return statusPen;

                if (statusPen.StartsWith("Não aplicável", StringComparison.OrdinalIgnoreCase))
                    return "Definido — separação deste alimentador em " +
                        PontoSeparacaoPen + "; N e PE devem permanecer separados a jusante";

                return "Definido — separação deste alimentador em " +
                    PontoSeparacaoPen + "; N e PE devem permanecer separados a jusante | " +
                    statusPen;
            }
        }

        public double U0V
        {
            get => _u0V;
            set
            {
                // Negative voltages are stored as 0.
                _u0V = Math.Max(0.0, value);
                OnChanged(nameof(U0V));
                OnChanged(nameof(Resultado));
            }
        }

        public void AtualizarU0PelaTensaoLinhaLinha(double tensaoLinhaLinhaV)
        {
            // Non-positive input leaves U0 unchanged. The value is line-to-line divided by √3,
            // snapped to the nearest standard voltage when within the larger of 5 V or 8 %.
            // Examples: 220 → 127.02 → 127; 380 → 219.39 → 220; 600 → 346.41, which is 69 V from
            // 277 and above the 27.7 V limit, so it stays 346.4. On a tie, the earlier value in
            // the array wins.
            if (tensaoLinhaLinhaV <= 0.0)
                return;

            var calculado = tensaoLinhaLinhaV / Math.Sqrt(3.0);
            var canonica = new[] { 110.0, 115.0, 120.0, 127.0, 220.0, 230.0, 240.0, 254.0, 277.0 }
                .OrderBy(x => Math.Abs(x - calculado))
                .First();

            U0V = Math.Abs(canonica - calculado) <= Math.Max(5.0, calculado * 0.08)
                ? canonica
                : Math.Round(calculado, 1);
        }

        public double RaOhm
        {
            get => _raOhm;
            set
            {
                // Any non-positive resistance is stored as 0 and marks RA as not provided, so 0 Ω
                // acts as "not provided".
                _raOhm = Math.Max(0.0, value);
                _raInformado = _raOhm > 0.0;
                OnChanged(nameof(RaOhm));
                OnChanged(nameof(RaInformado));
                OnChanged(nameof(RaStatusTexto));
                OnChanged(nameof(Resultado));
            }
        }

        public bool RaInformado => _raInformado && _raOhm > 0.0;

        public string RaStatusTexto
        {
            get
            {
                if (EhTt) return RaInformado ? "RA informado/confirmado" : "PENDENTE — informe/confirme RA";
                return "Não aplicável";
            }
        }

        internal void CarregarRaPersistido(double valor, bool informado)
        {
            // Writes the fields directly, not through the setter. A stored value counts only if it
            // was flagged as provided and is positive; otherwise RA resets to 0. For example,
            // (12.5, false) loads as 0 and not provided.
            _raInformado = informado && valor > 0.0;
            _raOhm = _raInformado ? Math.Max(0.0, valor) : 0.0;
            OnChanged(nameof(RaOhm));
            OnChanged(nameof(RaInformado));
            OnChanged(nameof(RaStatusTexto));
            OnChanged(nameof(Resultado));
        }

        public double IdrMa
        {
            get => _idrMa;
            set
            {
                // Negative input is clamped to 0.
                _idrMa = Math.Max(0.0, value);
                OnChanged(nameof(IdrMa));
                OnChanged(nameof(Resultado));
            }
        }

        public double UlV
        {
            get => _ulV;
            set
            {
                _ulV = Math.Max(0.0, value);
                OnChanged(nameof(UlV));
                OnChanged(nameof(Resultado));
            }
        }

        public string Resultado
        {
            get
            {
                // The scheme is upper-cased but not trimmed here, unlike EhTt and EhTnCs.
                var e = (Esquema ?? "").ToUpperInvariant();

                if (e == "TT")
                {
                    // Without a confirmed RA, the TT result is pending, and it is worse when any
                    // circuit fails or lacks a residual-current device. With RA confirmed, failing
                    // circuits come first, then pending panels, and only then compliance.
                    if (!RaInformado)
                    {
                        if (CircuitosTtNaoConformes > 0 || CircuitosTtSemIdr > 0)
                            return "NÃO CONFORME/PENDENTE — RA não informado/confirmado | " + ResumoTt;
                        return "PENDENTE — informar/confirmar resistência do eletrodo RA | " + ResumoTt;
                    }

                    if (CircuitosTtNaoConformes > 0 || CircuitosTtSemIdr > 0)
                        return "NÃO CONFORME/PENDENTE — " + ResumoTt;

                    if (PaineisTtPendentes > 0)
                        return "PENDENTE — " + ResumoTt;

                    return "CONFORME NO CRITÉRIO RA × IΔn ≤ UL — " + ResumoTt + " | Tempo real depende da curva/tipo do IDR.";
                }

                // TN-C, TN-S and TN-C-S all take this branch. For TN-S, StatusPen is "Não
                // aplicável", so only the circuit counts decide.
                if (e.StartsWith("TN"))
                {
                    // An undefined TN-C-S split point overrides all counts.
                    if (e == "TN-C-S" && string.IsNullOrWhiteSpace(PontoSeparacaoPen))
                        return "PENDENTE — ponto de separação do PEN não definido — " + ResumoTn;

                    var statusPen = StatusPen ?? string.Empty;

                    // A non-compliant PEN section overrides the circuit counts.
                    if (statusPen.StartsWith("NÃO CONFORME", StringComparison.OrdinalIgnoreCase))
                        return statusPen + " — separe N e PE antes do alimentador ou revise a seção do PEN | " + ResumoTn;

                    // A pending PEN status blocks the result when the PEN actually runs in this
                    // feeder or the split point does not belong to it. Otherwise the circuit
                    // counts decide.
                    if (statusPen.StartsWith("PENDENTE", StringComparison.OrdinalIgnoreCase) &&
                        (PenNoAlimentador || !PontoSeparacaoValidoNoRamo))
                        return statusPen + " | " + ResumoTn;

                    // Example: NaoConformes = 0 and Pendentes = 3 gives "PENDENTE — Motivo: …"
                    // with the breakdown. Any non-compliant circuit gives NÃO CONFORME whatever is
                    // pending.
                    if (NaoConformes <= 0)
                    {
                        if (Pendentes <= 0)
                            return "CONFORME — " + ResumoTn;

                        return "PENDENTE — Motivo: " + MotivoPendenciasTn + " | " + ResumoTn;
                    }

                    return "NÃO CONFORME — " + ResumoTn;
                }

                // IT is never concluded automatically; it returns a fixed notice.
                if (e == "IT")
                    return "Análise específica necessária: primeira e segunda falta não são concluídas automaticamente.";

                return "Esquema não definido.";
            }
        }

        /// <summary>
        /// Call this after writing the count properties, which raise no notifications themselves;
        /// it refreshes every text built from them.
        /// </summary>
        public void NotificarResumo()
        {
            OnChanged(nameof(Resultado));
            OnChanged(nameof(ResumoTn));
            OnChanged(nameof(MotivoPendenciasTn));
            OnChanged(nameof(ResumoTt));
            OnChanged(nameof(StatusPen));
            OnChanged(nameof(StatusTopologia));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event with the given property name only when a handler is attached.
        /// </summary>
        private void OnChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

}
