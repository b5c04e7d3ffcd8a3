// Stands in for Autodesk's Revit API (RevitAPI.dll): the document, which holds the elements of a model.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<long, Element> elementos = new Dictionary<long, Element>();
        private readonly List<Action> desfazer = new List<Action>();
        private long proximoId = 1;
        private bool fechado;

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string caminho)
        {
            Application = application;
            PathName = caminho ?? string.Empty;
            Title = string.IsNullOrEmpty(caminho) ? "Project1" : System.IO.Path.GetFileNameWithoutExtension(caminho);
            Settings = new Settings();
            ParameterBindings = new BindingMap(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ConfiguracaoEletrica = new ElectricalSetting();
            TamanhosEletroduto = new ConduitSizeSettings();
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; private set; }
        public Autodesk.Revit.Creation.Document Create { get; private set; }
        public Settings Settings { get; private set; }
        public BindingMap ParameterBindings { get; private set; }
        public ProjectInfo ProjectInformation { get; internal set; }
        public View ActiveView { get; internal set; }
        public string PathName { get; private set; }
        public string Title { get; internal set; }
        /// <summary>
        /// Both flags are fixed at false here, so code under test never sees a family document or a
        /// read-only one. Revit reports the real state of the document.
        /// </summary>
        public bool IsFamilyDocument { get { return false; } }
        public bool IsReadOnly { get { return false; } }
        public bool IsWorkshared { get; internal set; }
        public bool IsModified { get; private set; }
        public bool IsModifiable { get { return TransacaoAberta != null; } }

        internal ElectricalSetting ConfiguracaoEletrica { get; private set; }
        internal ConduitSizeSettings TamanhosEletroduto { get; private set; }
        internal bool Carregando { get; set; }
        internal Transaction TransacaoAberta { get; set; }
        internal TransactionGroup GrupoAberto { get; set; }
        internal int SubTransacoesAbertas { get; set; }
        internal Dictionary<BuiltInParameter, string> NomesParametrosInternos { get; private set; } = new Dictionary<BuiltInParameter, string>();
        internal int PosicaoDesfazer { get { return desfazer.Count; } }

        internal IEnumerable<Element> TodosElementos() { return elementos.Values.ToList(); }

        /// <summary>Records how to undo a change; Revit refuses changes outside a transaction.</summary>
        internal void RegistrarAlteracao(Action acao)
        {
            if (Carregando) return;
            if (fechado) throw new InvalidOperationException("The document is closed.");
            if (TransacaoAberta == null) throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
            desfazer.Add(acao);
            IsModified = true;
        }

        internal void DesfazerAte(int posicao)
        {
            for (int i = desfazer.Count - 1; i >= posicao; i--)
            {
                desfazer[i]();
                desfazer.RemoveAt(i);
            }
        }

        internal void EsquecerDesfazer()
        {
            if (TransacaoAberta == null && GrupoAberto == null) desfazer.Clear();
        }

        internal Element Adicionar(Element e, long id = 0)
        {
            if (id <= 0) id = proximoId;
            if (elementos.ContainsKey(id)) throw new ArgumentException("An element with id " + id + " already exists.");
            proximoId = Math.Max(proximoId, id + 1);
            RegistrarAlteracao(() => elementos.Remove(id));
            e.Id = new ElementId(id);
            e.Document = this;
            if (string.IsNullOrEmpty(e.UniqueId)) e.UniqueId = Guid.NewGuid().ToString() + "-" + id.ToString("x8");
            elementos[id] = e;
            return e;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            Element e;
            return elementos.TryGetValue(id.Value, out e) ? e : null;
        }

        public Element GetElement(string uniqueId)
        {
            return elementos.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        public Element GetElement(Reference reference)
        {
            return reference == null ? null : GetElement(reference.ElementId);
        }

        /// <summary>Deletes the element and those that depend on it (tags, sub-components, ...), and returns all their ids.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            return Delete(new List<ElementId> { elementId });
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new ArgumentNullException("elementIds");
            var apagar = new List<Element>();
            var fila = new Queue<Element>();
            foreach (ElementId id in elementIds)
            {
                Element e = GetElement(id);
                if (e == null) throw new ArgumentException("The element " + id + " does not exist in the document.", "elementIds");
                fila.Enqueue(e);
            }
            while (fila.Count > 0)
            {
                Element e = fila.Dequeue();
                if (apagar.Contains(e)) continue;
                apagar.Add(e);
                foreach (Element d in elementos.Values.Where(x => x.DependeDe(e))) fila.Enqueue(d);
            }
            // a circuit whose last element goes is deleted with it
            apagar.AddRange(elementos.Values.OfType<ElectricalSystem>().Where(x => !apagar.Contains(x) && x.CircuitType == CircuitType.Circuit
                && x.Membros.Count > 0 && x.Membros.All(m => apagar.Any(a => a.Id == m))).ToList());
            foreach (Element e in apagar)
            {
                long id = e.Id.Value;
                List<Connector> conectores = (e is MEPCurve ? ((MEPCurve)e).Conectores : e is FamilyInstance ? ((FamilyInstance)e).Conectores : new List<Connector>());
                var ligacoes = conectores.SelectMany(c => c.AllRefs.Cast<Connector>().Select(o => Tuple.Create(c, o))).ToList();
                RegistrarAlteracao(() =>
                {
                    elementos[id] = e;
                    foreach (var l in ligacoes) if (!l.Item1.AllRefs.Cast<Connector>().Contains(l.Item2)) l.Item1.ReligarSemDesfazer(l.Item2);
                });
                foreach (Connector c in conectores) c.DesligarTodos();
                elementos.Remove(id);
                foreach (ElectricalSystem s in elementos.Values.OfType<ElectricalSystem>().Where(s => s.Membros.Contains(e.Id) || s.PainelId == e.Id).ToList())
                    s.RetirarApagado(e.Id);
            }
            return apagar.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Regenerate does nothing in this stub. In Revit it updates the model after changes, so
        /// that geometry and derived values reflect them.
        /// </summary>
        public void Regenerate() { }

        /// <summary>
        /// saveModified is ignored and nothing is written to disk, whereas Revit saves a modified
        /// document when it is true. Once fechado is set, RegistrarAlteracao throws on any later
        /// change.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (TransacaoAberta != null) throw new InvalidOperationException("The document has an open transaction.");
            fechado = true;
            return true;
        }

        /// <summary>The stand-in reads no family files: loading one fails as Revit does when the file can't be loaded.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(filename)) return false;
            throw new Autodesk.Revit.Exceptions.FileLoadException("This stand-in of Revit cannot read family files (" + filename + ").");
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The SharedParameterElement of an external definition, made the first time the definition is bound.</summary>
        internal SharedParameterElement ElementoDeParametroCompartilhado(ExternalDefinition d)
        {
            SharedParameterElement e = TodosElementos().OfType<SharedParameterElement>().FirstOrDefault(x => x.GuidValue == d.GUID);
            if (e != null) return e;
            e = new SharedParameterElement();
            e.Definicao = new InternalDefinition { Name = d.Name, Spec = d.Spec, GuidCompartilhado = d.GUID, BuiltInParameter = BuiltInParameter.INVALID };
            Adicionar(e);
            e.Definicao.Id = e.Id;
            return e;
        }
    }
}
