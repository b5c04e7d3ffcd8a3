/*
 * Writes BELRAVEL diagnostic CSV files to a subfolder of the user's Desktop (falling back to My
 * Documents, then the temp folder) and returns each file's path. Exportar records one save attempt
 * as field;value pairs: document state, the counts passed in and exception details.
 * ExportarFonteDispositivos writes one wide table that mixes three kinds of rows: breaker/IDR rows
 * from short-circuit items, DPS/IDR rows per panel, and selectivity/cascade rows.
 * ExportarDimensionamentoCompleto writes one sizing row per circuit and one per consolidated root
 * panel. Text fields are quoted by Escape, doubles are formatted by Numero, and fields are joined
 * with semicolons; each file is UTF-8 with a byte-order mark. In the device table each row is a
 * 53-column base plus 63 extra columns, filled into a blank array at fixed indices, so the header,
 * the count constant and those indices must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// Exporta CSVs de diagnóstico do BELRAVEL (salvamento, fonte dos dispositivos e dimensionamento).
    /// </summary>
    internal static class BelravelSalvamentoDiagnosticoCsv
    {
        /// <summary>
        /// Must equal the number of names in CabecalhoDiagnosticoFonteExtra (63). The three fillers
        /// write indices 0 to 62 into an array of this size, so a change to the header needs a
        /// change here and in every index.
        /// </summary>
        private const int QuantidadeCamposDiagnosticoFonteExtra = 63;

        /// <summary>
        /// Writes a two-column Campo;Valor file for one save attempt and returns the path written.
        /// A null doc or ex does not throw; the affected values come out empty, or as "Documento
        /// nulo" for the two document flags.
        /// </summary>
        public static string Exportar(
            Document doc,
            string acao,
            string etapa,
            Exception ex,
            int quantidadeCircuitos,
            int quantidadePaineisProtecao,
            int quantidadeCurtoPaineis,
            int quantidadeCurtoCircuitos)
        {
            string pasta = ObterPasta();
            // Creates the whole folder chain when it is missing and does nothing when it exists,
            // so the write below has a folder to go to.
            Directory.CreateDirectory(pasta);

            // The name carries the time down to milliseconds. Two calls within the same
            // millisecond give the same name, and the later write replaces the earlier file.
            string caminho = Path.Combine(
                pasta,
                "BELRAVEL_Diagnostico_Salvamento_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) +
                ".csv");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Campo;Valor");

            // Reads the clock again, so this value can differ by a few milliseconds from the
            // timestamp in the file name.
            Add(sb, "DataHora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            Add(sb, "Acao", acao);
            Add(sb, "Etapa", etapa);
            Add(sb, "Documento", doc != null ? doc.Title : string.Empty);
            Add(sb, "CaminhoDocumento", doc != null ? doc.PathName : string.Empty);
            Add(sb, "IsModifiable", doc != null ? doc.IsModifiable.ToString() : "Documento nulo");
            Add(sb, "IsReadOnly", doc != null ? doc.IsReadOnly.ToString() : "Documento nulo");
            Add(sb, "RevitVersionName", doc != null && doc.Application != null ? doc.Application.VersionName : string.Empty);
            Add(sb, "RevitVersionNumber", doc != null && doc.Application != null ? doc.Application.VersionNumber : string.Empty);
            Add(sb, "CircuitosDimensionamento", quantidadeCircuitos.ToString(CultureInfo.InvariantCulture));
            Add(sb, "PaineisProtecao", quantidadePaineisProtecao.ToString(CultureInfo.InvariantCulture));
            Add(sb, "CurtoPaineis", quantidadeCurtoPaineis.ToString(CultureInfo.InvariantCulture));
            Add(sb, "CurtoCircuitos", quantidadeCurtoCircuitos.ToString(CultureInfo.InvariantCulture));
            Add(sb, "ExceptionType", ex != null ? ex.GetType().FullName : string.Empty);
            Add(sb, "ExceptionMessage", ex != null ? ex.Message : string.Empty);
            Add(sb, "Source", ex != null ? ex.Source : string.Empty);
            Add(sb, "TargetSite", ex != null && ex.TargetSite != null ? ex.TargetSite.ToString() : string.Empty);
            // Stack traces and the full exception text span several lines. Escape wraps them in
            // quotes, so each one stays a single CSV field.
            Add(sb, "StackTrace", ex != null ? ex.StackTrace : string.Empty);
            Add(sb, "InnerException", ex != null && ex.InnerException != null ? ex.InnerException.ToString() : string.Empty);
            Add(sb, "ExceptionCompleta", ex != null ? ex.ToString() : string.Empty);

            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs detect
            // UTF-8 and show accented labels correctly.
            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(true));
            return caminho;
        }

        /// <summary>
        /// Builds one table with 116 columns (a 53-column base plus 63 extra). Rows come in this
        /// order: one DISJUNTOR_IDR row per short-circuit item, then one DPS_IDR_PAINEL row per
        /// panel, then one SELETIVIDADE_CASCATA row per selectivity item. Columns that do not apply
        /// to a row type are left empty. Null collections and null entries are skipped.
        /// </summary>
        public static string ExportarFonteDispositivos(
            Document doc,
            string preferencia,
            IEnumerable<BelravelCurtoCircuitoItem> itensCurto,
            IEnumerable<BelravelDpsPainelItem> paineisDps,
            IEnumerable<BelravelSelectividadeItem> seletividades,
            IEnumerable<BelravelAterramentoItem> aterramentos)
        {
            string pasta = ObterPastaFonteDispositivos();
            Directory.CreateDirectory(pasta);

            string caminho = Path.Combine(
                pasta,
                "BELRAVEL_Diagnostico_Fonte_Dispositivos_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) +
                ".csv");

            // These lists are materialized because they are searched once per short-circuit item
            // and then walked again for the panel rows.
            List<BelravelDpsPainelItem> dpsPainelLista = (paineisDps ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null).ToList();
            List<BelravelAterramentoItem> aterramentosLista = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>()).Where(x => x != null).ToList();
            List<string> linhas = new List<string>
            {
                "Registro;Preferencia_Global;Tipo_Circuito;Painel;Painel_Destino;Circuito;Descricao;"
              + "Fabricante_DJ;Linha_DJ;Modelo_DJ;Origem_DJ;Fonte_Dados_DJ;Diagnostico_Selecao_DJ;In_DJ_A;Curva;Icn_Icu_kA;Tensao_V;Status_Curto;"
              + "Fabricante_IDR;Linha_IDR;Modelo_IDR;Classe_IDR;Origem_IDR;Fonte_IDR;"
              + "Fabricante_DPS;Linha_DPS;Modelo_DPS;Origem_DPS;Fonte_DPS;Tipo_DPS;Uc_V;In_DPS_kA;Imax_kA;Up_kV;Status_DPS;Resultado_Coordenacao_DPS;Esquema_Aterramento;"
              + "Fabricante_Montante;Modelo_Montante;Fabricante_Jusante;Modelo_Jusante;Resultado_Seletividade;Tipo_Seletividade;Limite_Seletividade_kA;Tensao_Tabela_Seletividade_V;Fonte_Tabela_Seletividade;Origem_Tabela_Seletividade;Resultado_Cascata;Status_Cascata;Capacidade_Cascata_kA;Tensao_Tabela_Cascata_V;Fonte_Tabela_Cascata;Origem_Tabela_Cascata;"
              + CabecalhoDiagnosticoFonteExtra()
            };

            foreach (BelravelCurtoCircuitoItem x in (itensCurto ?? Enumerable.Empty<BelravelCurtoCircuitoItem>()).Where(x => x != null))
            {
                // Only protection feeders look for a panel DPS/IDR item. The first item whose
                // panel name matches after normalization wins; when there is none, the value stays
                // null and the circuit's own data is used below.
                BelravelDpsPainelItem dpsPainel = x.EhAlimentadorProtecao
                    ? dpsPainelLista.FirstOrDefault(p => PainelDiagnosticoIgual(p.Painel, x.Painel))
                    : null;

                // The service picks the grounding item for this circuit; the extra-column filler
                // leaves the PEN columns blank when it returns null.
                BelravelAterramentoItem aterramentoItem = BelravelAterramentoService.ObterParaItem(aterramentosLista, x);

                // When a panel item matched, all five IDR catalog fields come from the panel
                // instead of the circuit, so the row describes the panel's main IDR rather than a
                // circuit-level one.
                string fabricanteIdr = dpsPainel != null ? dpsPainel.FabricanteIdrCatalogo : x.FabricanteIdrCatalogo;
                string linhaIdr = dpsPainel != null ? dpsPainel.LinhaIdrCatalogo : x.LinhaIdrCatalogo;
                string modeloIdr = dpsPainel != null ? dpsPainel.ModeloIdrCatalogo : x.ModeloIdrCatalogo;
                string classeIdr = dpsPainel != null ? dpsPainel.ClasseIdrCatalogo : x.ClasseIdrCatalogo;
                string fonteIdr = dpsPainel != null ? dpsPainel.FonteIdrCatalogo : x.FonteIdrCatalogo;

                // After the 24 breaker/IDR fields, the two groups of six blanks cover the 12 DPS
                // columns from Fabricante_DPS to Resultado_Coordenacao_DPS. Only
                // Esquema_Aterramento is filled, and the final 16 blanks cover the selectivity and
                // cascade columns, giving 53 in all.
                string baseLinha = string.Join(";", new[]
                {
                    Escape("DISJUNTOR_IDR"),
                    Escape(preferencia),
                    Escape(x.TipoCircuitoProtecao),
                    Escape(x.Painel),
                    Escape(x.PainelDestinoProtecao),
                    Escape(x.Circuito),
                    Escape(x.Descricao),
                    Escape(x.FabricanteDisjuntor),
                    Escape(x.LinhaDisjuntor),
                    Escape(x.ModeloDisjuntor),
                    Escape(x.OrigemDadosDisjuntor),
                    Escape(x.FonteDadosProtecao),
                    Escape(x.DiagnosticoSelecaoDisjuntor),
                    Numero(x.DisjuntorNominalA),
                    Escape(x.CurvaDisjuntor),
                    Numero(x.CapacidadeInterrupcaoKa),
                    Numero(x.TensaoV),
                    Escape(x.Status),
                    Escape(fabricanteIdr),
                    Escape(linhaIdr),
                    Escape(modeloIdr),
                    Escape(classeIdr),
                    Escape(string.IsNullOrWhiteSpace(modeloIdr) ? string.Empty : OrigemDaFonte(fonteIdr)),
                    Escape(fonteIdr),
                    "","","","","","",
                    "","","","","","",
                    Escape(x.EsquemaAterramento),
                    "","","","","","","","",
                    "","","","","","","",""
                });

                // The base row does not end with a separator, so one is added before the 63 extra
                // fields to keep the row aligned with the header.
                linhas.Add(baseLinha + ";" + DiagnosticoFonteExtraCurto(x, dpsPainel, aterramentoItem));
            }

            foreach (BelravelDpsPainelItem dpsPainel in dpsPainelLista)
            {
                // Looks up grounding by panel name only, because panel rows have no circuit.
                BelravelAterramentoItem aterramentoPainel = BelravelAterramentoService.ObterParaPainel(aterramentosLista, dpsPainel.Painel);

                // The two groups of seven blanks cover Painel_Destino, Circuito, Descricao and the
                // 11 breaker columns. Each Origem column is filled only when its catalog model is
                // non-blank.
                string baseDps = string.Join(";", new[]
                {
                    Escape("DPS_IDR_PAINEL"),
                    Escape(preferencia),
                    Escape("Painel"),
                    Escape(dpsPainel.Painel),
                    "","","","","","","",
                    "","","","","","","",
                    Escape(dpsPainel.FabricanteIdrCatalogo),
                    Escape(dpsPainel.LinhaIdrCatalogo),
                    Escape(dpsPainel.ModeloIdrCatalogo),
                    Escape(dpsPainel.ClasseIdrCatalogo),
                    Escape(string.IsNullOrWhiteSpace(dpsPainel.ModeloIdrCatalogo) ? string.Empty : OrigemDaFonte(dpsPainel.FonteIdrCatalogo)),
                    Escape(dpsPainel.FonteIdrCatalogo),
                    Escape(dpsPainel.FabricanteDpsCatalogo),
                    Escape(dpsPainel.LinhaDpsCatalogo),
                    Escape(dpsPainel.ModeloDpsCatalogo),
                    Escape(string.IsNullOrWhiteSpace(dpsPainel.ModeloDpsCatalogo) ? string.Empty : OrigemDaFonte(dpsPainel.FonteDpsCatalogo)),
                    Escape(dpsPainel.FonteDpsCatalogo),
                    Escape(dpsPainel.Tipo),
                    Numero(dpsPainel.UcV),
                    Numero(dpsPainel.InKa),
                    Numero(dpsPainel.ImaxKa),
                    Numero(dpsPainel.UpDpsCatalogoV),
                    Escape(dpsPainel.StatusCompatibilidadeDps),
                    Escape(dpsPainel.ResultadoCoordenacaoDps),
                    Escape(dpsPainel.EsquemaAterramentoProjeto),
                    "","","","","","","","",
                    "","","","","","","",""
                });

                linhas.Add(baseDps + ";" + DiagnosticoFonteExtraPainel(dpsPainel, aterramentoPainel));
            }

            foreach (BelravelSelectividadeItem sel in (seletividades ?? Enumerable.Empty<BelravelSelectividadeItem>()).Where(x => x != null))
            {
                // Null origins become empty strings so that the comparisons below cannot throw.
                string origemMontanteDiagnostico = sel.OrigemMontante ?? string.Empty;
                string origemJusanteDiagnostico = sel.OrigemJusante ?? string.Empty;

                // This is an exact case-insensitive match on either side, not a prefix test as in
                // OrigemDaFonte, so "Importado pelo projetista X" would not count.
                bool referenciaImportadaDiagnostico =
                    string.Equals(origemMontanteDiagnostico, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(origemJusanteDiagnostico, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase);

                // If the result is proven by a table, the label names the table's origin. If it is
                // not proven, "Tabela do projetista não importada" is chosen only when either
                // device came from the designer; otherwise the label is "Não comprovada". For
                // example, ComprovadaPorTabela false with OrigemJusante "importado pelo
                // projetista" gives the first of those two texts.
                string origemTabelaSelectividadeDiagnostico =
                    sel.ComprovadaPorTabela
                        ? sel.TabelaSelectividadeImportadaProjetista
                            ? "Tabela importada pelo projetista"
                            : OrigemTabela(sel.FonteTabelaSelectividade)
                        : referenciaImportadaDiagnostico
                            ? "Tabela do projetista não importada"
                            : "Não comprovada";

                // The cascade branch has no imported-table flag, so it detects an imported table
                // by an exact match on the StatusCascata text; any other proven status is labeled
                // by OrigemTabela from CascataFonte.
                string origemTabelaCascataDiagnostico =
                    sel.CascataComprovada
                        ? string.Equals(sel.StatusCascata, "Comprovada por tabela importada pelo projetista", StringComparison.OrdinalIgnoreCase)
                            ? "Tabela importada pelo projetista"
                            : OrigemTabela(sel.CascataFonte)
                        : referenciaImportadaDiagnostico
                            ? "Tabela do projetista não importada"
                            : "Não comprovada";

                // The single blank fills Painel_Destino. The three groups of ten blanks cover the
                // 11 breaker, 6 IDR and 13 DPS/grounding columns, so the 16 selectivity fields
                // land at columns 38 to 53.
                string baseSel = string.Join(";", new[]
                {
                    Escape("SELETIVIDADE_CASCATA"),
                    Escape(preferencia),
                    Escape(string.IsNullOrWhiteSpace(sel.NivelCoordenacao) ? "Coordenação" : sel.NivelCoordenacao),
                    Escape(sel.Painel),
                    "",
                    Escape(sel.Circuito),
                    Escape(sel.Descricao),
                    "","","","","","","","","","",
                    "","","","","","","","","","",
                    "","","","","","","","","","",
                    Escape(sel.FabricanteMontante),
                    Escape(sel.ModeloMontante),
                    Escape(sel.FabricanteJusante),
                    Escape(sel.ModeloJusante),
                    Escape(sel.Resultado),
                    Escape(sel.TipoSelectividadeTabela),
                    Numero(sel.LimiteSelectividadeTabelaKa),
                    Numero(sel.TensaoTabelaV),
                    Escape(sel.FonteTabelaSelectividade),
                    Escape(origemTabelaSelectividadeDiagnostico),
                    Escape(sel.ResultadoCascata),
                    Escape(sel.StatusCascata),
                    Numero(sel.CascataCapacidadeCombinadaKa),
                    Numero(sel.CascataTensaoV),
                    Escape(sel.CascataFonte),
                    Escape(origemTabelaCascataDiagnostico)
                });

                linhas.Add(baseSel + ";" + DiagnosticoFonteExtraSeletividade(sel));
            }

            // WriteAllLines ends every row, including the last, with a newline and replaces any
            // existing file at the path.
            File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
            return caminho;
        }

        /// <summary>
        /// Trims, uppercases with the invariant culture and keeps only letters and digits. For
        /// example, " qd-01 " and "QD 01" both become "QD01". Null, blank or punctuation-only names
        /// become an empty string.
        /// </summary>
        private static string NormalizarPainelDiagnostico(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

            StringBuilder sb = new StringBuilder();
            string v = valor.Trim().ToUpperInvariant();

            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Because blanks normalize to an empty string, two unnamed panels compare equal. Names
        /// that differ only in separators, such as "QD-1" and "QD1", are treated as the same panel.
        /// </summary>
        private static bool PainelDiagnosticoIgual(string a, string b)
        {
            return string.Equals(
                NormalizarPainelDiagnostico(a),
                NormalizarPainelDiagnostico(b),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The position of each name is the index used by the fillers; for example,
        /// Ponto_Separacao_PEN is at index 59.
        /// </summary>
        private static string CabecalhoDiagnosticoFonteExtra()
        {
            return string.Join(";", new[]
            {
                "CircuitoId64",
                "Icc_Max_FF_kA",
                "Icc_Min_FF_kA",
                "Icc_Max_FN_kA",
                "Icc_Min_FN_kA",
                "Icc_Max_FPE_kA",
                "Icc_Min_FPE_kA",
                "Icc_Critica_Interrupcao_kA",
                "Icc_Critica_Atuacao_kA",
                "Tipo_Icc_Critica_Atuacao",
                "Icc_Requerida_Interrupcao_kA",
                "Margem_Interrupcao_kA",
                "Resultado_Interrupcao",
                "Metodo_Desligamento",
                "Resultado_Desligamento",
                "Tempo_Maximo_Desligamento_s",
                "Icc_Disponivel_Seletividade_kA",
                "Resultado_Generico_Seletividade",
                "Status_Consulta_Seletividade",
                "Metodo_Seletividade",
                "Motivo_Seletividade",
                "Comprovada_Por_Tabela",
                "Tabela_Importada_Projetista",
                "IDR_Principal_Configurado",
                "IDR_Corrente_Configurada_A",
                "IDR_Sensibilidade_Configurada_mA",
                "IDR_Classe_Configurada",
                "IDR_Corrente_Protecao_Associada_A",
                "IDR_Polos_Requeridos",
                "IDR_Tensao_Aplicada_V",
                "IDR_Classe_Requerida",
                "IDR_Corrente_Catalogo_A",
                "IDR_Polos_Catalogo",
                "IDR_Tensao_Catalogo_V",
                "IDR_Status_Compatibilidade",
                "IDR_Circuito_Usa",
                "IDR_Circuito_Sensibilidade_mA",
                "IDR_Circuito_Modo",
                "IDR_Circuito_Origem",
                "IDR_Circuito_Classe",
                "IDR_Circuito_Resultado",
                "DPS_Configurado",
                "DPS_Tipo_Requerido",
                "DPS_Tipo_Configurado",
                "DPS_Tensao_Aplicada_V",
                "DPS_Up_Max_Requerido_kV",
                "DPS_Up_Catalogo_kV",
                "DPS_Polos_Requeridos",
                "DPS_Polos_Catalogo",
                "DPS_Esquema_Ligacao_Requerido",
                "DPS_Esquema_Ligacao_Catalogo",
                "DPS_Protecao_Retaguarda_Tipo",
                "DPS_Protecao_Retaguarda_A",
                "DPS_Protecao_Retaguarda_Max_Catalogo_A",
                "DPS_Protecao_Retaguarda_Tipo_Catalogo",
                "DPS_Grupo_Coordenacao",
                "DPS_Distancia_Equipamento_m",
                "DPS_Avaliacao_Distancia",
                "DPS_Status_Compatibilidade_Detalhado",
                "Ponto_Separacao_PEN",
                "Secao_PEN_mm2",
                "Material_PEN",
                "Status_PEN"
            });
        }

        /// <summary>
        /// Every slot starts empty, and fillers set only the slots that apply. This way each record
        /// type still emits exactly 63 fields.
        /// </summary>
        private static string[] CriarCamposDiagnosticoFonteExtra()
        {
            return Enumerable.Repeat(string.Empty, QuantidadeCamposDiagnosticoFonteExtra).ToArray();
        }

        /// <summary>
        /// Fills index 0 (the circuit id) and 1 to 15 (short-circuit currents, interrupting and
        /// tripping results), and 35 to 40 (the circuit's TT IDR). It fills 23 to 34 only for a
        /// matched feeder and 59 to 62 when grounding is known. Indices 16 to 22 and 41 to 58 stay
        /// empty.
        /// </summary>
        private static string DiagnosticoFonteExtraCurto(BelravelCurtoCircuitoItem x, BelravelDpsPainelItem painelIdr, BelravelAterramentoItem aterramento)
        {
            string[] c = CriarCamposDiagnosticoFonteExtra();
            if (x == null) return string.Join(";", c);

            // The id stays 0 when the circuit id is null, invalid or the conversion throws, so one
            // bad id cannot abort the export.
            long circuitoId = 0L;
            try
            {
                if (x.CircuitoId != null && x.CircuitoId != ElementId.InvalidElementId)
                    circuitoId = RevitCompatibility.ObterValorId(x.CircuitoId);
            }
            catch { }

            c[0] = Escape(circuitoId.ToString(CultureInfo.InvariantCulture));
            c[1] = Numero(x.IccMaximaFfKa);
            c[2] = Numero(x.IccMinimaFfKa);
            c[3] = Numero(x.IccMaximaFnKa);
            c[4] = Numero(x.IccMinimaFnKa);
            c[5] = Numero(x.IccMaximaFpeKa);
            c[6] = Numero(x.IccMinimaFpeKa);
            c[7] = Numero(x.IccCriticaInterrupcaoKa);
            // The header labels this column as the critical tripping current. The value written is
            // the minimum tripping current, and ObterTipoIccCriticaAtuacao names which fault gives
            // it.
            c[8] = Numero(x.IccMinimaAtuacaoKa);
            c[9] = Escape(ObterTipoIccCriticaAtuacao(x));
            c[10] = Numero(x.IccCriticaInterrupcaoKa);
            // Margin is the breaker's interrupting capacity minus the critical current. For
            // example, 10 kA against 6.5 kA gives 3.5, and a negative value means the capacity is
            // below the required current.
            c[11] = Numero(x.CapacidadeInterrupcaoKa - x.IccCriticaInterrupcaoKa);
            c[12] = Escape(x.ResultadoInterrupcao);
            c[13] = Escape(x.MetodoVerificacaoTempo);
            c[14] = Escape(x.ResultadoTempoDesligamento);
            c[15] = Numero(x.TempoMaximoDesligamentoS);

            // The panel's main IDR data applies only when this circuit feeds a panel that has a
            // DPS/IDR item.
            if (x.EhAlimentadorProtecao && painelIdr != null)
            {
                c[23] = Escape(painelIdr.UsarIdrPrincipal ? "SIM" : "NÃO");
                c[24] = Numero(painelIdr.CorrenteIdrPrincipalA);
                c[25] = Numero(painelIdr.SensibilidadeIdrPrincipalMa);
                c[26] = Escape(painelIdr.ClasseIdrPrincipal);
                c[27] = Numero(painelIdr.CorrenteProtecaoAssociadaA);
                c[28] = Escape(painelIdr.PolosIdrNecessarios.ToString(CultureInfo.InvariantCulture));
                c[29] = Numero(painelIdr.TensaoIdrAplicadaV);
                c[30] = Escape(painelIdr.TipoClasseIdrRequerida);
                c[31] = Numero(painelIdr.CorrenteIdrCatalogoA);
                c[32] = Escape(painelIdr.PolosIdrCatalogo.ToString(CultureInfo.InvariantCulture));
                c[33] = Numero(painelIdr.TensaoIdrCatalogoV);
                c[34] = Escape(painelIdr.StatusCompatibilidadeIdr);
            }
            else
            {
                // Without panel data, the status says a catalog model is associated when the
                // circuit has one. Otherwise it says that a TT IDR configuration exists without a
                // model, or it stays empty.
                c[34] = Escape(!string.IsNullOrWhiteSpace(x.ModeloIdrCatalogo) ?
                    "Modelo compatível associado ao circuito" :
                    x.UsaIdrTt ? "Configuração IDR do circuito presente; modelo de catálogo não associado" : string.Empty);
            }

            c[35] = Escape(x.UsaIdrTt ? "SIM" : "NÃO");
            c[36] = Numero(x.SensibilidadeIdrTtMa);
            c[37] = Escape(x.ModoIdrTt);
            c[38] = Escape(x.OrigemIdrTt);
            c[39] = Escape(x.ClasseIdrTt);
            c[40] = Escape(x.ResultadoTt);

            if (aterramento != null)
            {
                c[59] = Escape(aterramento.PontoSeparacaoPen);
                c[60] = Numero(aterramento.SecaoPenMm2);
                c[61] = Escape(aterramento.MaterialPen);
                c[62] = Escape(aterramento.StatusPen);
            }

            return string.Join(";", c);
        }

        /// <summary>
        /// Fills the panel's main IDR (23 to 34), the DPS requirements and catalog values (41 to
        /// 58), and the PEN data (59 to 62) when grounding is known. Index 0 and indices 1 to 22
        /// and 35 to 40 stay empty, because a panel row has no circuit.
        /// </summary>
        private static string DiagnosticoFonteExtraPainel(BelravelDpsPainelItem x, BelravelAterramentoItem aterramento)
        {
            string[] c = CriarCamposDiagnosticoFonteExtra();
            if (x == null) return string.Join(";", c);

            c[23] = Escape(x.UsarIdrPrincipal ? "SIM" : "NÃO");
            c[24] = Numero(x.CorrenteIdrPrincipalA);
            c[25] = Numero(x.SensibilidadeIdrPrincipalMa);
            c[26] = Escape(x.ClasseIdrPrincipal);
            c[27] = Numero(x.CorrenteProtecaoAssociadaA);
            c[28] = Escape(x.PolosIdrNecessarios.ToString(CultureInfo.InvariantCulture));
            c[29] = Numero(x.TensaoIdrAplicadaV);
            c[30] = Escape(x.TipoClasseIdrRequerida);
            c[31] = Numero(x.CorrenteIdrCatalogoA);
            c[32] = Escape(x.PolosIdrCatalogo.ToString(CultureInfo.InvariantCulture));
            c[33] = Numero(x.TensaoIdrCatalogoV);
            c[34] = Escape(x.StatusCompatibilidadeIdr);
            c[41] = Escape(x.UsarDps ? "SIM" : "NÃO");
            c[42] = Escape(x.TipoDpsRequerido);
            c[43] = Escape(x.Tipo);
            c[44] = Numero(x.TensaoAplicadaDpsV);
            c[45] = Numero(x.UpMaximoRequeridoV);
            c[46] = Numero(x.UpDpsCatalogoV);
            c[47] = Escape(x.PolosDpsNecessarios.ToString(CultureInfo.InvariantCulture));
            c[48] = Escape(x.PolosDpsCatalogo.ToString(CultureInfo.InvariantCulture));
            c[49] = Escape(x.EsquemaLigacaoDps);
            c[50] = Escape(x.EsquemaLigacaoDpsCatalogo);
            c[51] = Escape(x.TipoProtecaoRetaguarda);
            c[52] = Numero(x.ProtecaoRetaguardaA);
            c[53] = Numero(x.ProtecaoRetaguardaMaxCatalogoA);
            c[54] = Escape(x.TipoProtecaoRetaguardaCatalogo);
            c[55] = Escape(x.GrupoCoordenacaoDpsCatalogo);
            c[56] = Numero(x.DistanciaEquipamentoM);
            c[57] = Escape(x.AvaliacaoDistanciaDpsTexto);
            c[58] = Escape(x.StatusCompatibilidadeDps);

            if (aterramento != null)
            {
                c[59] = Escape(aterramento.PontoSeparacaoPen);
                c[60] = Numero(aterramento.SecaoPenMm2);
                c[61] = Escape(aterramento.MaterialPen);
                c[62] = Escape(aterramento.StatusPen);
            }

            return string.Join(";", c);
        }

        /// <summary>
        /// Fills only the circuit id (0) and the selectivity consultation fields (16 to 22); every
        /// other extra column stays empty.
        /// </summary>
        private static string DiagnosticoFonteExtraSeletividade(BelravelSelectividadeItem x)
        {
            string[] c = CriarCamposDiagnosticoFonteExtra();
            if (x == null) return string.Join(";", c);

            long circuitoId = 0L;
            try
            {
                if (x.CircuitoId != null && x.CircuitoId != ElementId.InvalidElementId)
                    circuitoId = RevitCompatibility.ObterValorId(x.CircuitoId);
            }
            catch { }

            c[0] = Escape(circuitoId.ToString(CultureInfo.InvariantCulture));
            c[16] = Numero(x.IccDisponivelKa);
            c[17] = Escape(x.ResultadoGenerico);
            c[18] = Escape(x.Status);
            c[19] = Escape(ObterMetodoSeletividade(x));
            c[20] = Escape(ObterMotivoSeletividade(x));
            c[21] = Escape(x.ComprovadaPorTabela ? "SIM" : "NÃO");
            c[22] = Escape(x.TabelaSelectividadeImportadaProjetista ? "SIM" : "NÃO");

            return string.Join(";", c);
        }

        /// <summary>
        /// Returns the label of the smallest positive minimum fault current among the faults that
        /// apply. F-F always counts, F-N only with a neutral, and F-PE only in a TN system with a
        /// PE conductor. For example, F-F 5.2, F-N 3.1 and F-PE 2.4 in a TN system with PE give
        /// "F-PE". A tie keeps the earlier candidate, because OrderBy is stable. When no current is
        /// positive, the result is empty.
        /// </summary>
        private static string ObterTipoIccCriticaAtuacao(BelravelCurtoCircuitoItem x)
        {
            if (x == null) return string.Empty;

            var candidatos = new List<KeyValuePair<string, double>>();

            if (x.IccMinimaFfKa > 0)
                candidatos.Add(new KeyValuePair<string, double>("F-F", x.IccMinimaFfKa));

            if (x.TemNeutro && x.IccMinimaFnKa > 0)
                candidatos.Add(new KeyValuePair<string, double>("F-N", x.IccMinimaFnKa));

            if (x.EhEsquemaTn && x.TemPe && x.IccMinimaFpeKa > 0)
                candidatos.Add(new KeyValuePair<string, double>("F-PE", x.IccMinimaFpeKa));

            if (candidatos.Count == 0) return string.Empty;
            return candidatos.OrderBy(kv => kv.Value).First().Key;
        }

        /// <summary>
        /// The checks run in this order: missing devices, then a proven table, then any table data
        /// seen without proof, then the generic analysis. For example, TensaoTabelaV 400 with no
        /// proof and no import flag gives "Tabela oficial consultada — não comprovada".
        /// </summary>
        private static string ObterMetodoSeletividade(BelravelSelectividadeItem x)
        {
            if (x == null) return string.Empty;

            if (string.IsNullOrWhiteSpace(x.ModeloMontante) || string.IsNullOrWhiteSpace(x.ModeloJusante))
                return "Não avaliada — dispositivos não selecionados";

            if (x.ComprovadaPorTabela)
                return x.TabelaSelectividadeImportadaProjetista
                    ? "Tabela importada pelo projetista"
                    : "Tabela oficial do fabricante";

            bool existeAlgumaReferenciaDeTabela =
                !string.IsNullOrWhiteSpace(x.TipoSelectividadeTabela) ||
                !string.IsNullOrWhiteSpace(x.FonteTabelaSelectividade) ||
                x.TensaoTabelaV > 0 ||
                x.LimiteSelectividadeTabelaKa > 0;

            if (existeAlgumaReferenciaDeTabela)
                return x.TabelaSelectividadeImportadaProjetista
                    ? "Tabela importada consultada — não comprovada"
                    : "Tabela oficial consultada — não comprovada";

            return "Análise genérica por correntes e zonas magnéticas";
        }

        /// <summary>
        /// Combines status and result without repeating text. Status "Seletiva" with result
        /// "Seletiva até 6 kA" returns only the result, because it already contains the status.
        /// Status "Não seletiva" with result "Ver tabela" gives "Não seletiva | Ver tabela". When
        /// either value is blank, the other is returned alone.
        /// </summary>
        private static string ObterMotivoSeletividade(BelravelSelectividadeItem x)
        {
            if (x == null) return string.Empty;

            string status = (x.Status ?? string.Empty).Trim();
            string resultado = (x.Resultado ?? string.Empty).Trim();

            if (status.Length == 0) return resultado;
            if (resultado.Length == 0) return status;
            if (resultado.IndexOf(status, StringComparison.OrdinalIgnoreCase) >= 0) return resultado;
            return status + " | " + resultado;
        }

        /// <summary>
        /// Writes 61 columns: one row per circuit item, followed by one row per root panel sorted
        /// by name. The regraDemandaSelecionada parameter is used only as a fallback on root rows;
        /// circuit rows carry their own rule.
        /// </summary>
        public static string ExportarDimensionamentoCompleto(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> itens,
            IEnumerable<BelravelAlimentadorGeralConsolidadoItem> paineisRaiz,
            string regraDemandaSelecionada,
            IEnumerable<BelravelAterramentoItem> aterramentos)
        {
            // Shares the folder used by ExportarFonteDispositivos, and the file name prefix keeps
            // the two exports apart.
            string pasta = ObterPastaFonteDispositivos();
            Directory.CreateDirectory(pasta);

            string caminho = Path.Combine(
                pasta,
                "BELRAVEL_Diagnostico_Demanda_Dimensionamento_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) +
                ".csv");

            List<BelravelAterramentoItem> aterramentosLista = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList();

            List<string> linhas = new List<string>
            {
                "Documento;CircuitoId64;PainelOrigem;PainelDestino;Circuito;NomeSistema;TipoCircuito;EhAlimentador;Uso;DescricaoCargaQdc;" +
                "PotenciaRegistradaVA;PotenciaInstaladaJusanteVA;FDSugerido;PotenciaDemandadaSugeridaVA;FDAdotado;PotenciaDemandadaAdotadaVA;" +
                "TensaoV;Polos;Fases;CorrenteInstaladaA;CorrenteProjetoA;DisjuntorSugeridoA;DisjuntorAdotadoA;" +
                "FcaDeterminado;QuantidadeCircuitosAgrupados;FCA;FCT;FatorCorrecaoTotal;Iz0MinimaRequeridaA;" +
                "SecaoMinimaUsoMm2;SecaoInicialSugeridaMm2;SecaoTermicaSugeridaMm2;SecaoQuedaSugeridaMm2;SecaoFinalSugeridaMm2;SecaoAdotadaMm2;CabosParalelosPorFase;" +
                "MetodoInstalacao;TipoCabo;CondutoresCarregados;Iz0SecaoAdotadaA;IzCorrigidaPorCondutorA;IzCorrigidaTotalA;" +
                "ComprimentoRevitM;ComprimentoBelravelM;RotaCriticaBelravelM;QuedaTrechoPercentual;LimiteQuedaTrechoPercentual;" +
                "QuedaAnteriorPercentual;QuedaAcumuladaPercentual;LimiteQuedaGlobalPercentual;RegraDemandaSelecionada;" +
                "OrigemDemanda;DemandaManual;ResultadoDimensionamento;DiagnosticoDimensionamento;StatusLeitura;Justificativa;" +
                "PontoSeparacaoPen;SecaoPEN_mm2;MaterialPEN;StatusPEN"
            };

            foreach (CircuitoDimensionamentoItem x in (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null))
            {
                BelravelAterramentoItem aterramentoCircuito = null;
                // For a feeder, the first grounding item whose origin panel matches is taken,
                // provided its destination is blank or matches the feeder's destination. A blank
                // destination on the grounding item therefore acts as a wildcard.
                if (x.EhAlimentadorDemanda)
                {
                    aterramentoCircuito = aterramentosLista.FirstOrDefault(a =>
                        PainelDiagnosticoIgual(a.PainelOrigem, x.Painel) &&
                        (string.IsNullOrWhiteSpace(a.PainelDestino) || PainelDiagnosticoIgual(a.PainelDestino, x.PainelDestino)));
                }

                // Non-feeders, and feeders with no origin/destination match, fall back to the
                // lookup by origin panel alone.
                if (aterramentoCircuito == null)
                {
                    aterramentoCircuito = BelravelAterramentoService.ObterParaPainel(aterramentosLista, x.Painel);
                }

                // Each row follows the header order exactly. The last four PEN columns stay empty
                // when no grounding item was found; the section column is then written empty
                // rather than as 0.
                linhas.Add(string.Join(";", new[]
                {
                    Escape(doc != null ? doc.Title : string.Empty),
                    Escape(x.CircuitoId64.ToString(CultureInfo.InvariantCulture)),
                    Escape(x.Painel),
                    Escape(x.PainelDestino),
                    Escape(x.Numero),
                    Escape(x.Nome),
                    Escape(x.TipoCircuito),
                    Escape(x.EhAlimentadorDemanda ? "SIM" : "NÃO"),
                    Escape(x.Uso),
                    Escape(x.DescricaoCargaQdc),
                    Numero(x.PotenciaVA),
                    Numero(x.PotenciaInstaladaJusanteVA),
                    Numero(x.FatorDemandaSugerido),
                    Numero(x.PotenciaDemandadaSugeridaVA),
                    Numero(x.FatorDemandaAdotado),
                    Numero(x.PotenciaDemandadaAdotadaVA),
                    Numero(x.TensaoV),
                    Escape(x.Polos.ToString(CultureInfo.InvariantCulture)),
                    Escape(x.Fases),
                    Numero(x.CorrenteInstaladaA),
                    Numero(x.CorrenteA),
                    Numero(x.DisjuntorSugeridoA),
                    Numero(x.DisjuntorAdotadoA),
                    Escape(x.FcaDeterminado ? "SIM" : "NÃO"),
                    Escape(x.QuantidadeCircuitosAgrupados.ToString(CultureInfo.InvariantCulture)),
                    Numero(x.FatorCorrecaoAgrupamento),
                    Numero(x.FatorCorrecaoTemperatura),
                    Numero(x.FatorCorrecaoTotal),
                    Numero(x.CorrenteTabeladaMinimaRequeridaA),
                    Numero(x.SecaoMinimaUsoMm2),
                    Numero(x.SecaoSugeridaMm2),
                    Numero(x.SecaoTermicaSugeridaMm2),
                    Numero(x.SecaoQuedaSugeridaMm2),
                    Numero(x.SecaoFinalSugeridaMm2),
                    Numero(x.SecaoAdotadaMm2),
                    x.CondutoresParalelosPorFase.ToString(CultureInfo.InvariantCulture),
                    Escape(x.MetodoInstalacao),
                    Escape(x.TipoCaboTexto),
                    Escape(x.CondutoresCarregados.ToString(CultureInfo.InvariantCulture)),
                    Numero(x.CapacidadeTabeladaA),
                    Numero(x.CapacidadeCorrigidaPorCondutorA),
                    Numero(x.CapacidadeCorrigidaA),
                    Numero(x.ComprimentoRevitM),
                    Numero(x.ComprimentoBelravelM),
                    Numero(x.RotaCriticaBelravelM),
                    Numero(x.QuedaTensaoPercentual),
                    Numero(x.LimiteQuedaTrechoPercentual),
                    Numero(x.QuedaAnteriorPercentual),
                    Numero(x.QuedaAcumuladaPercentual),
                    Numero(x.LimiteQuedaGlobalPercentual),
                    Escape(x.RegraDemandaSelecionada),
                    Escape(x.OrigemDemanda),
                    Escape(x.DemandaManual ? "SIM" : "NÃO"),
                    Escape(x.ResultadoDimensionamento),
                    Escape(x.DiagnosticoDimensionamento),
                    Escape(x.Status),
                    Escape(x.Justificativa),
                    Escape(aterramentoCircuito != null ? aterramentoCircuito.PontoSeparacaoPen : string.Empty),
                    aterramentoCircuito != null ? Numero(aterramentoCircuito.SecaoPenMm2) : string.Empty,
                    Escape(aterramentoCircuito != null ? aterramentoCircuito.MaterialPen : string.Empty),
                    Escape(aterramentoCircuito != null ? aterramentoCircuito.StatusPen : string.Empty)
                }));
            }

            // OrderBy uses the default string comparer, so names sort by culture rules and a null
            // panel name sorts first.
            List<BelravelAlimentadorGeralConsolidadoItem> entradasGerais =
                (paineisRaiz ?? Enumerable.Empty<BelravelAlimentadorGeralConsolidadoItem>())
                .Where(x => x != null)
                .OrderBy(x => x.Painel)
                .ToList();

            foreach (BelravelAlimentadorGeralConsolidadoItem p in entradasGerais)
            {
                // Polos is turned into a list of expected phases: 3 or more gives "1,2,3", 2 gives
                // "1,2", and any other value, including 0, gives "1". Commas need no quoting
                // because the separator is a semicolon.
                string secoesPrevistas = p.Polos >= 3 ? "1,2,3" :
                    p.Polos == 2 ? "1,2" : "1";

                // Root rows reuse the circuit columns. The id is "0", the destination is a dash,
                // and the three correction factors are written as 1. The adopted breaker current
                // fills the Iz0 minimum column and the suggested section fills three section
                // columns. Voltage-drop and PEN columns are left empty.
                linhas.Add(string.Join(";", new[]
                {
                    Escape(doc != null ? doc.Title : string.Empty),
                    Escape("0"),
                    Escape(p.Painel),
                    Escape("—"),
                    Escape("GERAL"),
                    Escape(p.Identificacao),
                    Escape("Painel raiz consolidado"),
                    Escape("NÃO"),
                    Escape("Entrada geral"),
                    Escape(p.Observacao),
                    Numero(p.PotenciaInstaladaVA),
                    Numero(p.PotenciaInstaladaVA),
                    Numero(p.FatorDemandaSugerido),
                    Numero(p.PotenciaDemandadaSugeridaVA),
                    Numero(p.FatorDemandaAdotado),
                    Numero(p.PotenciaDemandadaVA),
                    Numero(p.TensaoV),
                    Escape(p.Polos.ToString(CultureInfo.InvariantCulture)),
                    Escape(secoesPrevistas),
                    Numero(p.CorrenteInstaladaA),
                    Numero(p.CorrenteProjetoA),
                    Numero(p.DisjuntorSugeridoA),
                    Numero(p.DisjuntorAdotadoA),
                    Escape("NÃO"),
                    Escape(p.QuantidadeSaidas.ToString(CultureInfo.InvariantCulture)),
                    Numero(1.0),
                    Numero(1.0),
                    Numero(1.0),
                    Numero(p.DisjuntorAdotadoA),
                    string.Empty,
                    Numero(p.SecaoSugeridaMm2),
                    Numero(p.SecaoSugeridaMm2),
                    string.Empty,
                    Numero(p.SecaoSugeridaMm2),
                    Numero(p.SecaoAdotadaMm2),
                    p.CondutoresParalelosPorFase.ToString(CultureInfo.InvariantCulture),
                    Escape(p.MetodoInstalacao),
                    Escape(p.TipoCaboTexto),
                    Escape(p.CondutoresCarregados.ToString(CultureInfo.InvariantCulture)),
                    Numero(p.CapacidadePorCondutorA),
                    Numero(p.CapacidadePorCondutorA),
                    Numero(p.CapacidadeTotalA),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    Escape(string.IsNullOrWhiteSpace(p.RegraDemandaSelecionada) ? regraDemandaSelecionada : p.RegraDemandaSelecionada),
                    Escape(string.IsNullOrWhiteSpace(p.OrigemDemanda) ? p.Observacao : p.OrigemDemanda),
                    Escape(p.DemandaManual ? "SIM" : "NÃO"),
                    Escape(p.ResultadoDimensionamento),
                    Escape(p.DiagnosticoDimensionamento),
                    Escape(p.StatusDimensionamento),
                    Escape(p.Observacao),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty
                }));
            }

            File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
            return caminho;
        }

        /// <summary>
        /// A non-blank source that lacks the imported prefix is reported as official BELRAVEL catalog.
        /// Only a blank source yields an empty origin.
        /// </summary>
        private static string OrigemDaFonte(string fonte)
        {
            // Trimmed and matched by prefix, ignoring case. For example, " importado pelo
            // projetista - tabela X" gives "Importado pelo projetista", and "Fabricante Y" gives
            // "Catálogo oficial BELRAVEL".
            string f = (fonte ?? string.Empty).Trim();

            if (f.StartsWith("Importado pelo projetista", StringComparison.OrdinalIgnoreCase))
                return "Importado pelo projetista";

            if (f.StartsWith("Catálogo oficial BELRAVEL", StringComparison.OrdinalIgnoreCase))
                return "Catálogo oficial BELRAVEL";

            if (!string.IsNullOrWhiteSpace(f))
                return "Catálogo oficial BELRAVEL";

            return string.Empty;
        }

        /// <summary>
        /// Unlike OrigemDaFonte, a blank or null source here still gives the catalog/manufacturer
        /// label; only the imported prefix changes the result.
        /// </summary>
        private static string OrigemTabela(string fonte)
        {
            if ((fonte ?? string.Empty).Trim().StartsWith("Importado pelo projetista", StringComparison.OrdinalIgnoreCase))
                return "Importado pelo projetista";

            return "Catálogo oficial BELRAVEL / fabricante";
        }

        /// <summary>
        /// Uses the invariant culture with up to eight decimals and no trailing zeros, so 10.0
        /// gives "10", 2.50 gives "2.5" and 1/3 gives "0.33333333". The decimal point is always
        /// '.', which never clashes with the ';' separator.
        /// </summary>
        private static string Numero(double valor)
        {
            return valor.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the Desktop when it resolves to an existing folder. Otherwise My Documents is
        /// tried, and if that lookup throws, the Desktop value stays in place. The temp folder is
        /// used only when no path string was obtained. The caller creates the final subfolder.
        /// </summary>
        private static string ObterPastaFonteDispositivos()
        {
            string pasta = string.Empty;

            try { pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
            catch { }

            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                try { pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(pasta))
                pasta = Path.GetTempPath();

            return Path.Combine(pasta, "BELRAVEL_Diagnostico_Fonte_Dispositivos");
        }

        /// <summary>
        /// Same fallback chain as ObterPastaFonteDispositivos, ending in the save-diagnostics
        /// subfolder.
        /// </summary>
        private static string ObterPasta()
        {
            string pasta = string.Empty;

            try { pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
            catch { }

            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                try { pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(pasta))
                pasta = Path.GetTempPath();

            return Path.Combine(pasta, "BELRAVEL_Diagnostico_Salvamento");
        }

        /// <summary>
        /// Writes one Campo;Valor line, escaping both the name and the value and ending it with
        /// Environment.NewLine.
        /// </summary>
        private static void Add(StringBuilder sb, string campo, string valor)
        {
            sb.Append(Escape(campo));
            sb.Append(';');
            sb.AppendLine(Escape(valor));
        }

        /// <summary>
        /// A value is quoted only when it contains a semicolon, a quote or a line break, and inner
        /// quotes are doubled. For example, Disjuntor "C"; 20A becomes "Disjuntor ""C""; 20A". Null
        /// gives an empty field.
        /// </summary>
        private static string Escape(string valor)
        {
            string v = valor ?? string.Empty;

            if (v.Contains(";") || v.Contains("\"") || v.Contains("\r") || v.Contains("\n"))
                return "\"" + v.Replace("\"", "\"\"") + "\"";

            return v;
        }
    }
}
