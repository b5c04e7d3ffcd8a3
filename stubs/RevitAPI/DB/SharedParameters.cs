// Stands in for Autodesk's Revit API (RevitAPI.dll): shared parameter files, definitions and parameter bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Tipo = dataType;
            GUID = Guid.NewGuid();
            Visible = true;
            UserModifiable = true;
            Description = string.Empty;
        }

        internal string Name { get; private set; }
        internal ForgeTypeId Tipo { get; private set; }
        public Guid GUID { get; set; }
        public bool Visible { get; set; }
        public bool UserModifiable { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A shared parameter file in Revit's tab-separated layout (*META, *GROUP, *PARAM lines); it is written back on each change.</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string caminho)
        {
            Filename = caminho;
            Groups = new DefinitionGroups(this);
        }

        internal string Filename { get; private set; }
        public DefinitionGroups Groups { get; private set; }

        private static readonly Dictionary<string, ForgeTypeId> TiposAntigos = new Dictionary<string, ForgeTypeId>
        {
            { "TEXT", SpecTypeId.String.Text },
            { "INTEGER", SpecTypeId.Int.Integer },
            { "NUMBER", SpecTypeId.Number },
            { "LENGTH", SpecTypeId.Length },
            { "ELECTRICAL_APPARENT_POWER", SpecTypeId.ApparentPower },
            { "ELECTRICAL_POTENTIAL", SpecTypeId.ElectricalPotential },
            { "ELECTRICAL_POWER", SpecTypeId.ElectricalPower },
        };

        internal static DefinitionFile Ler(string caminho)
        {
            var f = new DefinitionFile(caminho);
            var nomesGrupos = new Dictionary<string, DefinitionGroup>();
            foreach (string linha in File.ReadAllLines(caminho))
            {
                string[] c = linha.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3)
                {
                    var g = new DefinitionGroup(f, c[2]);
                    f.Groups.itens.Add(g);
                    nomesGrupos[c[1]] = g;
                }
                else if (c[0] == "PARAM" && c.Length >= 6)
                {
                    DefinitionGroup g;
                    if (!nomesGrupos.TryGetValue(c[5], out g)) throw new FormatException("The shared parameter file names an unknown group: " + c[5]);
                    ForgeTypeId tipo;
                    if (!TiposAntigos.TryGetValue(c[3], out tipo)) tipo = new ForgeTypeId(c[3]);
                    g.Definitions.itens.Add(new ExternalDefinition
                    {
                        GUID = new Guid(c[1]),
                        Name = c[2],
                        Spec = tipo,
                        OwnerGroup = g,
                        Visible = c.Length <= 6 || c[6] != "0",
                        Description = c.Length > 7 ? c[7] : string.Empty,
                        UserModifiable = c.Length <= 8 || c[8] != "0",
                    });
                }
            }
            return f;
        }

        internal void Gravar()
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            sb.Append("*GROUP\tID\tNAME\r\n");
            for (int i = 0; i < Groups.itens.Count; i++) sb.Append("GROUP\t" + (i + 1).ToString(CultureInfo.InvariantCulture) + "\t" + Groups.itens[i].Name + "\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            for (int i = 0; i < Groups.itens.Count; i++)
                foreach (ExternalDefinition d in Groups.itens[i].Definitions.itens)
                {
                    string tipo = TiposAntigos.Where(kv => kv.Value == d.Spec).Select(kv => kv.Key).FirstOrDefault() ?? d.Spec.TypeId;
                    sb.Append(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, tipo, "", (i + 1).ToString(CultureInfo.InvariantCulture),
                        d.Visible ? "1" : "0", d.Description ?? "", d.UserModifiable ? "1" : "0", "0") + "\r\n");
                }
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile arquivo;
        internal readonly List<DefinitionGroup> itens = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile arquivo) { this.arquivo = arquivo; }

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The group name is empty.", "name");
            if (get_Item(name) != null) throw new ArgumentException("A group named \"" + name + "\" already exists.", "name");
            var g = new DefinitionGroup(arquivo, name);
            itens.Add(g);
            arquivo.Gravar();
            return g;
        }

        public DefinitionGroup get_Item(string name) { return itens.FirstOrDefault(g => g.Name == name); }

        public IEnumerator<DefinitionGroup> GetEnumerator() { return itens.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile arquivo, string nome)
        {
            Name = nome;
            Definitions = new Definitions(arquivo, this);
        }

        internal string Name { get; private set; }
        public Definitions Definitions { get; private set; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile arquivo;
        private readonly DefinitionGroup grupo;
        internal readonly List<ExternalDefinition> itens = new List<ExternalDefinition>();

        internal Definitions(DefinitionFile arquivo, DefinitionGroup grupo)
        {
            this.arquivo = arquivo;
            this.grupo = grupo;
        }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.Name)) throw new ArgumentException("The parameter name is empty.", "options");
            if (itens.Any(d => d.Name == options.Name)) throw new ArgumentException("A parameter named \"" + options.Name + "\" already exists in the group.", "options");
            if (arquivo.Groups.SelectMany(g => g.Definitions.itens).Any(d => d.GUID == options.GUID))
                throw new ArgumentException("A parameter with the GUID " + options.GUID + " already exists in the file.", "options");
            var d2 = new ExternalDefinition
            {
                Name = options.Name,
                Spec = options.Tipo,
                GUID = options.GUID,
                Visible = options.Visible,
                UserModifiable = options.UserModifiable,
                Description = options.Description,
                OwnerGroup = grupo,
            };
            itens.Add(d2);
            arquivo.Gravar();
            return d2;
        }

        public Definition get_Item(string name) { return itens.FirstOrDefault(d => d.Name == name); }

        public IEnumerator<Definition> GetEnumerator() { return itens.Cast<Definition>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract partial class Binding
    {
        internal Binding() { }
    }

    public abstract partial class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categorias) { Categories = categorias; }

        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        internal InstanceBinding(CategorySet categorias) : base(categorias) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        internal TypeBinding(CategorySet categorias) : base(categorias) { }
    }

    public partial class DefinitionBindingMap : IEnumerable
    {
        internal readonly List<KeyValuePair<InternalDefinition, Binding>> itens = new List<KeyValuePair<InternalDefinition, Binding>>();

        internal DefinitionBindingMap() { }

        public DefinitionBindingMapIterator ForwardIterator() { return new DefinitionBindingMapIterator(itens.ToList()); }

        public IEnumerator GetEnumerator() { return itens.Select(kv => kv.Value).ToList().GetEnumerator(); }

        private int Indice(Definition d)
        {
            return itens.FindIndex(kv => Element.MesmaDefinicao(kv.Key, d) || (kv.Key.Name == d.Name && !kv.Key.GuidCompartilhado.HasValue && !(d is ExternalDefinition)));
        }

        public bool Contains(Definition key) { return key != null && Indice(key) >= 0; }

        public Binding get_Item(Definition key)
        {
            int i = key == null ? -1 : Indice(key);
            return i < 0 ? null : itens[i].Value;
        }

        public virtual bool Insert(Definition key, Binding item) { return Inserir(key, item, null, false); }
        public virtual bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) { return Inserir(key, item, groupTypeId, false); }
        public virtual bool ReInsert(Definition key, Binding item) { return Inserir(key, item, null, true); }
        public virtual bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId) { return Inserir(key, item, groupTypeId, true); }

        public virtual bool Remove(Definition key)
        {
            int i = key == null ? -1 : Indice(key);
            if (i < 0) return false;
            itens.RemoveAt(i);
            return true;
        }

        internal virtual bool Inserir(Definition key, Binding item, ForgeTypeId grupo, bool substituir)
        {
            int i = Indice(key);
            if (i >= 0 && !substituir) return false;
            var chave = key as InternalDefinition;
            if (i >= 0) itens[i] = new KeyValuePair<InternalDefinition, Binding>(itens[i].Key, item);
            else itens.Add(new KeyValuePair<InternalDefinition, Binding>(chave, item));
            return true;
        }
    }

    /// <summary>The parameter bindings of a document: binding a definition gives the elements of its categories that parameter.</summary>
    public partial class BindingMap : DefinitionBindingMap
    {
        private readonly Document doc;

        internal BindingMap(Document doc) { this.doc = doc; }

        internal override bool Inserir(Definition key, Binding item, ForgeTypeId grupo, bool substituir)
        {
            if (key == null) throw new ArgumentNullException("key");
            var eb = item as ElementBinding;
            if (eb == null || eb.Categories == null || eb.Categories.Size == 0) throw new ArgumentException("The binding has no categories.", "item");
            int i = itens.FindIndex(kv => Element.MesmaDefinicao(kv.Key, key));
            if (i >= 0 && !substituir) return false;
            var antes = itens.ToList();
            doc.RegistrarAlteracao(() => { itens.Clear(); itens.AddRange(antes); });
            InternalDefinition interna = key as InternalDefinition ?? doc.ElementoDeParametroCompartilhado((ExternalDefinition)key).Definicao;
            if (grupo != null) interna.Grupo = grupo;
            if (i >= 0) itens[i] = new KeyValuePair<InternalDefinition, Binding>(itens[i].Key, item);
            else itens.Add(new KeyValuePair<InternalDefinition, Binding>(interna, item));
            return true;
        }

        public override bool Remove(Definition key)
        {
            var antes = itens.ToList();
            doc.RegistrarAlteracao(() => { itens.Clear(); itens.AddRange(antes); });
            return base.Remove(key);
        }

        internal void CompletarParametros(Element e)
        {
            if (e.Category == null) return;
            foreach (var kv in itens)
            {
                var eb = (ElementBinding)kv.Value;
                bool paraTipo = kv.Value is TypeBinding;
                if (paraTipo != (e is ElementType) || !eb.Categories.Contem(e.Category)) continue;
                if (e.parametros.Any(p => Element.MesmaDefinicao(p.Definition, kv.Key))) continue;
                StorageType tipo = SpecTypeId.ArmazenamentoDe(kv.Key.Spec);
                e.parametros.Add(new Parameter(e, kv.Key, tipo == StorageType.None ? StorageType.String : tipo));
            }
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<InternalDefinition, Binding>> itens;
        private int posicao = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<InternalDefinition, Binding>> itens) { this.itens = itens; }

        public bool MoveNext() { return ++posicao < itens.Count; }
        public void Reset() { posicao = -1; }
        public Definition Key { get { return itens[posicao].Key; } }
        public object Current { get { return itens[posicao].Value; } }
    }
}
