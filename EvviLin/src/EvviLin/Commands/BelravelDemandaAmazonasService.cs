/*
 * Estimates the residential power demand of feeder circuits in a Revit model, from the terminal
 * loads gathered for each feeder by BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante.
 * Each load's description and use are accent-stripped and upper-cased, then matched by keyword
 * into a demand group, where the first matching group wins. Each group gets its own demand factor:
 * a kW-based factor for lighting, count-based tables for appliance groups, a rank-ordered factor
 * for welders and special equipment, and 100% for motors and unclassified loads.
 * CalcularResidencial handles one feeder and CalcularResidencialConsolidado pools several; both
 * return totals and a text breakdown in a BelravelDemandaEnergisaResultado.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Stateless: every method works only on its arguments, so calls may come in any order.
    /// </summary>
    internal static class BelravelDemandaAmazonasService
    {
        public const string NomeRegra = "Amazonas Energia - Residencial - NDEE-02 v02 (2024)";

        /// <summary>
        /// Computes installed and demanded VA for a single feeder item; the returned result keeps
        /// its default values when there is nothing to compute.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencial(
            Document doc,
            CircuitoDimensionamentoItem item,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();
            // A missing document or item, or an item not flagged as a demand feeder, yields the
            // untouched default result instead of an exception.
            if (doc == null || item == null || !item.EhAlimentadorDemanda)
                return resultado;

            // With no circuit id the branch passed on is null, and the element is also null when
            // the id does not resolve to an ElectricalSystem.
            var ramo = item.CircuitoId != null ? doc.GetElement(item.CircuitoId) as ElectricalSystem : null;
            var cargas = BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(ramo, todosCircuitos);
            if (cargas.Count == 0) return resultado;

            // Per-group installed VA sums (ic lighting, idp b1, ie b2, iq b4, ie1 b5, ih air
            // conditioning, im motors, ioutras unmatched) and device counts that select the
            // count-based factors.
            double ic=0, idp=0, ie=0, iq=0, im=0, ih=0, ie1=0, ioutras=0;
            int nidp=0, nie=0, nq=0, nie1=0, nih=0;
            var fp = new List<Tuple<double,int>>();
            var fg = new List<Tuple<double,int>>();
            var solda = new List<double>();
            var especiais = new List<double>();

            foreach (var c in cargas)
            {
                // Description and use are joined with a space so keywords can match in either
                // field, and both are normalised so accents and case do not block a match.
                string t = Normalizar((c.DescricaoCargaQdc ?? string.Empty) + " " + (c.Uso ?? string.Empty));
                // Negative power is clipped to zero and quantity to at least one, so the per-unit
                // value never divides by zero.
                double p = Math.Max(0, c.PotenciaVA);
                int n = Math.Max(1, c.QuantidadeAparelhos);
                double unit = p / n;

                // The order of these tests decides the group, since only the first match counts;
                // "SOLDA MOTOR" lands in special equipment before the welder or motor tests run.
                // Cookers are split by per-unit VA: 7000 VA over 2 units gives 3500, which goes to
                // the small list fp, while 4000 VA for one unit goes to fg.
                if (EhIluminacaoOuTug(t)) ic += p;
                else if (EhEspecial(t)) for(int i=0;i<n;i++){ especiais.Add(unit); }
                else if (EhSoldaTransformador(t)) for(int i=0;i<n;i++){ solda.Add(unit); }
                else if (EhMotor(t)) im += p;
                else if (EhArCondicionado(t)) { ih += p; nih += n; }
                else if (EhFornoFogao(t)) (unit <= 3500.01 ? fp : fg).Add(Tuple.Create(p,n));
                else if (EhB1(t)) { idp += p; nidp += n; }
                else if (EhB2(t)) { ie += p; nie += n; }
                else if (EhB4(t)) { iq += p; nq += n; }
                else if (EhB5(t)) { ie1 += p; nie1 += n; }
                else ioutras += p;
            }

            // Lighting VA is divided by 1000 and read as kW to pick the factor, e.g. 2500 VA gives
            // 2.5, factor 0.76, demand 1900 VA.
            double demIc = FatorIluminacaoResidencial(ic/1000.0)*ic;
            // Each appliance group uses the factor for its own device count, so 3 showers
            // totalling 16500 VA give 0.84 and 13860 VA.
            double demDp = FatorTabela18(nidp)*idp;
            double demE = FatorTabela18(nie)*ie;
            double demQ = FatorTabela18(nq)*iq;
            double demE1 = FatorTabela18(nie1)*ie1;
            // Small and large cookers are factored separately from their own device counts and
            // then added as group b3.
            double instFP = fp.Sum(x=>x.Item1), instFG = fg.Sum(x=>x.Item1);
            int nFP = fp.Sum(x=>x.Item2), nFG = fg.Sum(x=>x.Item2);
            double demFP = FatorTabela17(nFP,false), demFG = FatorTabela17(nFG,true);
            double demB3 = instFP*demFP + instFG*demFG;
            double baseB = demDp + demE + demB3 + demQ + demE1;
            double demH = FatorTabela18(nih)*ih;
            double demM = im;
            // The largest welder counts at 100%, the next at 70%, the third at 40% and the rest at
            // 30%.
            double demSolda = CalcularPorOrdem(solda,new[]{1.0,0.7,0.4},0.3);
            // Only the largest special item counts in full; every other one counts at 10%.
            double demEsp = CalcularPorOrdem(especiais,new[]{1.0},0.1);
            // Motors and unclassified loads enter the total without reduction.
            double total = demIc+baseB+demH+demM+demSolda+demEsp+ioutras;

            // Installed power sums the clipped VA of the gathered loads, independent of grouping.
            resultado.PotenciaInstaladaVA = cargas.Sum(x=>Math.Max(0,x.PotenciaVA));
            resultado.PotenciaDemandadaVA = total;
            // Flags the result when motors or unmatched loads were taken at 100%; the 0.0001
            // threshold ignores floating-point residue.
            resultado.TemCargaNaoClassificada = ioutras>0.0001 || im>0.0001;
            // The b3, e and f lines show an effective factor, demand divided by installed, because
            // those groups mix several factors; the extra lines appear only when unmatched or
            // motor loads exist.
            resultado.MemoriaResumo =
                "Amazonas Energia - NDEE-02 v02 - vigência 17/10/2024" + Environment.NewLine +
                Formatar("a","Iluminação/TUG",ic,FatorIluminacaoResidencial(ic/1000.0),demIc)+Environment.NewLine+
                Formatar("b1","Chuveiro/torneira/cafeteira",idp,FatorTabela18(nidp),demDp)+Environment.NewLine+
                Formatar("b2","Aquecedores/boiler",ie,FatorTabela18(nie),demE)+Environment.NewLine+
                Formatar("b3","Fornos/fogões/grill",instFP+instFG,(instFP+instFG>0?demB3/(instFP+instFG):0),demB3)+Environment.NewLine+
                Formatar("b4","Lavagem/secagem/ferro",iq,FatorTabela18(nq),demQ)+Environment.NewLine+
                Formatar("b5","Demais eletrodomésticos",ie1,FatorTabela18(nie1),demE1)+Environment.NewLine+
                Formatar("c","Ar-condicionado",ih,FatorTabela18(nih),demH)+Environment.NewLine+
                Formatar("d","Motores",im,im>0?1:0,demM)+Environment.NewLine+
                Formatar("e","Solda a transformador",solda.Sum(),solda.Sum()>0?demSolda/solda.Sum():0,demSolda)+Environment.NewLine+
                Formatar("f","Equipamentos especiais",especiais.Sum(),especiais.Sum()>0?demEsp/especiais.Sum():0,demEsp)+
                (ioutras>0.0001?Environment.NewLine+Formatar("Outras","Não classificadas",ioutras,1,ioutras):string.Empty)+
                (im>0.0001?Environment.NewLine+"Motores mantidos a 100% por ausência de CV/dados nominais completos no circuito.":string.Empty);
            return resultado;
        }

        /// <summary>
        /// Pools the loads of several feeders into a single demand calculation, so factors use the
        /// combined device counts rather than per-feeder counts.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> alimentadores,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();
            if (doc == null)
                return resultado;

            var cargas = new List<BelravelDemandaCargaTerminalItem>();
            // A null feeder list is treated as empty, giving the default result.
            var origemAlimentadores = alimentadores ?? Enumerable.Empty<CircuitoDimensionamentoItem>();
            foreach (var alimentador in origemAlimentadores)
            {
                if (alimentador == null || !alimentador.EhAlimentadorDemanda)
                    continue;

                var ramo = alimentador.CircuitoId != null
                    ? doc.GetElement(alimentador.CircuitoId) as ElectricalSystem
                    : null;

                cargas.AddRange(BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(ramo, todosCircuitos));
            }

            // Drops null loads and loads without a circuit, then keeps the first load per circuit
            // id so a circuit reached through two feeders is counted once.
            cargas = cargas
                .Where(x => x != null && x.Circuito != null)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Circuito.Id))
                .Select(g => g.First())
                .ToList();

            if (cargas.Count == 0)
                return resultado;

            double ic = 0, idp = 0, ie = 0, iq = 0, im = 0, ih = 0, ie1 = 0, ioutras = 0;
            int nidp = 0, nie = 0, nq = 0, nie1 = 0, nih = 0;
            var fp = new List<Tuple<double, int>>();
            var fg = new List<Tuple<double, int>>();
            var solda = new List<double>();
            var especiais = new List<double>();

            foreach (var c in cargas)
            {
                string t = Normalizar((c.DescricaoCargaQdc ?? string.Empty) + " " + (c.Uso ?? string.Empty));
                double p = Math.Max(0, c.PotenciaVA);
                int n = Math.Max(1, c.QuantidadeAparelhos);
                double unit = p / n;

                if (EhIluminacaoOuTug(t)) ic += p;
                else if (EhEspecial(t)) for (int i = 0; i < n; i++) especiais.Add(unit);
                else if (EhSoldaTransformador(t)) for (int i = 0; i < n; i++) solda.Add(unit);
                else if (EhMotor(t)) im += p;
                else if (EhArCondicionado(t)) { ih += p; nih += n; }
                else if (EhFornoFogao(t)) (unit <= 3500.01 ? fp : fg).Add(Tuple.Create(p, n));
                else if (EhB1(t)) { idp += p; nidp += n; }
                else if (EhB2(t)) { ie += p; nie += n; }
                else if (EhB4(t)) { iq += p; nq += n; }
                else if (EhB5(t)) { ie1 += p; nie1 += n; }
                else ioutras += p;
            }

            // These steps repeat the grouping and factors of CalcularResidencial; a change to one
            // must be copied to the other to keep both results consistent.
            double demIc = FatorIluminacaoResidencial(ic / 1000.0) * ic;
            double demDp = FatorTabela18(nidp) * idp;
            double demE = FatorTabela18(nie) * ie;
            double demQ = FatorTabela18(nq) * iq;
            double demE1 = FatorTabela18(nie1) * ie1;
            double instFP = fp.Sum(x => x.Item1), instFG = fg.Sum(x => x.Item1);
            int nFP = fp.Sum(x => x.Item2), nFG = fg.Sum(x => x.Item2);
            double demFP = FatorTabela17(nFP, false), demFG = FatorTabela17(nFG, true);
            double demB3 = instFP * demFP + instFG * demFG;
            double baseB = demDp + demE + demB3 + demQ + demE1;
            double demH = FatorTabela18(nih) * ih;
            double demM = im;
            double demSolda = CalcularPorOrdem(solda, new[] { 1.0, 0.7, 0.4 }, 0.3);
            double demEsp = CalcularPorOrdem(especiais, new[] { 1.0 }, 0.1);
            double total = demIc + baseB + demH + demM + demSolda + demEsp + ioutras;

            resultado.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0, x.PotenciaVA));
            resultado.PotenciaDemandadaVA = total;
            resultado.TemCargaNaoClassificada = ioutras > 0.0001 || im > 0.0001;
            resultado.MemoriaResumo =
                "Amazonas Energia - NDEE-02 v02 - vigência 17/10/2024" + Environment.NewLine +
                Formatar("a", "Iluminação/TUG", ic, FatorIluminacaoResidencial(ic / 1000.0), demIc) + Environment.NewLine +
                Formatar("b1", "Chuveiro/torneira/cafeteira", idp, FatorTabela18(nidp), demDp) + Environment.NewLine +
                Formatar("b2", "Aquecedores/boiler", ie, FatorTabela18(nie), demE) + Environment.NewLine +
                Formatar("b3", "Fornos/fogões/grill", instFP + instFG, (instFP + instFG > 0 ? demB3 / (instFP + instFG) : 0), demB3) + Environment.NewLine +
                Formatar("b4", "Lavagem/secagem/ferro", iq, FatorTabela18(nq), demQ) + Environment.NewLine +
                Formatar("b5", "Demais eletrodomésticos", ie1, FatorTabela18(nie1), demE1) + Environment.NewLine +
                Formatar("c", "Ar-condicionado", ih, FatorTabela18(nih), demH) + Environment.NewLine +
                Formatar("d", "Motores", im, im > 0 ? 1 : 0, demM) + Environment.NewLine +
                Formatar("e", "Solda a transformador", solda.Sum(), solda.Sum() > 0 ? demSolda / solda.Sum() : 0, demSolda) + Environment.NewLine +
                Formatar("f", "Equipamentos especiais", especiais.Sum(), especiais.Sum() > 0 ? demEsp / especiais.Sum() : 0, demEsp) +
                (ioutras > 0.0001 ? Environment.NewLine + Formatar("Outras", "Não classificadas", ioutras, 1, ioutras) : string.Empty) +
                (im > 0.0001 ? Environment.NewLine + "Motores mantidos a 100% por ausência de CV/dados nominais completos no circuito." : string.Empty);
            return resultado;
        }

        /// <summary>
        /// Steps on total lighting kW: zero or below gives 0, up to 1 kW gives 0.86, and anything
        /// above 10 kW gives 0.45.
        /// </summary>
        private static double FatorIluminacaoResidencial(double kw)
        {
            if (kw <= 0) return 0; if (kw <= 1) return 0.86; if (kw <= 2) return 0.81; if (kw <= 3) return 0.76;
            if (kw <= 4) return 0.72; if (kw <= 5) return 0.68; if (kw <= 6) return 0.64; if (kw <= 7) return 0.60;
            if (kw <= 8) return 0.57; if (kw <= 9) return 0.54; if (kw <= 10) return 0.52; return 0.45;
        }
        /// <summary>
        /// Cooker factor by device count, from one table for small units and another for units
        /// above the 3500 VA split.
        /// </summary>
        private static double FatorTabela17(int n, bool acima35)
        {
            if (n <= 0) return 0;
            double[] p = {0,0.80,0.75,0.70,0.66,0.62,0.59,0.56,0.53,0.51,0.49};
            double[] g = {0,0.80,0.65,0.55,0.50,0.45,0.43,0.40,0.36,0.35,0.34};
            // Index 0 is never read because n is at least 1 here; counts above 10 keep the last
            // table value.
            if (n<=10) return acima35?g[n]:p[n]; return acima35?0.34:0.49;
        }
        /// <summary>
        /// Count-based factor shared by groups b1, b2, b4, b5 and air conditioning, falling from
        /// 1.00 for one device to 0.33 above 60.
        /// </summary>
        private static double FatorTabela18(int n)
        {
            if(n<=0)return 0; if(n==1)return 1.00; if(n==2)return .92; if(n==3)return .84; if(n==4)return .76; if(n==5)return .70;
            if(n==6)return .65; if(n==7)return .60; if(n==8)return .57; if(n==9)return .54; if(n==10)return .52; if(n==11)return .49;
            if(n==12)return .48; if(n==13)return .46; if(n==14)return .45; if(n==15)return .44; if(n==16)return .43; if(n==17)return .42;
            if(n==18)return .41; if(n<=20)return .40; if(n<=23)return .39; if(n<=25)return .38; if(n<=30)return .37; if(n<=40)return .36;
            if(n<=50)return .35; if(n<=60)return .34; return .33;
        }
        /// <summary>
        /// Sorts descending and applies the listed factors by rank, then fatorDemais to the rest;
        /// [5000, 3000, 2000, 1000] with 1.0, 0.7, 0.4 and 0.3 gives 5000 + 2100 + 800 + 300 =
        /// 8200.
        /// </summary>
        private static double CalcularPorOrdem(List<double> potencias,double[] fatoresIniciais,double fatorDemais)
        {
            // A null or empty list contributes zero demand.
            if(potencias==null||potencias.Count==0)return 0;
            var ordem=potencias.OrderByDescending(x=>x).ToList(); double total=0;
            for(int i=0;i<ordem.Count;i++)total+= ordem[i]*(i<fatoresIniciais.Length?fatoresIniciais[i]:fatorDemais);
            return total;
        }
        /// <summary>
        /// The keyword tests run on normalised text, so keywords are written upper-case without
        /// accents, as FOGAO shows.
        /// </summary>
        private static bool EhIluminacaoOuTug(string t){return t.Contains("ILUMIN")||t.Contains("TUG")||t.Contains("TOMADA DE USO GERAL")||t.Contains("TOMADAS DE USO GERAL");}
        private static bool EhB1(string t){return t.Contains("CHUVEIR")||t.Contains("DUCHA")||t.Contains("TORNEIRA ELETR")||t.Contains("CAFETEIRA");}
        private static bool EhB2(string t){return t.Contains("AQUECEDOR")||t.Contains("BOILER");}
        private static bool EhFornoFogao(string t){return t.Contains("FORNO")||t.Contains("FOGAO")||t.Contains("GRILL")||t.Contains("CHURRASQUEIRA ELETR");}
        private static bool EhB4(string t){return t.Contains("LAVA ROUP")||t.Contains("LAVADORA")||t.Contains("SECADORA")||t.Contains("LAVA LOUC")||t.Contains("FERRO ELETR");}
        /// <summary>
        /// The "TV " and " TV" checks match TV as a separate word rather than inside a longer one.
        /// </summary>
        private static bool EhB5(string t){return t.Contains("MICRO-ONDAS")||t.Contains("MICROONDAS")||t.Contains("GELADEIRA")||t.Contains("FREEZER")||t.Contains("VENTILADOR")||t.Contains("TORRADEIRA")||t.Contains("LIQUIDIFICADOR")||t.Contains("BATEDEIRA")||t.Contains("EXAUSTOR")||t.Contains("TELEVIS")||t.Contains("TV ")||t.EndsWith(" TV");}
        private static bool EhArCondicionado(string t){return t.Contains("AR CONDICIONADO")||t.Contains("AR-CONDICIONADO")||t.Contains("CLIMATIZ")||t.Contains("SPLIT");}
        private static bool EhMotor(string t){return t.Contains("MOTOR")||t.Contains("BOMBA")||t.Contains("HIDROMASS");}
        /// <summary>
        /// Excludes text containing MOTOR so motor-driven welders are not taken as transformer
        /// welders.
        /// </summary>
        private static bool EhSoldaTransformador(string t){return t.Contains("SOLDA")&&!t.Contains("MOTOR");}
        private static bool EhEspecial(string t){return t.Contains("RAIO X")||t.Contains("RAIOS X")||t.Contains("TOMOGRAF")||t.Contains("MAMOGRAF")||t.Contains("SOLDA MOTOR");}
        /// <summary>
        /// Builds one breakdown line with powers shown in kVA, formatted with the current culture,
        /// so the decimal separator follows the user's locale.
        /// </summary>
        private static string Formatar(string cod,string nome,double inst,double fd,double dem)
        {
            // Groups with effectively no installed power print a fixed "sem carga" line instead of
            // numbers.
            if(inst<=0.0001)return cod+" — "+nome+": sem carga | FD=— | Demandada=0 kVA";
            return cod+" — "+nome+": instalada="+(inst/1000).ToString("0.###",CultureInfo.CurrentCulture)+" kVA | FD="+fd.ToString("0.000",CultureInfo.CurrentCulture)+" | Demandada="+(dem/1000).ToString("0.###",CultureInfo.CurrentCulture)+" kVA";
        }
        /// <summary>
        /// Removes accents and upper-cases text so keyword matching ignores both; "Fogão" becomes
        /// "FOGAO".
        /// </summary>
        private static string Normalizar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
            // FormD splits each accented letter into a base letter plus combining marks, which the
            // loop below drops.
            var normalized = valor.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in normalized)
            {
                var c = CharUnicodeInfo.GetUnicodeCategory(ch);
                // Only non-spacing marks are skipped; every other character is kept and
                // upper-cased with the invariant culture.
                if (c != UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }
    }
}
