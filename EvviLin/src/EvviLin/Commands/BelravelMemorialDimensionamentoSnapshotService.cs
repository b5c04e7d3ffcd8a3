/*
 * Builds a text snapshot of electrical design results and stores it in Revit Extensible Storage on
 * the document's ProjectInformation. The results cover circuit sizing, main feeders, short-circuit
 * sources, panel and circuit short-circuit values, panel surge and residual-current protection,
 * grounding and selectivity. Gravar makes a header line and then one tab-separated record for each
 * non-null item, each record starting with a type tag. Text values are percent-escaped, numbers
 * use invariant culture and booleans become 1 or 0, so only the tabs and newlines added by the
 * code split fields and records. The lines are joined with newlines and written to one string
 * field of a schema found or created by GUID, inside a local transaction only when no transaction
 * is open. Before writing, two helpers adjust grounding data: one picks the scheme shown per
 * circuit and one trims the topology status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelMemorialDimensionamentoSnapshotService
    {
        /// <summary>
        /// Lookup and creation both key on this GUID, so a stored snapshot is found again only
        /// while the GUID stays the same.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("1D6D3722-76EB-4848-946C-81ED128612AB");
        /// <summary>
        /// An already registered schema keeps the fields it was built with, so if this name does
        /// not match one of them, GetField returns null and Gravar returns without writing
        /// anything.
        /// </summary>
        private const string FieldName = "DadosMemorialDimensionamento";
        /// <summary>
        /// Written as the first line of every snapshot, ahead of all records, so a reader can
        /// recognise the record layout.
        /// </summary>
        private const string Meta = "BELRAVEL_MEMORIAL_DIM_V1";

        /// <summary>
        /// Compares panel names with surrounding whitespace removed and case ignored; null counts
        /// as empty, so two nulls match. Example: " QD-1 " equals "qd-1".
        /// </summary>
        private static bool PainelIgualSnapshot(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the grounding scheme text for a CURTO record. Only CIRCUITO items consult the
        /// grounding records; feeders and null items get the project scheme from the item, trimmed,
        /// or empty.
        /// </summary>
        private static string EsquemaEfetivoSnapshot(
            BelravelCurtoCircuitoItem item,
            string subtipo,
            IEnumerable<BelravelAterramentoItem> aterramentos)
        {
            string esquemaProjeto = item != null ? (item.EsquemaAterramento ?? string.Empty).Trim() : string.Empty;

            if (item == null || !string.Equals(subtipo, "CIRCUITO", StringComparison.OrdinalIgnoreCase))
            {
                return esquemaProjeto;
            }

            // Takes the first non-null grounding record whose destination panel matches the
            // circuit's panel; later records for the same panel are ignored.
            BelravelAterramentoItem registro = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>())
                .Where(x => x != null)
                .ToList()
                .FirstOrDefault(x => PainelIgualSnapshot(x.PainelDestino, item.Painel));

            if (registro == null)
            {
                return esquemaProjeto;
            }

            string esquemaOrigem = (registro.Esquema ?? string.Empty).Trim();

            // When the source scheme is not TN-C-S, the project scheme wins and the record's
            // scheme is only a fallback for a blank project value. Example: project "" and record
            // "TT" give "TT".
            if (!string.Equals(esquemaOrigem, "TN-C-S", StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(esquemaProjeto) ? esquemaProjeto : esquemaOrigem;
            }

            string penInformado = (registro.PontoSeparacaoPen ?? string.Empty).Trim();

            // A TN-C-S branch without a PEN separation point, or with one not valid in the branch,
            // keeps the project scheme.
            if (string.IsNullOrWhiteSpace(penInformado) || !registro.PontoSeparacaoValidoNoRamo)
            {
                return esquemaProjeto;
            }

            // If the PEN is split at this branch's origin or destination panel, the circuit is
            // reported as TN-S whatever the project scheme says. Example: record TN-C-S, origin
            // "QGBT", split point " qgbt ", valid, gives "TN-S".
            if (PainelIgualSnapshot(penInformado, registro.PainelOrigem) ||
                PainelIgualSnapshot(penInformado, registro.PainelDestino))
            {
                return "TN-S";
            }

            return esquemaProjeto;
        }

        /// <summary>
        /// Returns the topology status written in ATERRAMENTO records. For a TN-C-S record with a
        /// valid PEN split point, it removes the first "| Não aplicável" marker and everything
        /// after it. Example: "Ramo OK | Não aplicável ao PEN" becomes "Ramo OK". Other records
        /// return their status unchanged, with null turned into empty.
        /// </summary>
        private static string StatusTopologiaSnapshot(BelravelAterramentoItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            string status = item.StatusTopologia ?? string.Empty;
            string esquema = (item.Esquema ?? string.Empty).Trim();

            if (string.Equals(esquema, "TN-C-S", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(item.PontoSeparacaoPen) &&
                item.PontoSeparacaoValidoNoRamo &&
                status.IndexOf("| Não aplicável", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                int posicao = status.IndexOf("| Não aplicável", StringComparison.OrdinalIgnoreCase);
                if (posicao >= 0)
                {
                    status = status.Substring(0, posicao).Trim();
                }
            }

            return status;
        }

        /// <summary>
        /// Writes the whole snapshot, replacing any previous entity of this schema on
        /// ProjectInformation. Null collections are treated as empty and null items are skipped.
        /// Fields inside a record are positional, so any reader must follow the exact order used
        /// here; adding or moving an argument shifts every later field.
        /// </summary>
        public static void Gravar(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> circuitos,
            IEnumerable<BelravelAlimentadorGeralConsolidadoItem> entradasGerais,
            IEnumerable<BelravelFonteCurtoItem> fontes,
            IEnumerable<BelravelCurtoPainelItem> curtosPaineis,
            IEnumerable<BelravelCurtoCircuitoItem> curtosAlimentadores,
            IEnumerable<BelravelCurtoCircuitoItem> curtosCircuitos,
            IEnumerable<BelravelSelectividadeItem> seletividades,
            IEnumerable<BelravelDpsPainelItem> protecoesPaineis,
            IEnumerable<BelravelAterramentoItem> aterramentos)
        {
            // Without a document or its ProjectInformation element there is nowhere to attach the
            // entity, so nothing is written.
            if (doc == null || doc.ProjectInformation == null)
            {
                return;
            }

            List<CircuitoDimensionamentoItem> itensCircuitos = (circuitos ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null)
                .ToList();

            // The header goes first so it stays ahead of every record type.
            var linhas = new List<string>();
            linhas.Add(Meta);

            // One CIRCUITO record per circuit. The element id goes through
            // RevitCompatibility.ObterValorId and is written as an invariant-culture number;
            // integer properties use invariant ToString directly.
            foreach (CircuitoDimensionamentoItem item in itensCircuitos)
            {
                linhas.Add(Junta(
                    "CIRCUITO",
                    RevitCompatibility.ObterValorId(item.CircuitoId).ToString(CultureInfo.InvariantCulture),
                    Txt(item.TipoCircuito), Bool(item.EhAlimentadorDemanda), Txt(item.Painel), Txt(item.Numero), Txt(item.Nome), Txt(item.Uso), Txt(item.DescricaoCargaQdc),
                    Dbl(item.PotenciaVA), Dbl(item.PotenciaInstaladaJusanteVA), Dbl(item.FatorDemandaSugerido), Dbl(item.FatorDemandaAdotado),
                    Dbl(item.PotenciaDemandadaSugeridaVA), Dbl(item.PotenciaDemandadaAdotadaVA), Txt(item.RegraDemandaSelecionada), Txt(item.OrigemDemanda), Bool(item.DemandaManual),
                    Dbl(item.TensaoV), item.Polos.ToString(CultureInfo.InvariantCulture), Txt(item.Fases), Dbl(item.CorrenteInstaladaA), Dbl(item.CorrenteA),
                    Dbl(item.DisjuntorSugeridoA), Dbl(item.DisjuntorAdotadoA), Dbl(item.SecaoMinimaUsoMm2), Dbl(item.SecaoSugeridaMm2), Dbl(item.SecaoTermicaSugeridaMm2),
                    Dbl(item.SecaoQuedaSugeridaMm2), Dbl(item.SecaoFinalSugeridaMm2), Dbl(item.SecaoAdotadaMm2), Dbl(item.SecaoNeutroSugeridaMm2), Dbl(item.SecaoPeSugeridaMm2),
                    Txt(item.CriterioSecaoNeutroTexto), Txt(item.CriterioSecaoPeTexto),
                    Txt(item.TipoCaboTexto), Txt(item.MetodoInstalacao), item.CondutoresCarregados.ToString(CultureInfo.InvariantCulture), Dbl(item.TemperaturaAmbienteC), Dbl(item.TemperaturaSoloC),
                    Dbl(item.ResistividadeTermicaSolo), Dbl(item.FatorCorrecaoTemperatura),
                    Dbl(item.FatorCorrecaoAgrupamento), Dbl(item.FatorCorrecaoResistividadeSolo), Dbl(item.FatorCorrecaoTotal), item.QuantidadeCircuitosAgrupados.ToString(CultureInfo.InvariantCulture),
                    Dbl(item.CapacidadeTabeladaA), Dbl(item.CapacidadeCorrigidaA), Dbl(item.ComprimentoRevitM), Dbl(item.ComprimentoBelravelM), Dbl(item.RotaCriticaBelravelM),
                    Dbl(item.QuedaTensaoPercentual), Dbl(item.LimiteQuedaTrechoPercentual), Dbl(item.QuedaAnteriorPercentual), Dbl(item.QuedaAcumuladaPercentual),
                    Dbl(item.LimiteQuedaGlobalPercentual), Txt(item.OrigemQuedaAcumulada), Bool(item.IdrConfigurado), Bool(item.UsaIdr), Txt(item.ModoIdr), item.GrupoIdr.ToString(CultureInfo.InvariantCulture),
                    Dbl(item.CorrenteIdrA), Dbl(item.SensibilidadeIdrMa), Txt(item.TipoIdr), item.PolosIdr.ToString(CultureInfo.InvariantCulture), Dbl(item.TensaoNominalIdrV),
                    Txt(item.StatusIdr), Txt(item.ResultadoDimensionamento), Txt(item.DiagnosticoDimensionamento), item.CondutoresParalelosPorFase.ToString(CultureInfo.InvariantCulture),
                    Txt(item.PainelDestino), Dbl(item.CapacidadeCorrigidaPorCondutorA), Dbl(item.CapacidadeCorrigidaA), item.CondutoresParalelosSugeridosPorFase.ToString(CultureInfo.InvariantCulture)));
            }

            // One MED_GERAL record for each consolidated main feeder, with its demand, current,
            // breaker, cable and result fields.
            foreach (BelravelAlimentadorGeralConsolidadoItem item in (entradasGerais ?? Enumerable.Empty<BelravelAlimentadorGeralConsolidadoItem>())
                .Where(x => x != null))
            {
                linhas.Add(Junta(
                    "MED_GERAL",
                    Txt(item.Painel), Txt(item.Identificacao), item.QuantidadeSaidas.ToString(CultureInfo.InvariantCulture),
                    Dbl(item.PotenciaInstaladaVA), Dbl(item.FatorDemandaSugerido), Dbl(item.FatorDemandaAdotado), Dbl(item.PotenciaDemandadaSugeridaVA), Dbl(item.PotenciaDemandadaVA),
                    Txt(item.RegraDemandaSelecionada), Txt(item.OrigemDemanda), Bool(item.DemandaManual),
                    Dbl(item.TensaoV), item.Polos.ToString(CultureInfo.InvariantCulture), Dbl(item.CorrenteInstaladaA), Dbl(item.CorrenteProjetoA), Dbl(item.DisjuntorSugeridoA),
                    Dbl(item.DisjuntorAdotadoA), Dbl(item.SecaoSugeridaMm2), Dbl(item.SecaoAdotadaMm2), item.CondutoresParalelosPorFase.ToString(CultureInfo.InvariantCulture),
                    Txt(item.TipoCaboTexto), Txt(item.MetodoInstalacao), item.CondutoresCarregados.ToString(CultureInfo.InvariantCulture), Dbl(item.CapacidadePorCondutorA),
                    Dbl(item.CapacidadeTotalA), Txt(item.ResultadoDimensionamento), Txt(item.DiagnosticoDimensionamento), Txt(item.Observacao)));
            }

            // One FONTE_CC record for each short-circuit source, holding both maximum and minimum
            // source impedances and fault currents.
            foreach (BelravelFonteCurtoItem item in (fontes ?? Enumerable.Empty<BelravelFonteCurtoItem>()).Where(x => x != null))
            {
                linhas.Add(Junta(
                    "FONTE_CC",
                    Txt(item.Painel), Txt(item.TipoFonte), Txt(item.NivelEstudo),
                    Dbl(item.TensaoV), Dbl(item.IccInformadaKa), Dbl(item.IccMinimaInformadaKa), Dbl(item.PotenciaTrafoKva), Dbl(item.ImpedanciaTrafoPct),
                    item.QuantidadeParalelo.ToString(CultureInfo.InvariantCulture), Dbl(item.RelacaoXr), Dbl(item.IccInicialKa), Dbl(item.IccMinimaFonteKa),
                    Dbl(item.ImpedanciaEquivalenteOhm), Dbl(item.ImpedanciaEquivalenteMinimaOhm), Dbl(item.ResistenciaFonteOhm), Dbl(item.ReatanciaFonteOhm),
                    Dbl(item.ResistenciaFonteMinimaOhm), Dbl(item.ReatanciaFonteMinimaOhm), Bool(item.IccMinimaEhEstimativa), Txt(item.QualidadeMinimaTexto), Txt(item.PremissaFonteTexto), Txt(item.PremissaMinimaTexto), Txt(item.OrigemDados),
                    Txt(item.LeituraProjetoTexto), Txt(item.StatusTexto)));
            }

            // One CURTO_PAINEL record for each panel, with section and accumulated impedances,
            // busbar fault currents and its level as an integer.
            foreach (BelravelCurtoPainelItem item in (curtosPaineis ?? Enumerable.Empty<BelravelCurtoPainelItem>()).Where(x => x != null))
            {
                linhas.Add(Junta(
                    "CURTO_PAINEL",
                    Txt(item.Painel), Txt(item.AlimentadoPor), Txt(item.CircuitoAlimentador),
                    Dbl(item.TensaoV), Dbl(item.ComprimentoAlimentadorM), Dbl(item.SecaoAlimentadorMm2),
                    Dbl(item.ResistenciaTrechoOhm), Dbl(item.ReatanciaTrechoOhm), Dbl(item.ImpedanciaTrechoOhm),
                    Dbl(item.ResistenciaAcumuladaOhm), Dbl(item.ReatanciaAcumuladaOhm), Dbl(item.ImpedanciaAcumuladaOhm),
                    Dbl(item.IccBarramentoKa), Dbl(item.ResistenciaTrechoMinimaOhm), Dbl(item.ReatanciaTrechoMinimaOhm), Dbl(item.ImpedanciaTrechoMinimaOhm),
                    Dbl(item.ResistenciaAcumuladaMinimaOhm), Dbl(item.ReatanciaAcumuladaMinimaOhm), Dbl(item.ImpedanciaAcumuladaMinimaOhm), Dbl(item.IccMinimaBarramentoKa), Bool(item.IccMinimaEhEstimativa), item.Nivel.ToString(CultureInfo.InvariantCulture), Txt(item.Status)));
            }

            // Feeder and circuit short-circuit items share one CURTO layout. The captured subtipo
            // becomes the second field, and the lambda adds to the same lines list and reads the
            // grounding records passed to Gravar.
            Action<string, IEnumerable<BelravelCurtoCircuitoItem>> gravarCurtos = (subtipo, itensCurto) =>
            {
                foreach (BelravelCurtoCircuitoItem item in (itensCurto ?? Enumerable.Empty<BelravelCurtoCircuitoItem>()).Where(x => x != null))
                {
                    // The scheme field is computed here instead of taken from the item, so a
                    // circuit downstream of a PEN split can appear as TN-S.
                    string esquemaAterramentoEfetivo = EsquemaEfetivoSnapshot(item, subtipo, aterramentos);

                    // The literal "Automático" near the end is not passed through Txt, so it is
                    // stored without percent-escaping, unlike the text fields around it.
                    linhas.Add(Junta(
                    "CURTO",
                    Txt(subtipo), RevitCompatibility.ObterValorId(item.CircuitoId).ToString(CultureInfo.InvariantCulture), Txt(item.Painel), Txt(item.PainelDestinoProtecao), Txt(item.Circuito), Txt(item.Descricao),
                    Dbl(item.TensaoV), item.Polos.ToString(CultureInfo.InvariantCulture), item.PolosEfetivos.ToString(CultureInfo.InvariantCulture), Dbl(item.ComprimentoM), Dbl(item.SecaoMm2),
                    Dbl(item.SecaoNeutroMm2), Dbl(item.SecaoPeMm2), Bool(item.TemNeutro), Bool(item.TemPe), Txt(item.PremissaSecoesRetorno),
                    Dbl(item.ImpedanciaPainelOhm), Dbl(item.ResistenciaPainelOhm), Dbl(item.ReatanciaPainelOhm),
                    Dbl(item.ImpedanciaPainelMinimaOhm), Dbl(item.ResistenciaPainelMinimaOhm), Dbl(item.ReatanciaPainelMinimaOhm),
                    Dbl(item.ResistenciaCircuitoOhm), Dbl(item.ReatanciaCircuitoOhm), Dbl(item.ImpedanciaCircuitoOhm), Dbl(item.ImpedanciaTotalOhm),
                    Dbl(item.IccMaximaKa), Dbl(item.IccMinimaKa), Dbl(item.IccMaximaFfKa), Dbl(item.IccMinimaFfKa), Dbl(item.IccMaximaFnKa), Dbl(item.IccMinimaFnKa),
                    Dbl(item.IccMaximaFpeKa), Dbl(item.IccMinimaFpeKa), Dbl(item.IccCriticaInterrupcaoKa), Txt(item.TipoIccCriticaInterrupcao), Dbl(item.IccMinimaAtuacaoKa), Bool(item.IccMinimaEhEstimativa), Txt(item.QualidadeIccMinimaTexto),
                    Dbl(item.DisjuntorNominalA), Txt(item.CurvaDisjuntor), Dbl(item.CapacidadeInterrupcaoKa), Txt(item.FabricanteDisjuntor), Txt(item.LinhaDisjuntor), Txt(item.ModeloDisjuntor), Txt(item.OrigemDadosDisjuntor), Dbl(item.CorrenteAtuacaoMagneticaA), Dbl(item.RelacaoIccMinimaIn), Txt(item.ResultadoInterrupcao),
                    Txt(item.ResultadoDesligamento), Txt(item.TipoCircuitoProtecao), Dbl(item.TempoMaximoDesligamentoS), Txt(item.MetodoVerificacaoTempo), Txt(item.ResultadoTempoDesligamento),
                    Txt(esquemaAterramentoEfetivo), Dbl(item.U0TnV), Dbl(item.ZsTnOhm), Dbl(item.ProdutoZsIaV), Txt(item.ResultadoTn), Bool(item.UsaIdrTt), Dbl(item.SensibilidadeIdrTtMa),
                    Txt(item.ModoIdrTt), Txt(item.OrigemIdrTt), Txt(item.ClasseIdrTt), Dbl(item.RaTtOhm), Dbl(item.UlTtV), Dbl(item.TensaoContatoTtV), Dbl(item.TempoLimiteIdrTtS), Txt(item.ResultadoTt), Txt(item.ResultadoTempoTt), Txt(item.Status), Txt(item.AlterarCurva), "Automático", Txt(item.AlterarModelo)));
                }
            };

            // Feeder records are written before circuit records; the lambda holds no state between
            // the two calls apart from the shared lines list.
            gravarCurtos("ALIMENTADOR", curtosAlimentadores);
            gravarCurtos("CIRCUITO", curtosCircuitos);

            // One PROTECAO_PAINEL record for each panel, combining required surge-protector and
            // residual-current values with the catalog device chosen and the compatibility
            // results.
            foreach (BelravelDpsPainelItem item in (protecoesPaineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null))
            {
                linhas.Add(Junta(
                    "PROTECAO_PAINEL",
                    Txt(item.Painel), Bool(item.UsarDps), Txt(item.Tipo), Dbl(item.UcV), Dbl(item.InKa), Dbl(item.ImaxKa), Dbl(item.UpMaximoRequeridoV),
                    item.PolosDpsNecessarios.ToString(CultureInfo.InvariantCulture), Txt(item.EsquemaLigacaoDps), Txt(item.TipoProtecaoRetaguarda), Dbl(item.ProtecaoRetaguardaA),
                    Dbl(item.DistanciaEquipamentoM), Txt(item.TipoDpsRequerido), Txt(item.FabricanteDpsCatalogo), Txt(item.LinhaDpsCatalogo), Txt(item.ModeloDpsCatalogo),
                    Txt(item.FonteDpsCatalogo), Dbl(item.UpDpsCatalogoV), item.PolosDpsCatalogo.ToString(CultureInfo.InvariantCulture), Txt(item.EsquemaLigacaoDpsCatalogo), Dbl(item.ProtecaoRetaguardaMaxCatalogoA), Txt(item.TipoProtecaoRetaguardaCatalogo), Txt(item.GrupoCoordenacaoDpsCatalogo), Txt(item.EsquemasAterramentoDpsCatalogo), Txt(item.EsquemaAterramentoProjeto), Txt(item.StatusCompatibilidadeDps), Txt(item.ResultadoCoordenacaoDps),
                    Bool(item.UsarIdrPrincipal), Dbl(item.CorrenteIdrPrincipalA), Dbl(item.SensibilidadeIdrPrincipalMa), Txt(item.ClasseIdrPrincipal), Dbl(item.CorrenteProtecaoAssociadaA), item.PolosIdrNecessarios.ToString(CultureInfo.InvariantCulture), Dbl(item.TensaoIdrAplicadaV), Txt(item.TipoClasseIdrRequerida),
                    Txt(item.FabricanteIdrCatalogo), Txt(item.LinhaIdrCatalogo), Txt(item.ModeloIdrCatalogo), Txt(item.ClasseIdrCatalogo), Txt(item.FonteIdrCatalogo), Dbl(item.CorrenteIdrCatalogoA), item.PolosIdrCatalogo.ToString(CultureInfo.InvariantCulture), Dbl(item.TensaoIdrCatalogoV), Txt(item.StatusCompatibilidadeIdr)));
            }

            // One ATERRAMENTO record for each grounding item, using the trimmed topology status;
            // RaInformado is written inline as 1 or 0, the same encoding as Bool.
            foreach (BelravelAterramentoItem item in (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>()).Where(x => x != null))
            {
                linhas.Add(Junta(
                    "ATERRAMENTO",
                    Txt(item.Esquema), Dbl(item.U0V), Dbl(item.RaOhm), Dbl(item.IdrMa), Dbl(item.UlV), Txt(item.PontoSeparacaoPen), Txt(item.EntradaCondutoresTexto), Txt(item.SaidaCondutoresTexto), Txt(StatusTopologiaSnapshot(item)),
                    item.AlimentadoresConformes.ToString(CultureInfo.InvariantCulture), item.CircuitosConformes.ToString(CultureInfo.InvariantCulture), item.Pendentes.ToString(CultureInfo.InvariantCulture),
                    item.NaoConformes.ToString(CultureInfo.InvariantCulture), item.PaineisTtConformes.ToString(CultureInfo.InvariantCulture), item.PaineisTtPendentes.ToString(CultureInfo.InvariantCulture),
                    item.CircuitosTtConformes.ToString(CultureInfo.InvariantCulture), item.CircuitosTtSemIdr.ToString(CultureInfo.InvariantCulture),
                    item.CircuitosTtNaoConformes.ToString(CultureInfo.InvariantCulture), Txt(item.ResumoTn), Txt(item.ResumoTt), Txt(item.Resultado), item.RaInformado ? "1" : "0"));
            }

            // One SELETIVIDADE record for each upstream/downstream pair, including table-based
            // selectivity and cascade data.
            foreach (BelravelSelectividadeItem item in (seletividades ?? Enumerable.Empty<BelravelSelectividadeItem>()).Where(x => x != null))
            {
                linhas.Add(Junta(
                    "SELETIVIDADE",
                    RevitCompatibility.ObterValorId(item.CircuitoId).ToString(CultureInfo.InvariantCulture), Txt(item.NivelCoordenacao), Txt(item.Painel), Txt(item.Circuito), Txt(item.Descricao),
                    Txt(item.ProtecaoMontante), Dbl(item.InMontanteA), Txt(item.CurvaMontante), Dbl(item.IcnMontanteKa), Txt(item.FabricanteMontante), Txt(item.ModeloMontante), Txt(item.OrigemMontante),
                    Dbl(item.InJusanteA), Txt(item.CurvaJusante), Dbl(item.IcnJusanteKa), Txt(item.FabricanteJusante), Txt(item.ModeloJusante), Txt(item.OrigemJusante), Dbl(item.IccDisponivelKa),
                    Dbl(item.RazaoCorrentes), Dbl(item.LimiteMagneticoJusanteA), Dbl(item.InicioMagneticoMontanteA), Txt(item.Resultado), Txt(item.ResultadoGenerico), Txt(item.Status),
                    Dbl(item.TensaoCircuitoV), Dbl(item.TensaoTabelaV), Txt(item.TipoSelectividadeTabela), Dbl(item.LimiteSelectividadeTabelaKa), Txt(item.FonteTabelaSelectividade),
                    Bool(item.ComprovadaPorTabela), Bool(item.TabelaSelectividadeImportadaProjetista), Txt(item.CascataFabricante), Txt(item.CascataModeloMontante), Txt(item.CascataModeloJusante),
                    Dbl(item.CascataTensaoV), Dbl(item.CascataCapacidadeCombinadaKa), Txt(item.CascataFonte), Txt(item.CascataObservacao), Txt(item.ResultadoCascata), Txt(item.StatusCascata),
                    Bool(item.CascataComprovada)));
            }

            // The schema is resolved only after all lines are built; if it or the field is
            // unavailable, the built text is dropped and nothing is written.
            Schema schema = ObterOuCriarSchema();
            Field field = schema != null ? schema.GetField(FieldName) : null;
            if (schema == null || field == null)
            {
                return;
            }

            // A non-modifiable document has no open transaction, so Gravar opens its own. When the
            // caller already has one open, the entity is set inside it and committing is left to
            // the caller.
            bool criouTransacaoLocal = !doc.IsModifiable;
            Transaction trans = null;
            try
            {
                if (criouTransacaoLocal)
                {
                    trans = new Transaction(doc, "BELRAVEL - Snapshot do memorial técnico");
                    trans.Start();
                }

                var entity = new Entity(schema);
                // Because Txt escapes embedded newlines, each "\n" separates exactly one record.
                // Example: two circuits and one grounding item give four lines, the header first.
                entity.Set(field, string.Join("\n", linhas));
                doc.ProjectInformation.SetEntity(entity);

                if (criouTransacaoLocal)
                {
                    trans.Commit();
                }
            }
            catch
            {
                // Only a transaction started here is rolled back; a caller's transaction is left
                // alone. The exception is rethrown either way.
                if (criouTransacaoLocal && trans != null && trans.HasStarted())
                {
                    trans.RollBack();
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the registered schema for the GUID, or builds it with public read and write
        /// access and a single string field. Finish registers it, so later calls find it through
        /// Lookup.
        /// </summary>
        private static Schema ObterOuCriarSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("BELRAVEL_Memorial_Dimensionamento");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Joins fields with tabs; a null array gives an empty string, and null elements become
        /// empty fields.
        /// </summary>
        private static string Junta(params string[] campos)
        {
            return string.Join("\t", campos ?? new string[0]);
        }

        /// <summary>
        /// Writes up to eight decimals with a dot and no trailing zeros or grouping. Example: 2.0
        /// gives "2", 1234.5 gives "1234.5", 0.1234567891 gives "0.12345679".
        /// </summary>
        private static string Dbl(double valor)
        {
            return valor.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Booleans use "1" and "0", the same form the ATERRAMENTO record uses for RaInformado.
        /// </summary>
        private static string Bool(bool valor)
        {
            return valor ? "1" : "0";
        }

        /// <summary>
        /// Percent-escapes text so embedded tabs and newlines cannot split a field or record.
        /// Example: "A\tB C" becomes "A%09B%20C". Null becomes empty, and if escaping throws, the
        /// field is left empty so the snapshot is still written.
        /// </summary>
        private static string Txt(string valor)
        {
            try
            {
                return Uri.EscapeDataString(valor ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
