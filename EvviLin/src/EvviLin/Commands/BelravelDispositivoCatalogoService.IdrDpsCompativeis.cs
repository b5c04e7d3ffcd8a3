/*
 * Assembles one device catalogue and, for each panel, picks an IDR and a DPS from it, writing the
 * chosen model data and a status text back onto the panel objects. The catalogue is built from the
 * official list when it has entries, with internal IDR entries and project entries appended only
 * when they are not already present; with no official list it falls back to the project list and
 * then to the internal defaults. Each panel first gets its requirements derived
 * (DeterminarRequisitosIdrPainel, DeterminarRequisitosDpsPainel). The catalogue is then filtered
 * against those requirements, the survivors are ranked and the first is taken. Once every panel
 * has been handled, AtualizarResultadosCoordenacaoDps runs over the whole panel list.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Changes the panel items in place and returns nothing. A null panel sequence counts as
        /// empty. The optional grounding list is passed both to the IDR topology check and to the
        /// DPS requirement step, and that step reads the grounding data from the document when the
        /// list is null.
        /// </summary>
        public static void AplicarIdrDpsCompativeis(
            Document doc,
            IEnumerable<BelravelDpsPainelItem> paineis,
            IEnumerable<CircuitoDimensionamentoItem> dimensionamento,
            IEnumerable<BelravelAterramentoItem> aterramentosAtuais = null)
        {
            // Any exception ends processing with no message. Panels already handled keep their new
            // values, later panels stay as they were, and the coordination update at the end does
            // not run.
            try
            {
                // The project catalogue is read once, with null entries removed, and used only as
                // a complement or a fallback below.
                List<BelravelDispositivoCatalogoItem> catalogoProjeto =
                    Ler(doc).Where(x => x != null).ToList();

                // Each official entry is tagged with its origin text on the returned object before
                // nulls are filtered out. That tag is what FormatarFonteCatalogo can later show as
                // the source.
                List<BelravelDispositivoCatalogoItem> catalogoOficial =
                    BelravelBaseProtecaoExterna.LerDispositivos()
                        .Select(x =>
                        {
                            // The Select runs before the Where, so null entries reach this lambda
                            // and must be guarded here.
                            if (x != null)
                                x.OrigemDados = "Catálogo oficial BELRAVEL";

                            return x;
                        })
                        .Where(x => x != null)
                        .ToList();

                var catalogo = new List<BelravelDispositivoCatalogoItem>();

                // An official catalogue with at least one entry takes precedence. The internal
                // catalogue then contributes only IDR entries, and no internal entries of other
                // categories.
                if (catalogoOficial.Count > 0)
                {
                    catalogo.AddRange(catalogoOficial);

                    // An internal IDR is added only when no IDR with the same manufacturer and
                    // model (trimmed, case-insensitive) is already present. The official list is
                    // added first, so its entries win over internal ones.
                    foreach (BelravelDispositivoCatalogoItem internoIdr in CriarCatalogosReais()
                        .Where(x =>
                            x != null &&
                            string.Equals(
                                (x.Categoria ?? string.Empty).Trim(),
                                "IDR",
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        // Line, current and sensitivity are not part of this key. An internal IDR
                        // whose manufacturer and model match an existing entry is skipped even if
                        // its ratings differ.
                        if (!catalogo.Any(x =>
                                string.Equals((x.Categoria ?? string.Empty).Trim(), "IDR", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals((x.Fabricante ?? string.Empty).Trim(), (internoIdr.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                                string.Equals((x.Modelo ?? string.Empty).Trim(), (internoIdr.Modelo ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)))
                        {
                            catalogo.Add(internoIdr);
                        }
                    }

                    // Catálogo personalizado do projeto, se existir, não é removido:
                    // apenas entra depois do catálogo oficial como complemento.
                    foreach (BelravelDispositivoCatalogoItem personalizado in catalogoProjeto)
                    {
                        // A project entry is skipped when an entry already matches it on category,
                        // manufacturer, line, poles, current, sensitivity, Uc (each within 0.001)
                        // and class. The model is not compared, so a project item equal on all of
                        // these but under another model name is dropped.
                        if (!catalogo.Any(x =>
                                string.Equals((x.Categoria ?? string.Empty).Trim(), (personalizado.Categoria ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                                string.Equals((x.Fabricante ?? string.Empty).Trim(), (personalizado.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                                string.Equals((x.Linha ?? string.Empty).Trim(), (personalizado.Linha ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                                x.Polos == personalizado.Polos &&
                                Math.Abs(x.CorrenteA - personalizado.CorrenteA) <= 0.001 &&
                                Math.Abs(x.SensibilidadeMa - personalizado.SensibilidadeMa) <= 0.001 &&
                                Math.Abs(x.UcV - personalizado.UcV) <= 0.001 &&
                                string.Equals((x.TipoClasse ?? string.Empty).Trim(), (personalizado.TipoClasse ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)))
                        {
                            catalogo.Add(personalizado);
                        }
                    }
                }
                else
                {
                    // With no official entries, the project catalogue is used as it is. The
                    // internal defaults, in every category, are used only when the project
                    // catalogue is also empty.
                    catalogo.AddRange(catalogoProjeto);

                    if (catalogo.Count == 0)
                    {
                        catalogo.AddRange(CriarCatalogosReais());
                    }
                }

                // Both lists are materialised once, so the preference filtering is not repeated
                // for every panel in the loop.
                var idrCatalogo = FiltrarPorPreferencia(doc, catalogo, "IDR Principal").ToList();
                var dpsCatalogo = FiltrarPorPreferencia(doc, catalogo, "DPS").ToList();
                // This list also goes to ObterDpsMontanteDoRamo and to the final coordination
                // update, so it must hold every non-null panel, not only those using a DPS.
                var listaPaineis = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null).ToList();

                // Panels for which EhPainelOrigemDps is true are processed first, then the rest by
                // name in current-culture, case-insensitive order. This way origin panels already
                // carry their catalogue results when later panels look up their upstream DPS
                // panel.
                foreach (var painel in listaPaineis.OrderBy(x => EhPainelOrigemDps(x) ? 0 : 1).ThenBy(x => x.Painel, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (painel == null)
                        continue;

                    // An IDR is sized only when it is enabled and has a positive sensitivity. In
                    // the other case only the status changes, and the earlier IDR catalogue fields
                    // are kept.
                    if (painel.UsarIdrPrincipal && painel.SensibilidadeIdrPrincipalMa > 0)
                    {
                        // Requirements must be set before the current is read, because the
                        // following lines use values this step may set, such as
                        // CorrenteProtecaoAssociadaA.
                        DeterminarRequisitosIdrPainel(painel, dimensionamento);

                        // The associated protection current is preferred; otherwise the current
                        // IDR current is used, floored at zero. Example: associated 40 A gives 40;
                        // associated 0 with IDR 25 A gives 25; both 0 gives 0, and any positive
                        // rating then passes the current filter.
                        double correnteMinima = painel.CorrenteProtecaoAssociadaA > 0
                            ? painel.CorrenteProtecaoAssociadaA
                            : Math.Max(0, painel.CorrenteIdrPrincipalA);

                        // Written back before the catalogue lookup, so the panel shows the minimum
                        // even when no model is found or the grounding check blocks the IDR.
                        painel.CorrenteIdrPrincipalA = correnteMinima;

                        // When the grounding topology does not allow an IDR at this point, every
                        // IDR catalogue field is cleared and the status carries the reason from
                        // the check.
                        if (!IdrPrincipalPermitidoNoPonto(
                            painel,
                            aterramentosAtuais,
                            out string motivoIdr))
                        {
                            painel.FabricanteIdrCatalogo = "";
                            painel.LinhaIdrCatalogo = "";
                            painel.ModeloIdrCatalogo = "";
                            painel.ClasseIdrCatalogo = "";
                            painel.FonteIdrCatalogo = "Topologia de aterramento incompatível com IDR neste ponto";
                            painel.CorrenteIdrCatalogoA = 0;
                            painel.PolosIdrCatalogo = 0;
                            painel.TensaoIdrCatalogoV = 0;
                            painel.StatusCompatibilidadeIdr = motivoIdr;
                        }
                        else
                        {
                            // Only IDR-category entries of the preference-filtered catalogue are
                            // candidates. This unfiltered IDR list is also what the no-model
                            // diagnosis receives.
                            var idrs = idrCatalogo
                            .Where(x => string.Equals((x.Categoria ?? "").Trim(), "IDR", StringComparison.OrdinalIgnoreCase)).ToList();

                        // Sensitivity must match within 0.01 mA, or the device must be adjustable
                        // and support it. The rating must be known and at least the minimum. Poles
                        // must be known and enough whenever a count is required. Voltage is
                        // checked only when both sides are known. Ranking then takes the smallest
                        // rating, exact pole count first, then fewer poles, then lower voltage
                        // with unknown last. Example: minimum 32 A with 25/40/63 A in the
                        // catalogue picks 40 A; two 40 A devices, 2P and 4P, for 2 required poles
                        // picks the 2P.
                        var candidatos = idrs
                            .Where(x =>
                                Math.Abs(x.SensibilidadeMa - painel.SensibilidadeIdrPrincipalMa) <= 0.01 ||
                                (EhIdrVigiAjustavel(x) && SensibilidadeVigiSuportada(x, painel.SensibilidadeIdrPrincipalMa)))
                            .Where(x =>
                                x.CorrenteA > 0 &&
                                x.CorrenteA + 0.001 >= correnteMinima &&
                                (painel.PolosIdrNecessarios <= 0 || (x.Polos > 0 && x.Polos >= painel.PolosIdrNecessarios)) &&
                                (painel.TensaoIdrAplicadaV <= 0 || x.TensaoV <= 0 || x.TensaoV + 0.001 >= painel.TensaoIdrAplicadaV) &&
                                TipoClasseIdrCompativel(x.TipoClasse, painel.TipoClasseIdrRequerida))
                            .OrderBy(x => x.CorrenteA)
                            .ThenBy(x => x.Polos == painel.PolosIdrNecessarios ? 0 : 1)
                            .ThenBy(x => x.Polos <= 0 ? int.MaxValue : x.Polos)
                            .ThenBy(x => x.TensaoV <= 0 ? double.MaxValue : x.TensaoV)
                            .FirstOrDefault();

                            if (candidatos != null)
                            {
                                painel.FabricanteIdrCatalogo = candidatos.Fabricante ?? "";
                                painel.LinhaIdrCatalogo = candidatos.Linha ?? "";
                                painel.ModeloIdrCatalogo = candidatos.Modelo ?? "";
                                painel.ClasseIdrCatalogo = candidatos.TipoClasse ?? "";
                                painel.FonteIdrCatalogo = FormatarFonteCatalogo(candidatos);
                                painel.CorrenteIdrCatalogoA = candidatos.CorrenteA;
                                painel.PolosIdrCatalogo = candidatos.Polos;
                                painel.TensaoIdrCatalogoV = candidatos.TensaoV;
                                // The adjustment flag is taken before the panel current is
                                // replaced by the catalogue rating. Example: minimum 32 A and
                                // chosen 40 A sets the flag, and the status mentions the suggested
                                // 40 A.
                                bool correnteAjustada = Math.Abs(painel.CorrenteIdrPrincipalA - candidatos.CorrenteA) > 0.001;
                                painel.CorrenteIdrPrincipalA = candidatos.CorrenteA;

                                // Suffix used only when the device has more poles than a positive
                                // required count. Example: a 4P device for 2 required gives " —
                                // dispositivo 4P aplicado aos 2 condutores ativos".
                                string bloqueioProjeto = candidatos.Polos > painel.PolosIdrNecessarios && painel.PolosIdrNecessarios > 0
                                    ? " — dispositivo " + candidatos.Polos.ToString(CultureInfo.CurrentCulture) +
                                      "P aplicado aos " + painel.PolosIdrNecessarios.ToString(CultureInfo.CurrentCulture) + " condutores ativos"
                                    : string.Empty;
                                painel.StatusCompatibilidadeIdr = correnteAjustada
                                    ? "Compatível pelo catálogo — corrente sugerida automaticamente: " + candidatos.CorrenteA.ToString("0.##", CultureInfo.CurrentCulture) + " A" + bloqueioProjeto
                                    : "Compatível pelo catálogo" + bloqueioProjeto;
                            }
                            else
                            {
                                // No candidate: the model fields are cleared, and the status
                                // explains the failure from the full IDR list and the same
                                // requirement values used for filtering.
                                painel.FabricanteIdrCatalogo = "";
                                painel.LinhaIdrCatalogo = "";
                                painel.ModeloIdrCatalogo = "";
                                painel.ClasseIdrCatalogo = "";
                                painel.FonteIdrCatalogo = "Catálogo sem modelo compatível";
                                painel.CorrenteIdrCatalogoA = 0;
                                painel.PolosIdrCatalogo = 0;
                                painel.TensaoIdrCatalogoV = 0;
                                painel.StatusCompatibilidadeIdr = DiagnosticarIdrSemModelo(
                                    idrs,
                                    correnteMinima,
                                    painel.PolosIdrNecessarios,
                                    painel.TensaoIdrAplicadaV,
                                    painel.TipoClasseIdrRequerida,
                                    painel.SensibilidadeIdrPrincipalMa);
                            }
                        }
                    }
                    else
                    {
                        // The IDR catalogue fields are left as they were; only the status marks
                        // the device as unused.
                        painel.StatusCompatibilidadeIdr = "Não utilizado";
                    }

                    if (painel.UsarDps)
                    {
                        // Sets the grounding scheme, required type, voltage, poles, connection
                        // scheme and backup protection that the filters and status texts below
                        // read.
                        DeterminarRequisitosDpsPainel(doc, painel, dimensionamento, aterramentosAtuais);

                        // The upstream DPS panel of the branch is used only to rank candidates
                        // through PrioridadeCoordenacaoDps.
                        BelravelDpsPainelItem painelMontanteDpsDoRamo =
                            ObterDpsMontanteDoRamo(painel, listaPaineis, dimensionamento);

                        var dpss = dpsCatalogo
                            .Where(x => string.Equals((x.Categoria ?? "").Trim(), "DPS", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        // The category-filtered list is replaced by the expanded one before
                        // requirement filtering. This expanded list is also the one passed to the
                        // no-model diagnosis.
                        dpss = ExpandirConjuntosDpsMonopolaresParaPainel(dpss, painel);

                        // Uc, In and Imax must each be known (positive) and at least the panel
                        // value within 0.001. Example: panel Uc 275 V accepts 275 V and rejects
                        // 255 V. Up must be known and not above the maximum only when a maximum is
                        // set. The pole count must match exactly when one is required, unlike the
                        // IDR, which may have more.
                        var dpsCompativeis = dpss
                            .Where(x => TipoDpsConfiguradoAtendeRequisito(x.TipoClasse, painel.TipoDpsRequerido))
                            .Where(x => x.UcV > 0 && x.UcV + 0.001 >= painel.UcV)
                            .Where(x => x.InKa > 0 && x.InKa + 0.001 >= painel.InKa)
                            .Where(x => x.ImaxKa > 0 && x.ImaxKa + 0.001 >= painel.ImaxKa)
                            .Where(x => painel.UpMaximoRequeridoV <= 0 ||
                                        (x.UpV > 0 && x.UpV <= painel.UpMaximoRequeridoV + 0.001))
                            .Where(x => painel.PolosDpsNecessarios <= 0 ||
                                        (x.Polos > 0 && x.Polos == painel.PolosDpsNecessarios))
                            .Where(x => TextoCompativelOpcional(x.EsquemaLigacao, painel.EsquemaLigacaoDps))
                            .Where(x => EsquemaAterramentoDpsCompativel(x.EsquemasAterramento, painel.EsquemaAterramentoProjeto))
                            .ToList();

                        // Tells whether any compatible DPS accepts the panel's backup protection
                        // by both type and maximum current. It is computed before ranking because
                        // the status note below depends on the whole compatible set, not only on
                        // the chosen device.
                        bool possuiDpsComCorrenteRetaguardaPermitida =
                            painel.ProtecaoRetaguardaA > 0.0001 &&
                            dpsCompativeis.Any(x =>
                                BelravelDpsPainelItem.TipoRetaguardaCatalogoCompativel(
                                    painel.TipoProtecaoRetaguarda,
                                    x.TipoProtecaoRetaguarda) &&
                                x.ProtecaoRetaguardaMaxA > 0.0001 &&
                                painel.ProtecaoRetaguardaA <= x.ProtecaoRetaguardaMaxA + 0.001);

                        // Ranking order: exact-type priority, then acceptance of the backup
                        // protection (the same test as above, accepted first), then coordination
                        // with the upstream DPS, then lowest known Up (unknown last), then
                        // closeness of Uc, In and Imax to the panel values. A device that accepts
                        // the backup protection therefore beats one with a lower Up.
                        var candidatoEscolhido = dpsCompativeis
                            .OrderBy(x => PrioridadeTipoExatoDps(x, painel))
                            .ThenBy(x => painel.ProtecaoRetaguardaA > 0.0001 &&
                                         BelravelDpsPainelItem.TipoRetaguardaCatalogoCompativel(
                                             painel.TipoProtecaoRetaguarda,
                                             x.TipoProtecaoRetaguarda) &&
                                         x.ProtecaoRetaguardaMaxA > 0.0001 &&
                                         painel.ProtecaoRetaguardaA <= x.ProtecaoRetaguardaMaxA + 0.001
                                ? 0
                                : 1)
                            .ThenBy(x => PrioridadeCoordenacaoDps(x, painel, painelMontanteDpsDoRamo))
                            .ThenBy(x => x.UpV <= 0 ? double.MaxValue : x.UpV)
                            .ThenBy(x => Math.Abs(x.UcV - painel.UcV))
                            .ThenBy(x => Math.Abs(x.InKa - painel.InKa))
                            .ThenBy(x => Math.Abs(x.ImaxKa - painel.ImaxKa))
                            .FirstOrDefault();

                        // The catalogue data is copied to the panel. Missing texts become empty
                        // strings, while the project's Tipo is filled only when it is blank.
                        if (candidatoEscolhido != null)
                        {
                            painel.FabricanteDpsCatalogo = candidatoEscolhido.Fabricante ?? "";
                            painel.LinhaDpsCatalogo = candidatoEscolhido.Linha ?? "";
                            painel.ModeloDpsCatalogo = candidatoEscolhido.Modelo ?? "";
                            painel.FonteDpsCatalogo = FormatarFonteCatalogo(candidatoEscolhido);

                            // O Tipo 1+2/1/2/3 do DPS é uma informação do projeto.
                            // O catálogo valida e complementa a resposta; ele não sobrescreve
                            // a tabela onde o usuário informou o tipo do dispositivo.
                            if (string.IsNullOrWhiteSpace(painel.Tipo))
                                painel.Tipo = painel.TipoDpsRequerido ?? candidatoEscolhido.TipoClasse ?? string.Empty;
                            painel.UpDpsCatalogoV = candidatoEscolhido.UpV;
                            painel.PolosDpsCatalogo = candidatoEscolhido.Polos;
                            painel.EsquemaLigacaoDpsCatalogo = candidatoEscolhido.EsquemaLigacao ?? "";
                            painel.ProtecaoRetaguardaMaxCatalogoA = candidatoEscolhido.ProtecaoRetaguardaMaxA;
                            painel.TipoProtecaoRetaguardaCatalogo = candidatoEscolhido.TipoProtecaoRetaguarda ?? "";
                            painel.GrupoCoordenacaoDpsCatalogo = candidatoEscolhido.GrupoCoordenacao ?? "";
                            painel.EsquemasAterramentoDpsCatalogo = candidatoEscolhido.EsquemasAterramento ?? "";

                            if (!TipoDpsConfiguradoAtendeRequisito(
                                candidatoEscolhido.TipoClasse,
                                painel.TipoDpsRequerido))
                            {
                                painel.StatusCompatibilidadeDps =
                                    "Incompatível — DPS " +
                                    (string.IsNullOrWhiteSpace(candidatoEscolhido.TipoClasse)
                                        ? "sem tipo definido"
                                        : candidatoEscolhido.TipoClasse) +
                                    " não atende ao " + painel.TipoDpsRequerido + " requerido";
                            }
                            else
                            {
                                // The base text is extended with one note about the backup
                                // protection, chosen in the order below.
                                painel.StatusCompatibilidadeDps = "Compatível pelo catálogo";

                                // No incoming feeder protection is known. The note names the
                                // catalogue limit when the device has one, so the value can be
                                // checked by hand.
                                if (painel.ProtecaoRetaguardaA <= 0.0001)
                                {
                                    painel.StatusCompatibilidadeDps += candidatoEscolhido.ProtecaoRetaguardaMaxA > 0.0001
                                        ? " — proteção montante do projeto não determinada; verificar retaguarda máxima de " + candidatoEscolhido.ProtecaoRetaguardaMaxA.ToString("0.##", CultureInfo.CurrentCulture) + " A"
                                        : " — proteção montante do projeto não determinada";
                                }
                                else
                                {
                                    // Current coordination passes when the catalogue gives no
                                    // limit or the panel protection does not exceed it (0.001
                                    // tolerance). Example: 63 A against a 50 A limit fails, and
                                    // the note asks for a dedicated protection up to 50 A.
                                    bool coordenacaoAmperagem =
                                        candidatoEscolhido.ProtecaoRetaguardaMaxA <= 0.0001 ||
                                        painel.ProtecaoRetaguardaA <= candidatoEscolhido.ProtecaoRetaguardaMaxA + 0.001;

                                    bool coordenacaoTipo =
                                        BelravelDpsPainelItem.TipoRetaguardaCatalogoCompativel(
                                            painel.TipoProtecaoRetaguarda,
                                            candidatoEscolhido.TipoProtecaoRetaguarda);

                                    // An excess of current is reported first and hides any type
                                    // mismatch. A type mismatch is reported only when the current
                                    // fits.
                                    if (!coordenacaoAmperagem)
                                    {
                                        painel.StatusCompatibilidadeDps +=
                                            " — proteção existente " + painel.ProtecaoRetaguardaA.ToString("0.##", CultureInfo.CurrentCulture) +
                                            " A excede o limite; adotar proteção dedicada do DPS até " +
                                            candidatoEscolhido.ProtecaoRetaguardaMaxA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
                                    }
                                    else if (!coordenacaoTipo)
                                    {
                                        painel.StatusCompatibilidadeDps +=
                                            " — corrente da retaguarda atende, porém o tipo da proteção montante não está comprovado pelo catálogo";

                                        // This is added only when no compatible DPS accepts this
                                        // protection. It tells the user that picking another
                                        // catalogue model with the same requirements would not
                                        // solve the mismatch.
                                        if (!possuiDpsComCorrenteRetaguardaPermitida)
                                        {
                                            string tipoProtecaoInformado =
                                                string.IsNullOrWhiteSpace(painel.TipoProtecaoRetaguarda)
                                                    ? "proteção existente"
                                                    : painel.TipoProtecaoRetaguarda.Trim();

                                            painel.StatusCompatibilidadeDps +=
                                                "; nenhum DPS com os mesmos requisitos/topologia e retaguarda compatível com " +
                                                tipoProtecaoInformado + " foi encontrado no catálogo carregado";
                                        }
                                    }
                                    else if (candidatoEscolhido.ProtecaoRetaguardaMaxA > 0.0001)
                                    {
                                        // Example note: " — retaguarda existente compatível: 40 A
                                        // ≤ 50 A", with numbers in the current culture.
                                        painel.StatusCompatibilidadeDps +=
                                            " — retaguarda existente compatível: " + painel.ProtecaoRetaguardaA.ToString("0.##", CultureInfo.CurrentCulture) +
                                            " A ≤ " + candidatoEscolhido.ProtecaoRetaguardaMaxA.ToString("0.##", CultureInfo.CurrentCulture) + " A";
                                    }
                                    else
                                    {
                                        painel.StatusCompatibilidadeDps +=
                                            " — tipo de retaguarda compatível; catálogo sem limite máximo de corrente informado";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No compatible DPS: every DPS catalogue field is cleared, and the
                            // diagnosis is made from the expanded category list before the
                            // requirement filters.
                            painel.FabricanteDpsCatalogo = "";
                            painel.LinhaDpsCatalogo = "";
                            painel.ModeloDpsCatalogo = "";
                            painel.FonteDpsCatalogo = "Catálogo sem modelo compatível";
                            painel.UpDpsCatalogoV = 0;
                            painel.PolosDpsCatalogo = 0;
                            painel.EsquemaLigacaoDpsCatalogo = "";
                            painel.ProtecaoRetaguardaMaxCatalogoA = 0;
                            painel.TipoProtecaoRetaguardaCatalogo = "";
                            painel.GrupoCoordenacaoDpsCatalogo = "";
                            painel.EsquemasAterramentoDpsCatalogo = "";
                            painel.StatusCompatibilidadeDps = DiagnosticarDpsSemModelo(dpss, painel);
                        }
                    }
                    else
                    {
                        // As for the IDR, the earlier DPS catalogue fields are not cleared here.
                        painel.StatusCompatibilidadeDps = "Não utilizado";
                    }
                }
                // Runs once, after every panel has its selection, so coordination sees final
                // values for the whole list.
                AtualizarResultadosCoordenacaoDps(listaPaineis, dimensionamento);
            }
            catch
            {
                // O fechamento da tabela precisa continuar funcionando mesmo se o catálogo estiver incompleto.
            }
        }

        /// <summary>
        /// Derives the DPS requirements of one panel from its grounding record and the dimensioning
        /// circuits, writing them onto the panel: grounding scheme, PEN separation point, required
        /// type, applied voltage, backup protection, pole count, connection scheme and, for some
        /// panels, distance.
        /// </summary>
        private static void DeterminarRequisitosDpsPainel(
            Document doc,
            BelravelDpsPainelItem painel,
            IEnumerable<CircuitoDimensionamentoItem> dimensionamento,
            IEnumerable<BelravelAterramentoItem> aterramentosAtuais = null)
        {
            // The given grounding list is used when present; otherwise the records are read from
            // the document on each call. The match is made by panel name.
            BelravelAterramentoItem aterramento =
                BelravelAterramentoService.ObterParaPainel(
                    aterramentosAtuais ?? BelravelAterramentoService.Ler(doc),
                    painel.Painel);

            // A panel with no grounding record gets empty scheme and PEN texts rather than null.
            painel.EsquemaAterramentoProjeto = aterramento?.Esquema ?? string.Empty;
            painel.PontoSeparacaoPenProjeto = aterramento?.PontoSeparacaoPen ?? string.Empty;

            // Panels whose normalised name contains MED, QGBT or GERAL anywhere skip the feeder
            // distance update at the end.
            string nomePainel = NormalizarCatalogo(painel.Painel);
            bool distribuicaoFinal =
                nomePainel.Contains("MED") ||
                nomePainel.Contains("QGBT") ||
                nomePainel.Contains("GERAL");

            // Estes cálculos não dependem do catálogo. Primeiro definimos a natureza do
            // SPD e preservamos a elétrica do ponto. Sem catálogo (ou quando o catálogo
            // retorna "Não compatível"), esses valores suportam o relatório e a
            // inspeção manual, em vez de aparecerem como N/D.
            if (string.IsNullOrWhiteSpace(painel.Tipo))
                painel.Tipo = "Tipo 2";

            // The required type always equals the panel's trimmed Tipo, which is "Tipo 2" when it
            // was blank. The type filter in the main method therefore follows the user's entry.
            painel.TipoDpsRequerido = painel.Tipo.Trim();

            // Null circuits are dropped once, so the lookup helpers get a clean list.
            var circuitos = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null)
                .ToList();

            // O alimentador de entrada do painel é a referência elétrica preferida do DPS;
            // na falta dele, usa-se o alimentador de saída e, por fim, a referência geral.
            CircuitoDimensionamentoItem circuitoAlimentadorEntrada =
                ObterAlimentadorEntradaPainel(painel, circuitos);

            CircuitoDimensionamentoItem circuitoSaidaAlimentador =
                ObterAlimentadorSaidaPainel(painel, circuitos);

            // Electrical reference: incoming feeder, then outgoing feeder, then the general
            // reference lookup.
            CircuitoDimensionamentoItem circuitoReferenciaEletrica =
                circuitoAlimentadorEntrada
                ?? circuitoSaidaAlimentador
                ?? ObterReferenciaEletricaPainel(painel, circuitos);

            // Unlike the electrical reference, the upstream circuit for the neutral decision uses
            // only the feeders and stays null without them.
            CircuitoDimensionamentoItem circuitoMontanteDps =
                circuitoAlimentadorEntrada ?? circuitoSaidaAlimentador;

            int numeroFasesDps = DeterminarNumeroFasesPainel(
                painel,
                circuitoReferenciaEletrica,
                circuitos);

            bool usaNeutroDps = DeterminarUsoNeutroDps(
                painel,
                aterramento,
                circuitoMontanteDps,
                circuitos);

            // The applied voltage is overwritten only when a reference circuit exists; otherwise
            // the earlier value is kept.
            if (circuitoReferenciaEletrica != null)
                painel.TensaoAplicadaDpsV = circuitoReferenciaEletrica.TensaoV;

            // Only the incoming feeder sets backup protection, so a panel with only an outgoing
            // feeder gets 0 A and "Não determinada".
            if (circuitoAlimentadorEntrada != null)
            {
                // The adopted breaker is preferred when positive, otherwise the suggested one is
                // used, and the result is floored at zero. A zero result is labelled "Não
                // determinada" rather than as a feeder breaker.
                double correnteProtecaoMontante = circuitoAlimentadorEntrada.DisjuntorAdotadoA > 0.0001
                    ? circuitoAlimentadorEntrada.DisjuntorAdotadoA
                    : circuitoAlimentadorEntrada.DisjuntorSugeridoA;

                painel.ProtecaoRetaguardaA = Math.Max(0, correnteProtecaoMontante);
                painel.TipoProtecaoRetaguarda = painel.ProtecaoRetaguardaA > 0.0001
                    ? "Disjuntor do alimentador"
                    : "Não determinada";
            }
            else
            {
                painel.ProtecaoRetaguardaA = 0;
                painel.TipoProtecaoRetaguarda = "Não determinada";
            }

            // Poles are phases plus one for the neutral, with at least one. Example: 3 phases with
            // neutral give 4 poles and "3+1"; 3 phases without neutral give 3 poles and "3+0".
            painel.PolosDpsNecessarios = Math.Max(1, numeroFasesDps + (usaNeutroDps ? 1 : 0));

            if (usaNeutroDps)
            {
                // One phase or fewer maps to "1+1", and three or more map to "3+1".
                if (numeroFasesDps <= 1)
                    painel.EsquemaLigacaoDps = "1+1";
                else if (numeroFasesDps == 2)
                    painel.EsquemaLigacaoDps = "2+1";
                else
                    painel.EsquemaLigacaoDps = "3+1";
            }
            else
            {
                // Invariant culture keeps the scheme text identical to the catalogue value it is
                // compared with, whatever the user's locale.
                painel.EsquemaLigacaoDps = numeroFasesDps.ToString(CultureInfo.InvariantCulture) + "+0";
            }

            // Distância do alimentador até o painel, usada apenas fora dos quadros de
            // entrada/medição; ela não entra na reclassificação do DPS.
            if (!distribuicaoFinal)
            {
                // Only a positive distance replaces the stored one, so a failed lookup keeps the
                // earlier value.
                double distanciaEntrePainels =
                    ObterDistanciaAlimentadorPainel(painel, dimensionamento);

                if (distanciaEntrePainels > 0)
                    painel.DistanciaEquipamentoM = distanciaEntrePainels;
            }
        }

        /// <summary>
        /// Checks whether a catalogue type string meets a required type, comparing normalised
        /// texts. An empty requirement accepts anything, and an empty configured type fails any
        /// real requirement.
        /// </summary>
        private static bool TipoDpsConfiguradoAtendeRequisito(string configurado, string requerido)
        {
            string valor = NormalizarCatalogo(configurado);
            string esperado = NormalizarCatalogo(requerido);

            if (string.IsNullOrWhiteSpace(esperado))
                return true;

            if (string.IsNullOrWhiteSpace(valor))
                return false;

            // This must come before the Tipo 1 test, since any text containing TIPO12 also
            // contains TIPO1. A combined requirement accepts TIPO12 or separate TIPO1 and TIPO2
            // markers.
            if (esperado.Contains("TIPO12"))
                return valor.Contains("TIPO12") || (valor.Contains("TIPO1") && valor.Contains("TIPO2"));

            if (esperado.Contains("TIPO1"))
                return valor.Contains("TIPO1") || valor.Contains("TIPO12");

            // A combined TIPO12 device also meets a Tipo 2 requirement.
            if (esperado.Contains("TIPO2"))
                return valor.Contains("TIPO2") || valor.Contains("TIPO12");

            // Any other requirement passes when either normalised text contains the other.
            return valor.Contains(esperado) || esperado.Contains(valor);
        }
    }
}
