// Stands in for Autodesk's Revit API (RevitAPI.dll): the Autodesk.Revit.DB.ExtensibleStorage namespace.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Field> campos = new List<Field>();
        private string nome;
        private AccessLevel leitura = AccessLevel.Public, escrita = AccessLevel.Public;

        public SchemaBuilder(Guid guid)
        {
            if (guid == Guid.Empty) throw new ArgumentException("The schema GUID is empty.", "guid");
            this.guid = guid;
        }

        public SchemaBuilder SetSchemaName(string name)
        {
            if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0]) && name[0] != '_' || name.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
                throw new ArgumentException("The schema name is not a valid identifier.", "name");
            nome = name;
            return this;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { leitura = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { escrita = writeAccessLevel; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (string.IsNullOrEmpty(fieldName) || campos.Any(f => f.FieldName == fieldName)) throw new ArgumentException("The field name is empty or already used.", "fieldName");
            if (!(fieldType.IsPrimitive || fieldType == typeof(string) || fieldType == typeof(Guid) || fieldType == typeof(ElementId) || fieldType == typeof(XYZ)))
                throw new ArgumentException("The type " + fieldType + " is not a supported simple field type.", "fieldType");
            var f = new Field(fieldName, fieldType);
            campos.Add(f);
            return new FieldBuilder(f);
        }

        public Schema Finish()
        {
            if (nome == null) throw new InvalidOperationException("The schema has no name.");
            if (Schema.Lookup(guid) != null) throw new InvalidOperationException("A schema with the GUID " + guid + " already exists.");
            var s = new Schema(guid, nome, campos.ToList(), leitura, escrita);
            foreach (Field f in campos) f.Schema = s;
            Schema.Registrar(s);
            return s;
        }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(Field campo) { Campo = campo; }

        internal Field Campo { get; private set; }
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> registro = new Dictionary<Guid, Schema>();
        private readonly List<Field> campos;

        internal Schema(Guid guid, string nome, List<Field> campos, AccessLevel leitura, AccessLevel escrita)
        {
            GUID = guid;
            SchemaName = nome;
            this.campos = campos;
        }

        internal Guid GUID { get; private set; }
        public string SchemaName { get; private set; }

        internal IList<Field> Campos { get { return campos; } }

        public Field GetField(string name) { return campos.FirstOrDefault(f => f.FieldName == name); }

        public static Schema Lookup(Guid guid)
        {
            lock (registro)
            {
                Schema s;
                return registro.TryGetValue(guid, out s) ? s : null;
            }
        }

        internal static void Registrar(Schema s)
        {
            lock (registro) registro[s.GUID] = s;
        }
    }

    public partial class Field
    {
        internal Field(string nome, Type tipo)
        {
            FieldName = nome;
            ValueType = tipo;
        }

        public string FieldName { get; private set; }
        internal Type ValueType { get; private set; }
        internal Schema Schema { get; set; }
    }

    /// <summary>Data of one schema; an element hands out copies of its entities, as Revit does.</summary>
    public partial class Entity
    {
        private Dictionary<string, object> valores = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException("schema");
            Schema = schema;
        }

        internal Schema Schema { get; private set; }

        public bool IsValid() { return Schema != null; }

        private Field Campo(string nome)
        {
            if (Schema == null) throw new InvalidOperationException("The entity is not valid.");
            Field f = Schema.GetField(nome);
            if (f == null) throw new ArgumentException("The schema has no field named \"" + nome + "\".", "fieldName");
            return f;
        }

        private Field Verificar(Field f, Type t)
        {
            if (Schema == null) throw new InvalidOperationException("The entity is not valid.");
            if (f == null) throw new ArgumentNullException("field");
            if (f.Schema != Schema) throw new ArgumentException("The field belongs to another schema.", "field");
            if (f.ValueType != t) throw new ArgumentException("The field holds " + f.ValueType.Name + ", not " + t.Name + ".", "field");
            return f;
        }

        public FieldType Get<FieldType>(string fieldName) { return Get<FieldType>(Campo(fieldName)); }

        public FieldType Get<FieldType>(Field field)
        {
            Verificar(field, typeof(FieldType));
            object v;
            if (valores.TryGetValue(field.FieldName, out v)) return (FieldType)v;
            if (typeof(FieldType) == typeof(string)) return (FieldType)(object)string.Empty;
            return default(FieldType);
        }

        public void Set<FieldType>(string fieldName, FieldType value) { Set(Campo(fieldName), value); }

        public void Set<FieldType>(Field field, FieldType value)
        {
            Verificar(field, typeof(FieldType));
            valores[field.FieldName] = value;
        }

        internal Entity Copiar()
        {
            var e = new Entity { Schema = Schema };
            e.valores = new Dictionary<string, object>(valores);
            return e;
        }
    }

    public partial class DataStorage : Element
    {
        internal DataStorage() { }

        public static DataStorage Create(Document document)
        {
            return (DataStorage)document.Adicionar(new DataStorage());
        }
    }
}
