/*
 * Builds a semicolon-separated report of sizing, short-circuit, selectivity, earthing, RCD and
 * surge-protector results and writes it to a timestamped file in a folder on the user's desktop.
 * Exportar turns each input collection into rows tagged in the first column, all laid out against
 * one 127-column header, then pads every row to that width. It also writes a second, per-circuit
 * short-circuit diagnostic file beside the first, on a best-effort basis. FormatarTexto,
 * FormatarNumero and NormalizarTexto set the quoting, number format and text comparison used by
 * every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    /// <summary>
    /// Holds no state, so calls to Exportar are independent of each other; the only thing they
    /// share is the output folder.
    /// </summary>
    internal static class BelravelConferenciaCurtoSelectividadeCsv
    {
        /// <summary>
        /// Returns the full path of the main CSV. Any collection may be null or contain null items,
        /// which are treated as empty or skipped. Rows appear in the order of the loops below:
        /// sizing, panel short circuit, feeders with their audit rows, terminal circuits with their
        /// audit rows, selectivity, earthing, main RCD per panel, DPS per panel, and RCD
        /// coordination.
        /// </summary>
        public static string Exportar(
            IEnumerable<CircuitoDimensionamentoItem> dimensionamento,
            IEnumerable<BelravelCurtoPainelItem> paineis,
            IEnumerable<BelravelCurtoCircuitoItem> alimentadores,
            IEnumerable<BelravelCurtoCircuitoItem> circuitos,
            IEnumerable<BelravelSelectividadeItem> seletividades,
            IEnumerable<BelravelAterramentoItem> aterramento,
            IEnumerable<BelravelDpsPainelItem> protecoesPaineis)
        {
            // The folder name is fixed, so every export lands in the same desktop subfolder;
            // CreateDirectory does nothing when the folder already exists.
            string pasta = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                "BELRAVEL_Conferencia_Curto_Seletividade");
            Directory.CreateDirectory(pasta);

            // The timestamp has one-second resolution, so two exports started in the same second
            // get the same name, and WriteAllLines overwrites the earlier file.
            string caminho = Path.Combine(pasta, "BELRAVEL_Conferencia_Curto_Seletividade_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");

            // Feeders are materialised once because they are read three times: for their own rows,
            // to look up catalog RCD data during coordination, and for the detailed file.
            var dados = (alimentadores ?? Enumerable.Empty<BelravelCurtoCircuitoItem>()).Where(x => x != null).ToList();

            var linhas = new List<string>();
            // Rows rely on the position of each header name. There are 127 names, from index 0
            // (TIPO) to 126 (Diagnostico_Selecao_Disjuntor), which matches the 127-slot arrays and
            // the padding width. Adding or moving a name means updating every positional row and
            // every array index below.
            linhas.Add("TIPO;Painel;Circuito;Descricao;Ib_A;Disj_Sugerido_A;Disj_Adotado_A;Secao_Sugerida_mm2;Secao_Adotada_mm2;Iz_Corrigida_A;Resultado_Dimensionamento;" +
                       "Z_Origem_Ohm;Z_Trecho_Ohm;Z_Acumulada_Ohm;Icc_Max_kA;Icc_Min_kA;Curva;Icn_Icu_kA;Resultado_Interrupcao;Limite_Magnetico_A;IccMin_sobre_In;Desligamento;" +
                       "Protecao_Montante;In_Montante_A;Curva_Montante;In_Jusante_A;Curva_Jusante;Relacao_In;Inicio_Magnetico_Montante_A;Resultado_Seletividade;" +
                       "Status;Esquema_Aterramento;U0_V;Zs_TN_Ohm;Ia_TN_A;Zs_x_Ia_V;Resultado_TN;RA_Ohm;IDR_mA;UL_V;Resultado_Aterramento;Tipo_Circuito;Tempo_Maximo_s;Metodo_Tempo;Resultado_Tempo;Resumo_Geral_TN;" +
                       "IDR_TT_mA;RA_x_IDR_V;Resultado_TT;Resultado_Tempo_TT;Resumo_Geral_TT;RA_TT_Ohm;UL_TT_V;Modo_IDR_TT;Origem_IDR_TT;Classe_IDR_TT;Tempo_Limite_IDR_TT_s;" +
                       "Fabricante_Disjuntor;Linha_Disjuntor;Modelo_Disjuntor;Fonte_Dados_Protecao;DPS_Usado;DPS_Tipo;DPS_Uc_V;DPS_In_kA;DPS_Imax_kA;Resultado_DPS;" +
                       "IDR_Montante_mA;Resultado_Coordenacao_IDR;Fabricante_IDR;Linha_IDR;Modelo_IDR;Classe_IDR_Catalogo;Fonte_IDR;Fabricante_DPS;Linha_DPS;Modelo_DPS;Fonte_DPS;IDR_Corrente_Configurada_A;IDR_Corrente_Requerida_A;IDR_Corrente_Catalogo_A;IDR_Polos_Requeridos;IDR_Polos_Catalogo;IDR_Tensao_Aplicada_V;IDR_Tensao_Catalogo_V;IDR_Tipo_Classe_Requerida;IDR_Status_Compatibilidade;DPS_Tipo_Requerido;DPS_Up_Max_Requerido_kV;DPS_Up_Catalogo_kV;DPS_Polos_Requeridos;DPS_Polos_Catalogo;DPS_Esquema_Ligacao_Requerido;DPS_Esquema_Ligacao_Catalogo;DPS_Esquema_Aterramento;DPS_Esquemas_Aterramento_Catalogo;DPS_Protecao_Retaguarda_Tipo;DPS_Protecao_Retaguarda_A;DPS_Protecao_Retaguarda_Max_Catalogo_A;DPS_Protecao_Retaguarda_Tipo_Catalogo;DPS_Grupo_Coordenacao;DPS_Distancia_Equipamento_m;DPS_Status_Compatibilidade;DPS_Resultado_Coordenacao;" +
                       "Sel_Fabricante_Montante;Sel_Modelo_Montante;Sel_Fabricante_Jusante;Sel_Modelo_Jusante;Sel_Tensao_Tabela_V;Sel_Tipo_Tabela;Sel_Limite_Tabela_kA;Sel_Fonte_Tabela;Sel_Resultado_Generico;Sel_Comprovada_Tabela;Cas_Icn_Montante_kA;Cas_Icn_Jusante_kA;Cas_Fabricante;Cas_Modelo_Montante;Cas_Modelo_Jusante;Cas_Tensao_Tabela_V;Cas_Capacidade_Combinada_kA;Cas_Fonte_Tabela;Cas_Resultado;Cas_Comprovada_Tabela;Sel_Tensao_Circuito_V;Cas_Tensao_Circuito_V;Diagnostico_Selecao_Disjuntor");

            // Sizing rows fill indexes 0 to 10 by position. The 19 empty strings that follow carry
            // the diagnosis to index 30, the Status column, and padding adds the rest.
            foreach (var d in (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null))
            {
                linhas.Add(string.Join(";",
                    "DIMENSIONAMENTO", FormatarTexto(d.Painel), FormatarTexto(d.Numero), FormatarTexto(d.DescricaoCargaQdc),
                    FormatarNumero(d.CorrenteA), FormatarNumero(d.DisjuntorSugeridoA), FormatarNumero(d.DisjuntorAdotadoA), FormatarNumero(d.SecaoSugeridaMm2), FormatarNumero(d.SecaoAdotadaMm2), FormatarNumero(d.CapacidadeCorrigidaA), FormatarTexto(d.ResultadoDimensionamento),
                    "", "", "", "", "", "", "", "", "", "",
                    "", "", "", "", "", "", "", "", "",
                    FormatarTexto(d.DiagnosticoDimensionamento)));
            }

            // Panel rows put impedances and busbar Icc in indexes 11 to 14, the supplying item
            // under Protecao_Montante at index 22 and the status at index 30.
            foreach (var p in (paineis ?? Enumerable.Empty<BelravelCurtoPainelItem>()).Where(x => x != null))
            {
                linhas.Add(string.Join(";",
                    "CURTO_PAINEL", FormatarTexto(p.Painel), FormatarTexto(p.CircuitoAlimentador), "", "", "", "", "", "", "", "",
                    FormatarNumero(p.ImpedanciaAcumuladaOhm), FormatarNumero(p.ImpedanciaTrechoOhm), FormatarNumero(p.ImpedanciaAcumuladaOhm), FormatarNumero(p.IccBarramentoKa),
                    "", "", "", "", "", "", "", FormatarTexto(p.AlimentadoPor), "", "", "", "", "", "", "", FormatarTexto(p.Status)));
            }

            // Each feeder produces a data row and an audit row. The data row is positional and
            // stops at index 77 (78 values), so padding adds 49 empty columns. The magnetic trip
            // current is written twice, as Limite_Magnetico_A (19) and as Ia_TN_A (34).
            foreach (var a in dados)
            {
                linhas.Add(string.Join(";",
                    "CURTO_ALIMENTADOR", FormatarTexto(a.Painel), FormatarTexto(a.Circuito), FormatarTexto(a.Descricao), "", "", FormatarNumero(a.DisjuntorNominalA), "", FormatarNumero(a.SecaoMm2), "", "",
                    FormatarNumero(a.ImpedanciaPainelOhm), FormatarNumero(a.ImpedanciaCircuitoOhm), FormatarNumero(a.ImpedanciaTotalOhm), FormatarNumero(a.IccCriticaInterrupcaoKa), FormatarNumero(a.IccMinimaKa), FormatarTexto(a.CurvaDisjuntor), FormatarNumero(a.CapacidadeInterrupcaoKa), FormatarTexto(a.ResultadoInterrupcao),
                    FormatarNumero(a.CorrenteAtuacaoMagneticaA), FormatarNumero(a.RelacaoIccMinimaIn), FormatarTexto(a.ResultadoDesligamento), "", "", "", "", "", "", "", "", FormatarTexto(a.Status), FormatarTexto(a.EsquemaAterramento), FormatarNumero(a.U0TnV), FormatarNumero(a.ZsTnOhm), FormatarNumero(a.CorrenteAtuacaoMagneticaA), FormatarNumero(a.ProdutoZsIaV), FormatarTexto(a.ResultadoTn),
                    "", "", "", "", FormatarTexto(a.TipoCircuitoProtecao), FormatarNumero(a.TempoMaximoDesligamentoS), FormatarTexto(a.MetodoVerificacaoTempo), FormatarTexto(a.ResultadoTempoDesligamento), "",
                    FormatarNumero(a.SensibilidadeIdrTtMa), FormatarNumero(a.TensaoContatoTtV), FormatarTexto(a.ResultadoTt), FormatarTexto(a.ResultadoTempoTt), "", FormatarNumero(a.RaTtOhm), FormatarNumero(a.UlTtV), FormatarTexto(a.ModoIdrTt), FormatarTexto(a.OrigemIdrTt), FormatarTexto(a.ClasseIdrTt), FormatarNumero(a.TempoLimiteIdrTtS),
                    FormatarTexto(a.FabricanteDisjuntor), FormatarTexto(a.LinhaDisjuntor), FormatarTexto(a.ModeloDisjuntor), FormatarTexto(a.FonteDadosProtecao),
                    "", "", "", "", "", "", "", "", FormatarTexto(a.FabricanteIdrCatalogo), FormatarTexto(a.LinhaIdrCatalogo), FormatarTexto(a.ModeloIdrCatalogo), FormatarTexto(a.ClasseIdrCatalogo), FormatarTexto(a.FonteIdrCatalogo), "", "", "", ""));

                // Audit rows put values at fixed header positions: 57–60 for the breaker
                // manufacturer, line, model and data source, and 126 for the breaker selection
                // diagnosis. These indexes have to move if header columns are added or reordered.
                string[] colA = Enumerable.Repeat(string.Empty, 127).ToArray();
                colA[0] = "AUDITORIA_DISJUNTOR";
                colA[1] = FormatarTexto(a.Painel);
                colA[2] = FormatarTexto(a.Circuito);
                colA[3] = FormatarTexto(a.Descricao);
                colA[57] = FormatarTexto(a.FabricanteDisjuntor);
                colA[58] = FormatarTexto(a.LinhaDisjuntor);
                colA[59] = FormatarTexto(a.ModeloDisjuntor);
                colA[60] = FormatarTexto(a.FonteDadosProtecao);
                colA[126] = FormatarTexto(a.DiagnosticoSelecaoDisjuntor);
                linhas.Add(string.Join(";", colA));
            }

            foreach (var c in (circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>()).Where(x => x != null))
            {
                linhas.Add(string.Join(";",
                    "CURTO_CIRCUITO", FormatarTexto(c.Painel), FormatarTexto(c.Circuito), FormatarTexto(c.Descricao), "", "", FormatarNumero(c.DisjuntorNominalA), "", FormatarNumero(c.SecaoMm2), "", "",
                    FormatarNumero(c.ImpedanciaPainelOhm), FormatarNumero(c.ImpedanciaCircuitoOhm), FormatarNumero(c.ImpedanciaTotalOhm), FormatarNumero(c.IccCriticaInterrupcaoKa), FormatarNumero(c.IccMinimaKa), FormatarTexto(c.CurvaDisjuntor),
                    FormatarNumero(c.CapacidadeInterrupcaoKa), FormatarTexto(c.ResultadoInterrupcao), FormatarNumero(c.CorrenteAtuacaoMagneticaA), FormatarNumero(c.RelacaoIccMinimaIn), FormatarTexto(c.ResultadoDesligamento), "", "", "", "", "", "", "", "", FormatarTexto(c.Status), FormatarTexto(c.EsquemaAterramento), FormatarNumero(c.U0TnV), FormatarNumero(c.ZsTnOhm), FormatarNumero(c.CorrenteAtuacaoMagneticaA), FormatarNumero(c.ProdutoZsIaV), FormatarTexto(c.ResultadoTn),
                    "", "", "", "", FormatarTexto(c.TipoCircuitoProtecao), FormatarNumero(c.TempoMaximoDesligamentoS), FormatarTexto(c.MetodoVerificacaoTempo), FormatarTexto(c.ResultadoTempoDesligamento), "",
                    FormatarNumero(c.SensibilidadeIdrTtMa), FormatarNumero(c.TensaoContatoTtV), FormatarTexto(c.ResultadoTt), FormatarTexto(c.ResultadoTempoTt), "", FormatarNumero(c.RaTtOhm), FormatarNumero(c.UlTtV), FormatarTexto(c.ModoIdrTt), FormatarTexto(c.OrigemIdrTt), FormatarTexto(c.ClasseIdrTt), FormatarNumero(c.TempoLimiteIdrTtS),
                    FormatarTexto(c.FabricanteDisjuntor), FormatarTexto(c.LinhaDisjuntor), FormatarTexto(c.ModeloDisjuntor), FormatarTexto(c.FonteDadosProtecao),
                    "", "", "", "", "", "", "", "", FormatarTexto(c.FabricanteIdrCatalogo), FormatarTexto(c.LinhaIdrCatalogo), FormatarTexto(c.ModeloIdrCatalogo), FormatarTexto(c.ClasseIdrCatalogo), FormatarTexto(c.FonteIdrCatalogo), "", "", "", ""));

                // Terminal circuits use the same two-row layout as feeders, so a change to one
                // block has to be mirrored in the other to keep both row types aligned under the
                // header.
                string[] colC = Enumerable.Repeat(string.Empty, 127).ToArray();
                colC[0] = "AUDITORIA_DISJUNTOR";
                colC[1] = FormatarTexto(c.Painel);
                colC[2] = FormatarTexto(c.Circuito);
                colC[3] = FormatarTexto(c.Descricao);
                colC[57] = FormatarTexto(c.FabricanteDisjuntor);
                colC[58] = FormatarTexto(c.LinhaDisjuntor);
                colC[59] = FormatarTexto(c.ModeloDisjuntor);
                colC[60] = FormatarTexto(c.FonteDadosProtecao);
                colC[126] = FormatarTexto(c.DiagnosticoSelecaoDisjuntor);
                linhas.Add(string.Join(";", colC));
            }

            // Selectivity rows are built by index only. Cascade data sits in 114 to 123, and the
            // circuit voltage is written to both 124 and 125, the selectivity and cascade voltage
            // columns. Booleans become "1" or "0".
            foreach (var s in (seletividades ?? Enumerable.Empty<BelravelSelectividadeItem>()).Where(x => x != null))
            {
                string[] colS = Enumerable.Repeat(string.Empty, 127).ToArray();
                colS[0] = "SELETIVIDADE";
                colS[1] = FormatarTexto(s.Painel);
                colS[2] = FormatarTexto(s.Circuito);
                colS[3] = FormatarTexto(s.Descricao);
                colS[14] = FormatarNumero(s.IccDisponivelKa);
                colS[22] = FormatarTexto(s.ProtecaoMontante);
                colS[23] = FormatarNumero(s.InMontanteA);
                colS[24] = FormatarTexto(s.CurvaMontante);
                colS[25] = FormatarNumero(s.InJusanteA);
                colS[26] = FormatarTexto(s.CurvaJusante);
                colS[27] = FormatarNumero(s.RazaoCorrentes);
                colS[28] = FormatarNumero(s.InicioMagneticoMontanteA);
                colS[29] = FormatarTexto(s.Resultado);
                colS[30] = FormatarTexto(s.Status);
                colS[104] = FormatarTexto(s.FabricanteMontante);
                colS[105] = FormatarTexto(s.ModeloMontante);
                colS[106] = FormatarTexto(s.FabricanteJusante);
                colS[107] = FormatarTexto(s.ModeloJusante);
                colS[108] = FormatarNumero(s.TensaoTabelaV);
                colS[109] = FormatarTexto(s.TipoSelectividadeTabela);
                colS[110] = FormatarNumero(s.LimiteSelectividadeTabelaKa);
                colS[111] = FormatarTexto(s.FonteTabelaSelectividade);
                colS[112] = FormatarTexto(s.ResultadoGenerico);
                colS[113] = s.ComprovadaPorTabela ? "1" : "0";
                colS[114] = FormatarNumero(s.IcnMontanteKa);
                colS[115] = FormatarNumero(s.IcnJusanteKa);
                colS[116] = FormatarTexto(s.CascataFabricante);
                colS[117] = FormatarTexto(s.CascataModeloMontante);
                colS[118] = FormatarTexto(s.CascataModeloJusante);
                colS[119] = FormatarNumero(s.CascataTensaoV); colS[120] = FormatarNumero(s.CascataCapacidadeCombinadaKa); colS[121] = FormatarTexto(s.CascataFonte); colS[122] = FormatarTexto(s.ResultadoCascata); colS[123] = s.CascataComprovada ? "1" : "0";
                colS[124] = FormatarNumero(s.TensaoCircuitoV); colS[125] = FormatarNumero(s.TensaoCircuitoV);
                linhas.Add(string.Join(";", colS));
            }

            // Only the first earthing item is exported and any later ones are ignored; a null
            // first item produces no row. The 29 empties put the result at 30 under Status, and
            // the same result goes again at 40 under Resultado_Aterramento. The TN and TT
            // summaries sit at 45 and 50, and RA, IDR and UL are filled only for a TT scheme.
            var aterram = (aterramento ?? Enumerable.Empty<BelravelAterramentoItem>()).FirstOrDefault();
            if (aterram != null)
            {
                linhas.Add(string.Join(";",
                    "ATERRAMENTO", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", FormatarTexto(aterram.Resultado), FormatarTexto(aterram.Esquema), FormatarNumero(aterram.U0V), "","","","", aterram.EhTt ? FormatarNumero(aterram.RaOhm) : "", aterram.EhTt ? FormatarNumero(aterram.IdrMa) : "", aterram.EhTt ? FormatarNumero(aterram.UlV) : "", FormatarTexto(aterram.Resultado), "", "", "", "", FormatarTexto(aterram.ResumoTn), "", "", "", "", FormatarTexto(aterram.ResumoTt), "", "", "", ""));
            }

            // Materialised once because this list is read by the RCD loop, passed to the catalog
            // service, and then read again by the DPS loop and the coordination block.
            var paineisDps = (protecoesPaineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null).ToList();
            foreach (var dps in paineisDps)
            {
                // When UsarIdrPrincipal is false, the numeric RCD columns stay empty, but the
                // catalog text columns, required class and compatibility status are still written.
                string[] colIdr = Enumerable.Repeat(string.Empty, 127).ToArray();
                colIdr[0] = "IDR_PRINCIPAL_PAINEL";
                colIdr[1] = FormatarTexto(dps.Painel);
                colIdr[46] = dps.UsarIdrPrincipal ? FormatarNumero(dps.SensibilidadeIdrPrincipalMa) : string.Empty;
                colIdr[69] = FormatarTexto(dps.FabricanteIdrCatalogo);
                colIdr[70] = FormatarTexto(dps.LinhaIdrCatalogo);
                colIdr[71] = FormatarTexto(dps.ModeloIdrCatalogo);
                colIdr[72] = FormatarTexto(dps.ClasseIdrCatalogo);
                colIdr[73] = FormatarTexto(dps.FonteIdrCatalogo);
                colIdr[78] = dps.UsarIdrPrincipal ? FormatarNumero(dps.CorrenteIdrPrincipalA) : string.Empty;
                colIdr[79] = dps.UsarIdrPrincipal ? FormatarNumero(dps.CorrenteProtecaoAssociadaA) : string.Empty;
                colIdr[80] = dps.UsarIdrPrincipal ? FormatarNumero(dps.CorrenteIdrCatalogoA) : string.Empty;
                // Pole counts are integers, formatted directly with invariant culture rather than
                // through FormatarNumero.
                colIdr[81] = dps.UsarIdrPrincipal ? dps.PolosIdrNecessarios.ToString(CultureInfo.InvariantCulture) : string.Empty;
                colIdr[82] = dps.UsarIdrPrincipal ? dps.PolosIdrCatalogo.ToString(CultureInfo.InvariantCulture) : string.Empty;
                colIdr[83] = dps.UsarIdrPrincipal ? FormatarNumero(dps.TensaoIdrAplicadaV) : string.Empty;
                colIdr[84] = dps.UsarIdrPrincipal ? FormatarNumero(dps.TensaoIdrCatalogoV) : string.Empty;
                colIdr[85] = FormatarTexto(dps.TipoClasseIdrRequerida);
                colIdr[86] = FormatarTexto(dps.StatusCompatibilidadeIdr);
                linhas.Add(string.Join(";", colIdr));
            }

            // This call sits between the RCD rows and the DPS rows, so the DPS and coordination
            // rows below read the panel items after it has run over them together with the sizing
            // data. Moving it above the RCD loop or below the DPS loop changes which values each
            // row type shows.
            BelravelDispositivoCatalogoService.AtualizarResultadosCoordenacaoDps(paineisDps, dimensionamento);

            foreach (var dps in paineisDps)
            {
                string statusDps;
                // The status is decided in this order: DPS not used; type, Uc, In or Imax missing
                // or not positive; Imax below In beyond a 0.0001 kA tolerance; otherwise the
                // catalog compatibility status. For example, In 20 with Imax 19 is inconsistent,
                // while Imax 19.99995 is not.
                if (!dps.UsarDps) statusDps = "Não configurado";
                else if (string.IsNullOrWhiteSpace(dps.Tipo) || dps.UcV <= 0 || dps.InKa <= 0 || dps.ImaxKa <= 0) statusDps = "Dados incompletos";
                else if (dps.ImaxKa + 0.0001 < dps.InKa) statusDps = "Inconsistente — Imax menor que In";
                else if (string.IsNullOrWhiteSpace(dps.ModeloDpsCatalogo)) statusDps = dps.StatusCompatibilidadeDps;
                else statusDps = dps.StatusCompatibilidadeDps;

                // Device values (type, Uc, In, Imax, Up, poles, backup rating) are blanked when
                // UsarDps is false, but catalog texts are written regardless. The distance column
                // is also left empty when it is zero or negative.
                string[] colD = Enumerable.Repeat(string.Empty, 127).ToArray();
                colD[0] = "DPS";
                colD[1] = FormatarTexto(dps.Painel);
                colD[61] = dps.UsarDps ? "1" : "0";
                colD[62] = FormatarTexto(dps.UsarDps ? dps.Tipo : string.Empty);
                colD[63] = dps.UsarDps ? FormatarNumero(dps.UcV) : string.Empty;
                colD[64] = dps.UsarDps ? FormatarNumero(dps.InKa) : string.Empty;
                colD[65] = dps.UsarDps ? FormatarNumero(dps.ImaxKa) : string.Empty;
                colD[66] = FormatarTexto(statusDps);
                colD[74] = FormatarTexto(dps.FabricanteDpsCatalogo);
                colD[75] = FormatarTexto(dps.LinhaDpsCatalogo);
                colD[76] = FormatarTexto(dps.ModeloDpsCatalogo);
                colD[77] = FormatarTexto(dps.FonteDpsCatalogo);
                colD[87] = FormatarTexto(dps.TipoDpsRequerido);
                colD[88] = dps.UsarDps ? FormatarNumero(dps.UpMaximoRequeridoV) : string.Empty;
                colD[89] = dps.UsarDps ? FormatarNumero(dps.UpDpsCatalogoV) : string.Empty;
                colD[90] = dps.UsarDps ? dps.PolosDpsNecessarios.ToString(CultureInfo.InvariantCulture) : string.Empty;
                colD[91] = dps.UsarDps ? dps.PolosDpsCatalogo.ToString(CultureInfo.InvariantCulture) : string.Empty;
                colD[92] = FormatarTexto(dps.EsquemaLigacaoDps);
                colD[93] = FormatarTexto(dps.EsquemaLigacaoDpsCatalogo);
                colD[94] = FormatarTexto(dps.EsquemaAterramentoProjeto);
                colD[95] = FormatarTexto(dps.EsquemasAterramentoDpsCatalogo);
                colD[96] = FormatarTexto(dps.TipoProtecaoRetaguarda);
                colD[97] = dps.UsarDps ? FormatarNumero(dps.ProtecaoRetaguardaA) : string.Empty;
                colD[98] = dps.UsarDps ? FormatarNumero(dps.ProtecaoRetaguardaMaxCatalogoA) : string.Empty;
                colD[99] = FormatarTexto(dps.TipoProtecaoRetaguardaCatalogo);
                colD[100] = FormatarTexto(dps.GrupoCoordenacaoDpsCatalogo);
                colD[101] = dps.UsarDps && dps.DistanciaEquipamentoM > 0 ? FormatarNumero(dps.DistanciaEquipamentoM) : string.Empty;
                colD[102] = FormatarTexto(dps.StatusCompatibilidadeDps);
                colD[103] = FormatarTexto(dps.ResultadoCoordenacaoDps);
                linhas.Add(string.Join(";", colD));
            }

            // The upstream RCD is the first panel whose name contains "MED" in any case, and a
            // null name counts as empty. Every other panel with a main RCD, compared by name
            // ignoring case, becomes a downstream entry. If no upstream panel is found, all panels
            // with a main RCD are downstream, and each gets a pending result.
            var protecaoMontante = paineisDps.FirstOrDefault(x => (x.Painel ?? string.Empty).IndexOf("MED", System.StringComparison.OrdinalIgnoreCase) >= 0);
            var protecoesJusante = paineisDps
                .Where(x => x.UsarIdrPrincipal && (protecaoMontante == null || !string.Equals(x.Painel, protecaoMontante.Painel, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var protecaoJusante in protecoesJusante)
            {
                // Upstream sensitivity counts only when its main RCD is enabled. Otherwise it is
                // 0, which sends the result ladder below to its first pending branch.
                double sensMontante = protecaoMontante != null && protecaoMontante.UsarIdrPrincipal ? protecaoMontante.SensibilidadeIdrPrincipalMa : 0.0;
                double sensJusante = protecaoJusante.SensibilidadeIdrPrincipalMa;
                string resultado;
                string classeMontante = protecaoMontante != null ? BelravelConferenciaCurtoSelectividadeCsv.NormalizarTexto(protecaoMontante.ClasseIdrCatalogo) : string.Empty;
                // The class is normalised first, so "Seletivo", "seletivo " and "tipo s" all
                // match.
                bool montanteTipoS = classeMontante.Contains("SELETIVO") || classeMontante.EndsWith(" S") || classeMontante == "S";
                // Branches are tested in order, with sensitivities in mA. A zero upstream or
                // downstream value gives pending. 30 over 30 is not selective, since the 0.0001
                // tolerance treats near-equal values as equal. 300 over 30 is a ratio of 10,
                // favourable only when the upstream class is S. 60 over 30 is a ratio of 2, so
                // coordination is not proven.
                if (sensMontante <= 0) resultado = "Pendente — IDR principal a montante não configurado";
                else if (sensJusante <= 0) resultado = "Pendente — IDR principal a jusante sem sensibilidade válida";
                else if (sensMontante <= sensJusante + 0.0001) resultado = "Não seletiva preliminarmente — sensibilidade montante igual ou menor que a jusante";
                else if (sensMontante / sensJusante >= 3.0 && montanteTipoS) resultado = "Coordenação preliminar favorável — montante seletivo S e relação de sensibilidades ≥ 3:1; confirmar curvas do fabricante";
                else if (sensMontante / sensJusante >= 3.0) resultado = "Relação de sensibilidades favorável, mas o modelo montante não está confirmado como seletivo S";
                else resultado = "Coordenação não comprovada — relação de sensibilidades inferior a 3:1";

                // Looks for catalog RCD data for the downstream panel among the feeders. A feeder
                // qualifies if it has a TT RCD, its trimmed description equals the panel name
                // ignoring case, and its sensitivity is within 0.01 mA of the panel's. Feeders
                // with a catalog model sort first (true before false in descending order), and
                // then the highest breaker rating wins.
                var modeloMontante = dados.Where(x => x != null && x.UsaIdrTt)
                    .Where(x => string.Equals((x.Descricao ?? string.Empty).Trim(), (protecaoJusante.Painel ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase))
                    .Where(x => Math.Abs(x.SensibilidadeIdrTtMa - sensJusante) <= 0.01)
                    .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.ModeloIdrCatalogo))
                    .ThenByDescending(x => x.DisjuntorNominalA)
                    .FirstOrDefault();

                // Each catalog field falls back to the panel's own value when no feeder matched or
                // the feeder's field is blank, so one row can mix feeder and panel data.
                string fabJusante = modeloMontante != null && !string.IsNullOrWhiteSpace(modeloMontante.FabricanteIdrCatalogo) ? modeloMontante.FabricanteIdrCatalogo : protecaoJusante.FabricanteIdrCatalogo;
                string linhaJusante = modeloMontante != null && !string.IsNullOrWhiteSpace(modeloMontante.LinhaIdrCatalogo) ? modeloMontante.LinhaIdrCatalogo : protecaoJusante.LinhaIdrCatalogo;
                string modeloJusante = modeloMontante != null && !string.IsNullOrWhiteSpace(modeloMontante.ModeloIdrCatalogo) ? modeloMontante.ModeloIdrCatalogo : protecaoJusante.ModeloIdrCatalogo;
                string classeJusante = modeloMontante != null && !string.IsNullOrWhiteSpace(modeloMontante.ClasseIdrCatalogo) ? modeloMontante.ClasseIdrCatalogo : protecaoJusante.ClasseIdrCatalogo;
                // A source is also rejected when, after accent removal, it contains "SEM MODELO
                // COMPATIVEL", so "sem modelo compatível" from either side counts as no source.
                string fonteJusante = modeloMontante != null && !string.IsNullOrWhiteSpace(modeloMontante.FonteIdrCatalogo) && !BelravelConferenciaCurtoSelectividadeCsv.NormalizarTexto(modeloMontante.FonteIdrCatalogo).Contains("SEM MODELO COMPATIVEL") ? modeloMontante.FonteIdrCatalogo : protecaoJusante.FonteIdrCatalogo;
                // When a model is known but no usable source remains, the panel's source is used
                // if it is valid, otherwise a fixed catalog text. Without a model, the source
                // stays as chosen above.
                if (!string.IsNullOrWhiteSpace(modeloJusante) && (string.IsNullOrWhiteSpace(fonteJusante) || BelravelConferenciaCurtoSelectividadeCsv.NormalizarTexto(fonteJusante).Contains("SEM MODELO COMPATIVEL")))
                    fonteJusante = !string.IsNullOrWhiteSpace(protecaoJusante.FonteIdrCatalogo) && !BelravelConferenciaCurtoSelectividadeCsv.NormalizarTexto(protecaoJusante.FonteIdrCatalogo).Contains("SEM MODELO COMPATIVEL") ? protecaoJusante.FonteIdrCatalogo : "Catálogo externo BELRAVEL — modelo compatível selecionado";

                string[] colIdr = Enumerable.Repeat(string.Empty, 127).ToArray();
                colIdr[0] = "COORDENACAO_IDR";
                colIdr[1] = FormatarTexto(protecaoJusante.Painel);
                // The description column shows the pair as "upstream -> downstream", with a text
                // label in place of a missing upstream panel.
                colIdr[3] = FormatarTexto((protecaoMontante != null ? protecaoMontante.Painel : "Montante não identificado") + " -> " + protecaoJusante.Painel);
                colIdr[46] = sensJusante > 0 ? FormatarNumero(sensJusante) : string.Empty;
                // Indexes 53 and 54 are the Modo_IDR_TT and Origem_IDR_TT columns, reused here to
                // mark the device as a panel's main RCD.
                colIdr[53] = FormatarTexto("Principal");
                colIdr[54] = FormatarTexto("IDR principal do painel " + protecaoJusante.Painel);
                colIdr[67] = sensMontante > 0 ? FormatarNumero(sensMontante) : string.Empty;
                colIdr[68] = FormatarTexto(resultado);
                colIdr[69] = FormatarTexto(fabJusante);
                colIdr[70] = FormatarTexto(linhaJusante);
                colIdr[71] = FormatarTexto(modeloJusante);
                colIdr[72] = FormatarTexto(classeJusante);
                colIdr[73] = FormatarTexto(fonteJusante);
                colIdr[78] = FormatarNumero(protecaoJusante.CorrenteIdrPrincipalA);
                colIdr[79] = FormatarNumero(protecaoJusante.CorrenteProtecaoAssociadaA);
                colIdr[80] = FormatarNumero(protecaoJusante.CorrenteIdrCatalogoA);
                colIdr[81] = protecaoJusante.PolosIdrNecessarios.ToString(CultureInfo.InvariantCulture);
                colIdr[82] = protecaoJusante.PolosIdrCatalogo.ToString(CultureInfo.InvariantCulture);
                colIdr[83] = FormatarNumero(protecaoJusante.TensaoIdrAplicadaV);
                colIdr[84] = FormatarNumero(protecaoJusante.TensaoIdrCatalogoV);
                colIdr[85] = FormatarTexto(protecaoJusante.TipoClasseIdrRequerida);
                colIdr[86] = FormatarTexto(protecaoJusante.StatusCompatibilidadeIdr);
                linhas.Add(string.Join(";", colIdr));
            }

            // Index 0 is the header and is skipped. Shorter rows get trailing separators up to 127
            // columns, and longer rows are left as they are, not truncated. For example, a feeder
            // data row with 78 columns gains 49 semicolons.
            for (int i = 1; i < linhas.Count; i++) linhas[i] = CompletarColunasCsv(linhas[i], 127);

            // Any exception while building or writing the detailed file is discarded, and the main
            // file below is still written; the returned path refers only to the main file.
            try
            {
                // The timestamp is read again, so near a second boundary this file's stamp can
                // differ by one second from the main file's.
                string arquivoDetalhado = Path.Combine(pasta, "BELRAVEL_Diagnostico_Curto_Detalhado_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
                var detalhado = new List<string>();
                detalhado.Add("Tipo;Painel_Origem;Painel_Destino;Circuito;Descricao;Tipo_Circuito;Tensao_Circuito_V;U0_Final_V;U0_Usado_No_Calculo_V;Polos_Revit;Polos_Efetivos;Motivo_Polos;Tem_Neutro;Motivo_Neutro;Tem_PE;Motivo_PE;Comprimento_m;Secao_Fase_mm2;Secao_N_mm2;Secao_PE_mm2;Z_Painel_Fase_Ohm;Z_Trecho_Ohm;Z_Total_Compatibilidade_Ohm;U_Linha_Usada_V;U_Fase_Usada_V;Z_Fonte_Laco_Ohm;Z_FF_Fim_Ohm;Z_FN_Fim_Ohm;Z_FPE_Fim_Ohm;Icc_Barramento_kA;Icc_FF_Max_kA;Icc_FF_Min_kA;Icc_FN_Max_kA;Icc_FN_Min_kA;Icc_FPE_Max_kA;Icc_FPE_Min_kA;Icc_Min_Atuacao_kA;Laco_Governante;Curva;In_A;Ia_Magnetica_A;IccMin_sobre_In;Resultado_Desligamento;Esquema_Aterramento;Status;Premissa_Secoes_Retorno;Qualidade_Icc_Minima");
                // Appends one row per short-circuit item to the detailed list. Null items are
                // skipped here, which matters because circuitos is passed in below without a null
                // filter.
                Action<BelravelCurtoCircuitoItem, string> addDet = (x, tipo) =>
                {
                    if (x == null) return;
                    string laco = "Nenhum";
                    // The governing loop is the one whose minimum Icc equals IccMinimaAtuacaoKa
                    // within 1e-6. Loops are tested F-F, then F-N, then F-PE, and the first match
                    // wins. With FF 1.2, FN 0.8, FPE 0.8 and a minimum of 0.8, the result is F-N.
                    // A minimum of zero or no match leaves "Nenhum".
                    double minAtu = x.IccMinimaAtuacaoKa;
                    if (minAtu > 0)
                    {
                        if (x.IccMinimaFfKa > 0 && Math.Abs(x.IccMinimaFfKa - minAtu) < 0.000001) laco = "F-F";
                        else if (x.IccMinimaFnKa > 0 && Math.Abs(x.IccMinimaFnKa - minAtu) < 0.000001) laco = "F-N";
                        else if (x.IccMinimaFpeKa > 0 && Math.Abs(x.IccMinimaFpeKa - minAtu) < 0.000001) laco = "F-PE";
                    }
                    // Fields follow the detailed header order one for one, so the two must change
                    // together. Booleans are written as 1 or 0, and pole counts as invariant
                    // integers.
                    detalhado.Add(string.Join(";", BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(tipo), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.Painel), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.PainelDestinoProtecao), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.Circuito), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.Descricao), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.TipoCircuitoProtecao), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.TensaoV), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.U0TnV), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.U0UsadoNoCalculoV), x.PolosOriginaisRevit.ToString(System.Globalization.CultureInfo.InvariantCulture), x.PolosEfetivos.ToString(System.Globalization.CultureInfo.InvariantCulture), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.MotivoPolosEfetivos), x.TemNeutro ? "1" : "0", BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.MotivoDeteccaoNeutro), x.TemPe ? "1" : "0", BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.MotivoDeteccaoPe), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ComprimentoM), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.SecaoMm2), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.SecaoNeutroMm2), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.SecaoPeMm2), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ImpedanciaPainelOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ImpedanciaCircuitoOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ImpedanciaTotalOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.TensaoLinhaUsadaV), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.TensaoFaseUsadaV), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ZFonteLacoOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ZFfFimOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ZFnFimOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.ZFpeFimOhm), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccCriticaInterrupcaoKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMaximaFfKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMinimaFfKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMaximaFnKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMinimaFnKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMaximaFpeKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMinimaFpeKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.IccMinimaAtuacaoKa), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(laco), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.CurvaDisjuntor), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.DisjuntorNominalA), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.CorrenteAtuacaoMagneticaA), BelravelConferenciaCurtoSelectividadeCsv.FormatarNumero(x.RelacaoIccMinimaIn), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.ResultadoDesligamento), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.EsquemaAterramento), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.Status), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.PremissaSecoesRetorno), BelravelConferenciaCurtoSelectividadeCsv.FormatarTexto(x.QualidadeIccMinimaTexto)));
                };
                // Feeders are written first, tagged ALIMENTADOR, and terminal circuits follow,
                // tagged CIRCUITO_TERMINAL.
                foreach (var x in dados) addDet(x, "ALIMENTADOR");
                foreach (var x in (circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())) addDet(x, "CIRCUITO_TERMINAL");
                // The UTF-8 encoder writes a byte-order mark, so spreadsheet software opening the
                // file recognises accented text such as "Não".
                File.WriteAllLines(arquivoDetalhado, detalhado, new UTF8Encoding(true));
            }
            catch { }

            // Written after the detailed file, outside the try block, so an exception here reaches
            // the caller.
            File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
            return caminho;
        }

        /// <summary>
        /// Pads a line to totalColunas by appending one semicolon per missing column. A null line
        /// is treated as empty, which counts as one column.
        /// </summary>
        private static string CompletarColunasCsv(string linha, int totalColunas)
        {
            string segura = linha ?? string.Empty;
            int atual = ContarColunasCsv(segura);
            if (atual >= totalColunas) return segura;
            return segura + new string(';', totalColunas - atual);
        }

        /// <summary>
        /// Counts fields as the semicolons outside double quotes, plus one. Inside a quoted field,
        /// a doubled quote is an escaped quote and is skipped, so "a;""b""";2 counts as 2 columns.
        /// An empty or null line counts as one column.
        /// </summary>
        private static int ContarColunasCsv(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return 1;
            int colunas = 1;
            bool emAspas = false;
            for (int i = 0; i < linha.Length; i++)
            {
                char ch = linha[i];
                if (ch == '"')
                {
                    if (emAspas && i + 1 < linha.Length && linha[i + 1] == '"') { i++; continue; }
                    emAspas = !emAspas;
                    continue;
                }
                if (ch == ';' && !emAspas) colunas++;
            }
            return colunas;
        }

        /// <summary>
        /// Uses invariant culture so the decimal separator is always a dot, never a locale's comma.
        /// Allows up to eight decimals and drops trailing zeros: 12.0 gives "12", 0.5 gives "0.5"
        /// and 1/3 gives "0.33333333".
        /// </summary>
        internal static string FormatarNumero(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
        /// <summary>
        /// Always returns a quoted field, so semicolons in text never split it. Null becomes an
        /// empty quoted field, as does the word None in any case with surrounding spaces. Inner
        /// quotes are doubled, so He said "x" becomes "He said ""x""".
        /// </summary>
        internal static string FormatarTexto(string v)
        {
            string texto = v ?? string.Empty;
            if (string.Equals(texto.Trim(), "None", System.StringComparison.OrdinalIgnoreCase)) texto = string.Empty;
            return "\"" + texto.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Builds a comparison key: trimmed, upper-cased, accents removed by decomposing and
        /// dropping nonspacing marks, and whitespace runs collapsed to one space. "  não
        /// compatível " gives "NAO COMPATIVEL", and null gives an empty string.
        /// </summary>
        internal static string NormalizarTexto(string valor)
        {
            string semAcento = new string((valor ?? string.Empty).Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD)
                .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
            return Regex.Replace(semAcento, "\\s+", " ").Trim();
        }
    }
}
