/*
 * Writes a semicolon-separated diagnostic CSV with one row per sizing item, covering demand,
 * breaker, cable section, thermal correction, capacity checks, route length and voltage drop data.
 * Null items are removed and the rest are ordered by panel and then circuit number before writing.
 * Some columns are recomputed during export from the item's stored values, such as the Ib/In
 * ratio, the temperature-based resistance factor and the combined correction factors. The file is
 * saved to the desktop when that folder exists, otherwise to the temp folder, and its full path is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    internal static class BelravelDimensionamentoCsvDiagnostico
    {
        /// <summary>
        /// The header array and each row array are matched by position, so a column added, removed
        /// or moved in one must change in the other at the same index.
        /// </summary>
        public static string Exportar(System.Collections.Generic.IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            var lista = (itens ?? System.Linq.Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null)
                .OrderBy(x => x.Painel)
                .ThenBy(x => x.Numero)
                .ToList();

            string pastaDestino = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            // Falls back to the temp folder when the desktop path is blank or does not exist.
            if (string.IsNullOrWhiteSpace(pastaDestino) || !System.IO.Directory.Exists(pastaDestino))
            {
                pastaDestino = System.IO.Path.GetTempPath();
            }

            // The file name carries a local timestamp down to the second, formatted with the
            // invariant culture.
            string caminho = System.IO.Path.Combine(
                pastaDestino,
                "BELRAVEL_Diagnostico_Demanda_Dimensionamento_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".csv");

            var linhas = new List<string>();
            linhas.Add(string.Join(";", new[]
            {
                "Painel", "Circuito", "Nome", "Tipo circuito", "Uso", "Descricao carga QDC", "Categoria demanda Energisa", "Campo que classificou",
                "Regra demanda selecionada", "Origem demanda", "Demanda manual",
                "Potencia instalada jusante VA", "Potencia demandada sugerida VA", "Potencia demandada adotada VA",
                "FD sugerido", "FD adotado",
                "Potencia VA", "Tensao V", "Polos", "Fases",
                "Corrente Ib A", "Disjuntor sugerido A", "Disjuntor adotado In A",
                "Secao minima uso mm2", "Secao sugerida mm2", "Secao adotada mm2", "Tipo cabo", "Fonte tipo cabo", "Material", "Isolacao",
                "Temperatura maxima cabo C", "Temperatura ambiente C", "Temperatura solo C", "Resistividade termica solo K.m/W", "Fator resistividade solo", "Temperatura usada no FCT C", "FCT",
                "Circuitos agrupados", "FCA", "FCT x FCA",
                "Iz0 minima requerida A", "Secao termica sugerida mm2", "Secao queda sugerida mm2", "Secao final sugerida mm2",
                "Criterio governante", "FCA determinado", "Origem FCA", "Metodo instalacao", "Tabela normativa capacidade", "Descricao metodo instalacao", "Condutores carregados",
                "Iz0 secao adotada A", "Iz corrigida A", "Fator total recalculado", "Iz0 minima recalculada In/fator A", "Diferenca Iz0 minima A",
                "Iz corrigida recalculada Iz0*fator A", "Diferenca Iz corrigida A",
                "Verificacao Ib menor igual In", "Verificacao In menor igual Iz corrigida", "Metodo subterraneo", "Condicao termica aplicada", "Resultado termico", "Diagnostico termico",
                "Relacao Ib/In", "Temperatura estimada condutor C", "Fator resistencia temperatura", "Resistividade corrigida ohm.mm2/m",
                "Comprimento Revit m", "Comprimento BELRAVEL m", "Rota critica BELRAVEL m", "Rota um sentido m", "Comprimento laco eletrico m", "Tipo laco",
                "Momento eletrico iluminacao A.m", "Momento eletrico TUG/TUE A.m",
                "Queda tensao V", "Queda tensao percentual", "Resultado", "Diagnostico",
                "Status leitura", "Origem comprimento", "Diagnostico rota", "Justificativa"
            }));

            foreach (var x in lista)
            {
                double cargaAdotada = x.DisjuntorAdotadoA;
                // Gives the Ib/In ratio against the adopted breaker, or zero when no breaker is
                // adopted. For example, 16 A on a 20 A breaker gives 0.8.
                double termoIb = cargaAdotada > 0.0001 ? x.CorrenteA / cargaAdotada : 0.0;
                // The resistance factor rises linearly with the estimated conductor temperature
                // above 20 °C, and the resistivity column is that factor times the fixed base
                // value.
                double fatorSub = 1.0 + 0.00393 * (x.TemperaturaCondutorEstimadaC - 20.0);
                double ro20 = 0.0175;
                double ro = ro20 * fatorSub;
                var cabo = x.TipoCaboAdotado;
                // Reports which field classified the load. If the QDC description alone gives a
                // category other than the 100% one, the description is named; otherwise the use is
                // named if present, else the load is reported as unclassified. The comparison
                // ignores case.
                string origemCategoria = !string.Equals(BelravelDemandaEnergisaMsService.ObterCategoriaPublica(x.DescricaoCargaQdc, string.Empty), "Outras cargas — 100%", StringComparison.OrdinalIgnoreCase)
                    ? "Descrição da carga QDC (prioridade 1)"
                    : (!string.IsNullOrWhiteSpace(x.Uso) ? "Uso do circuito (fallback)" : "Não classificada — mantida a 100%");
                // Combines the temperature, grouping and soil-resistivity factors. For example,
                // 0.94 × 0.80 × 1.0 = 0.752, and a 40 A breaker then gives 40 / 0.752 ≈ 53.19 A.
                double fatoresTermicaisFinal = x.FatorCorrecaoTemperatura * x.FatorCorrecaoAgrupamento * x.FatorCorrecaoResistividadeSolo;
                double ibReferenciaFinal = fatoresTermicaisFinal > 0.0001 ? x.DisjuntorAdotadoA / fatoresTermicaisFinal : 0.0;
                double iz0MinimaRecalculada = x.CapacidadeTabeladaA * fatoresTermicaisFinal;

                // Text fields pass through Csv and numbers through Num. The FCA-dependent cells
                // are written as empty strings when FCA is not determined, so the column count
                // stays fixed. Buried methods GH/GV select one pair of table labels and other
                // methods select another, while a maximum conductor temperature above 70.1 °C
                // picks the second label of the pair. The two OK/NAO OK checks allow a 0.0001 A
                // tolerance.
                linhas.Add(string.Join(";", new[]
                {
                    Csv(x.Painel),
                    Csv(x.Numero),
                    Csv(x.Nome),
                    Csv(x.TipoCircuito),
                    Csv(x.Uso),
                    Csv(x.DescricaoCargaQdc),
                    Csv(x.CategoriaDemandaIdentificada),
                    Csv(origemCategoria),
                    Csv(x.RegraDemandaSelecionada),
                    Csv(x.OrigemDemanda),
                    Csv(x.DemandaManual ? "Sim" : "Não"),
                    Num(x.PotenciaInstaladaJusanteVA),
                    Num(x.PotenciaDemandadaSugeridaVA),
                    Num(x.PotenciaDemandadaAdotadaVA),
                    Num(x.FatorDemandaSugerido),
                    Num(x.FatorDemandaAdotado),
                    Num(x.PotenciaVA),
                    Num(x.TensaoV),
                    x.Polos.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Csv(x.Fases),
                    Num(x.CorrenteA),
                    Num(x.DisjuntorSugeridoA),
                    Num(x.DisjuntorAdotadoA),
                    Num(x.SecaoMinimaUsoMm2),
                    Num(x.SecaoSugeridaMm2),
                    Num(x.SecaoAdotadaMm2),
                    Csv(cabo?.Nome ?? string.Empty),
                    Csv(cabo?.Fonte ?? string.Empty),
                    Csv(cabo?.Material ?? string.Empty),
                    Csv(cabo?.Isolacao ?? string.Empty),
                    Num(BelravelFatorCorrecaoTemperaturaService.ObterTemperaturaMaximaCondutor(cabo)),
                    Num(x.TemperaturaAmbienteC),
                    Num(x.TemperaturaSoloC),
                    Num(x.ResistividadeTermicaSolo),
                    Num(x.FatorCorrecaoResistividadeSolo),
                    Num(x.MetodoSubterraneo ? x.TemperaturaSoloC : x.TemperaturaAmbienteC),
                    Num(x.FatorCorrecaoTemperatura),
                    x.QuantidadeCircuitosAgrupados.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    x.FcaDeterminado ? Num(x.FatorCorrecaoAgrupamento) : string.Empty,
                    x.FcaDeterminado ? Num(x.FatorCorrecaoTotal) : string.Empty,
                    x.FcaDeterminado ? Num(x.CorrenteTabeladaMinimaRequeridaA) : string.Empty,
                    x.FcaDeterminado ? Num(x.SecaoTermicaSugeridaMm2) : string.Empty,
                    Num(x.SecaoQuedaSugeridaMm2),
                    Num(x.SecaoFinalSugeridaMm2),
                    Csv(x.CriterioGovernanteTexto),
                    Csv(x.FcaDeterminado ? "Sim" : "Não"),
                    Csv(x.OrigemFcaTexto),
                    Csv(x.MetodoInstalacao),
                    Csv(x.MetodoInstalacao == "GH" || x.MetodoInstalacao == "GV"
                        ? (BelravelFatorCorrecaoTemperaturaService.ObterTemperaturaMaximaCondutor(cabo) > 70.1 ? "NBR 5410 - Tabela 39" : "NBR 5410 - Tabela 38")
                        : (BelravelFatorCorrecaoTemperaturaService.ObterTemperaturaMaximaCondutor(cabo) > 70.1 ? "NBR 5410 - Tabela 37" : "NBR 5410 - Tabela 36")),
                    Csv(x.DescricaoMetodoInstalacao),
                    x.CondutoresCarregados.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Num(x.CapacidadeTabeladaA),
                    x.FcaDeterminado ? Num(x.CapacidadeCorrigidaA) : string.Empty,
                    Num(fatoresTermicaisFinal),
                    Num(ibReferenciaFinal),
                    Num(x.CorrenteTabeladaMinimaRequeridaA - ibReferenciaFinal),
                    Num(iz0MinimaRecalculada),
                    Num(x.CapacidadeCorrigidaA - iz0MinimaRecalculada),
                    Csv(x.CorrenteA <= x.DisjuntorAdotadoA + 0.0001 ? "OK" : "NAO OK"),
                    Csv(x.DisjuntorAdotadoA <= x.CapacidadeCorrigidaA + 0.0001 ? "OK" : "NAO OK"),
                    Csv(x.MetodoSubterraneo ? "Sim" : "Não"),
                    Csv(x.MetodoSubterraneo ? ("Solo: " + x.TemperaturaSoloTexto + " | ρ=" + x.ResistividadeTermicaSoloTexto) : ("Ar: " + x.TemperaturaAmbienteTexto)),
                    Csv(x.ResultadoTermico),
                    Csv(x.DiagnosticoTermico),
                    Num(termoIb),
                    Num(x.TemperaturaCondutorEstimadaC),
                    Num(fatorSub),
                    Num(ro),
                    Num(x.ComprimentoRevitM),
                    Num(x.ComprimentoBelravelM),
                    Num(x.RotaCriticaBelravelM),
                    Num(x.RotaUmSentidoM),
                    Num(x.ComprimentoLacoEletricoM),
                    Csv(x.TipoLacoEletrico),
                    Num(x.MomentoEletricoIluminacaoAm),
                    Num(x.MomentoEletricoTugTueAm),
                    Num(x.QuedaTensaoV),
                    Num(x.QuedaTensaoPercentual),
                    Csv(x.ResultadoDimensionamento),
                    Csv(x.DiagnosticoDimensionamento),
                    Csv(x.Status),
                    Csv(x.OrigemComprimento),
                    Csv(x.DiagnosticoRotaBelravel),
                    Csv(x.Justificativa)
                }));
            }

            // Writes with a UTF-8 encoder that emits a byte order mark, and any existing file at
            // the same path is replaced.
            System.IO.File.WriteAllLines(caminho, linhas, new System.Text.UTF8Encoding(true));
            return caminho;
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a dot and cannot clash
        /// with the semicolon delimiter. Trailing zeros are dropped, so 2.50 prints as "2.5" and
        /// 3.0 as "3".
        /// </summary>
        private static string Num(double valor)
        {
            return valor.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Always quotes the field and doubles any embedded quote, so semicolons and quotes inside
        /// text stay in one cell. For example, ab"c becomes "ab""c", and null becomes an empty
        /// quoted field.
        /// </summary>
        private static string Csv(string valor)
        {
            string t = valor ?? string.Empty;
            t = t.Replace("\"", "\"\"");
            return "\"" + t + "\"";
        }
    }
}
