/*
 * Builds a per-view proximity cache and uses it to decide whether a conduit gets an automatic
 * leader annotation. PrepararCacheProximidadeAnotacao scans the elements visible in a view once
 * and stores shared fields: the visible elements, the family instances, the device-category
 * elements, the eligible non-annotation families, and two center maps keyed by element id. Every
 * Obter* accessor calls it first, so callers always read data for the view they pass. The conduit
 * checks compare plan (XY) distances from conduit points to those cached centers. The remaining
 * helpers rotate annotations and tags to the view's right direction, test whether a conduit
 * carries conductors, and build the header row of a diagnostic table.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;


using System.Linq;

using System.Reflection;


using System.Windows;

using Autodesk.Revit.Attributes;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Electrical;

using Autodesk.Revit.DB.Plumbing;

using Autodesk.Revit.UI;

using Newtonsoft.Json;

using EvviLin;






namespace EvviLin.Commands

{
    public partial class CmdFiacao : IExternalCommand

    {

        /// <summary>
        /// Fills all seven cache fields in one pass over the view. Later calls for the same view id
        /// return at once, so repeated proximity queries share a single collector scan.
        /// </summary>
        private void PrepararCacheProximidadeAnotacao(Document doc, View view)
        {
            try
            {
                if (doc == null || view == null) return;
                long viewId = BelravelIdInt(view.Id);
                // The cache is reused only when the stored view id matches and all six collections
                // exist. Switching to another view, or any null field, forces a full rebuild.
                if (_belravelViewIdCacheProximidade == viewId && _belravelElementosVisiveisCacheProximidade != null && _belravelFamiliasVisiveisCacheProximidade != null && _belravelDispositivosVisiveisCacheProximidade != null && _belravelFamiliasElegiveisCacheProximidade != null && _belravelCentroNormalCacheProximidade != null && _belravelCentroSeguroCacheProximidade != null)
                    return;

                Stopwatch swCache = Stopwatch.StartNew();
                // Collects every non-type element visible in the view and drops null entries. The
                // later lists and maps are all subsets of this list.
                _belravelElementosVisiveisCacheProximidade = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements().Where(x => x != null).ToList();
                _belravelFamiliasVisiveisCacheProximidade = new List<FamilyInstance>();
                _belravelDispositivosVisiveisCacheProximidade = new List<Element>();
                _belravelFamiliasElegiveisCacheProximidade = new List<FamilyInstance>();
                _belravelCentroNormalCacheProximidade = new Dictionary<long, XYZ>();
                _belravelCentroSeguroCacheProximidade = new Dictionary<long, XYZ>();

                // The device categories go into a list first so duplicates are skipped, then into
                // a set so the per-element Contains check is a hash lookup.
                HashSet<int> idsCategoriasDispositivos = new HashSet<int>();
                List<int> idsBrutos = new List<int>();
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_ElectricalFixtures);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_ElectricalEquipment);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_LightingFixtures);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_LightingDevices);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_TelephoneDevices);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_DataDevices);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_FireAlarmDevices);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_CommunicationDevices);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_NurseCallDevices);
                AddBuiltInCategoryIdSafe(idsBrutos, BuiltInCategory.OST_SecurityDevices);
                foreach (int i in idsBrutos) idsCategoriasDispositivos.Add(i);

                // A failure on one element is swallowed by the inner catch. That element is left
                // out, and the rest of the scan continues.
                foreach (Element e in _belravelElementosVisiveisCacheProximidade)
                {
                    try
                    {
                        if (e == null || e.Category == null) continue;
                        long id = BelravelIdInt(e.Id);
                        // Elements whose id converts to zero or less are skipped, so no map key is
                        // ever zero or negative.
                        if (id <= 0) continue;
                        int catId = BelravelIdInt(e.Category.Id);
                        bool categoriaDispositivo = idsCategoriasDispositivos.Contains(catId);
                        FamilyInstance fi = e as FamilyInstance;
                        bool ehFamiliaVisivelNaoAnotacao = false;
                        if (fi != null)
                        {
                            // Every family instance is recorded here, including annotation
                            // families. The eligible list below is the filtered subset.
                            _belravelFamiliasVisiveisCacheProximidade.Add(fi);
                            bool ehAnotacao = false;
                            // Annotation status is decided from the symbol's family name. If the
                            // symbol is missing or the call throws, the instance is treated as a
                            // non-annotation.
                            try { ehAnotacao = fi.Symbol != null && BelravelEhFamiliaAnotacaoFiacao(SafeString(fi.Symbol.FamilyName)); }
                            catch { ehAnotacao = false; }
                            // An instance is eligible only when it is not an annotation family and
                            // its category is not conduit, conduit fitting or generic annotation.
                            ehFamiliaVisivelNaoAnotacao = !ehAnotacao && catId != (int)BuiltInCategory.OST_ConduitFitting && catId != (int)BuiltInCategory.OST_Conduit && catId != (int)BuiltInCategory.OST_GenericAnnotation;
                            if (ehFamiliaVisivelNaoAnotacao) _belravelFamiliasElegiveisCacheProximidade.Add(fi);
                        }

                        // Elements that are neither device-category nor eligible get no center, so
                        // both center lookups return null for them.
                        if (!categoriaDispositivo && !ehFamiliaVisivelNaoAnotacao) continue;
                        XYZ centroNormal = null;
                        // The normal center comes from GetElementCenter. When that throws or
                        // returns null, the element has no entry in the normal map.
                        try { centroNormal = GetElementCenter(e); } catch { centroNormal = null; }
                        if (centroNormal != null) _belravelCentroNormalCacheProximidade[id] = centroNormal;
                        if (categoriaDispositivo)
                        {
                            _belravelDispositivosVisiveisCacheProximidade.Add(e);
                            // The safe center starts as the normal center. When that is missing,
                            // it falls back to the midpoint of the view bounding box, then of the
                            // model bounding box; for example, Min (0,0,0) and Max (2,4,6) give
                            // (1,2,3).
                            XYZ centroSeguro = centroNormal;
                            if (centroSeguro == null)
                            {
                                BoundingBoxXYZ bb = null;
                                try { bb = e.get_BoundingBox(view); } catch { bb = null; }
                                if (bb == null)
                                {
                                    try { bb = e.get_BoundingBox(null); } catch { bb = null; }
                                }
                                if (bb != null && bb.Min != null && bb.Max != null)
                                    centroSeguro = new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, (bb.Min.Z + bb.Max.Z) / 2.0);
                            }
                            // Only device-category elements receive a safe center. Eligible
                            // families that are not devices appear in the normal map only.
                            if (centroSeguro != null) _belravelCentroSeguroCacheProximidade[id] = centroSeguro;
                        }
                    }
                    catch { }
                }
                // The view id is stored only after the scan completes. This is what marks the
                // cache as valid for this view.
                _belravelViewIdCacheProximidade = viewId;
                swCache.Stop();
                // Records the elapsed time together with the number of visible elements scanned.
                BelravelV272SomarTempo("24A - Vista: preparar cache de proximidade", swCache.ElapsedMilliseconds, _belravelElementosVisiveisCacheProximidade.Count);
            }
            catch
            {
                // On failure every collection is reset to empty and the id to -1. Since no real
                // view id equals -1, the next call for any view rebuilds the cache.
                _belravelViewIdCacheProximidade = -1;
                _belravelElementosVisiveisCacheProximidade = new List<Element>();
                _belravelFamiliasVisiveisCacheProximidade = new List<FamilyInstance>();
                _belravelDispositivosVisiveisCacheProximidade = new List<Element>();
                _belravelFamiliasElegiveisCacheProximidade = new List<FamilyInstance>();
                _belravelCentroNormalCacheProximidade = new Dictionary<long, XYZ>();
                _belravelCentroSeguroCacheProximidade = new Dictionary<long, XYZ>();
            }
        }

        /// <summary>
        /// All four list accessors follow the same pattern: ensure the cache for this view, then
        /// return the field or an empty list if it is still null.
        /// </summary>
        private List<Element> ObterElementosVisiveisCacheProximidade(Document doc, View view)
        {
            PrepararCacheProximidadeAnotacao(doc, view);
            return _belravelElementosVisiveisCacheProximidade ?? (new List<Element>());
        }

        private List<FamilyInstance> ObterFamiliasVisiveisCacheProximidade(Document doc, View view)
        {
            PrepararCacheProximidadeAnotacao(doc, view);
            return _belravelFamiliasVisiveisCacheProximidade ?? (new List<FamilyInstance>());
        }

        private List<Element> ObterDispositivosVisiveisCacheProximidade(Document doc, View view)
        {
            PrepararCacheProximidadeAnotacao(doc, view);
            return _belravelDispositivosVisiveisCacheProximidade ?? (new List<Element>());
        }

        private List<FamilyInstance> ObterFamiliasElegiveisCacheProximidade(Document doc, View view)
        {
            PrepararCacheProximidadeAnotacao(doc, view);
            return _belravelFamiliasElegiveisCacheProximidade ?? (new List<FamilyInstance>());
        }

        /// <summary>
        /// Returns null for elements outside the cached set, for elements whose center could not be
        /// computed, and when e is null.
        /// </summary>
        private XYZ ObterCentroNormalCacheProximidade(Document doc, View view, Element e)
        {
            if (e == null) return null;
            PrepararCacheProximidadeAnotacao(doc, view);
            long id = BelravelIdInt(e.Id);
            XYZ p;
            if (_belravelCentroNormalCacheProximidade != null && _belravelCentroNormalCacheProximidade.TryGetValue(id, out p)) return p;
            return null;
        }

        /// <summary>
        /// Only device-category elements can have a safe center, so this returns null for eligible
        /// families outside those categories.
        /// </summary>
        private XYZ ObterCentroSeguroCacheProximidade(Document doc, View view, Element e)
        {
            if (e == null) return null;
            PrepararCacheProximidadeAnotacao(doc, view);
            long id = BelravelIdInt(e.Id);
            XYZ p;
            if (_belravelCentroSeguroCacheProximidade != null && _belravelCentroSeguroCacheProximidade.TryGetValue(id, out p)) return p;
            return null;
        }

        /// <summary>
        /// Checks run in this order: a conduit curve or fitting returns false, a very short run
        /// returns false, and then the device-proximity checks apply. A length of 0 means the
        /// length is unknown and skips both length thresholds. Any exception lets the annotation
        /// through by returning true.
        /// </summary>
        private bool EletrodutoPermiteAnotacaoAutomatica(Element conduit, View view, bool usarLeaderAutomatico)
        {
            try
            {
                // The length is read before the fitting check. Both thresholds below compare
                // against this millimetre value.
                double compriMm = ObterComprimentoEletrodutoMm(conduit);
                if (EletrodutoEhCurvaOuConexaoDeEletroduto(conduit)) return false;

                // Trecho curtíssimo usa etiqueta simples. Nada de leader automático.
                if (compriMm > 0 && compriMm <= AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM) return false;

                // Eletroduto que encosta no topo/na região de dispositivo não recebe leader auto.
                bool sobreDispositivo = EletrodutoAutomaticoEstaSobreDispositivoEletrico(conduit, view);

                // Ponta curta perto de luminária/dispositivo também não recebe leader auto.
                // Isso cobre o caso em que o centro do conduit fica acima de um fixture
                // mesmo quando a ponta do eletroduto está tecnicamente perto dele.
                if (!sobreDispositivo && compriMm > 0 && compriMm <= AUTO_COMPRIMENTO_MAXIMO_BLOQUEIO_DISPOSITIVO_MM)
                {
                    if (EletrodutoCurtoTemPontaProximaDeFamiliaVisivel(conduit, view))
                        sobreDispositivo = true;
                }

                // Exceção: se cada ponta do eletroduto fica perto de um dispositivo distinto,
                // o trecho liga dispositivo a dispositivo e o leader automático volta.
                if (sobreDispositivo && EletrodutoLigaDoisDispositivosDistintosEmPlanta(conduit, view))
                    return true;

                // Reached only when the conduit is blocked by a device and does not connect two
                // distinct devices.
                if (sobreDispositivo) return false;

                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Finds the nearest cached device to each endpoint within the AUTO_COM_LEADER_DIREITA_MM
        /// radius. Returns true only when both ends find a device and the two ids differ; both ends
        /// at the same device gives false.
        /// </summary>
        private bool EletrodutoLigaDoisDispositivosDistintosEmPlanta(Element conduit, View view)
        {
            try
            {
                if (conduit == null || view == null) return false;
                LocationCurve lc = conduit.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return false;

                XYZ p0 = lc.Curve.GetEndPoint(0);
                XYZ p1 = lc.Curve.GetEndPoint(1);
                if (p0 == null || p1 == null) return false;

                Document doc = conduit.Document;
                if (doc == null) return false;

                double raioDispositivoFt = MmToFeet(AUTO_COM_LEADER_DIREITA_MM);
                // The conduit's own id is passed so it can never be matched as its own nearest
                // device.
                Element d0 = EncontrarDispositivoMaisProximoEmPlanta(doc, view, p0, raioDispositivoFt, conduit.Id);
                Element d1 = EncontrarDispositivoMaisProximoEmPlanta(doc, view, p1, raioDispositivoFt, conduit.Id);

                if (d0 == null || d1 == null) return false;
                return BelravelIdInt(d0.Id) != BelravelIdInt(d1.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Chooses the device whose normal center is closest to the point in plan, ignoring Z. On
        /// equal distances the first device found wins. Devices that have only a safe center are
        /// skipped.
        /// </summary>
        private Element EncontrarDispositivoMaisProximoEmPlanta(Document doc, View view, XYZ ponto, double raioFt, ElementId ignorarId)
        {
            try
            {
                if (doc == null || view == null || ponto == null) return null;
                Element melhor = null;
                double melhorDist = double.MaxValue;
                // With no id to ignore, -1 is used. The ignorar > 0 test below then disables the
                // exclusion.
                long ignorar = ignorarId != null ? BelravelIdInt(ignorarId) : -1;

                foreach (Element e in ObterDispositivosVisiveisCacheProximidade(doc, view))
                {
                    try
                    {
                        if (e == null) continue;
                        long id = BelravelIdInt(e.Id);
                        if (ignorar > 0 && id == ignorar) continue;
                        XYZ p = ObterCentroNormalCacheProximidade(doc, view, e);
                        if (p == null) continue;

                        double dx = p.X - ponto.X;
                        double dy = p.Y - ponto.Y;
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        // A device counts only within the radius. For example, with a radius of 1
                        // ft, centers at 0.8 ft and 0.5 ft make the 0.5 ft device the result.
                        if (d <= raioFt && d < melhorDist)
                        {
                            melhorDist = d;
                            melhor = e;
                        }
                    }
                    catch { }
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares the conduit's center point with the safe center of each visible device. Returns
        /// true at the first device within AUTO_DISTANCIA_MINIMA_DISPOSITIVO_MM in plan.
        /// </summary>
        private bool EletrodutoAutomaticoEstaSobreDispositivoEletrico(Element conduit, View view)
        {
            try
            {
                if (conduit == null || view == null) return false;
                Document doc = conduit.Document;
                if (doc == null) return false;

                XYZ p = GetElementCenter(conduit);
                if (p == null) return false;

                double minDistFt = MmToFeet(AUTO_DISTANCIA_MINIMA_DISPOSITIVO_MM);
                long cid = BelravelIdInt(conduit.Id);

                // This loop uses safe centers, so devices whose normal center failed can still
                // block the leader through their bounding-box midpoint.
                foreach (Element e in ObterDispositivosVisiveisCacheProximidade(doc, view))
                {
                    try
                    {
                        if (e == null) continue;
                        if (BelravelIdInt(e.Id) == cid) continue;
                        XYZ c = ObterCentroSeguroCacheProximidade(doc, view, e);
                        if (c == null) continue;
                        if (Distancia2D(p, c) <= minDistFt) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Tests both conduit endpoints against the normal centers of eligible families. It uses
        /// the same millimetre radius as the over-device check, but covers non-device families too.
        /// </summary>
        private bool EletrodutoCurtoTemPontaProximaDeFamiliaVisivel(Element conduit, View view)
        {
            try
            {
                if (conduit == null || view == null) return false;
                Document doc = conduit.Document;
                if (doc == null) return false;

                LocationCurve lc = conduit.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return false;

                XYZ p0 = lc.Curve.GetEndPoint(0);
                XYZ p1 = lc.Curve.GetEndPoint(1);
                if (p0 == null || p1 == null) return false;

                double raioFt = MmToFeet(AUTO_DISTANCIA_MINIMA_DISPOSITIVO_MM);
                long cid = BelravelIdInt(conduit.Id);

                foreach (FamilyInstance fi in ObterFamiliasElegiveisCacheProximidade(doc, view))
                {
                    try
                    {
                        if (fi == null) continue;
                        if (BelravelIdInt(fi.Id) == cid) continue;

                        // filtro rápido para pegar só dispositivos visíveis e próximos,
                        // normalmente luminárias/equipamentos em cima do conduit na vista.
                        XYZ c = ObterCentroNormalCacheProximidade(doc, view, fi);
                        if (c == null) continue;

                        // Either endpoint being close is enough, so a run that only starts next to
                        // a fixture is still blocked.
                        if (Distancia2D(p0, c) <= raioFt || Distancia2D(p1, c) <= raioFt)
                            return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the plan distance and ignores Z; for example, points (0,0) and (3,4) give 5. A
        /// null argument yields double.MaxValue, which fails every radius comparison.
        /// </summary>
        private double Distancia2D(XYZ a, XYZ b)
        {
            try
            {
                if (a == null || b == null) return double.MaxValue;
                double dx = a.X - b.X;
                double dy = a.Y - b.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Stores the enum's integer value and skips ids that are already in the list.
        /// </summary>
        private static void AddBuiltInCategoryIdSafe(List<int> ids, BuiltInCategory bic)
        {
            try
            {
                int id = (int)bic;
                if (!ids.Contains(id)) ids.Add(id);
            }
            catch { }
        }



        /// <summary>
        /// Min and Max are ordered per axis before the box is grown by the distance on each side.
        /// For example, a box from 0 to 2 with a distance of 0.5 accepts X from -0.5 to 2.5; Z is
        /// not checked.
        /// </summary>
        private bool PontoDentroOuProximoDaCaixa2D(XYZ ponto, BoundingBoxXYZ bb, double distanciaFt)
        {
            try
            {
                if (ponto == null || bb == null || bb.Min == null || bb.Max == null) return false;
                double minX = Math.Min(bb.Min.X, bb.Max.X) - distanciaFt;
                double maxX = Math.Max(bb.Min.X, bb.Max.X) + distanciaFt;
                double minY = Math.Min(bb.Min.Y, bb.Max.Y) - distanciaFt;
                double maxY = Math.Max(bb.Min.Y, bb.Max.Y) + distanciaFt;
                return ponto.X >= minX && ponto.X <= maxX && ponto.Y >= minY && ponto.Y <= maxY;
            }
            catch { return false; }
        }

        /// <summary>
        /// Converts the curve length from feet to millimetres, so 10 ft gives 3048 mm. It falls
        /// back to the length parameter, and returns 0 when neither source is available.
        /// </summary>
        private double ObterComprimentoEletrodutoMm(Element conduit)
        {
            try
            {
                if (conduit == null) return 0;
                LocationCurve lc = conduit.Location as LocationCurve;
                if (lc != null && lc.Curve != null) return lc.Curve.Length * 304.8;

                Parameter p = null;
                try { p = conduit.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH); } catch { p = null; }
                if (p != null && p.HasValue) return p.AsDouble() * 304.8;
            }
            catch { }
            return 0;
        }


        // Rotaciona a anotação em torno do eixo da vista até alinhá-la com a direção direita da vista.
        private void ForcarAnotacaoHorizontalNaVista(Document doc, FamilyInstance fi, View view)
        {
            try
            {
                if (doc == null || fi == null || view == null) return;
                LocationPoint lp = fi.Location as LocationPoint;
                if (lp == null || lp.Point == null) return;

                // The target angle is the heading of the view's right direction in the XY plane,
                // measured from +X.
                XYZ direita = GetViewRightDirection2D(view);
                double anguloVista = Math.Atan2(direita.Y, direita.X);
                double rotacaoAtual = 0;
                try { rotacaoAtual = lp.Rotation; } catch { rotacaoAtual = 0; }

                // The difference is wrapped into the range from -π to π so the rotation takes the
                // short way. For example, a target of 0 with a current rotation of 3π/2 gives
                // -3π/2, which becomes +π/2.
                double delta = anguloVista - rotacaoAtual;
                while (delta > Math.PI) delta -= 2.0 * Math.PI;
                while (delta < -Math.PI) delta += 2.0 * Math.PI;
                // Differences under 0.0001 rad are treated as already aligned, so no rotation is
                // applied.
                if (Math.Abs(delta) < 0.0001) return;

                XYZ eixo = null;
                // Rotation happens about the view direction through the insertion point. If the
                // direction is missing or near zero length, +Z is used instead.
                try { eixo = view.ViewDirection; } catch { eixo = XYZ.BasisZ; }
                if (eixo == null || eixo.GetLength() < 0.0001) eixo = XYZ.BasisZ;

                Line linhaEixo = Line.CreateBound(lp.Point, lp.Point + eixo.Normalize());
                ElementTransformUtils.RotateElement(doc, fi.Id, linhaEixo, delta);
            }
            catch { }
        }

        /// <summary>
        /// Uses three independent attempts, each with its own catch: set horizontal orientation,
        /// set a writable RotationAngle property to 0 through reflection when the runtime type has
        /// one, then rotate about the location point. Failure in one step does not stop the others.
        /// </summary>
        private void ForcarTagHorizontalNaVista(Document doc, IndependentTag tag, View view)
        {
            try
            {
                if (doc == null || tag == null || view == null) return;

                try { tag.TagOrientation = TagOrientation.Horizontal; } catch { }

                try
                {
                    PropertyInfo propRotacao = tag.GetType().GetProperty("RotationAngle");
                    if (propRotacao != null && propRotacao.CanWrite)
                        propRotacao.SetValue(tag, 0.0, null);
                }
                catch { }

                try
                {
                    LocationPoint lp = tag.Location as LocationPoint;
                    // A tag without a point location ends the method here, after the orientation
                    // and reflection steps have already been tried.
                    if (lp == null || lp.Point == null) return;

                    XYZ direita = GetViewRightDirection2D(view);
                    double anguloVista = Math.Atan2(direita.Y, direita.X);
                    double rotacaoAtual = 0;
                    try { rotacaoAtual = lp.Rotation; } catch { rotacaoAtual = 0; }

                    double delta = anguloVista - rotacaoAtual;
                    while (delta > Math.PI) delta -= 2.0 * Math.PI;
                    while (delta < -Math.PI) delta += 2.0 * Math.PI;
                    if (Math.Abs(delta) < 0.0001) return;

                    XYZ eixo = null;
                    try { eixo = view.ViewDirection; } catch { eixo = XYZ.BasisZ; }
                    if (eixo == null || eixo.GetLength() < 0.0001) eixo = XYZ.BasisZ;

                    Line linhaEixo = Line.CreateBound(lp.Point, lp.Point + eixo.Normalize());
                    ElementTransformUtils.RotateElement(doc, tag.Id, linhaEixo, delta);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Tries the graph first. This applies only when the element has at least two nodes in the
        /// graph and the strict segment analysis yields labels. Otherwise it falls back to the
        /// mixed-route conductor summaries for the element.
        /// </summary>
        private bool EletrodutoPossuiCondutoresFiacao(GraphBuildResult graph, Element start)
        {
            try
            {
                if (start == null) return false;

                if (graph != null)
                {
                    long id = BelravelIdInt(start.Id);
                    // Elements with fewer than two graph nodes skip the strict analysis and go
                    // directly to the fallback.
                    if (graph.ElementNodes.ContainsKey(id) && graph.ElementNodes[id] != null && graph.ElementNodes[id].Count >= 2)
                    {
                        SegmentAnalysisResult analysis = AnalyzeSelectedSegmentStrict(graph, start);
                        if (analysis != null && analysis.FinalLabels != null && analysis.FinalLabels.Count > 0)
                            return true;
                    }
                }

                List<ConductorSummary> s = BelravelV341MontarSummariesRotaMista(start.Document, start);
                return s != null && s.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a list whose only row is the 27-column header. Callers append data rows after it
        /// in the same column order.
        /// </summary>
        private List<string[]> CriarDiagnosticoGravacaoFiacao()
        {
            List<string[]> lin = new List<string[]>();
            lin.Add(new string[] { "Etapa", "Origem", "EletrodutoId", "Categoria", "Nome", "Circuitos", "ResumoCondutores", "Gravou", "RecebeuAnotacao", "NodesDoElemento", "ResumoGrafo", "QDCsDosSummaries", "IDsQDCsDosSummaries", "Chaves_QDC_Circuito", "QtdQDCsNoTrecho", "CircuitoRepetidoEntreQDCs", "PaineisNosMesmosNodes", "TerminaisNosMesmosNodes", "VizinhosDiretos", "CaixasPassagemVizinhas", "QtdCaixasPassagemVizinhas", "ConectoresTotal", "ConectoresConectados", "StorageConfirmado", "StorageCaracteres", "ParametrosCondutoresComValor", "Observacao" });
            return lin;
        }
    }
}
