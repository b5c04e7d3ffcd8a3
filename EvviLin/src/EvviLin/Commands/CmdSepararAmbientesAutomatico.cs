/*
 * Rebuilds, on the level of the active floor plan, the rooms of every loaded linked model as MEP
 * spaces, each with its space separation lines, the room's name and number, and a space tag.
 * Execute checks the license and the view, then reads the linked rooms with no transaction open.
 * It creates everything inside one transaction through SepararAmbientes and ends with a count
 * dialog. Each room travels as an AmbienteVinculado whose outer boundary and placement point are
 * already in host coordinates and moved to the plan level's elevation. SepararAmbientes keeps two
 * lists for the whole run, known spaces and drawn curves, so rooms processed later neither repeat
 * a space nor redraw a wall they share with an earlier room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    /// <summary>
    /// Lê os ambientes (rooms) dos modelos arquitetônicos vinculados, no nível da planta ativa, e
    /// cria no projeto elétrico os separadores de espaço, os espaços MEP com o nome e o número de
    /// cada ambiente e os identificadores dos espaços.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdSepararAmbientesAutomatico : IExternalCommand
    {
        private const string TITULO = "BELRAVEL Electric Tools - Separar Ambientes";

        // Diferença máxima entre a elevação do nível do vínculo e a do nível da planta (0,10 m).
        private const double TOLERANCIA_NIVEL_FEET = 0.1 / 0.3048;

        /// <summary>
        /// One linked room, already in host coordinates: Contorno holds only the outer boundary
        /// loop, and Ponto sits at the host level's elevation.
        /// </summary>
        private class AmbienteVinculado
        {
            public string Nome { get; set; }
            public string Numero { get; set; }
            public XYZ Ponto { get; set; }
            public List<Curve> Contorno { get; set; } = new List<Curve>();
        }

        /// <summary>
        /// Counters shown in the final dialog. SemIdentificador counts spaces that were created but
        /// whose tag creation returned null.
        /// </summary>
        private class ResultadoSeparacao
        {
            public int Espacos { get; set; }
            public int Linhas { get; set; }
            public int Identificadores { get; set; }
            public int JaExistentes { get; set; }
            public int SemIdentificador { get; set; }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Without a license or trial the command stops before touching the model.
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc != null ? uidoc.Document : null;

                if (doc == null)
                    return Result.Cancelled;

                // Only plan views have a generating level, so 3D views, sections and schedules are
                // rejected here with a message.
                ViewPlan vista = doc.ActiveView as ViewPlan;
                Level nivel = vista != null ? vista.GenLevel : null;

                if (vista == null || nivel == null)
                {
                    TaskDialog.Show(TITULO, "Abra uma planta do nível em que os espaços devem ser criados e tente novamente.");
                    return Result.Cancelled;
                }

                // Collection only reads the linked documents, so it runs before the transaction
                // opens.
                List<AmbienteVinculado> ambientes = ColetarAmbientesVinculados(doc, nivel);

                if (ambientes.Count == 0)
                {
                    TaskDialog.Show(TITULO, "Nenhum ambiente com área foi encontrado nos modelos vinculados no nível " + nivel.Name + ".\n\nVerifique se o vínculo arquitetônico está carregado e se os ambientes estão posicionados.");
                    return Result.Cancelled;
                }

                ResultadoSeparacao r;

                // Every creation happens in this single transaction; an exception inside leaves it
                // uncommitted, and disposing it rolls back the lines and spaces already made.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Separar Ambientes"))
                {
                    tx.Start();
                    r = SepararAmbientes(doc, vista, nivel, ambientes);
                    tx.Commit();
                }

                string texto =
                    "Ambientes lidos do vínculo: " + ambientes.Count +
                    "\nEspaços criados: " + r.Espacos +
                    "\nSeparadores de espaço criados: " + r.Linhas +
                    "\nIdentificadores criados: " + r.Identificadores +
                    "\nAmbientes que já tinham espaço: " + r.JaExistentes;

                if (r.SemIdentificador > 0)
                    texto += "\n\nNenhum tipo de identificador de espaço está carregado no projeto: " + r.SemIdentificador + " espaço(s) ficaram sem identificador.";

                TaskDialog.Show(TITULO, texto);
                // Succeeded only when at least one space was made; a run where every room already
                // had a space reports Cancelled even though it showed counts.
                return r.Espacos > 0 ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The exception text goes back to the host through message, together with
                // Result.Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Ambientes com área de todos os vínculos carregados cujo nível coincide com o nível dado,
        /// já nas coordenadas do projeto e na elevação desse nível.
        /// </summary>
        private static List<AmbienteVinculado> ColetarAmbientesVinculados(Document doc, Level nivel)
        {
            // The result may be empty; Execute treats an empty list as "no rooms found" and stops.
            List<AmbienteVinculado> resultado = new List<AmbienteVinculado>();

            if (doc == null || nivel == null)
                return resultado;

            // The link instances are materialized into a list before the link documents are opened
            // and queried.
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList())
            {
                // A failure anywhere in a link drops the rest of that link's rooms but the loop
                // moves on to the next link.
                try
                {
                    // A link whose model is not loaded has no document and is skipped.
                    Document linkDoc = link.GetLinkDocument();

                    if (linkDoc == null)
                        continue;

                    // The total transform carries link coordinates into host coordinates; identity
                    // is only a fallback.
                    Transform trf = link.GetTotalTransform() ?? Transform.Identity;

                    foreach (Room room in new FilteredElementCollector(linkDoc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .OfType<Room>())
                    {
                        // Any exception while reading one room drops just that room.
                        try
                        {
                            // Unplaced, unenclosed or redundant rooms report zero area and are
                            // ignored.
                            if (room.Area <= 0.0)
                                continue;

                            Level nivelRoom = linkDoc.GetElement(room.LevelId) as Level;

                            // The link level's elevation is moved through the link transform
                            // before comparing, so a link raised by 3 m puts its ground level at
                            // about 9.84 ft in the host, which matches a host level at 3.00 m
                            // within the 0.328 ft tolerance.
                            if (nivelRoom == null || Math.Abs(trf.OfPoint(new XYZ(0, 0, nivelRoom.Elevation)).Z - nivel.Elevation) > TOLERANCIA_NIVEL_FEET)
                                continue;

                            AmbienteVinculado ambiente = new AmbienteVinculado
                            {
                                Nome = LerTexto(room, BuiltInParameter.ROOM_NAME),
                                Numero = LerTexto(room, BuiltInParameter.ROOM_NUMBER)
                            };

                            // Default boundary options; lacos[0] is taken below as the outer loop
                            // and any inner loops (holes) are ignored.
                            IList<IList<BoundarySegment>> lacos = room.GetBoundarySegments(new SpatialElementBoundaryOptions());

                            if (lacos == null || lacos.Count == 0)
                                continue;

                            // Só o contorno externo separa o ambiente dos vizinhos.
                            foreach (BoundarySegment seg in lacos[0])
                            {
                                Curve c = seg != null ? seg.GetCurve() : null;

                                if (c == null)
                                    continue;

                                Curve noProjeto = c.CreateTransformed(trf);
                                // Each curve is shifted by its own start point's height, e.g. a
                                // link level at 10.0 ft and a host level at 10.2 ft give dz = 0.2,
                                // so the separators lie on the sketch plane created at the host
                                // level.
                                double dz = nivel.Elevation - noProjeto.GetEndPoint(0).Z;
                                ambiente.Contorno.Add(noProjeto.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, dz))));
                            }

                            LocationPoint lp = room.Location as LocationPoint;
                            // A room without a location point falls back to the average of its
                            // boundary start points.
                            XYZ p = lp != null ? trf.OfPoint(lp.Point) : CentroDoContorno(ambiente.Contorno);

                            // Fewer than three curves cannot enclose an area, so such a room is
                            // not worth a space.
                            if (p == null || ambiente.Contorno.Count < 3)
                                continue;

                            // Z is forced to the host level whichever source gave the point.
                            ambiente.Ponto = new XYZ(p.X, p.Y, nivel.Elevation);
                            resultado.Add(ambiente);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            return resultado;
        }

        /// <summary>
        /// Cria os separadores, o espaço e o identificador de cada ambiente que ainda não tem
        /// espaço no projeto. Precisa de uma transação aberta.
        /// </summary>
        private static ResultadoSeparacao SepararAmbientes(Document doc, ViewPlan vista, Level nivel, List<AmbienteVinculado> ambientes)
        {
            // Needs an open transaction on doc; the counters start at zero and are filled per
            // room.
            ResultadoSeparacao r = new ResultadoSeparacao();

            // Only positively sized spaces on this level count as existing, so an unplaced or
            // unenclosed space does not block a new one.
            List<Space> existentes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType()
                .OfType<Space>()
                .Where(s => s.LevelId == nivel.Id && s.Area > 0.0)
                .ToList();

            // The sketch plane lies at the level's elevation, the same height the boundary curves
            // were moved to during collection.
            SketchPlane plano = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, nivel.Elevation)));
            // Curves drawn so far across all rooms; it grows as rooms are processed, so the order
            // of ambientes decides which room owns a shared edge.
            List<Curve> desenhadas = new List<Curve>();

            foreach (AmbienteVinculado ambiente in ambientes)
            {
                // Um ponto pouco acima do piso fica dentro da altura do espaço.
                XYZ teste = new XYZ(ambiente.Ponto.X, ambiente.Ponto.Y, nivel.Elevation + 1.0);

                // A room whose point already lies inside a space is counted and left alone, which
                // makes reruns add only the missing spaces.
                if (existentes.Any(s => s.IsPointInSpace(teste)))
                {
                    r.JaExistentes++;
                    continue;
                }

                CurveArray curvas = new CurveArray();

                // A parede entre dois ambientes já recebeu o separador do primeiro.
                foreach (Curve c in ambiente.Contorno.Where(c => !desenhadas.Any(d => MesmaLinha(d, c))))
                {
                    curvas.Append(c);
                    desenhadas.Add(c);
                }

                // When every edge was already drawn by neighbours, no separator is created but the
                // space is still placed.
                ModelCurveArray linhas = curvas.IsEmpty ? null : doc.Create.NewSpaceBoundaryLines(plano, curvas, vista);
                r.Linhas += linhas != null ? linhas.Size : 0;

                UV uv = new UV(ambiente.Ponto.X, ambiente.Ponto.Y);
                // The space is placed at the room point and takes its bounds from the separators
                // and the host's bounding elements around it.
                Space space = doc.Create.NewSpace(nivel, uv);

                if (space == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(ambiente.Nome))
                    space.Name = ambiente.Nome;

                Parameter numero = space.get_Parameter(BuiltInParameter.ROOM_NUMBER);

                if (numero != null && !numero.IsReadOnly && !string.IsNullOrWhiteSpace(ambiente.Numero))
                    numero.Set(ambiente.Numero);

                // The new space joins the existing list, so a later room whose point falls inside
                // it is counted as already existing instead of producing a second space.
                existentes.Add(space);
                r.Espacos++;

                // A null tag result is counted as a missing tag; the dialog then reports that no
                // space tag type is loaded.
                if (doc.Create.NewSpaceTag(space, uv, vista) != null)
                    r.Identificadores++;
                else
                    r.SemIdentificador++;
            }

            return r;
        }

        /// <summary>
        /// Returns the trimmed text of a built-in parameter, or "" when the parameter is missing,
        /// has no value or reading it throws.
        /// </summary>
        private static string LerTexto(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                return p != null ? (p.AsString() ?? string.Empty).Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Curves count as the same when their endpoints coincide within 0.001 ft in either
        /// direction and their midpoints also coincide; the midpoint check keeps an arc apart from
        /// a straight line with the same ends.
        /// </summary>
        private static bool MesmaLinha(Curve a, Curve b)
        {
            const double tol = 0.001;
            XYZ a0 = a.GetEndPoint(0), a1 = a.GetEndPoint(1), b0 = b.GetEndPoint(0), b1 = b.GetEndPoint(1);
            bool pontas = (a0.DistanceTo(b0) < tol && a1.DistanceTo(b1) < tol) || (a0.DistanceTo(b1) < tol && a1.DistanceTo(b0) < tol);
            return pontas && a.Evaluate(0.5, true).DistanceTo(b.Evaluate(0.5, true)) < tol;
        }

        /// <summary>
        /// Plain average of the start points rather than an area centroid: a 10 by 10 square with
        /// corners at (0,0) and (10,10) gives (5,5). Null only for an empty list.
        /// </summary>
        private static XYZ CentroDoContorno(List<Curve> contorno)
        {
            if (contorno == null || contorno.Count == 0)
                return null;

            List<XYZ> pontos = contorno.Select(c => c.GetEndPoint(0)).ToList();
            return new XYZ(pontos.Average(p => p.X), pontos.Average(p => p.Y), pontos.Average(p => p.Z));
        }
    }
}
