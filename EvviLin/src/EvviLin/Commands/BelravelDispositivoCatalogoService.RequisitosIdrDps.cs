/*
 * Matches catalog devices against a panel's surge-protector (DPS) and residual-current (IDR)
 * requirements, and works out those requirements from the circuit sizing list and the earthing
 * data. Text fields on both sides are passed through NormalizarCatalogo before they are compared,
 * so every check works on normalized tokens such as TIPO12, TNCS or SELETIVO. The panel's
 * reference circuit, phase count and neutral use feed into the IDR pole count, which
 * DeterminarRequisitosIdrPainel writes back onto the panel object. Catalog lists can first be
 * enlarged with multi-pole sets built from single-pole DPS modules before they are matched. When
 * nothing matches, DiagnosticarDpsSemModelo reports why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Returns true when either side is blank, so missing data never rules out a device. The
        /// required type falls back to the configured type when it is blank.
        /// </summary>
        private static bool TipoDpsCompativel(string catalogo, string requerido, string configurado)
        {
            string origem = NormalizarCatalogo(catalogo);
            string alvo = NormalizarCatalogo(string.IsNullOrWhiteSpace(requerido) ? configurado : requerido);
            if (string.IsNullOrWhiteSpace(origem) || string.IsNullOrWhiteSpace(alvo))
                return true;
            // TIPO12 is tested first because it also contains TIPO1 and TIPO2. A combined
            // requirement is met by a TIPO12 device or by a device text that names both types.
            if (alvo.Contains("TIPO12"))
                return origem.Contains("TIPO12") || (origem.Contains("TIPO1") && origem.Contains("TIPO2"));
            // A TIPO12 device also passes here, because its normalized text contains TIPO1.
            if (alvo.Contains("TIPO1"))
                return origem.Contains("TIPO1");
            if (alvo.Contains("TIPO2"))
                return origem.Contains("TIPO2") || origem.Contains("TIPO12");
            // Any other requirement is met when either normalized text contains the other.
            return origem.Contains(alvo) || alvo.Contains(origem);
        }

        private static bool TextoCompativelOpcional(string catalogo, string requerido)
        {
            // Blank text on either side, or a requirement containing "não informado", is treated
            // as no constraint.
            if (string.IsNullOrWhiteSpace(catalogo) || string.IsNullOrWhiteSpace(requerido) || requerido.IndexOf("não informado", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            string origem = NormalizarCatalogo(catalogo);
            string alvo = NormalizarCatalogo(requerido);
            return origem.Contains(alvo) || alvo.Contains(origem);
        }

        /// <summary>
        /// The catalog field may list several schemes separated by ',', ';' or '/'. The device
        /// passes if any one of them matches the project scheme.
        /// </summary>
        private static bool EsquemaAterramentoDpsCompativel(string catalogo, string projeto)
        {
            if (string.IsNullOrWhiteSpace(catalogo) || string.IsNullOrWhiteSpace(projeto))
                return true;
            string alvo = NormalizarCatalogo(projeto);
            return catalogo.Split(new[] { ',', ';', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(x =>
                {
                    string origem = NormalizarCatalogo(x);
                    // A generic TN entry in the catalog covers every project scheme whose
                    // normalized form starts with TN, for example TNS or TNCS.
                    return origem == alvo || (alvo.StartsWith("TN") && origem == "TN");
                });
        }

        /// <summary>
        /// Returns the non-null input items plus DPS sets composed from identical single-pole
        /// modules. Sets are only built when the panel uses a DPS, its connection scheme ends in
        /// "+0", and it needs at least one pole.
        /// </summary>
        private static List<BelravelDispositivoCatalogoItem> ExpandirConjuntosDpsMonopolaresParaPainel(IEnumerable<BelravelDispositivoCatalogoItem> origem, BelravelDpsPainelItem painel)
        {
            // Null items are dropped here, so the lambdas below can read members without null
            // checks.
            List<BelravelDispositivoCatalogoItem> expandido = (origem ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>()).Where(x => x != null).ToList();
            if (painel == null || !painel.UsarDps)
                return expandido;

            string ligacaoRequerida = (painel.EsquemaLigacaoDps ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ligacaoRequerida)
                || !ligacaoRequerida.EndsWith("+0", StringComparison.OrdinalIgnoreCase)
                || painel.PolosDpsNecessarios <= 0)
                return expandido;

            // Candidate modules are single-pole DPS items whose connection text contains
            // MODULOMONOPOLAR and that suit the project earthing scheme.
            List<BelravelDispositivoCatalogoItem> modulosMonopolares = expandido
                .Where(x => string.Equals((x.Categoria ?? string.Empty).Trim(), "DPS", StringComparison.OrdinalIgnoreCase))
                .Where(x => x.Polos == 1)
                .Where(x => NormalizarCatalogo(x.EsquemaLigacao).Contains("MODULOMONOPOLAR"))
                .Where(x => EsquemaAterramentoDpsCompativel(x.EsquemasAterramento, painel.EsquemaAterramentoProjeto))
                .ToList();

            foreach (BelravelDispositivoCatalogoItem modulo in modulosMonopolares)
            {
                // The check runs against the growing list, so a set added for one module also
                // blocks a second module with the same maker, line and ratings. Numeric ratings
                // are treated as equal within 0.001.
                bool jaExiste = expandido.Any(x =>
                    string.Equals((x.Categoria ?? string.Empty).Trim(), "DPS", StringComparison.OrdinalIgnoreCase)
                    && string.Equals((x.Fabricante ?? string.Empty).Trim(), (modulo.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((x.Linha ?? string.Empty).Trim(), (modulo.Linha ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && x.Polos == painel.PolosDpsNecessarios
                    && Math.Abs(x.UcV - modulo.UcV) <= 0.001
                    && Math.Abs(x.InKa - modulo.InKa) <= 0.001
                    && Math.Abs(x.ImaxKa - modulo.ImaxKa) <= 0.001
                    && Math.Abs(x.UpV - modulo.UpV) <= 0.001
                    && TipoDpsConfiguradoAtendeRequisito(x.TipoClasse, modulo.TipoClasse)
                    && TextoCompativelOpcional(x.EsquemaLigacao, ligacaoRequerida));
                if (jaExiste)
                    continue;

                string grupo = (modulo.GrupoCoordenacao ?? string.Empty).Trim();
                string modelo = (modulo.Modelo ?? string.Empty).Trim();
                string fonte = (modulo.Fonte ?? string.Empty).Trim();
                // The composed item copies the module's ratings and takes its pole count from the
                // panel. With Modelo "X" and connection "3+0", Modelo becomes "X CONJ-3+0", and a
                // blank group becomes "DPS-MONOPOLAR-3+0".
                expandido.Add(new BelravelDispositivoCatalogoItem
                {
                    Categoria = "DPS",
                    Fabricante = modulo.Fabricante ?? string.Empty,
                    Linha = modulo.Linha ?? string.Empty,
                    Modelo = (string.IsNullOrWhiteSpace(modelo) ? (modulo.Linha ?? "DPS") : modelo) + " CONJ-" + ligacaoRequerida,
                    Polos = painel.PolosDpsNecessarios,
                    CorrenteA = modulo.CorrenteA,
                    Curva = modulo.Curva ?? string.Empty,
                    IcnKa = modulo.IcnKa,
                    TensaoV = modulo.TensaoV,
                    TipoClasse = modulo.TipoClasse ?? string.Empty,
                    SensibilidadeMa = modulo.SensibilidadeMa,
                    UcV = modulo.UcV,
                    InKa = modulo.InKa,
                    ImaxKa = modulo.ImaxKa,
                    UpV = modulo.UpV,
                    ProtecaoRetaguardaMaxA = modulo.ProtecaoRetaguardaMaxA,
                    TipoProtecaoRetaguarda = modulo.TipoProtecaoRetaguarda ?? string.Empty,
                    EsquemaLigacao = ligacaoRequerida,
                    GrupoCoordenacao = (grupo.Length > 0 ? grupo : "DPS-MONOPOLAR") + "-" + ligacaoRequerida,
                    EsquemasAterramento = modulo.EsquemasAterramento ?? string.Empty,
                    Fonte = (fonte.Length > 0 ? fonte + "; " : string.Empty)
                        + "composição automática BELRAVEL: " + painel.PolosDpsNecessarios.ToString(CultureInfo.InvariantCulture)
                        + " módulos monopolares idênticos em " + ligacaoRequerida,
                    OrigemDados = modulo.OrigemDados ?? string.Empty
                });
            }
            return expandido;
        }

        /// <summary>
        /// Criteria are tested in a fixed order, and each one is checked over the whole list, so
        /// different items may satisfy different criteria. The message for the first criterion that
        /// no item meets is returned. The panel argument must not be null.
        /// </summary>
        private static string DiagnosticarDpsSemModelo(IEnumerable<BelravelDispositivoCatalogoItem> candidatos, BelravelDpsPainelItem p)
        {
            var lista = (candidatos ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>()).ToList();
            if (lista.Count == 0) return "Catálogo sem DPS cadastrado";
            if (!lista.Any(x => TipoDpsConfiguradoAtendeRequisito(x.TipoClasse, p.TipoDpsRequerido))) return "Sem DPS do tipo requerido";
            // A zero or negative catalog value counts as unknown and never satisfies the
            // requirement. The 0.001 margin absorbs rounding.
            if (!lista.Any(x => x.UcV > 0 && x.UcV + 0.001 >= p.UcV)) return "Uc do catálogo inferior ao requerido";
            if (!lista.Any(x => x.InKa > 0 && x.InKa + 0.001 >= p.InKa && x.ImaxKa > 0 && x.ImaxKa + 0.001 >= p.ImaxKa)) return "In/Imax do catálogo insuficientes";
            // Only applies when a maximum Up is set. Devices with no Up value fail this test.
            if (p.UpMaximoRequeridoV > 0 && !lista.Any(x => x.UpV > 0 && x.UpV <= p.UpMaximoRequeridoV + 0.001)) return "Up do catálogo acima do máximo requerido ou não informado";
            if (p.PolosDpsNecessarios > 0 && !lista.Any(x => x.Polos >= p.PolosDpsNecessarios)) return "Quantidade de polos insuficiente";
            if (!string.IsNullOrWhiteSpace(p.EsquemaLigacaoDps) && !lista.Any(x => TextoCompativelOpcional(x.EsquemaLigacao, p.EsquemaLigacaoDps)))
                return "Catálogo sem conjunto no esquema " + p.EsquemaLigacaoDps + " requerido para o sistema";
            if (!lista.Any(x => EsquemaAterramentoDpsCompativel(x.EsquemasAterramento, p.EsquemaAterramentoProjeto))) return "DPS incompatível com o esquema de aterramento";
            // Reached when every criterion is met by some item but no single item meets them all.
            return "Catálogo sem combinação integralmente compatível";
        }
        /// <summary>
        /// Returns false with a status message when the main IDR sits where PE and N are still
        /// combined, or when that cannot be decided. The status is left empty whenever the method
        /// returns true.
        /// </summary>
        private static bool IdrPrincipalPermitidoNoPonto(BelravelDpsPainelItem painel, IEnumerable<BelravelAterramentoItem> aterramentosAtuais, out string status)
        {
            status = string.Empty;
            if (painel == null) return true;
            List<BelravelAterramentoItem> lista = (aterramentosAtuais ?? Enumerable.Empty<BelravelAterramentoItem>()).Where(x => x != null).ToList();
            // Without earthing data, or without an earthing point for this panel, the position is
            // not restricted.
            if (lista.Count == 0) return true;
            BelravelAterramentoItem ponto = BelravelAterramentoService.ObterParaPainel(lista, painel.Painel);
            if (ponto == null) return true;

            string esquema = NormalizarCatalogo(ponto.Esquema);
            if (esquema == "TNC")
            {
                status = "NÃO CONFORME — IDR principal no trecho TN-C/PEN; separe o PEN em N + PE imediatamente a montante do IDR";
                return false;
            }
            // Schemes other than TNC and TNCS impose no position rule.
            if (esquema != "TNCS") return true;

            string painelAvaliado = NormalizarCatalogo(painel.Painel);
            string origem = NormalizarCatalogo(ponto.PainelOrigem);
            string destino = NormalizarCatalogo(ponto.PainelDestino);
            string separacao = NormalizarCatalogo(ponto.PontoSeparacaoPen);
            if (string.IsNullOrWhiteSpace(separacao))
            {
                status = "PENDENTE — defina o ponto de separação PEN para validar a posição do IDR principal";
                return false;
            }
            // The separation point must be the origin or the destination panel of this feeder,
            // otherwise the position cannot be checked.
            bool separacaoPertenceAoPonto = (!string.IsNullOrWhiteSpace(origem) && separacao == origem)
                || (!string.IsNullOrWhiteSpace(destino) && separacao == destino);
            if (!separacaoPertenceAoPonto)
            {
                status = "PENDENTE — o ponto de separação PEN informado não pertence ao alimentador deste painel";
                return false;
            }
            // The destination panel sits downstream of a separation at either end, so its IDR is
            // accepted.
            if (!string.IsNullOrWhiteSpace(destino) && painelAvaliado == destino)
                return true;
            if (!string.IsNullOrWhiteSpace(origem) && painelAvaliado == origem)
            {
                // The origin panel is only accepted when the separation happens at the origin
                // itself.
                if (separacao == origem)
                    return true;
                status = "NÃO CONFORME — IDR principal está a montante da separação PEN (trecho TN-C); separe N e PE antes do IDR";
                return false;
            }
            // A panel that is neither the origin nor the destination of the point is accepted.
            return true;
        }

        /// <summary>
        /// Writes the protection current, the IDR pole count, the applied voltage and the required
        /// class onto the panel, which must not be null.
        /// </summary>
        private static void DeterminarRequisitosIdrPainel(BelravelDpsPainelItem painel, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            List<CircuitoDimensionamentoItem> circuitos = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
            CircuitoDimensionamentoItem referencia = ObterReferenciaEletricaPainel(painel, circuitos);
            // Uses the larger of the adopted and suggested breaker of the reference circuit.
            // Without a reference it keeps the panel's own main IDR current.
            painel.CorrenteProtecaoAssociadaA = referencia != null
                ? Math.Max(referencia.DisjuntorAdotadoA, referencia.DisjuntorSugeridoA)
                : painel.CorrenteIdrPrincipalA;
            painel.PolosIdrNecessarios = DeterminarPolosIdrNecessarios(painel, referencia, circuitos);
            // A negative reference voltage is clamped to 0. With no reference circuit the voltage
            // is 0.
            painel.TensaoIdrAplicadaV = referencia != null ? Math.Max(0, referencia.TensaoV) : 0;

            string classeConfigurada = NormalizarCatalogo(painel.ClasseIdrPrincipal);
            if (classeConfigurada.Contains("SELETIVO") || classeConfigurada == "S")
            {
                painel.TipoClasseIdrRequerida = "Tipo A seletivo S";
            }
            else if (classeConfigurada.Contains("INSTANTANEO"))
            {
                painel.TipoClasseIdrRequerida = "Tipo A instantâneo";
            }
            else
            {
                // With no explicit class, sensitivity decides: 100 mA or more gives selective S,
                // and for example 30 mA gives instantaneous.
                painel.TipoClasseIdrRequerida = painel.SensibilidadeIdrPrincipalMa >= 100d
                    ? "Tipo A seletivo S"
                    : "Tipo A instantâneo";
            }
        }
        private static bool EhIdrVigiAjustavel(BelravelDispositivoCatalogoItem item)
        {
            if (item == null)
                return false;
            // Line, type and model are joined before normalizing, so the marker can be found in
            // any of the three fields.
            string texto = NormalizarCatalogo((item.Linha ?? string.Empty) + " " + (item.TipoClasse ?? string.Empty) + " " + (item.Modelo ?? string.Empty));
            return texto.Contains("MICROLOGICVIGI") || texto.Contains("VIGIPACT");
        }

        private static bool SensibilidadeVigiSuportada(BelravelDispositivoCatalogoItem item, double sensibilidadeMa)
        {
            if (!EhIdrVigiAjustavel(item) || sensibilidadeMa <= 0)
                return false;
            // The requested sensitivity must equal one of these settings within 0.01 mA.
            // Non-adjustable items and values of zero or less are rejected.
            return new[] { 30.0, 100.0, 300.0, 500.0, 1000.0, 3000.0, 5000.0 }
                .Any(v => Math.Abs(v - sensibilidadeMa) <= 0.01);
        }

        private static string CodigoTipoIdr(string texto)
        {
            string n = NormalizarCatalogo(texto);
            if (n.Contains("TIPOB")) return "B";
            if (n.Contains("TIPOF")) return "F";
            // TIPOAC must be tested before TIPOA, because TIPOAC contains TIPOA and would
            // otherwise be read as A.
            if (n.Contains("TIPOAC")) return "AC";
            if (n.Contains("TIPOA")) return "A";
            return string.Empty;
        }

        /// <summary>
        /// An empty requirement accepts any item, while an empty catalog class fails any
        /// requirement.
        /// </summary>
        private static bool TipoClasseIdrCompativel(string catalogo, string requerido)
        {
            string c = NormalizarCatalogo(catalogo);
            string r = NormalizarCatalogo(requerido);
            if (string.IsNullOrWhiteSpace(r))
                return true;
            if (string.IsNullOrWhiteSpace(c))
                return false;

            bool requeridoSeletivo = r.Contains("SELETIVO") || r == "S";
            bool catalogoSeletivo = c.Contains("SELETIVO") || c == "S";
            bool requeridoInstantaneo = r.Contains("INSTANTANEO");
            if (requeridoSeletivo && !catalogoSeletivo) return false;
            // A selective requirement needs a selective device, and an instantaneous requirement
            // rejects selective devices.
            if (requeridoInstantaneo && catalogoSeletivo) return false;

            string codReq = CodigoTipoIdr(r);
            string codCat = CodigoTipoIdr(c);
            // When the requirement names no letter type, only the selectivity checks above apply.
            if (string.IsNullOrWhiteSpace(codReq)) return true;
            if (string.IsNullOrWhiteSpace(codCat)) return false;

            // Coverage runs B, then F, then A, then AC: a device meets its own type and every type
            // after it. For example, "Tipo A instantâneo" is met by an A, F or B device, but not
            // by AC.
            if (codReq == "B") return codCat == "B";
            if (codReq == "F") return codCat == "F" || codCat == "B";
            if (codReq == "A") return codCat == "A" || codCat == "F" || codCat == "B";
            if (codReq == "AC") return codCat == "AC" || codCat == "A" || codCat == "F" || codCat == "B";
            return false;
        }

        /// <summary>
        /// Picks the feeder that supplies this panel, matched by destination, load description or
        /// name. When several match, the one with the largest breaker wins, using the adopted
        /// rating if it is above 0.0001 and the suggested one otherwise.
        /// </summary>
        private static CircuitoDimensionamentoItem ObterAlimentadorEntradaPainel(BelravelDpsPainelItem painel, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null)
                return null;
            string nome = NormalizarCatalogo(painel.Painel);
            return (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda)
                .Where(x => NormalizarCatalogo(x.PainelDestino) == nome || NormalizarCatalogo(x.DescricaoCargaQdc) == nome || NormalizarCatalogo(x.Nome) == nome)
                .OrderByDescending(x => x.DisjuntorAdotadoA > 0.0001 ? x.DisjuntorAdotadoA : x.DisjuntorSugeridoA)
                .FirstOrDefault();
        }

        /// <summary>
        /// Picks the largest feeder leaving this panel, that is, feeders whose source panel is this
        /// one.
        /// </summary>
        private static CircuitoDimensionamentoItem ObterAlimentadorSaidaPainel(BelravelDpsPainelItem painel, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null)
                return null;
            string nome = NormalizarCatalogo(painel.Painel);
            return (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda)
                .Where(x => NormalizarCatalogo(x.Painel) == nome)
                .OrderByDescending(x => x.DisjuntorAdotadoA > 0.0001 ? x.DisjuntorAdotadoA : x.DisjuntorSugeridoA)
                .FirstOrDefault();
        }

        /// <summary>
        /// Prefers a feeder whose load description or name is this panel, with most poles first and
        /// then the larger breaker. Destination is not used here.
        /// </summary>
        private static CircuitoDimensionamentoItem ObterReferenciaEletricaPainel(BelravelDpsPainelItem painel, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null)
                return null;
            List<CircuitoDimensionamentoItem> circuitos = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
            string nome = NormalizarCatalogo(painel.Painel);
            CircuitoDimensionamentoItem entrada = circuitos
                .Where(x => x.EhAlimentadorDemanda)
                .Where(x => NormalizarCatalogo(x.DescricaoCargaQdc) == nome || NormalizarCatalogo(x.Nome) == nome)
                .OrderByDescending(x => x.Polos)
                .ThenByDescending(x => Math.Max(x.DisjuntorAdotadoA, x.DisjuntorSugeridoA))
                .FirstOrDefault();
            if (entrada != null) return entrada;

            // Fallback: any circuit inside the panel, again with most poles first, then feeders
            // before final circuits, then the larger breaker.
            return circuitos
                .Where(x => NormalizarCatalogo(x.Painel) == nome)
                .OrderByDescending(x => x.Polos)
                .ThenByDescending(x => x.EhAlimentadorDemanda)
                .ThenByDescending(x => Math.Max(x.DisjuntorAdotadoA, x.DisjuntorSugeridoA))
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns a phase count clamped to 1..3. It takes the larger of the reference's poles and
        /// the poles of every circuit in or feeding the panel.
        /// </summary>
        private static int DeterminarNumeroFasesPainel(BelravelDpsPainelItem painel, CircuitoDimensionamentoItem referencia, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            List<CircuitoDimensionamentoItem> circuitos = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
            string nome = painel != null ? NormalizarCatalogo(painel.Painel) : string.Empty;
            // Without a reference this is 0, so it does not raise the maximum.
            int polosReferencia = referencia != null ? Math.Max(1, referencia.Polos) : 0;
            int polosTopologia = circuitos
                .Where(x => NormalizarCatalogo(x.Painel) == nome
                    || (x.EhAlimentadorDemanda && (NormalizarCatalogo(x.DescricaoCargaQdc) == nome || NormalizarCatalogo(x.Nome) == nome)))
                .Select(x => Math.Max(1, x.Polos))
                .DefaultIfEmpty(0)
                .Max();
            int polos = Math.Max(polosReferencia, polosTopologia);

            bool painelPossuiCircuitosMultipolares = circuitos.Any(x =>
                NormalizarCatalogo(x.Painel) == nome
                && x.Polos >= 2);

            // Example: no reference and no matching circuits gives polos 0, which becomes 1 at the
            // return. A 4-pole reference gives 3.
            if (polos <= 1 && painelPossuiCircuitosMultipolares)
                polos = 2;

            return Math.Max(1, Math.Min(3, polos));
        }

        /// <summary>
        /// Decides whether the panel's DPS protects the neutral, based on the earthing scheme at
        /// its point, then the feeder's neutral, then single-pole circuits.
        /// </summary>
        private static bool DeterminarUsoNeutroDps(BelravelDpsPainelItem painel, BelravelAterramentoItem aterramento, CircuitoDimensionamentoItem alimentadorTopologia, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null)
                return false;
            string esquema = NormalizarCatalogo(aterramento != null ? aterramento.Esquema : string.Empty);
            // In TT and TN-S, a missing feeder is treated as having a neutral.
            if (esquema == "TT" || esquema == "TNS")
                return alimentadorTopologia == null || alimentadorTopologia.TemNeutroDimensionado;
            if (esquema == "TNC")
                return false;
            if (esquema == "TNCS")
            {
                string painelAvaliado = NormalizarCatalogo(painel.Painel);
                string origem = NormalizarCatalogo(aterramento != null ? aterramento.PainelOrigem : string.Empty);
                string destino = NormalizarCatalogo(aterramento != null ? aterramento.PainelDestino : string.Empty);
                string separacaoInformada = NormalizarCatalogo(aterramento != null ? aterramento.PontoSeparacaoPen : string.Empty);

                // Regra física do TN-C-S: N e PE juntos apenas no trecho TN-C;
                // a partir do ponto de separação, o ponto correspondente usa N e PE.
                if (!string.IsNullOrWhiteSpace(separacaoInformada))
                {
                    bool aFrenteDaSeparacao = !string.IsNullOrWhiteSpace(origem) && separacaoInformada == origem;
                    bool emSeparacao = !string.IsNullOrWhiteSpace(destino) && separacaoInformada == destino;
                    if (aFrenteDaSeparacao || emSeparacao)
                    {
                        // Past a valid separation point the destination always has separate N and
                        // PE. The origin only counts when the separation happens at the origin.
                        if (painelAvaliado == destino) return true;
                        if (painelAvaliado == origem) return aFrenteDaSeparacao;
                    }
                }
                // If the separation rule does not decide, a TN-C-S feeder's own neutral flag is
                // final.
                if (alimentadorTopologia != null)
                    return alimentadorTopologia.TemNeutroDimensionado;
            }
            if (alimentadorTopologia != null && alimentadorTopologia.TemNeutroDimensionado)
                return true;
            // Reached for other or unknown schemes without a feeder neutral, and for TN-C-S
            // without a feeder.
            return PainelUsaNeutro(painel, dimensionamento);
        }

        private static bool PainelUsaNeutro(BelravelDpsPainelItem painel, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null)
                return false;
            List<CircuitoDimensionamentoItem> circuitos = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
            string nome = NormalizarCatalogo(painel.Painel);
            // A panel whose normalized name contains MED, QGBT, GERAL or ENTRADA counts
            // single-pole final circuits from every panel. Other panels only count their own.
            bool painelRaiz = nome.Contains("MED") || nome.Contains("QGBT") || nome.Contains("GERAL") || nome.Contains("ENTRADA");
            return circuitos.Any(x => !x.EhAlimentadorDemanda
                && x.Polos == 1
                && (painelRaiz || NormalizarCatalogo(x.Painel) == nome));
        }

        /// <summary>
        /// Adds one neutral pole to the phase count. For example, 3 phases with neutral gives 4,
        /// and 1 phase without neutral gives 1.
        /// </summary>
        private static int DeterminarPolosIdrNecessarios(BelravelDpsPainelItem painel, CircuitoDimensionamentoItem referencia, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            int fases = DeterminarNumeroFasesPainel(painel, referencia, dimensionamento);
            bool usaNeutro = PainelUsaNeutro(painel, dimensionamento);
            if (fases <= 1) return usaNeutro ? 2 : 1;
            if (fases == 2) return usaNeutro ? 3 : 2;
            return usaNeutro ? 4 : 3;
        }
    }
}
