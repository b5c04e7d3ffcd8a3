/*
 * Holds one protective-device catalog record as bindable properties, raising PropertyChanged for
 * each edited value. Text setters turn null into an empty string, and numeric setters clamp
 * negatives to zero. Curve handling ties several members together: Categoria, TipoClasse and
 * OrigemDados decide whether a B/C/D curve applies and whether it may be edited, and changing
 * category or class can clear a curve that no longer fits. The setters also raise change notices
 * for the derived curve properties, so bound views refresh them.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace EvviLin.Commands
{
    internal sealed class BelravelDispositivoCatalogoItem : INotifyPropertyChanged
    {
        /// <summary>
        /// A new item is a two-pole 6 A "Disjuntor" whose origin text contains "oficial", so its
        /// curve is not editable until OrigemDados changes.
        /// </summary>
        private string _categoria = "Disjuntor";
        private string _fabricante = "";
        private string _linha = "";
        private string _modelo = "";
        private int _polos = 2;
        private double _correnteA = 6.0;
        private string _curva = "";
        private double _icnKa = 6.0;
        private double _tensaoV = 220.0;
        private string _tipoClasse = "";
        private double _sensibilidadeMa = 0.0;
        private double _ucV = 0.0;
        private double _inKa = 0.0;
        private double _imaxKa = 0.0;
        private double _upV = 0.0;
        private double _protecaoRetaguardaMaxA = 0.0;
        private string _tipoProtecaoRetaguarda = "";
        private string _esquemaLigacao = "";
        private string _grupoCoordenacao = "";
        private string _esquemasAterramento = "";
        private string _fonte = "Cadastro manual";
        private string _origemDados = "Catálogo oficial BELRAVEL";

        public string Categoria
        {
            get { return _categoria; }
            set
            {
                _categoria = value ?? "";
                // Limpa curva herdada do tipo "Minidisjuntor": em outras categorias não faz sentido oferecer BCD / N/A.
                if (!string.Equals(_categoria.Trim(), "Disjuntor", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(_curva))
                {
                    _curva = string.Empty;
                    OnChanged(nameof(Curva));
                }
                // The three derived curve properties depend on the category, so they are announced
                // after every change.
                OnChanged(nameof(Categoria));
                OnChanged(nameof(CurvaBcdAplicavel));
                OnChanged(nameof(CurvaCadastroTexto));
                OnChanged(nameof(CurvaCadastroEditavel));
            }
        }

        public string Fabricante
        {
            get { return _fabricante; }
            set { _fabricante = value ?? ""; OnChanged(nameof(Fabricante)); }
        }

        public string Linha
        {
            get { return _linha; }
            set { _linha = value ?? ""; OnChanged(nameof(Linha)); }
        }

        public string Modelo
        {
            get { return _modelo; }
            set { _modelo = value ?? ""; OnChanged(nameof(Modelo)); }
        }

        public int Polos
        {
            get { return _polos; }
            // Zero or negative pole counts are raised to 1, e.g. 0 becomes 1.
            set { _polos = Math.Max(1, value); OnChanged(nameof(Polos)); }
        }

        public double CorrenteA
        {
            get { return _correnteA; }
            // Negative currents are clamped to 0, e.g. -3 becomes 0; the other numeric ratings
            // below follow the same rule.
            set { _correnteA = Math.Max(0.0, value); OnChanged(nameof(CorrenteA)); }
        }

        public string Curva
        {
            get { return _curva; }
            set
            {
                // Input is trimmed and upper-cased, so " c " is stored as "C" and "n/a" as "N/A".
                string normalizada = (value ?? string.Empty).Trim().ToUpperInvariant();
                _curva = string.Equals(normalizada, "N/A", StringComparison.OrdinalIgnoreCase) ? "N/A" : normalizada;
                OnChanged(nameof(Curva));
                OnChanged(nameof(CurvaCadastroTexto));
                OnChanged(nameof(CurvaCadastroEditavel));
            }
        }

        /// <summary>
        /// Spaces, hyphens and underscores are removed before the search, so "Mini-Disjuntor" and
        /// "mini disjuntor" both match.
        /// </summary>
        private static bool EhTipoMinidisjuntor(string tipoClasse)
        {
            string n = (tipoClasse ?? string.Empty).Trim().ToUpperInvariant()
                .Replace(" ", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty);
            return n.IndexOf("MINIDISJUNTOR", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True only when OrigemDados is non-blank and does not contain "oficial" in any case; a
        /// blank origin is not manual.
        /// </summary>
        private bool EhCadastroManual
        {
            get { return !string.IsNullOrWhiteSpace(OrigemDados) && OrigemDados.IndexOf("oficial", StringComparison.OrdinalIgnoreCase) < 0; }
        }

        /// <summary>
        /// Applies only to category "Disjuntor". A manual record with no class yet still allows a
        /// curve; otherwise the class must name a minidisjuntor.
        /// </summary>
        public bool CurvaBcdAplicavel
        {
            get
            {
                if (!string.Equals((Categoria ?? string.Empty).Trim(), "Disjuntor", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (EhCadastroManual && string.IsNullOrWhiteSpace(TipoClasse))
                    return true;
                return EhTipoMinidisjuntor(TipoClasse);
            }
        }

        /// <summary>
        /// A blank origin counts as official here, so an item with no origin text cannot have its
        /// curve edited.
        /// </summary>
        public bool CurvaCadastroEditavel
        {
            get
            {
                bool oficial = string.IsNullOrWhiteSpace(OrigemDados) ||
                               OrigemDados.IndexOf("oficial", StringComparison.OrdinalIgnoreCase) >= 0;
                return CurvaBcdAplicavel && !oficial;
            }
        }

        /// <summary>
        /// Shows "N/A" whenever no curve is set, without changing Curva.
        /// </summary>
        public string CurvaCadastroTexto
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Curva))
                    return Curva;
                return "N/A";
            }
        }

        public double IcnKa
        {
            get { return _icnKa; }
            set { _icnKa = Math.Max(0.0, value); OnChanged(nameof(IcnKa)); }
        }

        public double TensaoV
        {
            get { return _tensaoV; }
            set { _tensaoV = Math.Max(0.0, value); OnChanged(nameof(TensaoV)); }
        }

        public string TipoClasse
        {
            get { return _tipoClasse; }
            set
            {
                _tipoClasse = value ?? "";
                // A blank class keeps the curve, while any class that is not a minidisjuntor
                // clears it and announces Curva.
                if (!string.IsNullOrWhiteSpace(_tipoClasse) && !EhTipoMinidisjuntor(_tipoClasse) &&
                    !string.IsNullOrWhiteSpace(_curva))
                {
                    _curva = string.Empty;
                    OnChanged(nameof(Curva));
                }
                OnChanged(nameof(TipoClasse));
                OnChanged(nameof(CurvaBcdAplicavel));
                OnChanged(nameof(CurvaCadastroTexto));
                OnChanged(nameof(CurvaCadastroEditavel));
            }
        }

        public double SensibilidadeMa
        {
            get { return _sensibilidadeMa; }
            set { _sensibilidadeMa = Math.Max(0.0, value); OnChanged(nameof(SensibilidadeMa)); }
        }

        public double UcV
        {
            get { return _ucV; }
            set { _ucV = Math.Max(0.0, value); OnChanged(nameof(UcV)); }
        }

        public double InKa
        {
            get { return _inKa; }
            set { _inKa = Math.Max(0.0, value); OnChanged(nameof(InKa)); }
        }

        public double ImaxKa
        {
            get { return _imaxKa; }
            set { _imaxKa = Math.Max(0.0, value); OnChanged(nameof(ImaxKa)); }
        }

        public double UpV
        {
            get { return _upV; }
            set { _upV = Math.Max(0.0, value); OnChanged(nameof(UpV)); }
        }

        public double ProtecaoRetaguardaMaxA
        {
            get { return _protecaoRetaguardaMaxA; }
            set { _protecaoRetaguardaMaxA = Math.Max(0.0, value); OnChanged(nameof(ProtecaoRetaguardaMaxA)); }
        }

        public string TipoProtecaoRetaguarda
        {
            get { return _tipoProtecaoRetaguarda; }
            set { _tipoProtecaoRetaguarda = value ?? ""; OnChanged(nameof(TipoProtecaoRetaguarda)); }
        }

        public string EsquemaLigacao
        {
            get { return _esquemaLigacao; }
            set { _esquemaLigacao = value ?? ""; OnChanged(nameof(EsquemaLigacao)); }
        }

        public string GrupoCoordenacao
        {
            get { return _grupoCoordenacao; }
            set { _grupoCoordenacao = value ?? ""; OnChanged(nameof(GrupoCoordenacao)); }
        }

        public string EsquemasAterramento
        {
            get { return _esquemasAterramento; }
            set { _esquemasAterramento = value ?? ""; OnChanged(nameof(EsquemasAterramento)); }
        }

        public string Fonte
        {
            get { return _fonte; }
            set { _fonte = value ?? ""; OnChanged(nameof(Fonte)); }
        }

        public string OrigemDados
        {
            get { return _origemDados; }
            // CurvaCadastroEditavel depends on whether the origin contains "oficial", so it is
            // announced with every origin change.
            set { _origemDados = value ?? ""; OnChanged(nameof(OrigemDados)); OnChanged(nameof(CurvaCadastroEditavel)); }
        }

        /// <summary>
        /// Blank parts are skipped, so Fabricante "X", empty Linha and Modelo "Y" give "X / Y".
        /// </summary>
        public string Identificacao
        {
            get
            {
                return string.Join(" / ", new[] { Fabricante, Linha, Modelo }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        private void OnChanged(string nome)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }
    }
}
