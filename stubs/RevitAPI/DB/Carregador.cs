// Stands in for Autodesk's Revit API (RevitAPI.dll): reads the stand-in's model file, which takes the place of an .rvt file.
//
// Model file format (JSON). Lengths and coordinates are in metres (Revit keeps feet: the reader converts);
// a parameter value is in Revit's internal units unless the entry names its "unit".
// {
//   "title": "Exemplo", "activeView": 3,
//   "builtInNames": { "RBS_ELEC_APPARENT_LOAD": "Carga aparente" },   (names of built-in parameters in the model's language)
//   "electricalSettings": { "phaseA": "A", "phaseB": "B", "phaseC": "C" },
//   "conduitSizes": { "PVC": [ { "nominal": 20, "inner": 16.4, "outer": 21.1 } ] },   (millimetres)
//   "projectInfo": { "id": 5, "parameters": [ ... ] },
//   "elements": [ { "id": 1, "class": "Level", "name": "Térreo", "elevation": 0 }, ... ],
//   "connections": [ { "a": [40, 0], "b": [21, 1] } ]           (element id, index of its connector)
// }
// Every element: "id" (its ElementId), "class" (Level, ViewPlan, ViewDrafting, ViewFamilyType, Family, FamilySymbol,
// FamilyInstance, ElementType, ConduitType, TextNoteType, DistributionSysType, Conduit, CableTray, Space, Room, ElectricalSystem,
// PanelScheduleView, ParameterFilterElement, Wall, TextNote, Phase, DataStorage, RevitLinkInstance), "name", "category" (a BuiltInCategory
// name such as "OST_ElectricalFixtures"; instances and curves take their type's when absent), "level" (id), "type" (id),
// "point" [x,y,z] or "curve" [[x,y,z],[x,y,z]] (its location), "rotation" (degrees about Z), "host", "superComponent",
// "ownerView" (ids), "bbox" { "min": [..], "max": [..] }, and "parameters": a list of
//   { "name": "Tensão", "builtIn": "RBS_ELEC_PANEL_NAME", "guid": "…", "storage": "Double|Integer|String|ElementId",
//     "spec": "Length|Number|ApparentPower|ElectricalPotential|ElectricalPower|Text|Integer", "unit": "Volts",
//     "value": 220, "readOnly": false }
//   ("builtIn" gives a built-in parameter; "guid" a shared parameter, bound to the element's category; otherwise a
//    project parameter found by its name).
// By class: Level "elevation"; views "level", "scale", "template"; ViewFamilyType "viewFamily" (Drafting, FloorPlan,
// Schedule); Family "category"; FamilySymbol "family", "active", "tagCategories" (list, empty = multi-category tag) and
// "connectors" (as below, relative to the instance); FamilyInstance "connectors": a list of { "domain": "Electrical|
// CableTrayConduit", "origin": [x,y,z], "direction": [x,y,z], "diameter" | "width" + "height" (mm) } (else the
// symbol's); ElementType "familyName"; ConduitType "diameter" (mm, of new conduits); Space and Room "number", "height",
// "boundary" [[x,y],...]; ElectricalSystem "panel", "members" (ids), "slot", "poles", "circuitType" (Circuit, Spare,
// Space); PanelScheduleView "panel", "slots", "template", "columns" [ { "header": "CIRCUITO", "value": "CircuitNumber|
// PhaseLabel|Poles|CircuitType|<parameter name>" } ]; RevitLinkInstance "path" (a model file, beside this one),
// "point"; Wall "curve"; ParameterFilterElement "rules" [ { "parameter": <id or built-in name>, "equals": "text" } ], "or".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class Carregador
    {
        private const double Pe = 0.3048;

        internal static Document Abrir(Autodesk.Revit.ApplicationServices.Application app, string caminho)
        {
            JObject raiz;
            try
            {
                raiz = JObject.Parse(File.ReadAllText(caminho));
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                // Revit opens .rvt and .rfa files, but this stub reads only its JSON model format,
                // so any other content ends in FileLoadException.
                throw new Autodesk.Revit.Exceptions.FileLoadException("This stand-in of Revit opens only its JSON model files: " + caminho, ex);
            }
            var doc = new Document(app, Path.GetFullPath(caminho));
            doc.Carregando = true;
            try
            {
                // The title comes from the model's "title" entry when it has one, whereas Revit
                // derives Document.Title from the file name.
                if (raiz["title"] != null) doc.Title = (string)raiz["title"];
                Ler(doc, raiz, Path.GetDirectoryName(Path.GetFullPath(caminho)));
            }
            finally
            {
                doc.Carregando = false;
            }
            return doc;
        }

        private static XYZ Ponto(JToken t)
        {
            var a = (JArray)t;
            return new XYZ((double)a[0] / Pe, (double)a[1] / Pe, a.Count > 2 ? (double)a[2] / Pe : 0.0);
        }

        private static XYZ Vetor(JToken t)
        {
            var a = (JArray)t;
            return new XYZ((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0.0);
        }

        private static ElementId Id(JToken t) { return t == null ? ElementId.InvalidElementId : new ElementId((long)t); }

        private static BuiltInCategory Categoria(string nome)
        {
            return (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), nome);
        }

        private static void Ler(Document doc, JObject raiz, string pasta)
        {
            JObject nomes = raiz["builtInNames"] as JObject;
            if (nomes != null)
                foreach (var kv in nomes) doc.NomesParametrosInternos[(BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), kv.Key)] = (string)kv.Value;
            JObject cfg = raiz["electricalSettings"] as JObject;
            if (cfg != null)
            {
                doc.ConfiguracaoEletrica.CircuitNamePhaseA = (string)cfg["phaseA"] ?? "A";
                doc.ConfiguracaoEletrica.CircuitNamePhaseB = (string)cfg["phaseB"] ?? "B";
                doc.ConfiguracaoEletrica.CircuitNamePhaseC = (string)cfg["phaseC"] ?? "C";
            }
            JObject tamanhos = raiz["conduitSizes"] as JObject;
            if (tamanhos != null)
                foreach (var kv in tamanhos)
                {
                    var s = new ConduitSizes();
                    foreach (JToken t in kv.Value)
                        s.itens.Add(new ConduitSize((double)t["nominal"] / 304.8, (double)t["inner"] / 304.8, (double)(t["outer"] ?? t["nominal"]) / 304.8));
                    doc.TamanhosEletroduto.Padroes[kv.Key] = s;
                }

            var lidos = new List<KeyValuePair<Element, JObject>>();
            foreach (JObject j in (JArray)raiz["elements"] ?? new JArray())
            {
                Element e = Criar(j, pasta);
                if (j["category"] != null) e.CategoriaInterna = doc.Settings.Categories.get_Item(Categoria((string)j["category"]));
                if (j["name"] != null) e.Name = (string)j["name"];
                if (j["uniqueId"] != null) e.UniqueId = (string)j["uniqueId"];
                e.LevelId = Id(j["level"]);
                e.TipoId = Id(j["type"]);
                e.VistaDonaId = Id(j["ownerView"]);
                if (j["point"] != null) e.Location = new LocationPoint(Ponto(j["point"])) { Rotation = (double)(j["rotation"] ?? 0) * Math.PI / 180.0 };
                if (j["curve"] != null) e.Location = new LocationCurve(Line.CreateBound(Ponto(j["curve"][0]), Ponto(j["curve"][1])));
                if (j["bbox"] != null) e.CaixaDeclarada = new BoundingBoxXYZ(Ponto(j["bbox"]["min"]), Ponto(j["bbox"]["max"]));
                doc.Adicionar(e, (long)j["id"]);
                lidos.Add(new KeyValuePair<Element, JObject>(e, j));
            }

            foreach (var kv in lidos.OrderBy(x => x.Key is ElementType ? 0 : 1)) Completar(doc, kv.Key, kv.Value);
            foreach (var kv in lidos) LerParametros(doc, kv.Key, kv.Value["parameters"] as JArray);
            foreach (var kv in lidos) MedidasDoTipo(doc, kv.Key);
            var info = raiz["projectInfo"] as JObject;
            doc.ProjectInformation = (ProjectInfo)doc.Adicionar(new ProjectInfo { Name = "Project Information" }, info != null && info["id"] != null ? (long)info["id"] : 0);
            if (info != null) LerParametros(doc, doc.ProjectInformation, info["parameters"] as JArray);

            foreach (JObject c in (JArray)raiz["connections"] ?? new JArray())
                ConectorDe(doc, c["a"]).ConnectTo(ConectorDe(doc, c["b"]));

            doc.ActiveView = raiz["activeView"] != null ? doc.GetElement(Id(raiz["activeView"])) as View
                : doc.TodosElementos().OfType<ViewPlan>().FirstOrDefault(v => !v.IsTemplate);
        }

        private static Connector ConectorDe(Document doc, JToken t)
        {
            Element e = doc.GetElement(new ElementId((long)t[0]));
            int i = (int)t[1];
            List<Connector> lista = e is MEPCurve ? ((MEPCurve)e).Conectores : e is FamilyInstance ? ((FamilyInstance)e).Conectores : null;
            if (lista == null || i < 0 || i >= lista.Count) throw new FormatException("The model names connector " + i + " of element " + t[0] + ", which it does not have.");
            return lista[i];
        }

        private static Element Criar(JObject j, string pasta)
        {
            string classe = (string)j["class"];
            switch (classe)
            {
                case "Level": return new Level { Elevation = (double)(j["elevation"] ?? 0) / Pe };
                case "ViewPlan": return Vista(new ViewPlan(), j);
                case "ViewDrafting": return Vista(new ViewDrafting(), j);
                case "ViewFamilyType": return new ViewFamilyType { ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)j["viewFamily"]) };
                case "PanelScheduleView":
                    var p = Vista(new PanelScheduleView(), j);
                    p.PainelId = Id(j["panel"]);
                    p.Modelo = (bool?)j["template"] ?? false;
                    p.NumeroSlots = (int?)j["slots"] ?? 0;
                    foreach (JObject c in (JArray)j["columns"] ?? new JArray())
                        p.Colunas.Add(new KeyValuePair<string, string>((string)c["header"], (string)c["value"]));
                    return p;
                case "Family": return new Family();
                case "FamilySymbol":
                    var s = new FamilySymbol { FamiliaId = Id(j["family"]), IsActive = (bool?)j["active"] ?? true };
                    foreach (JObject c in (JArray)j["connectors"] ?? new JArray()) s.ModelosConectores.Add(Modelo(c));
                    if (j["tagCategories"] != null) s.CategoriasEtiquetadas = j["tagCategories"].Select(x => Categoria((string)x)).ToList();
                    return s;
                case "FamilyInstance":
                    var fi = new FamilyInstance { HostId = Id(j["host"]), SuperId = Id(j["superComponent"]) };
                    if (j["rotation"] != null)
                    {
                        double a = (double)j["rotation"] * Math.PI / 180.0;
                        fi.HandOrientation = Location.GirarVetor(XYZ.BasisX, a);
                        fi.FacingOrientation = Location.GirarVetor(XYZ.BasisY, a);
                    }
                    return fi;
                case "ElementType": return new ElementType { NomeFamilia = (string)j["familyName"] ?? string.Empty };
                case "TextNoteType": return new TextNoteType { NomeFamilia = (string)j["familyName"] ?? "Text" };
                case "DistributionSysType": return new DistributionSysType();
                case "ConduitType":
                    return new ConduitType { NomeFamilia = (string)j["familyName"] ?? "Conduit without Fittings", DiametroPadrao = (double)(j["diameter"] ?? 0) / 304.8 };
                case "Conduit": return new Conduit();
                case "CableTray": return new CableTray();
                case "Space":
                case "Room":
                    SpatialElement sp = classe == "Space" ? (SpatialElement)new Space() : new Architecture.Room();
                    sp.Numero = (string)j["number"] ?? string.Empty;
                    sp.Altura = (double)(j["height"] ?? 3.0) / Pe;
                    foreach (JToken t in (JArray)j["boundary"] ?? new JArray()) sp.Contorno.Add(Ponto(t));
                    return sp;
                case "ElectricalSystem":
                    var es = new ElectricalSystem { PainelId = Id(j["panel"]), Slot = (int?)j["slot"] ?? 0, PolosDeclarados = (int?)j["poles"] };
                    if (j["circuitType"] != null) es.CircuitType = (CircuitType)Enum.Parse(typeof(CircuitType), (string)j["circuitType"]);
                    foreach (JToken t in (JArray)j["members"] ?? new JArray()) es.Membros.Add(Id(t));
                    return es;
                case "ParameterFilterElement":
                    var regras = new List<ElementFilter>();
                    foreach (JObject r in (JArray)j["rules"] ?? new JArray())
                    {
                        ElementId param = r["parameter"].Type == JTokenType.String
                            ? new ElementId((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), (string)r["parameter"])) : Id(r["parameter"]);
                        regras.Add(new ElementParameterFilter(new List<FilterRule> { new RegraTextoIgual(param, (string)r["equals"]) }));
                    }
                    return new ParameterFilterElement { Filtro = (bool?)j["or"] ?? false ? (ElementFilter)new LogicalOrFilter(regras) : new LogicalAndFilter(regras) };
                case "Wall": return new Wall();
                case "TextNote": return new TextNote();
                case "Phase": return new Phase();
                case "DataStorage": return new DataStorage();
                case "RevitLinkInstance":
                    var li = new RevitLinkInstance { Caminho = j["path"] != null ? Path.Combine(pasta, (string)j["path"]) : null };
                    if (j["point"] != null) li.Transformacao = new Transform(Ponto(j["point"]), XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
                    return li;
            }
            throw new FormatException("The model names an unknown element class: " + classe);
        }

        private static T Vista<T>(T v, JObject j) where T : View
        {
            v.NivelGeradorId = Id(j["level"]);
            v.IsTemplate = (bool?)j["template"] ?? false;
            if (j["scale"] != null) v.Scale = (int)j["scale"];
            return v;
        }

        private static Connector.Modelo Modelo(JObject c)
        {
            var m = new Connector.Modelo
            {
                Dominio = (string)c["domain"] == "Electrical" ? Domain.DomainElectrical : Domain.DomainCableTrayConduit,
                Origem = c["origin"] != null ? Ponto(c["origin"]) : XYZ.Zero,
                Direcao = c["direction"] != null ? Vetor(c["direction"]) : XYZ.BasisZ,
            };
            if (c["width"] != null)
            {
                m.Forma = ConnectorProfileType.Rectangular;
                m.Largura = (double)c["width"] / 304.8;
                m.Altura = (double)(c["height"] ?? 0) / 304.8;
            }
            else m.Raio = (double)(c["diameter"] ?? 0) / 304.8 / 2.0;
            return m;
        }

        internal static void AdicionarConector(FamilyInstance fi, Connector.Modelo modelo)
        {
            var m = new Connector.Modelo { Dominio = modelo.Dominio, Forma = modelo.Forma, Origem = modelo.Origem, Direcao = modelo.Direcao, Raio = modelo.Raio, Largura = modelo.Largura, Altura = modelo.Altura };
            Func<Transform> t = () => fi.GetTotalTransform();
            var c = new Connector(fi, fi.Conectores.Count, m.Dominio, m.Forma, () => t().OfPoint(m.Origem), () => t().OfVector(m.Direcao));
            if (m.Forma == ConnectorProfileType.Round)
            {
                c.Raio = () => m.Raio;
                c.DefinirRaio = v => { double a = m.Raio; fi.Alterar(() => m.Raio = a); m.Raio = v; };
            }
            else
            {
                c.Largura = () => m.Largura;
                c.AlturaSecao = () => m.Altura;
                c.DefinirLargura = v => { double a = m.Largura; fi.Alterar(() => m.Largura = a); m.Largura = v; };
                c.DefinirAltura = v => { double a = m.Altura; fi.Alterar(() => m.Altura = a); m.Altura = v; };
            }
            fi.Conectores.Add(c);
        }

        private static void Completar(Document doc, Element e, JObject j)
        {
            Element tipo = doc.GetElement(e.TipoId);
            if (e.CategoriaInterna == null && tipo != null) e.CategoriaInterna = tipo.Category;
            var fs = e as FamilySymbol;
            if (fs != null && fs.CategoriaInterna == null && fs.Family != null) fs.CategoriaInterna = fs.Family.Category;
            var fi = e as FamilyInstance;
            if (fi != null)
            {
                if (j["connectors"] != null) foreach (JObject c in j["connectors"]) AdicionarConector(fi, Modelo(c));
                else if (tipo is FamilySymbol) foreach (Connector.Modelo m in ((FamilySymbol)tipo).ModelosConectores) AdicionarConector(fi, m);
            }
            if (e is ElectricalSystem && e.CategoriaInterna == null) e.CategoriaInterna = doc.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalCircuit);
            if (e is Conduit && tipo is ConduitType)
                e.AdicionarParametro(ParametrosInternos.Definicao(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, doc), StorageType.Double, ((ConduitType)tipo).DiametroPadrao);
        }

        /// <summary>A tray takes the width and height its own entry doesn't give from its type, once the type's parameters are read.</summary>
        private static void MedidasDoTipo(Document doc, Element e)
        {
            Element tipo = doc.GetElement(e.TipoId);
            if (e is CableTray && tipo != null)
                foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM })
                {
                    if (e.get_Parameter(bip) != null) continue;
                    Parameter p = tipo.get_Parameter(bip);
                    e.AdicionarParametro(ParametrosInternos.Definicao(bip, doc), StorageType.Double, p != null ? p.AsDouble() : 0.0);
                }
        }

        private static readonly Dictionary<string, ForgeTypeId> Specs = new Dictionary<string, ForgeTypeId>
        {
            { "Length", SpecTypeId.Length }, { "Number", SpecTypeId.Number }, { "ApparentPower", SpecTypeId.ApparentPower },
            { "ElectricalPotential", SpecTypeId.ElectricalPotential }, { "ElectricalPower", SpecTypeId.ElectricalPower },
            { "Text", SpecTypeId.String.Text }, { "Integer", SpecTypeId.Int.Integer },
        };

        private static void LerParametros(Document doc, Element e, JArray lista)
        {
            if (lista == null) return;
            foreach (JObject j in lista)
            {
                ForgeTypeId unidade = j["unit"] != null ? UnitUtils.UnidadePorNome((string)j["unit"]) : null;
                ForgeTypeId spec = j["spec"] != null ? Specs[(string)j["spec"]] : null;
                StorageType tipo = j["storage"] != null ? (StorageType)Enum.Parse(typeof(StorageType), (string)j["storage"])
                    : spec != null ? SpecTypeId.ArmazenamentoDe(spec) : StorageType.None;
                InternalDefinition def;
                if (j["builtIn"] != null)
                {
                    var bip = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), (string)j["builtIn"]);
                    def = ParametrosInternos.Definicao(bip, doc);
                    if (j["name"] != null) def.Name = (string)j["name"];
                    if (tipo == StorageType.None) tipo = ParametrosInternos.Obter(bip).Tipo;
                }
                else if (j["guid"] != null)
                {
                    var ext = new ExternalDefinition { GUID = new Guid((string)j["guid"]), Name = (string)j["name"], Spec = spec ?? Especificacao(tipo, unidade) };
                    def = doc.ElementoDeParametroCompartilhado(ext).Definicao;
                    Vincular(doc, def, e);
                }
                else
                {
                    string nome = (string)j["name"];
                    ParameterElement pe = doc.TodosElementos().OfType<ParameterElement>().FirstOrDefault(x => !(x is SharedParameterElement) && x.Definicao.Name == nome);
                    if (pe == null)
                    {
                        pe = new ParameterElement();
                        pe.Definicao = new InternalDefinition { Name = nome, Spec = spec ?? Especificacao(tipo, unidade) };
                        doc.Adicionar(pe);
                        pe.Definicao.Id = pe.Id;
                    }
                    def = pe.Definicao;
                }
                if (tipo == StorageType.None) tipo = SpecTypeId.ArmazenamentoDe(def.Spec);
                object valor = null;
                JToken v = j["value"];
                if (v != null && v.Type != JTokenType.Null)
                    switch (tipo)
                    {
                        case StorageType.Double: valor = unidade != null ? UnitUtils.ConvertToInternalUnits((double)v, unidade) : (double)v; break;
                        case StorageType.Integer: valor = (int)v; break;
                        case StorageType.String: valor = (string)v; break;
                        case StorageType.ElementId: valor = Id(v); break;
                    }
                Parameter p = e.AdicionarParametro(def, tipo, valor, (bool?)j["readOnly"] ?? false);
                if (unidade != null) p.UnidadeExibicao = unidade;
            }
        }

        private static ForgeTypeId Especificacao(StorageType tipo, ForgeTypeId unidade)
        {
            if (tipo == StorageType.String) return SpecTypeId.String.Text;
            if (tipo == StorageType.Integer) return SpecTypeId.Int.Integer;
            if (unidade == UnitTypeId.Millimeters || unidade == UnitTypeId.Meters) return SpecTypeId.Length;
            if (unidade == UnitTypeId.VoltAmperes) return SpecTypeId.ApparentPower;
            if (unidade == UnitTypeId.Volts) return SpecTypeId.ElectricalPotential;
            if (unidade == UnitTypeId.Watts) return SpecTypeId.ElectricalPower;
            return SpecTypeId.Number;
        }

        private static void Vincular(Document doc, InternalDefinition def, Element e)
        {
            if (e.Category == null) return;
            bool paraTipo = e is ElementType;
            var kv = doc.ParameterBindings.itens.FirstOrDefault(x => Element.MesmaDefinicao(x.Key, def));
            if (kv.Key == null)
            {
                var cats = new CategorySet();
                cats.Insert(e.Category);
                doc.ParameterBindings.itens.Add(new KeyValuePair<InternalDefinition, Binding>(def, paraTipo ? (Binding)new TypeBinding(cats) : new InstanceBinding(cats)));
            }
            else ((ElementBinding)kv.Value).Categories.Insert(e.Category);
        }
    }
}
