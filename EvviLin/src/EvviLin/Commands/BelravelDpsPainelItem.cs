/*
 * Holds one panel row of DPS and main IDR data and turns it into display text for a bound view.
 * Editable values live in backing fields whose setters clamp or normalise input and raise
 * PropertyChanged for themselves and for derived properties that read them. Catalog and result
 * values are plain auto-properties that raise nothing when assigned. Most derived texts are
 * computed on every read, return a placeholder such as "—", "Não" or an empty string when UsarDps
 * or UsarIdrPrincipal is off, and format numbers with up to two decimals in the current culture.
 * The back-up protection check compares the project's upstream device against the catalog's
 * maximum current and type, using TipoRetaguardaCatalogoCompativel to keep breakers apart from
 * fuses.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    /// <summary>
    /// Bindable item: consumers subscribe to PropertyChanged and re-read the text properties named
    /// in each event, since none of the texts is cached.
    /// </summary>
    internal sealed class BelravelDpsPainelItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the setters below; the remaining backing fields and their starting
        /// values are declared at the end of the class.
        /// </summary>
        private bool _usarDps;
        private int _polosDpsNecessarios;
        private double _protecaoRetaguardaA;
        private double _distanciaEquipamentoM;
        private bool _usarIdrPrincipal;

        // Esquema de aterramento do diagrama, lido apenas como contexto.
        // Este painel não altera projeto, filtro, tipo de DPS ou validade do PEN.
        public string EsquemaAterramentoProjeto { get; set; } = string.Empty;

        // Ponto real de separação entre PE e PEN/PN no unifilar.
        // Este painel não reclassifica neutro/PEN nem sugere inclusão/exclusão de DR.
        public string PontoSeparacaoPenProjeto { get; set; } = string.Empty;

        /// <summary>
        /// Panel name and Revit element id of the equipment; both are plain auto-properties, so
        /// changing them notifies nothing.
        /// </summary>
        public string Painel { get; set; }
        public ElementId EquipamentoId { get; set; }

        /// <summary>
        /// IDR catalog data assigned from outside; ModeloIdrCatalogo is the only one of these read
        /// by a text property here, in ModeloIdrCatalogoTexto.
        /// </summary>
        public string FabricanteIdrCatalogo { get; set; } = string.Empty;
        public string LinhaIdrCatalogo { get; set; } = string.Empty;
        public string ModeloIdrCatalogo { get; set; } = string.Empty;
        public string ClasseIdrCatalogo { get; set; } = string.Empty;
        public string FonteIdrCatalogo { get; set; } = string.Empty;

        /// <summary>
        /// DPS catalog values are plain auto-properties, so assigning
        /// ProtecaoRetaguardaMaxCatalogoA or TipoProtecaoRetaguardaCatalogo does not by itself
        /// refresh RetaguardaMaxCatalogoTexto or SituacaoRetaguardaTexto in a bound view.
        /// </summary>
        public double UpDpsCatalogoV { get; set; }
        public int PolosDpsCatalogo { get; set; }
        public double ProtecaoRetaguardaMaxCatalogoA { get; set; }
        public double TensaoAplicadaDpsV { get; set; }
        public string FabricanteDpsCatalogo { get; set; } = string.Empty;
        public string LinhaDpsCatalogo { get; set; } = string.Empty;
        public string ModeloDpsCatalogo { get; set; } = string.Empty;
        /// <summary>
        /// Joins maker and model with an em dash, dropping whichever side is blank after trimming.
        /// For example "ACME" and "X20" give "ACME — X20", while a blank maker gives just "X20".
        /// Unlike most texts here, it does not check UsarDps.
        /// </summary>
        public string ModeloDpsCatalogoTexto
        {
            get
            {
                var fabricante = (FabricanteDpsCatalogo ?? string.Empty).Trim();
                var modelo = (ModeloDpsCatalogo ?? string.Empty).Trim();
                if (fabricante.Length == 0)
                    return modelo;

                if (modelo.Length == 0)
                    return fabricante;

                return fabricante + " — " + modelo;
            }
        }
        public string FonteDpsCatalogo { get; set; } = string.Empty;
        /// <summary>
        /// Picks one of four messages. DPS off gives "Não aplicável"; a distance of zero gives "not
        /// informed"; above 10 m adds the over-10 m warning; otherwise the distance is shown
        /// plainly. For example 12.5 gives "12,5 m — distância entre estágios superior a 10 m" in a
        /// culture that uses a decimal comma, and exactly 10 falls into the plain branch.
        /// </summary>
        public string AvaliacaoDistanciaDpsTexto
        {
            get
            {
                if (!UsarDps)
                    return "Não aplicável";

                // Zero means unset, because the DistanciaEquipamentoM setter clamps negative input
                // to 0.
                if (DistanciaEquipamentoM <= 0d)
                    return "Não informada — seleção válida; coordenação entre estágios não concluída";

                if (DistanciaEquipamentoM > 10.0)
                    return DistanciaEquipamentoM.ToString("0.##", CultureInfo.CurrentCulture) + " m — distância entre estágios superior a 10 m";

                return DistanciaEquipamentoM.ToString("0.##", CultureInfo.CurrentCulture) + " m — distância informada";
            }
        }
        public string EsquemaLigacaoDpsCatalogo { get; set; } = string.Empty;
        public string TipoProtecaoRetaguardaCatalogo { get; set; } = string.Empty;
        public string GrupoCoordenacaoDpsCatalogo { get; set; } = string.Empty;
        public string EsquemasAterramentoDpsCatalogo { get; set; } = string.Empty;

        /// <summary>
        /// Outcome strings filled in from outside; the class only stores them, and
        /// StatusCompatibilidadeIdr is shown through StatusCompatibilidadeIdrTexto.
        /// </summary>
        public string TipoDpsRequerido { get; set; } = string.Empty;
        public string StatusCompatibilidadeDps { get; set; } = string.Empty;
        public string ResultadoCoordenacaoDps { get; set; } = string.Empty;
        public double CorrenteProtecaoAssociadaA { get; set; }

        /// <summary>
        /// IDR requirement and catalog figures; the matching texts show "—" for zero or negative
        /// values, or when the main IDR is off.
        /// </summary>
        public int PolosIdrNecessarios { get; set; }
        public double TensaoIdrAplicadaV { get; set; }
        public double CorrenteIdrCatalogoA { get; set; }
        public int PolosIdrCatalogo { get; set; }
        public double TensaoIdrCatalogoV { get; set; }
        public string TipoClasseIdrRequerida { get; set; } = string.Empty;
        public string StatusCompatibilidadeIdr { get; set; } = string.Empty;

        /// <summary>
        /// Turning DPS use on or off changes what every DPS display text returns, since each falls
        /// back to a placeholder when off. The setter therefore announces all of them, and returns
        /// early when the value is unchanged so no events fire.
        /// </summary>
        public bool UsarDps
        {
            get => _usarDps;
            set
            {
                if (_usarDps == value)
                    return;

                _usarDps = value;
                OnPropertyChanged(nameof(UsarDps));
                OnPropertyChanged(nameof(TipoTexto));
                OnPropertyChanged(nameof(UcTexto));
                OnPropertyChanged(nameof(InTexto));
                OnPropertyChanged(nameof(ImaxTexto));
                OnPropertyChanged(nameof(StatusTexto));
                OnPropertyChanged(nameof(AvaliacaoDistanciaDpsTexto));
                OnPropertyChanged(nameof(ProtecaoMontanteProjetoTexto));
                OnPropertyChanged(nameof(RetaguardaMaxCatalogoTexto));
                OnPropertyChanged(nameof(SituacaoRetaguardaTexto));
                OnPropertyChanged(nameof(PolosDpsNecessariosTexto));
                OnPropertyChanged(nameof(EsquemaLigacaoDpsTexto));
            }
        }

        // Tipo 2 | Tipo 1 + Tipo 2 | Tipo 1
        public string Tipo
        {
            get => _tipo;
            set
            {
                if (_tipo == value)
                    return;

                _tipo = value;
                OnPropertyChanged(nameof(Tipo));
                OnPropertyChanged(nameof(TipoTexto));
            }
        }

        /// <summary>
        /// Changes smaller than 0.0001 V are treated as no change and raise nothing, which keeps
        /// floating-point noise from repeated two-way binding from firing events.
        /// </summary>
        public double UcV
        {
            get => _ucV;
            set
            {
                if (Math.Abs(_ucV - value) < 0.0001)
                    return;

                _ucV = value;
                OnPropertyChanged(nameof(UcV));
                OnPropertyChanged(nameof(UcTexto));
            }
        }

        // Corrente nominal de descarga
        public double InKa
        {
            get => _inKa;
            set
            {
                if (Math.Abs(_inKa - value) < 0.0001)
                    return;

                _inKa = value;
                OnPropertyChanged(nameof(InKa));
                OnPropertyChanged(nameof(InTexto));
            }
        }

        // Corrente máxima de descarga
        public double ImaxKa
        {
            get => _imaxKa;
            set
            {
                if (Math.Abs(_imaxKa - value) < 0.0001)
                    return;

                _imaxKa = value;
                OnPropertyChanged(nameof(ImaxKa));
                OnPropertyChanged(nameof(ImaxTexto));
            }
        }

        /// <summary>
        /// Negative input is stored as 0. This setter has no equality check, so every assignment
        /// raises PropertyChanged.
        /// </summary>
        public double UpMaximoRequeridoV
        {
            get => _upMaximoRequeridoV;
            set
            {
                _upMaximoRequeridoV = Math.Max(0d, value);
                OnPropertyChanged(nameof(UpMaximoRequeridoV));
            }
        }

        /// <summary>
        /// Clamps negatives to 0 and refreshes the text, which shows "—" when the count is 0 or the
        /// DPS is off; for example -2 is stored as 0 and displays "—".
        /// </summary>
        public int PolosDpsNecessarios
        {
            get => _polosDpsNecessarios;
            set
            {
                _polosDpsNecessarios = Math.Max(0, value);
                OnPropertyChanged(nameof(PolosDpsNecessarios));
                OnPropertyChanged(nameof(PolosDpsNecessariosTexto));
            }
        }

        public string PolosDpsNecessariosTexto
        {
            get
            {
                return UsarDps && PolosDpsNecessarios > 0
                    ? PolosDpsNecessarios.ToString(CultureInfo.CurrentCulture)
                    : "—";
            }
        }

        /// <summary>
        /// Null is stored as an empty string, so the getter never returns null; the text property
        /// trims and substitutes "—" for blank values.
        /// </summary>
        public string EsquemaLigacaoDps
        {
            get => _esquemaLigacaoDps;
            set
            {
                _esquemaLigacaoDps = value ?? string.Empty;
                OnPropertyChanged(nameof(EsquemaLigacaoDps));
                OnPropertyChanged(nameof(EsquemaLigacaoDpsTexto));
            }
        }

        public string EsquemaLigacaoDpsTexto
        {
            get
            {
                return UsarDps && !string.IsNullOrWhiteSpace(EsquemaLigacaoDps)
                    ? EsquemaLigacaoDps.Trim()
                    : "—";
            }
        }

        /// <summary>
        /// Null becomes an empty string. This text is the project-side input to
        /// TipoRetaguardaCatalogoCompativel.
        /// </summary>
        public string TipoProtecaoRetaguarda
        {
            get => _tipoProtecaoRetaguarda;
            set
            {
                _tipoProtecaoRetaguarda = value ?? string.Empty;
                OnPropertyChanged(nameof(TipoProtecaoRetaguarda));
                OnPropertyChanged(nameof(ProtecaoMontanteProjetoTexto));
            }
        }

        /// <summary>
        /// The current of the existing upstream protection, clamped to be non-negative; 0 is read
        /// as "not determined" by both texts it refreshes.
        /// </summary>
        public double ProtecaoRetaguardaA
        {
            get => _protecaoRetaguardaA;
            set
            {
                _protecaoRetaguardaA = Math.Max(0d, value);
                OnPropertyChanged(nameof(ProtecaoRetaguardaA));
                OnPropertyChanged(nameof(ProtecaoMontanteProjetoTexto));
                OnPropertyChanged(nameof(SituacaoRetaguardaTexto));
            }
        }

        /// <summary>
        /// With the DPS on and a current above 0.0001 A, shows type and current, e.g. "Disjuntor"
        /// and 25 give "Disjuntor — 25 A". A blank type falls back to "Proteção existente — 25 A".
        /// </summary>
        public string ProtecaoMontanteProjetoTexto
        {
            get
            {
                if (!UsarDps)
                    return "—";

                if (ProtecaoRetaguardaA <= 0.0001)
                    return "Não determinada";

                var tipo = string.IsNullOrWhiteSpace(TipoProtecaoRetaguarda)
                    ? "Proteção existente"
                    : TipoProtecaoRetaguarda.Trim();

                return tipo + " — " + ProtecaoRetaguardaA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
            }
        }

        /// <summary>
        /// Shows the catalog's maximum back-up current with the catalog's type appended. When the
        /// maximum is unset (at most 0.0001 A), it shows the type alone, or "Não informada" when
        /// the type is blank too. The type text is used as stored, without trimming.
        /// </summary>
        public string RetaguardaMaxCatalogoTexto
        {
            get
            {
                if (!UsarDps)
                    return "—";

                if (ProtecaoRetaguardaMaxCatalogoA <= 0.0001)
                {
                    if (!string.IsNullOrWhiteSpace(TipoProtecaoRetaguardaCatalogo))
                        return TipoProtecaoRetaguardaCatalogo;

                    return "Não informada";
                }

                var texto = ProtecaoRetaguardaMaxCatalogoA.ToString("0.##", CultureInfo.CurrentCulture) + " A";

                if (!string.IsNullOrWhiteSpace(TipoProtecaoRetaguardaCatalogo))
                    return texto + " — " + TipoProtecaoRetaguardaCatalogo;

                return texto;
            }
        }

        /// <summary>
        /// Makes type texts comparable: trims, upper-cases with the invariant culture, then strips
        /// the Portuguese accents that upper-casing produces. For example " fusível gG" becomes
        /// "FUSIVEL GG". The accent replacements only work because they run after ToUpperInvariant,
        /// since lowercase accented letters are not listed.
        /// </summary>
        private static string NormalizarTipoRetaguarda(string valor)
        {
            return (valor ?? string.Empty)
                .Trim()
                .ToUpperInvariant()
                .Replace("Á", "A")
                .Replace("À", "A")
                .Replace("Â", "A")
                .Replace("Ã", "A")
                .Replace("É", "E")
                .Replace("Ê", "E")
                .Replace("Í", "I")
                .Replace("Ó", "O")
                .Replace("Ô", "O")
                .Replace("Õ", "O")
                .Replace("Ú", "U")
                .Replace("Ç", "C");
        }

        // Disjuntores e DIAZED/fusíveis não são tabelas intercambiáveis:
        // a comparação separa disjuntor de fusível.
        public static bool TipoRetaguardaCatalogoCompativel(string tipoProjeto, string tipoCatalogo)
        {
            var projeto = NormalizarTipoRetaguarda(tipoProjeto);
            var catalogo = NormalizarTipoRetaguarda(tipoCatalogo);
            if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(catalogo))
                return false;

            // Breaker is tested first, so a project text that contains both breaker and fuse
            // keywords is judged as a breaker.
            bool projetoDisjuntor = projeto.Contains("DISJUNTOR") || projeto.Contains("BREAKER");
            bool projetoFusivel = projeto.Contains("FUSIVEL") || projeto.Contains("FUSE") ||
                                  projeto.Contains("DIAZED") || projeto.Contains("NH") ||
                                  projeto.Contains("GL/GG") || projeto.Contains("GG");
            bool catalogoDisjuntor = catalogo.Contains("DISJUNTOR") || catalogo.Contains("BREAKER");
            bool catalogoFusivel = catalogo.Contains("FUSIVEL") || catalogo.Contains("FUSE") ||
                                   catalogo.Contains("DIAZED") || catalogo.Contains("NH") ||
                                   catalogo.Contains("GL/GG") || catalogo.Contains("GG");

            if (projetoDisjuntor)
                return catalogoDisjuntor;

            if (projetoFusivel)
                return catalogoFusivel;

            // Fallback for types that are neither breaker nor fuse: "SECCIONADOR" matches
            // "SECCIONADOR TRIPOLAR" in either order of arguments.
            return catalogo.Contains(projeto) || projeto.Contains(catalogo);
        }

        /// <summary>
        /// Decision chain for the back-up check. First, DPS off gives "Não aplicável". Next, an
        /// unknown project current gives "not determined", plus the catalog limit when one exists.
        /// Next, a missing catalog limit gives a type-only verdict. Then an over-limit current
        /// calls for dedicated protection. Finally the type check decides between the partial and
        /// the full pass.
        /// </summary>
        public string SituacaoRetaguardaTexto
        {
            get
            {
                if (!UsarDps)
                    return "Não aplicável";

                if (ProtecaoRetaguardaA <= 0.0001)
                {
                    if (ProtecaoRetaguardaMaxCatalogoA > 0.0001)
                        return "Proteção montante não determinada — verificar retaguarda do catálogo até " +
                               ProtecaoRetaguardaMaxCatalogoA.ToString("0.##", CultureInfo.CurrentCulture) + " A";

                    return "Proteção montante não determinada";
                }

                // Computed before the limit checks because both the no-limit branch and the final
                // branches depend on it.
                var tipoCompativel = TipoRetaguardaCatalogoCompativel(
                    TipoProtecaoRetaguarda,
                    TipoProtecaoRetaguardaCatalogo);

                if (ProtecaoRetaguardaMaxCatalogoA <= 0.0001)
                {
                    if (!tipoCompativel)
                        return "Proteção existente identificada; tipo/limite de retaguarda não comprovados pelo catálogo";

                    return "Tipo de proteção compatível; catálogo sem limite máximo de corrente informado";
                }

                // A 0.001 A tolerance avoids rounding false alarms. With a 32 A limit, a 32 A
                // current passes and 40 A returns "Proteção dedicada necessária — 40 A excede o
                // máximo de 32 A". The over-limit verdict is returned before the type is
                // considered.
                if (ProtecaoRetaguardaA > ProtecaoRetaguardaMaxCatalogoA + 0.001)
                    return "Proteção dedicada necessária — " +
                           ProtecaoRetaguardaA.ToString("0.##", CultureInfo.CurrentCulture) +
                           " A excede o máximo de " +
                           ProtecaoRetaguardaMaxCatalogoA.ToString("0.##", CultureInfo.CurrentCulture) + " A";

                // The current fits but the types did not match, so the message names what the
                // catalog declares, or says the catalog gave no type.
                if (!tipoCompativel)
                {
                    var tipoRequerido = string.IsNullOrWhiteSpace(TipoProtecaoRetaguardaCatalogo)
                        ? "tipo de retaguarda não informado pelo catálogo"
                        : "catálogo requer/declara: " + TipoProtecaoRetaguardaCatalogo.Trim();

                    return "Corrente atende (" +
                           ProtecaoRetaguardaA.ToString("0.##", CultureInfo.CurrentCulture) +
                           " A ≤ " + ProtecaoRetaguardaMaxCatalogoA.ToString("0.##", CultureInfo.CurrentCulture) +
                           " A), mas o tipo da proteção existente não está comprovado — " + tipoRequerido;
                }

                return "Proteção existente atende — tipo compatível e " +
                       ProtecaoRetaguardaA.ToString("0.##", CultureInfo.CurrentCulture) +
                       " A ≤ " + ProtecaoRetaguardaMaxCatalogoA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
            }
        }

        /// <summary>
        /// Negative distances are stored as 0, which AvaliacaoDistanciaDpsTexto reports as not
        /// informed.
        /// </summary>
        public double DistanciaEquipamentoM
        {
            get => _distanciaEquipamentoM;
            set
            {
                _distanciaEquipamentoM = Math.Max(0d, value);
                OnPropertyChanged(nameof(DistanciaEquipamentoM));
                OnPropertyChanged(nameof(AvaliacaoDistanciaDpsTexto));
            }
        }

        /// <summary>
        /// Turning the main IDR on or off refreshes the status, current and sensitivity texts; the
        /// setter returns early when the value is unchanged.
        /// </summary>
        public bool UsarIdrPrincipal
        {
            get => _usarIdrPrincipal;
            set
            {
                if (_usarIdrPrincipal == value)
                    return;

                _usarIdrPrincipal = value;
                OnPropertyChanged(nameof(UsarIdrPrincipal));
                OnPropertyChanged(nameof(IdrPrincipalStatusTexto));
                OnPropertyChanged(nameof(IdrPrincipalCorrenteTexto));
                OnPropertyChanged(nameof(IdrPrincipalSensibilidadeTexto));
            }
        }

        /// <summary>
        /// The 0.0001 tolerance skips near-equal assignments; negative values are not clamped here.
        /// </summary>
        public double CorrenteIdrPrincipalA
        {
            get => _correnteIdrPrincipalA;
            set
            {
                if (Math.Abs(_correnteIdrPrincipalA - value) < 0.0001)
                    return;

                _correnteIdrPrincipalA = value;
                OnPropertyChanged(nameof(CorrenteIdrPrincipalA));
                OnPropertyChanged(nameof(IdrPrincipalCorrenteTexto));
            }
        }

        /// <summary>
        /// Sensitivity in mA, with the same 0.0001 change tolerance as the current.
        /// </summary>
        public double SensibilidadeIdrPrincipalMa
        {
            get => _sensibilidadeIdrPrincipalMa;
            set
            {
                if (Math.Abs(_sensibilidadeIdrPrincipalMa - value) < 0.0001)
                    return;

                _sensibilidadeIdrPrincipalMa = value;
                OnPropertyChanged(nameof(SensibilidadeIdrPrincipalMa));
                OnPropertyChanged(nameof(IdrPrincipalSensibilidadeTexto));
            }
        }

        /// <summary>
        /// Blank input is stored as "Automático", so the getter never returns blank. The comparison
        /// ignores case: setting " automático " after "Automático" returns early and keeps the
        /// stored capitalisation without raising an event.
        /// </summary>
        public string ClasseIdrPrincipal
        {
            get => string.IsNullOrWhiteSpace(_classeIdrPrincipal) ? "Automático" : _classeIdrPrincipal;
            set
            {
                var normalizado = string.IsNullOrWhiteSpace(value) ? "Automático" : value.Trim();
                if (string.Equals(_classeIdrPrincipal, normalizado, StringComparison.OrdinalIgnoreCase))
                    return;

                _classeIdrPrincipal = normalizado;
                OnPropertyChanged(nameof(ClasseIdrPrincipal));
            }
        }
        /// <summary>
        /// "Sim"/"Não" flag text for the DPS column.
        /// </summary>
        public string StatusTexto
        {
            get
            {
                if (!UsarDps)
                    return "Não";

                return "Sim";
            }
        }

        /// <summary>
        /// Empty when the DPS is off, and a null Tipo also shows as empty.
        /// </summary>
        public string TipoTexto
        {
            get
            {
                if (!UsarDps)
                    return string.Empty;

                return Tipo ?? string.Empty;
            }
        }

        /// <summary>
        /// For example a UcV of 275 shows "275 V"; the "0.##" format drops trailing zeros and keeps
        /// at most two decimals.
        /// </summary>
        public string UcTexto
        {
            get
            {
                if (!UsarDps)
                    return string.Empty;

                return UcV.ToString("0.##", CultureInfo.CurrentCulture) + " V";
            }
        }

        /// <summary>
        /// Values are in kA: 20 shows "20 kA", 12.5 shows "12,5 kA" in a culture that uses a
        /// decimal comma.
        /// </summary>
        public string InTexto
        {
            get
            {
                if (!UsarDps)
                    return string.Empty;

                return InKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA";
            }
        }

        public string ImaxTexto
        {
            get
            {
                if (!UsarDps)
                    return string.Empty;

                return ImaxKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA";
            }
        }

        /// <summary>
        /// "Sim"/"Não" flag text for the main IDR.
        /// </summary>
        public string IdrPrincipalStatusTexto
        {
            get
            {
                if (!UsarIdrPrincipal)
                    return "Não";

                return "Sim";
            }
        }

        /// <summary>
        /// For example 63 shows "63 A"; when the main IDR is off this is empty rather than "—".
        /// </summary>
        public string IdrPrincipalCorrenteTexto
        {
            get
            {
                if (!UsarIdrPrincipal)
                    return string.Empty;

                return CorrenteIdrPrincipalA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
            }
        }

        public string IdrPrincipalSensibilidadeTexto
        {
            get
            {
                if (!UsarIdrPrincipal)
                    return string.Empty;

                return SensibilidadeIdrPrincipalMa.ToString("0.##", CultureInfo.CurrentCulture) + " mA";
            }
        }

        /// <summary>
        /// Shows "—" when the main IDR is off or the current is not positive. The negated
        /// comparison also sends NaN to "—", because NaN &gt; 0 is false.
        /// </summary>
        public string CorrenteProtecaoAssociadaTexto
        {
            get
            {
                if (!UsarIdrPrincipal || !(CorrenteProtecaoAssociadaA > 0d))
                    return "—";

                return CorrenteProtecaoAssociadaA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
            }
        }

        public string CorrenteIdrCatalogoTexto
        {
            get
            {
                if (!UsarIdrPrincipal || !(CorrenteIdrCatalogoA > 0d))
                    return "—";

                return CorrenteIdrCatalogoA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
            }
        }

        /// <summary>
        /// Appends "P" to the pole count: 4 shows "4P", and 0 or less shows "—".
        /// </summary>
        public string PolosIdrNecessariosTexto
        {
            get
            {
                if (!UsarIdrPrincipal || PolosIdrNecessarios <= 0)
                    return "—";

                return PolosIdrNecessarios.ToString(CultureInfo.CurrentCulture) + "P";
            }
        }

        public string PolosIdrCatalogoTexto
        {
            get
            {
                if (!UsarIdrPrincipal || PolosIdrCatalogo <= 0)
                    return "—";

                return PolosIdrCatalogo.ToString(CultureInfo.CurrentCulture) + "P";
            }
        }

        /// <summary>
        /// Same rule as the other IDR numeric texts: off, zero, negative or NaN values show "—".
        /// </summary>
        public string TensaoIdrAplicadaTexto
        {
            get
            {
                if (!UsarIdrPrincipal || !(TensaoIdrAplicadaV > 0d))
                    return "—";

                return TensaoIdrAplicadaV.ToString("0.##", CultureInfo.CurrentCulture) + " V";
            }
        }

        public string TensaoIdrCatalogoTexto
        {
            get
            {
                if (!UsarIdrPrincipal || !(TensaoIdrCatalogoV > 0d))
                    return "—";

                return TensaoIdrCatalogoV.ToString("0.##", CultureInfo.CurrentCulture) + " V";
            }
        }

        /// <summary>
        /// Empty when the main IDR is off, otherwise the required class text, with null shown as
        /// empty.
        /// </summary>
        public string TipoClasseIdrRequeridaTexto
        {
            get
            {
                if (!UsarIdrPrincipal)
                    return string.Empty;

                return TipoClasseIdrRequerida ?? string.Empty;
            }
        }

        /// <summary>
        /// Shows "—" for a blank model or when the main IDR is off, otherwise the model as stored,
        /// without trimming.
        /// </summary>
        public string ModeloIdrCatalogoTexto
        {
            get
            {
                if (!UsarIdrPrincipal || string.IsNullOrWhiteSpace(ModeloIdrCatalogo))
                    return "—";

                return ModeloIdrCatalogo;
            }
        }

        /// <summary>
        /// "Não utilizado" when the main IDR is off; otherwise the externally supplied status, with
        /// null shown as empty.
        /// </summary>
        public string StatusCompatibilidadeIdrTexto
        {
            get
            {
                if (!UsarIdrPrincipal)
                    return "Não utilizado";

                return StatusCompatibilidadeIdr ?? string.Empty;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising an event harmless when nothing is subscribed
        /// yet, for instance while setters run before the item is bound.
        /// </summary>
        private void OnPropertyChanged(string nome)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }

        /// <summary>
        /// Starting values of a new item: "Tipo 2", Uc 275 V, In 20 kA, Imax 40 kA, a main IDR of
        /// 63 A and 300 mA, and class "Automático", the same value the class getter uses for
        /// blanks.
        /// </summary>
        private string _tipo = "Tipo 2";
        private double _ucV = 275;
        private double _inKa = 20;
        private double _imaxKa = 40;
        private double _upMaximoRequeridoV = 1.5;
        private string _esquemaLigacaoDps = string.Empty;
        private string _tipoProtecaoRetaguarda = string.Empty;
        private double _correnteIdrPrincipalA = 63;
        private double _sensibilidadeIdrPrincipalMa = 300;
        private string _classeIdrPrincipal = "Automático";

    }
}
