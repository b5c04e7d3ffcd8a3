/*
 * Planning helpers for placing electrical devices in a Revit space. They size an initial socket
 * count, list family types by category, and turn each planned item into single units. Other steps
 * collect clicked points, create family instances, and set each instance's height and facing.
 * Collected points are written into the `PontosManuais` lists of the config's own items; the
 * expansion methods then pair one point with each unit, and
 * `RegistrarAncorasFixasDeInterruptoresAutomaticos` turns switch points into fixed-priority
 * anchors that `AlinharPontoDispositivoComProximos` snaps nearby devices to. Most methods swallow
 * exceptions and return a neutral value (false, null, 1, an empty list or the input unchanged).
 * Methods that create or change elements must run inside an open transaction, which none of them
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        // =========================
        // Regras iniciais automáticas por tipo de ambiente
        // =========================

        // Calcula uma quantidade inicial coerente por ambiente e perímetro.
        private static int CalcularTomadasMinimasIndicativas(string tipoAmbiente, double areaM2, double perimetroM)
        {
            // Checks run in order: any name containing "banheiro" returns 1 before any perimeter
            // rule, and a name matching both the kitchen and corridor rules uses the kitchen rule.
            // The perimeter is in metres.
            try
            {
                string tipo = Normalizar(tipoAmbiente);

                // Banheiro: 1 por padrão.
                if (tipo.Contains("banheiro"))
                    return 1;

                // Cozinha e área de serviço: 1 ponto aproximadamente a cada 3,5 m.
                if (tipo.Contains("cozinha") || tipo.Contains("area de servico"))
                    return Math.Max(2, (int)Math.Ceiling(perimetroM / 3.5));

                // Corredores/hall/circulação: 1 ponto até 5 m, depois 1 a cada 5 m.
                if (tipo.Contains("circulacao") || tipo.Contains("circulação") || tipo.Contains("corredor") || tipo.Contains("hall"))
                    return perimetroM <= 5.0 ? 1 : Math.Max(1, (int)Math.Ceiling(perimetroM / 5.0));

                // Demais espaços: 1 ponto aproximadamente a cada 5 m de perímetro.
                if (perimetroM <= 0)
                    return 1;

                // Example: 13 m gives 2.6, rounded up to 3; 4 m gives 0.8, rounded up to 1.
                return Math.Max(1, (int)Math.Ceiling(perimetroM / 5.0));
            }
            catch
            {
                // Any exception falls back to the minimum of one point.
                return 1;
            }
        }

        // =========================
        // Busca tipos de família
        // =========================

        private static List<TipoFamiliaItem> ColetarTipos(Document doc, BuiltInCategory bic)
        {
            var result = new List<TipoFamiliaItem>();
            try
            {
                // Keeps each `FamilySymbol` whose category id equals the requested built-in
                // category and that is not an internal type. Results sort by family name, then
                // type name; a symbol without a family sorts under an empty name, so it comes
                // first.
                var symbols = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(s => s != null && s.Category != null)
                    .Where(s => s.Category.Id.Value == (long)bic)
                    .Where(s => !TipoFamiliaInternaNaoListavel(s))
                    .OrderBy(s => s.Family != null ? s.Family.Name : string.Empty)
                    .ThenBy(s => s.Name)
                    .ToList();

                // Each symbol is wrapped in `TipoFamiliaItem`, keeping the sort order.
                foreach (var symbol in symbols)
                    result.Add(new TipoFamiliaItem(symbol));
            }
            catch { }

            // On an exception the list is returned as built so far. That is normally empty,
            // because the query is fully materialized before the loop.
            return result;
        }

        // Filtra familias/tipos internos ou aninhados.
        // Tipos auxiliares como "X.MODULO..." nao devem ser escolhidos na lista de tipos.
        private static bool TipoFamiliaInternaNaoListavel(FamilySymbol symbol)
        {
            try
            {
                // A null symbol counts as internal, so `ColetarTipos` never lists it.
                if (symbol == null)
                    return true;

                string familyName = symbol.Family != null ? symbol.Family.Name ?? string.Empty : string.Empty;
                string symbolName = symbol.Name ?? string.Empty;
                // Family and type names are joined with a space before matching, so a marker
                // spread over both names can still match one of the phrases below.
                string n = Normalizar(familyName + " " + symbolName);

                if (n.Contains("nao listavel") || n.Contains("naolistavel") ||
                    n.Contains("x.modulo") || n.Contains("x modulo") ||
                    n.Contains("modulo de tomada nao listavel") ||
                    n.Contains("modulo de tomada com interruptor") ||
                    n.Contains("modulo de interruptor") ||
                    n.Contains("modulo interno"))
                    return true;
            }
            catch { }

            // A type whose names match no marker stays listable, as does one whose names throw
            // while being read.
            return false;
        }

        // =========================
        // Expande itens
        // =========================

        private static List<ItemPlanejamento> ExpandirItens(List<ItemPlanejamento> itens)
        {
            var result = new List<ItemPlanejamento>();
            try
            {
                // Each planned item becomes `Quantidade` single-unit items with the same category,
                // type and height.
                if (itens == null)
                    return result;

                foreach (var item in itens)
                {
                    // Null items, items without a type, and items with zero or negative quantity
                    // produce no units.
                    if (item == null || item.Tipo == null || item.Quantidade <= 0)
                        continue;

                    for (int i = 0; i < item.Quantidade; i++)
                    {
                        XYZ manual = null;
                        // The i-th unit takes the i-th manual point. Example: `Quantidade` 3 with
                        // 2 points gives units carrying point 1, point 2 and null; points beyond
                        // `Quantidade` are ignored.
                        if (item.PontosManuais != null && i < item.PontosManuais.Count)
                            manual = item.PontosManuais[i];

                        result.Add(new ItemPlanejamento
                        {
                            Categoria = item.Categoria,
                            Tipo = item.Tipo,
                            Quantidade = 1,
                            AlturaMm = item.AlturaMm,
                            PontoManual = manual
                        });
                    }
                }
            }
            catch { }

            // An exception returns the units built so far.
            return result;
        }

        private static List<ItemPlanejamento> ExpandirItensComPontos(List<ItemPlanejamento> itens)
        {
            var result = new List<ItemPlanejamento>();

            try
            {
                // Gives the same one-unit-per-quantity expansion and manual-point pairing as
                // `ExpandirItens`. `RegistrarAncorasFixasDeInterruptoresAutomaticos` calls this
                // one in the manual modes.
                if (itens == null)
                    return result;

                foreach (var item in itens)
                {
                    if (item == null || item.Tipo == null || item.Quantidade <= 0)
                        continue;

                    for (int i = 0; i < item.Quantidade; i++)
                    {
                        XYZ manual = null;
                        if (item.PontosManuais != null && i < item.PontosManuais.Count)
                            manual = item.PontosManuais[i];

                        result.Add(new ItemPlanejamento
                        {
                            Categoria = item.Categoria,
                            Tipo = item.Tipo,
                            Quantidade = 1,
                            AlturaMm = item.AlturaMm,
                            PontoManual = manual
                        });
                    }
                }
            }
            catch { }

            return result;
        }

        // =========================
        // Coleta pontos manuais
        // =========================

        private static bool ColetarPontosManuaisNaPlanta(UIDocument uidoc, Level level, PlanejarAmbienteConfig cfg, string nomeEspaco = "")
        {
            try
            {
                // Clicked points are stored in the `PontosManuais` lists of the config's own
                // items, so later steps see them through the same objects. The method returns
                // false on missing inputs, on a null pick, or on any exception.
                if (uidoc == null || level == null || cfg == null)
                    return false;

                string prefixo = string.IsNullOrWhiteSpace(nomeEspaco)
                    ? string.Empty
                    : "Espaço: " + nomeEspaco.Trim() + "\n\n";

                // Prompts follow this order: sockets, then switches, then luminaires, each list in
                // its own order. Categories that are switched off are not asked for.
                var allItens = new List<ItemPlanejamento>();
                if (cfg.CriarTomadas && cfg.Tomadas != null)
                    allItens.AddRange(cfg.Tomadas);
                if (cfg.CriarInterruptores && cfg.Interruptores != null)
                    allItens.AddRange(cfg.Interruptores);
                if (cfg.CriarLuminarias && cfg.Luminarias != null)
                    allItens.AddRange(cfg.Luminarias);

                foreach (var item in allItens)
                {
                    if (item == null || item.Tipo == null || item.Quantidade <= 0)
                        continue;

                    // Luminárias centralizadas não recebem pontos manuais.
                    // O modo manual na planta coleta apenas os pontos de tomadas e interruptores.
                    string cat = Normalizar(item.Categoria);
                    // When centralization is on, luminaire point lists are only emptied, so points
                    // from an earlier run cannot reach the expansion.
                    if (cfg.CentralizarLuminariasNoManual && (cat.Contains("luminaria") || cat.Contains("luminária")))
                    {
                        if (item.PontosManuais == null)
                            item.PontosManuais = new List<XYZ>();

                        item.PontosManuais.Clear();
                        continue;
                    }

                    if (item.PontosManuais == null)
                        item.PontosManuais = new List<XYZ>();

                    // Clearing before collecting makes a rerun replace the earlier points instead
                    // of appending to them.
                    item.PontosManuais.Clear();

                    // Example: Categoria "Tomada" with `AlturaMm` 300.6 gives "Tomada 301 mm". The
                    // invariant culture keeps the label the same in any user locale.
                    string itemNome = item.Categoria + " " + item.AlturaMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
                    BelravelTechDialog.ShowMessage(
                        "BELRAVEL Electric Tools - Manual na planta",
                        "Agora clique na planta",
                        prefixo + "Item: " + itemNome + "\nQuantidade: " + item.Quantidade.ToString() + "\n\nTipo/Família:\n" + item.Tipo?.ToString() + "\n\nClique os pontos na ordem desejada.\nDepois do último ponto, o próximo item será solicitado automaticamente.");

                    for (int i = 0; i < item.Quantidade; i++)
                    {
                        string prompt = "BELRAVEL Electric Tools" +
                          (!string.IsNullOrWhiteSpace(nomeEspaco) ? " | Espaço: " + nomeEspaco.Trim() : string.Empty) +
                          " | Clique " + item.Quantidade.ToString() + " ponto(s) para " + itemNome +
                          " | Ponto " + (i + 1).ToString() + " de " + item.Quantidade.ToString();

                        // In the Revit API, pressing Esc during `PickPoint` throws. The outer
                        // catch then returns false, leaving earlier items filled and the current
                        // item partly filled.
                        XYZ p = uidoc.Selection.PickPoint(prompt);
                        if (p == null)
                            return false;

                        // Only the plan X and Y of the click are kept; Z is forced to the level
                        // elevation, so every point lies on the level plane.
                        item.PontosManuais.Add(new XYZ(p.X, p.Y, level.Elevation));
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        // =========================
        // Coleta pontos manuais de interruptores no modo automático
        // =========================

        private static bool ColetarPontosManuaisInterruptoresAutomatico(UIDocument uidoc, Level level, PlanejarAmbienteConfig cfg, string nomeEspaco = "")
        {
            try
            {
                // Even in automatic mode, the user is asked to click positions for switches and
                // for sockets that `ItemEhTomadaComInterruptor` recognizes. The positions go into
                // each item's `PontosManuais`.
                if (uidoc == null || level == null || cfg == null)
                    return false;

                var itens = new List<ItemPlanejamento>();

                if (cfg.CriarInterruptores && cfg.Interruptores != null)
                    itens.AddRange(cfg.Interruptores);

                if (cfg.CriarTomadas && cfg.Tomadas != null)
                {
                    foreach (var tomada in cfg.Tomadas)
                    {
                        // Combined socket-switch items are included because
                        // `RegistrarAncorasFixasDeInterruptoresAutomaticos` registers them as
                        // anchors using the same test.
                        if (ItemEhTomadaComInterruptor(tomada))
                            itens.Add(tomada);
                    }
                }

                itens = itens
                    .Where(x => x != null && x.Tipo != null && x.Quantidade > 0)
                    .ToList();

                // With nothing to collect, the method reports success without showing any message.
                if (itens.Count == 0)
                    return true;

                // The name shown comes from `cfg.NomeEspaco`, falling back to "espaço atual" when
                // blank.
                string nomeMostrado = string.IsNullOrWhiteSpace(cfg.NomeEspaco) ? "espaço atual" : cfg.NomeEspaco.Trim();

                BelravelTechDialog.ShowMessage(
                    "BELRAVEL Electric Tools - Planejar Ambiente",
                    "Selecione a posição do(s) Interruptor(es)",
                    "Espaço: " + nomeMostrado);

                foreach (var item in itens)
                {
                    if (item.PontosManuais == null)
                        item.PontosManuais = new List<XYZ>();

                    item.PontosManuais.Clear();

                    string itemNome = item.Categoria + " " + item.AlturaMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm";

                    for (int i = 0; i < item.Quantidade; i++)
                    {
                        string prompt = "BELRAVEL Electric Tools | Espaço: " + nomeMostrado +
                            " | Clique a posição do interruptor | Item: " + itemNome + " | Ponto " + (i + 1).ToString() + " de " + item.Quantidade.ToString();

                        XYZ p = uidoc.Selection.PickPoint(prompt);
                        // A null pick stops at once; items handled earlier keep their new points.
                        if (p == null)
                            return false;

                        item.PontosManuais.Add(new XYZ(p.X, p.Y, level.Elevation));
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        // =========================
        // Criação de instâncias
        // =========================

        private static FamilyInstance CriarInstancia(Document doc, FamilySymbol symbol, XYZ ponto, Level level)
        {
            try
            {
                // Returns null when any input is null or both creation attempts fail, so callers
                // must check the result.
                if (doc == null || symbol == null || ponto == null || level == null)
                    return null;

                // Revit does not place an inactive symbol, so it is activated and the document
                // regenerated first.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    doc.Regenerate();
                }

                FamilyInstance fi = null;

                // Cria no plano do nível; a altura é aplicada depois.
                XYZ pPlano = new XYZ(ponto.X, ponto.Y, 0.0);

                // Usa a assinatura com Level, para evitar os elementos em outros pisos/sem referência clara.
                try
                {
                    // The level-based overload is tried first with Z at 0. Its exception is
                    // swallowed so the fallback below can run.
                    fi = doc.Create.NewFamilyInstance(pPlano, symbol, level, StructuralType.NonStructural);
                }
                catch
                {
                    fi = null;
                }

                if (fi != null)
                {
                    // Offsets are zeroed so a later height write in `AplicarAltura` is not added
                    // to a leftover offset.
                    ZerarDeslocamentoDeNivel(fi);
                    return fi;
                }

                // The fallback uses the overload without a level and passes an absolute point at
                // the level elevation.
                XYZ pDoc = new XYZ(ponto.X, ponto.Y, level.Elevation);
                try
                {
                    fi = doc.Create.NewFamilyInstance(pDoc, symbol, StructuralType.NonStructural);
                }
                catch
                {
                    fi = null;
                }

                if (fi != null)
                    ZerarDeslocamentoDeNivel(fi);

                return fi;
            }
            catch
            {
                return null;
            }
        }

        private static void ZerarDeslocamentoDeNivel(FamilyInstance fi)
        {
            try
            {
                if (fi == null)
                    return;

                // Built-in parameters are tried first, then names in Portuguese and English. Only
                // writable double parameters are set, and each sits in its own try, so one failure
                // does not stop the rest.
                BuiltInParameter[] bips =
                {
                    BuiltInParameter.INSTANCE_ELEVATION_PARAM,
                    BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM
                };

                foreach (var bip in bips)
                {
                    try
                    {
                        Parameter p = fi.get_Parameter(bip);
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                            p.Set(0.0);
                    }
                    catch { }
                }

                // Spelling and capitalization variants are listed separately, and every one found
                // is set to 0.
                string[] nomesCom = { "Elevação do nível", "Elevacao do nivel", "Elevação do Nível", "Elevacao do Nível", "Deslocamento do hospedeiro", "Deslocamento do Hospedeiro", "Host Offset", "Offset" };
                foreach (var nome in nomesCom)
                {
                    try
                    {
                        Parameter p = fi.LookupParameter(nome);
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                            p.Set(0.0);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void OrientarFamiliaParaDirecao(FamilyInstance fi, XYZ direcaoDesejada)
        {
            try
            {
                // The instance is turned about a vertical axis through its location point until
                // its facing points along the requested direction in plan.
                if (fi == null || direcaoDesejada == null)
                    return;

                // Z is dropped; a direction shorter than 0.0001 in plan gives nothing to turn
                // toward.
                direcaoDesejada = new XYZ(direcaoDesejada.X, direcaoDesejada.Y, 0);
                if (direcaoDesejada.GetLength() < 0.0001)
                    return;

                direcaoDesejada = NormalizarDirecaoPlana(direcaoDesejada);

                XYZ atual = null;
                // The facing direction is preferred; the hand direction is used when the facing is
                // missing or zero.
                try { atual = fi.FacingOrientation; } catch { atual = null; }

                if (atual == null || atual.GetLength() < 0.0001)
                {
                    try { atual = fi.HandOrientation; } catch { atual = null; }
                }

                if (atual == null || atual.GetLength() < 0.0001)
                    return;

                atual = new XYZ(atual.X, atual.Y, 0);
                if (atual.GetLength() < 0.0001)
                    return;

                atual = NormalizarDirecaoPlana(atual);

                // Example: a facing of (1,0,0) gives angle 0 and a target of (0,1,0) gives π/2, so
                // delta π/2 turns the instance 90° counter-clockwise. Delta is not wrapped, but
                // turning -340° ends at the same heading as +20°.
                double angAtual = Math.Atan2(atual.Y, atual.X);
                double angDesejado = Math.Atan2(direcaoDesejada.Y, direcaoDesejada.X);
                double delta = angDesejado - angAtual;

                // Instances without a `LocationPoint` are left as they are.
                LocationPoint lp = fi.Location as LocationPoint;
                if (lp == null)
                    return;

                Line axis = Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ);
                lp.Rotate(axis, delta);
            }
            catch { }
        }

        // Orienta a família para o centro do ambiente.
        // A direção até o centro é achatada em XY para a família não levantar/rotacionar indevidamente.
        private static void OrientarFamiliaParaDentro(FamilyInstance fi, XYZ ponto, Autodesk.Revit.DB.Mechanical.Space space, Level level)
        {
            try
            {
                // Uses the same rotation as `OrientarFamiliaParaDirecao`, but the target is the
                // direction from the device point toward the space centre from `ObterCentroSpace`.
                if (fi == null || ponto == null || space == null || level == null)
                    return;

                XYZ centro = ObterCentroSpace(space, level, 0.0);
                if (centro == null)
                    return;

                // Example: a device at (2,0) and a centre at (5,4) give (3,4), which normalizes to
                // (0.6,0.8).
                XYZ direcao = new XYZ(centro.X - ponto.X, centro.Y - ponto.Y, 0.0);
                // A device sitting on the centre has no inward direction and is left unrotated.
                if (direcao.GetLength() < 0.0001)
                    return;

                direcao = direcao.Normalize();

                XYZ atual = null;
                try { atual = fi.FacingOrientation; } catch { atual = null; }

                if (atual == null || atual.GetLength() < 0.0001)
                {
                    try { atual = fi.HandOrientation; } catch { atual = null; }
                }

                if (atual == null || atual.GetLength() < 0.0001)
                    return;

                atual = new XYZ(atual.X, atual.Y, 0.0);
                if (atual.GetLength() < 0.0001)
                    return;

                atual = atual.Normalize();

                double angAtual = Math.Atan2(atual.Y, atual.X);
                double angDesejado = Math.Atan2(direcao.Y, direcao.X);
                double delta = angDesejado - angAtual;

                // Differences below 0.001 radian are treated as already aligned.
                if (Math.Abs(delta) < 0.001)
                    return;

                LocationPoint lp = fi.Location as LocationPoint;
                if (lp == null)
                    return;

                Line axis = Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ);
                lp.Rotate(axis, delta);
            }
            catch { }
        }

        private static void AplicarAltura(FamilyInstance fi, double alturaMm)
        {
            try
            {
                // The height goes into the first writable double parameter found: point-elevation
                // names first, then the alternative names, then the built-in elevation.
                if (fi == null)
                    return;

                // Revit stores lengths internally in feet, so millimetres are converted first.
                double ft = MmToFeet(alturaMm);

                // Primeiro zera qualquer deslocamento do hospedeiro que possa "empurrar" a família para outra altura.
                ZerarDeslocamentoDeNivel(fi);

                // Coloca a elevação na propriedade de posição.
                string[] nomes = { "Elevação do Ponto", "Elevacao do Ponto", "Elevação do ponto", "Elevacao do ponto" };

                // The first match wins and returns, so the remaining names are never touched.
                foreach (var nome in nomes)
                {
                    Parameter p = fi.LookupParameter(nome);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    {
                        p.Set(ft);
                        return;
                    }
                }

                // "Offset" is listed here, although `ZerarDeslocamentoDeNivel` just set it to 0.
                // When no earlier name exists, the height ends up in "Offset".
                string[] nomesAlternativos = { "Altura", "Altura de montagem", "Altura do ponto", "Elevation", "Offset", "Deslocamento", "BELRAVEL_Altura", "V8_Altura" };
                foreach (var nome in nomesAlternativos)
                {
                    Parameter p = fi.LookupParameter(nome);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    {
                        p.Set(ft);
                        return;
                    }
                }

                // As a last resort, the built-in elevation is written without a storage-type
                // check. If it is missing or read-only, no height is applied and no error is
                // raised.
                Parameter elev = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (elev != null && !elev.IsReadOnly)
                {
                    elev.Set(ft);
                }
            }
            catch { }
        }

        private static PontoDispositivo AlinharPontoDispositivoComProximos(PontoDispositivo atual, List<PontoDispositivo> existentes)
        {
            try
            {
                // The device snaps to the nearest registered point within tolerance. It takes that
                // point's plan XY and keeps its own Z, height and priority flag.
                if (atual == null || atual.Ponto == null || existentes == null || existentes.Count == 0)
                    return atual;

                // As âncoras do interruptor automático/próximo à porta têm prioridade.
                // Assim a tomada segue a posição sugerida pela porta, sem ser "puxada" pelo dispositivo vizinho.
                if (atual.PrioridadeFixa)
                    return atual;

                // The tolerance is 120 mm when the heights differ by at most 1 mm, and 500 mm
                // otherwise. So a device at another height lines up vertically with a neighbour
                // from farther away.
                const double toleranciaMesmaDirecaoMm = 120.0;
                const double toleranciaAlturaDiferenteMm = 500.0;

                double tolMesma = MmToFeet(toleranciaMesmaDirecaoMm);
                double tolAlturaDif = MmToFeet(toleranciaAlturaDiferenteMm);

                double melhorDistancia = double.MaxValue;
                PontoDispositivo melhor = null;

                foreach (var outro in existentes)
                {
                    if (outro == null || outro.Ponto == null)
                        continue;

                    XYZ a = new XYZ(atual.Ponto.X, atual.Ponto.Y, 0);
                    XYZ b = new XYZ(outro.Ponto.X, outro.Ponto.Y, 0);
                    // Distance is measured in plan only; the points' heights do not enter it.
                    double d = a.DistanceTo(b);

                    // Example: a socket at 300 mm sits 400 mm in plan from a switch at 1100 mm.
                    // The heights differ, so the tolerance is 500 mm and the socket snaps; if both
                    // were at 300 mm, 400 mm exceeds 120 mm and nothing moves.
                    double tol = Math.Abs(atual.AlturaMm - outro.AlturaMm) > 1.0
                        ? tolAlturaDif
                        : tolMesma;

                    if (d < tol)
                    {
                        double score = d;
                        // Subtracting the equivalent of 10000 mm makes any fixed-priority
                        // neighbour within tolerance beat any ordinary one. Among fixed
                        // neighbours, the nearest still wins.
                        if (outro.PrioridadeFixa)
                            score = score - MmToFeet(10000.0);

                        if (score < melhorDistancia)
                        {
                            melhorDistancia = score;
                            melhor = outro;
                        }
                    }
                }

                if (melhor == null || melhor.Ponto == null)
                    return atual;

                // XY vem do dispositivo vizinho/prioritário.
                // Z/altura continua sendo a altura solicitada.
                XYZ novo = new XYZ(melhor.Ponto.X, melhor.Ponto.Y, atual.Ponto.Z);

                // A new object is returned, so the caller's point is not modified.
                // `DirecaoParaDentro` keeps the device's own value and takes the neighbour's only
                // when its own is null.
                return new PontoDispositivo
                {
                    Ponto = novo,
                    DirecaoParaDentro = atual.DirecaoParaDentro ?? melhor.DirecaoParaDentro,
                    AlturaMm = atual.AlturaMm,
                    PrioridadeFixa = atual.PrioridadeFixa
                };
            }
            catch
            {
                return atual;
            }
        }

        private static void RegistrarPontoDispositivoAlinhamento(List<PontoDispositivo> lista, PontoDispositivo pd)
        {
            try
            {
                // A copy is stored, so later changes to `AlturaMm` or `PrioridadeFixa` on `pd` do
                // not alter the registered entry. A null `pd` or point registers nothing.
                if (lista == null || pd == null || pd.Ponto == null)
                    return;

                lista.Add(new PontoDispositivo
                {
                    Ponto = pd.Ponto,
                    DirecaoParaDentro = pd.DirecaoParaDentro,
                    AlturaMm = pd.AlturaMm,
                    PrioridadeFixa = pd.PrioridadeFixa
                });
            }
            catch { }
        }

        private static void RegistrarAncorasFixasDeInterruptoresAutomaticos(
            Autodesk.Revit.DB.Mechanical.Space space,
            Level level,
            PlanejarAmbienteConfig cfg,
            List<PontoDispositivo> pontosDispositivosAlinhamento)
        {
            try
            {
                // Switch positions, and combined socket-switch positions, are registered as
                // fixed-priority anchors. Devices later aligned against this list snap to them.
                if (space == null || level == null || cfg == null || pontosDispositivosAlinhamento == null)
                    return;

                // The mode is compared with exact strings; any other value registers nothing.
                bool auto = cfg.ModoInsercao == "Automático";
                bool manual = cfg.ModoInsercao == "Manual no croqui" || cfg.ModoInsercao == "Manual na planta";

                if (!auto && !manual)
                    return;

                if (cfg.CriarInterruptores && cfg.Interruptores != null && cfg.Interruptores.Count > 0)
                {
                    var itens = manual ? ExpandirItensComPontos(cfg.Interruptores) : ExpandirItens(cfg.Interruptores);
                    // One automatic position is requested for each expanded unit.
                    var autoPts = auto ? CalcularPontosInterruptoresProximosPorta(space, level, itens.Count) : new List<PontoDispositivo>();

                    for (int i = 0; i < itens.Count; i++)
                    {
                        var item = itens[i];

                        PontoDispositivo pd = null;
                        if (item != null && item.PontoManual != null)
                            pd = AjustarPontoManualParaPerimetro(space, level, item.PontoManual);
                        if (pd == null && auto && i < autoPts.Count)
                            pd = autoPts[i];

                        if (pd != null && pd.Ponto != null && item != null)
                        {
                            // The item's height replaces whatever `pd` carried. `PrioridadeFixa`
                            // makes `AlinharPontoDispositivoComProximos` return the point
                            // unchanged and favour it as a target.
                            pd.AlturaMm = item.AlturaMm;
                            pd.PrioridadeFixa = true;
                            RegistrarPontoDispositivoAlinhamento(pontosDispositivosAlinhamento, pd);
                        }
                    }
                }

                if (cfg.CriarTomadas && cfg.Tomadas != null && cfg.Tomadas.Count > 0)
                {
                    var itensTomada = manual ? ExpandirItensComPontos(cfg.Tomadas) : ExpandirItens(cfg.Tomadas);
                    // Only combined socket-switch items become anchors; plain sockets do not.
                    itensTomada = itensTomada.Where(x => ItemEhTomadaComInterruptor(x)).ToList();

                    // This is a separate call with its own count, so its indices start from 0
                    // independently of the switch list.
                    var autoPts = auto ? CalcularPontosInterruptoresProximosPorta(space, level, itensTomada.Count) : new List<PontoDispositivo>();

                    for (int i = 0; i < itensTomada.Count; i++)
                    {
                        var item = itensTomada[i];

                        PontoDispositivo pd = null;
                        if (item != null && item.PontoManual != null)
                            pd = AjustarPontoManualParaPerimetro(space, level, item.PontoManual);
                        if (pd == null && auto && i < autoPts.Count)
                            pd = autoPts[i];

                        if (pd != null && pd.Ponto != null && item != null)
                        {
                            pd.AlturaMm = item.AlturaMm;
                            pd.PrioridadeFixa = true;
                            RegistrarPontoDispositivoAlinhamento(pontosDispositivosAlinhamento, pd);
                        }
                    }
                }
            }
            catch { }
        }


        private static bool ItemEhTomadaComInterruptor(ItemPlanejamento item)
        {
            try
            {
                if (item == null)
                    return false;

                // The test text joins the category with the type's `ToString()` text, so the
                // keywords below can come from either.
                string normalizado = Normalizar((item.Categoria ?? string.Empty) + " " + (item.Tipo != null ? item.Tipo.ToString() : string.Empty));
                // Both conditions must hold: "interruptor" plus one of the socket markers.
                // Example: text with "interruptor" but no socket marker, such as a switch-only
                // item, returns false.
                return normalizado.Contains("interruptor") && (normalizado.Contains("tomada") || normalizado.Contains("2p+t") || normalizado.Contains("tug") || normalizado.Contains("conjunto"));
            }
            catch
            {
                return false;
            }
        }

        private static List<PontoDispositivo> CalcularPontosTomadasNoPerimetro(Autodesk.Revit.DB.Mechanical.Space space, Level level, int quantidade)
        {
            // Socket positions use the general perimeter distribution with the same space, level
            // and count.
            return CalcularPontosDispositivosNoPerimetro(space, level, quantidade);
        }
    }
}
