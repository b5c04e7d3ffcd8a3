using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {

#if !RVT_NO_TECH_MEMORIAL_EMBEDDED
        static string Css() =>
@"
:root{--navy:#081525;--panel:#13253a;--line:#15b9db;--cyan:#009fe8;--green:#08d1a4;--ink:#142033;--muted:#637083;--paper:#f5f8fb;--warn:#b96b00;--bad:#b42318}
*{box-sizing:border-box}
body{margin:0;background:var(--paper);color:var(--ink);font-family:Segoe UI,Arial,sans-serif;line-height:1.45}
.cover-page{position:relative;z-index:10000;min-height:176mm;background:linear-gradient(135deg,#061323 0%,#0b2944 55%,#087f91 100%);color:white;border-radius:18px;padding:18mm 16mm 14mm;overflow:hidden;display:flex;flex-direction:column;justify-content:space-between}
.cover-page:before{content:'';position:absolute;width:125mm;height:125mm;border-radius:50%;right:-45mm;top:-50mm;background:rgba(16,220,185,.12);border:1px solid rgba(101,244,210,.20)}
.cover-page:after{content:'';position:absolute;width:80mm;height:80mm;border-radius:50%;right:30mm;bottom:-48mm;background:rgba(0,159,232,.14)}
.cover-accent{position:absolute;left:0;top:0;width:8px;height:100%;background:linear-gradient(180deg,#12d6ab,#12a7dd)}
.cover-top{position:relative;z-index:2;display:flex;align-items:flex-start;justify-content:space-between;gap:24px}
.cover-brand{min-width:300px;min-height:104px;display:flex;align-items:center}
.cover-logo-img{display:block;max-width:360px;max-height:112px;object-fit:contain;object-position:left center;filter:drop-shadow(0 5px 18px rgba(0,0,0,.18))}
.cover-logo-fallback{display:flex;align-items:baseline;gap:9px;letter-spacing:.13em}.cover-logo-fallback span{font-size:30px;font-weight:900;color:#65f4d2}.cover-logo-fallback b{font-size:14px;color:white}
.cover-doc-tag{padding:8px 13px;border:1px solid rgba(255,255,255,.30);border-radius:999px;font-size:10px;font-weight:800;letter-spacing:.16em;color:#dffbf5;background:rgba(255,255,255,.05)}
.cover-title-block{position:relative;z-index:2;margin:8mm 0 6mm;max-width:185mm}
.cover-kicker{font-size:11px;font-weight:800;letter-spacing:.22em;color:#65f4d2}
.cover-title-block h1{font-size:38px;line-height:1.06;margin:8px 0 14px;letter-spacing:-.02em;color:white}
.cover-title-block p{font-size:20px;margin:0;color:#d9edf2;font-weight:600}
.cover-info-grid{position:relative;z-index:2;display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:9px}
.cover-info-item{padding:10px 12px;border-radius:10px;background:rgba(255,255,255,.075);border:1px solid rgba(255,255,255,.13);min-height:52px}
.cover-info-item span{display:block;font-size:9px;letter-spacing:.04em;text-transform:uppercase;color:#a8ccd9}
.cover-info-item b{display:block;margin-top:4px;font-size:11px;line-height:1.25;color:white;word-break:break-word}
.cover-footer{position:relative;z-index:2;display:flex;justify-content:space-between;gap:18px;padding-top:10px;margin-top:10px;border-top:1px solid rgba(255,255,255,.18);font-size:9px;color:#bcd8e3}
.hero{background:linear-gradient(115deg,#061323 0%,#0c2741 48%,#007f91 100%);color:white;padding:42px 6vw;display:flex;justify-content:space-between;gap:30px;align-items:flex-end}
.hero h1{font-size:34px;margin:8px 0}.hero p{margin:0;color:#d4eaf1}.eyebrow{font-weight:700;letter-spacing:.16em;color:#65f4d2;font-size:12px}
.hero-meta{display:flex;flex-direction:column;text-align:right;gap:5px;color:#d9edf2}.hero-meta b{font-size:18px}
main{max-width:1500px;margin:auto;padding:28px}
section{background:white;border:1px solid #dce6ef;border-radius:16px;padding:24px;margin-bottom:24px;box-shadow:0 8px 28px rgba(9,31,52,.06)}
h2{margin:0 0 20px;color:#0d3654;border-bottom:2px solid #11b9cf;padding-bottom:10px}h3{color:#15415e}
.dashboard{display:grid;grid-template-columns:repeat(6,minmax(150px,1fr));gap:14px;background:transparent;border:0;box-shadow:none;padding:0}
.metric{background:white;border:1px solid #dce6ef;border-radius:14px;padding:18px;box-shadow:0 8px 24px rgba(9,31,52,.06)}
.metric strong{display:block;font-size:26px;color:#073b59}.metric span{font-size:12px;color:var(--muted)}
.charts{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:18px}.chart-card{border:1px solid #dce6ef;border-radius:14px;padding:18px;background:#fbfdff}
.bar-row,.compare-row{display:grid;grid-template-columns:150px 1fr 95px;gap:10px;align-items:center;margin:9px 0;font-size:12px}
.bar-label{white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.bar-track,.compare-track{height:12px;background:#e8f0f5;border-radius:10px;overflow:hidden;position:relative}
.bar-fill{height:100%;background:linear-gradient(90deg,var(--cyan),var(--green));border-radius:10px}.bar-value{text-align:right;font-variant-numeric:tabular-nums}
.compare-track{height:20px}.compare{position:absolute;left:0;height:8px;border-radius:8px}.compare.ib{top:1px;background:#00a4dc}.compare.disj{bottom:1px;background:#13c89b}
.legend{display:flex;gap:18px;font-size:12px;color:var(--muted)}.dot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:5px}.dot.ib{background:#00a4dc}.dot.disj{background:#13c89b}
.table-wrap{overflow:auto;border:1px solid #dce6ef;border-radius:12px}table{border-collapse:collapse;width:100%;font-size:12px}th{background:#083a5a;color:white;padding:10px;position:sticky;top:0}td{padding:9px;border-bottom:1px solid #e4ebf1;vertical-align:top}tr:nth-child(even) td{background:#f7fbfd}td small{display:block;color:var(--muted)}
.formula-grid{display:grid;grid-template-columns:repeat(4,1fr);gap:14px}.formula{border:1px solid #cfe1eb;border-radius:12px;padding:16px;background:#f8fcfe}.formula code{display:block;font-size:17px;color:#006d8f;margin:8px 0}
.prose p{max-width:1100px}.checklist li{margin:8px 0}.okbox{background:#eafbf5;border-left:5px solid #0bba8b;padding:16px;border-radius:8px}.warningbox{background:#fff5e8;border-left:5px solid #e19220;padding:16px;border-radius:8px}
.q-ok{color:#087f5b;font-weight:700}.q-warn{color:#b96b00;font-weight:700}.q-bad{color:#b42318;font-weight:700}
.empty{padding:25px;color:var(--muted);text-align:center}
.identity-grid{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:12px}.identity-item{padding:14px;border:1px solid #dce6ef;border-radius:10px;background:#f8fbfd}.identity-item span{display:block;color:var(--muted);font-size:11px}.identity-item b{display:block;margin-top:4px;color:#083a5a}.scope-note{margin-top:16px;padding:14px;border-left:5px solid #0ba4cf;background:#eef9fd;border-radius:8px}
.flow-grid{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:16px;margin-top:14px}.flow-card{padding:18px;border:1px solid #cfe1eb;border-radius:14px;background:#f8fcfe}.flow-node{padding:14px;border-radius:10px;text-align:center}.flow-node b{display:block;font-size:17px}.flow-node span{font-size:11px;color:var(--muted)}.flow-node.source{background:#0b3653;color:white}.flow-node.source span{color:#d3e8f2}.flow-node.target{background:#e7fbf5;border:1px solid #78ddc2}.flow-arrow{text-align:center;font-size:26px;color:#08a9bc}.flow-arrow small{display:block;font-size:11px;color:var(--muted)}.flow-branches{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;margin-top:12px}.flow-branches div{padding:9px;border-radius:8px;background:white;border:1px solid #dce6ef}.flow-branches span,.flow-branches strong{display:block;font-size:10px}
.calc-grid{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:14px}.calc-card,.circuit-card{border:1px solid #d4e3ec;border-radius:14px;padding:18px;background:#fbfdff}.calc-head,.circuit-title{display:flex;justify-content:space-between;gap:12px;align-items:flex-start}.calc-head span{color:var(--muted);font-size:12px}.equation{font-family:Consolas,monospace;color:#007b9b;font-size:17px;margin:14px 0 6px}.substitution{padding:10px;background:#edf8fc;border-radius:8px}.calc-data{display:grid;grid-template-columns:1fr 1fr;gap:5px;margin:14px 0}.calc-data dt{color:var(--muted)}.calc-data dd{margin:0;text-align:right;font-weight:600}
.circuit-calcs,.protection-list{display:grid;grid-template-columns:1fr;gap:16px}.circuit-title span,.circuit-title small{display:block;color:var(--muted)}.circuit-title b{display:block;font-size:18px;color:#0c3b59}.circuit-metrics{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;margin:14px 0}.circuit-metrics div{padding:10px;background:#f0f6fa;border-radius:8px}.circuit-metrics span{display:block;font-size:10px;color:var(--muted)}.circuit-metrics b{font-size:13px}.equation-block{display:grid;grid-template-columns:1fr 1fr;gap:10px}.equation-block>div{padding:12px;border:1px solid #dce6ef;border-radius:8px}.equation-block b,.equation-block code,.equation-block span{display:block}.equation-block code{color:#007b9b;margin:5px 0}.verification-grid{display:grid;grid-template-columns:repeat(4,1fr);gap:8px;margin-top:12px}.verification{padding:10px;border-radius:8px;border-left:4px solid}.verification span,.verification small,.verification b{display:block}.verification small{color:var(--muted)}.verification.ok{background:#ecfbf5;border-color:#0caf83}.verification.bad{background:#fff1ef;border-color:#d13f31}.technical-note{margin-top:10px;font-size:11px;color:var(--muted)}
.status-badge{display:inline-flex;padding:5px 9px;border-radius:999px;font-size:10px;font-weight:800;white-space:nowrap}.status-badge.ok{background:#dff7ee;color:#087657}.status-badge.warn{background:#fff1d6;color:#9a5b00}.status-badge.bad{background:#ffe4e0;color:#a82318}.status-badge.neutral{background:#edf2f7;color:#536273}
.conclusion{padding:20px;border-radius:12px;margin-bottom:16px}.conclusion.approved{background:#e9faf4;border-left:6px solid #0caf83}.conclusion.review{background:#fff2e5;border-left:6px solid #d98213}.conclusion-status{font-size:18px;font-weight:800;margin-bottom:8px}
.factor-list,.voltage-drop-list{display:grid;grid-template-columns:1fr;gap:16px}.factor-card,.voltage-card{border:1px solid #d4e3ec;border-radius:14px;padding:18px;background:#fbfdff}.factor-title b,.factor-title span{display:block}.factor-title span{color:var(--muted);font-size:12px}.factor-columns{display:grid;grid-template-columns:1fr 1fr;gap:12px;margin-top:12px}.factor-box{padding:14px;border:1px solid #dce6ef;border-radius:10px;background:#f7fbfd}.factor-box h4{margin:0 0 10px;color:#0c3b59}.factor-result{margin-top:12px;padding:14px;background:#eaf8fc;border-left:5px solid #0ba4cf;border-radius:8px}.factor-result code,.factor-result span{display:block}.factor-result code{color:#006d8f;margin-bottom:5px}.voltage-inputs{display:grid;grid-template-columns:repeat(4,1fr);gap:8px;margin:14px 0}.voltage-inputs div{padding:10px;background:#f0f6fa;border-radius:8px}.voltage-inputs span{display:block;font-size:10px;color:var(--muted)}.voltage-inputs b{font-size:13px}.criterion-note{margin-top:12px;padding:14px;background:#f3f8fb;border-left:4px solid #15a8ca;border-radius:8px;font-size:12px;line-height:1.55}
.toc{background:white;border:1px solid #dce6ef;border-radius:16px;padding:24px;margin-bottom:24px;box-shadow:0 8px 28px rgba(9,31,52,.06)}
.toc-title{display:flex;justify-content:space-between;align-items:flex-end;gap:20px;border-bottom:2px solid #11b9cf;padding-bottom:10px;margin-bottom:14px}.toc-title h2{border:0;padding:0;margin:4px 0 0}
.toc-list,.toc-list ol{list-style:none;margin:0;padding:0}.toc-list>li{margin:3px 0}.toc-list ol{margin:4px 0 8px 22px}.toc-list a{display:flex;align-items:flex-end;gap:8px;text-decoration:none;color:#0d3654;padding:5px 7px;border-radius:7px}.toc-list a:hover{background:#eef9fd;color:#007f91}.toc-list a span{white-space:nowrap}.toc-list a:after{content:'›';margin-left:auto;color:#91a7b5;font-weight:700}.toc-page{display:none}
.indexed-heading{scroll-margin-top:18px}.page-number-screen{display:none}
.back-to-index{position:fixed;right:3.5mm;bottom:0.0mm;z-index:9999;display:flex;align-items:center;justify-content:center;min-width:56px;height:24px;padding:0 8px;box-sizing:border-box;border:1.4px solid #607889;border-radius:5px;background:#f8fbfd;color:#0d3654;text-decoration:none;font-size:8.5pt;font-weight:800;letter-spacing:.03em;line-height:1;white-space:nowrap;box-shadow:0 1px 2px rgba(9,31,52,.10);pointer-events:auto}.back-to-index:hover{color:#007f91;border-color:#007f91;background:#eef9fd}
footer{text-align:center;color:#6a7786;font-size:12px;padding:10px 0 35px}
@media(max-width:1100px){.dashboard{grid-template-columns:repeat(3,1fr)}.charts,.flow-grid,.calc-grid,.circuit-calcs{grid-template-columns:1fr}.formula-grid{grid-template-columns:repeat(2,1fr)}.identity-grid{grid-template-columns:repeat(2,1fr)}.verification-grid{grid-template-columns:repeat(2,1fr)}.factor-columns{grid-template-columns:1fr}.voltage-inputs{grid-template-columns:repeat(2,1fr)}}
@page{size:A4 landscape;margin:10mm;@bottom-right{content:'Página ' counter(page) ' de ' counter(pages);font-size:8pt;color:#607889} @bottom-left{content:'BELRAVEL Electric Tools — Memorial Técnico';font-size:8pt;color:#607889}}
@media print{
*{-webkit-print-color-adjust:exact;print-color-adjust:exact}
html,body{background:white}
body{font-size:10pt;line-height:1.35}
.cover-page{height:190mm;min-height:190mm;z-index:10000;border-radius:0;box-shadow:none;break-after:page;page-break-after:always}
.cover-title-block h1{font-size:31px}
.cover-info-grid{gap:7px}
.cover-info-item{min-height:45px;padding:8px 10px}
.hero{padding:18px 22px;break-after:avoid}
.hero h1{font-size:24px}
main{max-width:none;padding:0}
.toc{break-after:page;page-break-after:always;box-shadow:none;border-radius:8px;padding:10px}.toc-title{margin-bottom:5px}.toc-list a{padding:1px 5px;line-height:1.18}.toc-list ol{margin:2px 0 3px 16px}.toc-page{display:none}
.major-section{break-before:page;page-break-before:always}.indexed-heading{scroll-margin-top:0}

.dashboard{grid-template-columns:repeat(3,1fr);gap:8px}
.metric{padding:10px}
.metric strong{font-size:19px}
section{break-inside:auto;box-shadow:none;margin-bottom:12px;padding:14px;border-radius:8px}
.conclusion-section{
    break-before:page;
    page-break-before:always;
    break-inside:avoid;
    page-break-inside:avoid;
}
.conclusion-section .conclusion,
.conclusion-section .okbox,
.conclusion-section .warningbox{
    break-inside:avoid;
    page-break-inside:avoid;
}
.chart-card,.factor-card,.voltage-card,.circuit-card,.calc-card,.flow-card,.formula{break-inside:avoid}
table{page-break-inside:auto;font-size:8.5pt}
thead{display:table-header-group}
tfoot{display:table-footer-group}
tr{break-inside:avoid;page-break-inside:avoid}
th,td{padding:6px}
.table-wrap{overflow:visible}
.identity-grid{grid-template-columns:repeat(4,1fr)}
.voltage-inputs{grid-template-columns:repeat(3,1fr)}
footer{padding:8px 0}
}
";

        static string Card(string titulo, string valor, string detalhe) =>
            $"<div class='metric'><span>{H(titulo)}</span><strong>{H(valor)}</strong><span>{H(detalhe)}</span></div>";

        static string Formula(string titulo, string formula, string detalhe) =>
            $"<div class='formula'><b>{H(titulo)}</b><code>{H(formula)}</code><small>{H(detalhe)}</small></div>";

        static string ValorBelravel(IDictionary<string, string> parametros, params string[] termos)
        {
            if (parametros == null || parametros.Count == 0 || termos == null || termos.Length == 0) return string.Empty;
            var alvo = termos.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Normalizar).ToArray();

            foreach (var kv in parametros)
            {
                var nome = Normalizar(kv.Key);
                if (alvo.All(t => nome.Contains(t)) && !string.IsNullOrWhiteSpace(kv.Value))
                    return kv.Value;
            }
            return string.Empty;
        }

        static double NumeroBelravel(IDictionary<string, string> parametros, params string[] termos)
        {
            var raw = ValorBelravel(parametros, termos);
            if (string.IsNullOrWhiteSpace(raw)) return 0;

            var m = Regex.Match(raw.Replace(",", "."), @"[-+]?\d+(?:\.\d+)?");
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v
                : 0;
        }

        static bool BoolBelravel(IDictionary<string, string> parametros, params string[] termos)
        {
            var v = Normalizar(ValorBelravel(parametros, termos));
            return v == "1" || v == "SIM" || v == "TRUE" || v == "ATIVO" || v == "UTILIZADO" || v == "USADO";
        }

        static string ValorOuNaoInformado(string valor) =>
            string.IsNullOrWhiteSpace(valor) ? "Não informado" : valor;

        static void CopiarParametrosBelravel(Element elemento, IDictionary<string, string> destino)
        {
            if (elemento == null || destino == null) return;
            foreach (Parameter p in elemento.Parameters)
            {
                string nome = p.Definition?.Name ?? string.Empty;
                if (string.IsNullOrWhiteSpace(nome) || !Normalizar(nome).StartsWith("BELRAVEL")) continue;
                string valor = LerParametroTexto(p);
                if (!destino.ContainsKey(nome)) destino.Add(nome, valor);
            }
        }

        static string PrimeiroTexto(Element elemento, params string[] nomes)
        {
            if (elemento == null) return string.Empty;
            foreach (string nome in nomes)
            {
                Parameter p = elemento.LookupParameter(nome);
                if (p != null)
                {
                    string v = LerParametroTexto(p);
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
                string alvo = Normalizar(nome).Replace("—", "-").Replace("–", "-");
                foreach (Parameter pp in elemento.Parameters)
                {
                    string candidato = Normalizar(pp.Definition?.Name ?? string.Empty).Replace("—", "-").Replace("–", "-");
                    if (candidato == alvo)
                    {
                        string v = LerParametroTexto(pp);
                        if (!string.IsNullOrWhiteSpace(v)) return v;
                    }
                }
            }
            return string.Empty;
        }

        static double PrimeiroNumeroPorTermos(Element elemento, params string[] termos)
        {
            if (elemento == null || termos == null || termos.Length == 0) return 0;
            string[] alvo = termos.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Normalizar).ToArray();
            foreach (Parameter p in elemento.Parameters)
            {
                string nome = Normalizar(p.Definition?.Name ?? string.Empty);
                if (alvo.All(x => nome.Contains(x)) && TentarLerNumero(p, out double v)) return v;
            }
            return 0;
        }

        static string PrimeiroTextoPorTermos(Element elemento, params string[] termos)
        {
            if (elemento == null || termos == null || termos.Length == 0) return string.Empty;
            string[] alvo = termos.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Normalizar).ToArray();
            foreach (Parameter p in elemento.Parameters)
            {
                string nome = Normalizar(p.Definition?.Name ?? string.Empty);
                if (alvo.All(x => nome.Contains(x)))
                {
                    string valor = LerParametroTexto(p);
                    if (!string.IsNullOrWhiteSpace(valor)) return valor;
                }
            }
            return string.Empty;
        }

        static double LerComprimentoMetros(Element elemento, params string[] nomes)
        {
            if (elemento == null) return 0;
            foreach (string nome in nomes)
            {
                Parameter p = elemento.LookupParameter(nome);
                if (p != null && TentarLerNumero(p, out double v)) return v;
            }
            return 0;
        }

        static double LerDiametroMilimetros(Element elemento)
        {
            if (elemento == null) return 0;

            List<Parameter> candidatos = new List<Parameter>();

            try
            {
                Parameter builtIn = elemento.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (builtIn != null) candidatos.Add(builtIn);
            }
            catch { }

            string[] nomes = { "Diameter", "Diâmetro", "Diâmetro nominal", "Nominal Diameter", "Trade Size", "Tamanho comercial" };
            foreach (string nome in nomes)
            {
                Parameter p = elemento.LookupParameter(nome);
                if (p != null && !candidatos.Contains(p)) candidatos.Add(p);
            }

            foreach (Parameter p in elemento.Parameters)
            {
                string n = Normalizar(p.Definition?.Name ?? string.Empty);
                if ((n.Contains("DIAMETRO") || n.Contains("DIAMETER")) && !candidatos.Contains(p)) candidatos.Add(p);
            }

            ElementType tipo = elemento.Document.GetElement(elemento.GetTypeId()) as ElementType;
            if (tipo != null)
            {
                foreach (string nome in nomes)
                {
                    Parameter p = tipo.LookupParameter(nome);
                    if (p != null && !candidatos.Contains(p)) candidatos.Add(p);
                }
                foreach (Parameter p in tipo.Parameters)
                {
                    string n = Normalizar(p.Definition?.Name ?? string.Empty);
                    if ((n.Contains("DIAMETRO") || n.Contains("DIAMETER")) && !candidatos.Contains(p)) candidatos.Add(p);
                }
            }

            foreach (Parameter p in candidatos)
            {
                try
                {
                    if (p.StorageType == StorageType.Double)
                    {
                        double mm = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
                        if (mm > 0) return mm;
                    }
                    if (TentarLerNumero(p, out double v) && v > 0) return v;
                }
                catch { }
            }

            return 0;
        }

        static string PrimeiroTextoContendo(Element elemento, string trecho)
        {
            if (elemento == null) return string.Empty;
            string alvo = Normalizar(trecho);
            foreach (Parameter p in elemento.Parameters)
            {
                string nome = Normalizar(p.Definition?.Name ?? string.Empty);
                if (nome.Contains(alvo))
                {
                    string v = LerParametroTexto(p);
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            return string.Empty;
        }

        static double PrimeiroNumero(Element elemento, params string[] nomes)
        {
            if (elemento == null) return 0;
            foreach (string nome in nomes)
            {
                Parameter p = elemento.LookupParameter(nome);
                if (p != null && TentarLerNumero(p, out double v)) return v;

                string alvo = Normalizar(nome).Replace("—","-").Replace("–","-");
                foreach (Parameter pp in elemento.Parameters)
                {
                    string candidato = Normalizar(pp.Definition?.Name ?? string.Empty).Replace("—","-").Replace("–","-");
                    if (candidato == alvo && TentarLerNumero(pp, out double vv)) return vv;
                }
            }
            return 0;
        }


        static bool TentarLerNumero(Parameter p, out double valor)
        {
            valor = 0;
            if (p == null) return false;

            if (p.StorageType == StorageType.Double)
            {
                try
                {
                    double raw = p.AsDouble();
                    ForgeTypeId tipo = p.Definition.GetDataType();
                    if (tipo == SpecTypeId.Length)
                        valor = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Meters);
                    else if (tipo == SpecTypeId.ElectricalPotential)
                        valor = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Volts);
                    else if (tipo != null && tipo.TypeId != null && tipo.TypeId.IndexOf("current", StringComparison.OrdinalIgnoreCase) >= 0)
                        valor = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Amperes);
                    else if (tipo == SpecTypeId.ApparentPower)
                        valor = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.VoltAmperes);
                    else if (tipo == SpecTypeId.ElectricalPower)
                        valor = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Watts);
                    else
                        valor = raw;

                    return !double.IsNaN(valor) && !double.IsInfinity(valor);
                }
                catch { }
            }

            string texto = p.AsValueString();
            if (string.IsNullOrWhiteSpace(texto)) texto = LerParametroTexto(p);
            return TentarExtrairNumero(texto, out valor);
        }

        static bool TentarExtrairNumero(string texto, out double valor)
        {
            valor = 0;
            if (string.IsNullOrWhiteSpace(texto)) return false;
            var m = Regex.Match(texto, @"[-+]?\d+(?:\.\d{3})+,\d+|[-+]?\d+(?:[\.,]\d+)?");
            if (!m.Success) return false;
            string raw = m.Value;
            if (raw.Contains(",") && raw.Contains(".")) raw = raw.Replace(".", "").Replace(",", ".");
            else if (raw.Contains(",")) raw = raw.Replace(",", ".");
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        static string LerParametroTexto(Parameter p)
        {
            if (p == null) return string.Empty;

            try
            {
                string vs = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(vs)) return vs;
            }
            catch { }

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? string.Empty;
                    case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.CurrentCulture);
                    case StorageType.Double: return p.AsDouble().ToString("0.###", CultureInfo.CurrentCulture);
                    case StorageType.ElementId: return p.AsElementId()?.ToString() ?? string.Empty;
                }
            }
            catch { }

            return string.Empty;
        }

#endif
    }
}
