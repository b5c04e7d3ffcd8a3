/*
 * Holds the display items for choosing a cable catalog and a cable model, and stores one
 * catalog-key and model pair per project in extensible storage attached to the document's
 * ProjectInformation element. Ler reads the pair without a transaction, and Gravar writes it
 * inside its own transaction, creating the schema the first time it is needed. Both swallow every
 * exception, so a failure shows up only as a missing or unchanged value.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Linq;

namespace EvviLin.Commands
{
    internal sealed class BelravelCatalogoCaboSelecaoItem
    {
        public string Nome { get; set; }
        public BelravelCaboCatalogoItem Catalogo { get; set; }
        public bool Automatico { get; set; }
        public bool Conservador { get; set; }
        public bool Personalizado { get; set; }
        public string Fabricante { get; set; }
        /// <summary>
        /// Returns "-" when Nome is null, so a list control that displays items through ToString
        /// never shows an empty row.
        /// </summary>
        public override string ToString() { return Nome ?? "-"; }
    }

    internal sealed class BelravelModeloCaboSelecaoItem
    {
        public string Nome { get; set; }
        public BelravelCaboCatalogoItem Catalogo { get; set; }
        public bool ConformeSugerido { get; set; }
        public override string ToString() { return Nome ?? "-"; }
    }

    internal sealed class BelravelPreferenciaCatalogoEletrodutos
    {
        public string ChaveCatalogo { get; set; }
        public string ModeloAdotado { get; set; }
    }

    internal static class BelravelPreferenciaCatalogoEletrodutosService
    {
        /// <summary>
        /// Ler and Gravar both look the schema up by this value, so changing it leaves data already
        /// saved in existing projects unreachable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("D4E7A8C1-9B32-4A67-8F15-6C2D93B54E10");
        private const string CampoCatalogo = "CatalogoCaboSelecionado";
        private const string CampoModelo = "ModeloCaboAdotado";

        public static BelravelPreferenciaCatalogoEletrodutos Ler(Document doc)
        {
            // Returned even on failure; when the schema, entity or a field is missing, the
            // properties stay null rather than empty.
            BelravelPreferenciaCatalogoEletrodutos r = new BelravelPreferenciaCatalogoEletrodutos();
            try
            {
                if (doc == null || doc.ProjectInformation == null) return r;
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return r;
                Entity entity = doc.ProjectInformation.GetEntity(schema);
                // GetEntity gives an invalid entity when nothing was stored under this schema yet,
                // which is the normal case for a project never saved through Gravar.
                if (!entity.IsValid()) return r;
                Field fc = schema.GetField(CampoCatalogo);
                Field fm = schema.GetField(CampoModelo);
                if (fc != null) r.ChaveCatalogo = entity.Get<string>(fc) ?? string.Empty;
                if (fm != null) r.ModeloAdotado = entity.Get<string>(fm) ?? string.Empty;
            }
            catch
            {
            }
            return r;
        }

        public static void Gravar(Document doc, string chaveCatalogo, string modeloAdotado)
        {
            if (doc == null || doc.ProjectInformation == null) return;
            try
            {
                using (Transaction t = new Transaction(doc, "BELRAVEL - Salvar catálogo do Verificar Eletrodutos"))
                {
                    t.Start();
                    Schema schema = Schema.Lookup(SchemaGuid);
                    // Built only when no schema with this GUID is found; the field names must
                    // match CampoCatalogo and CampoModelo, which Ler reads by name.
                    if (schema == null)
                    {
                        SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
                        sb.SetSchemaName("BELRAVEL_VerificarEletrodutos_Preferencias");
                        sb.SetReadAccessLevel(AccessLevel.Public);
                        sb.SetWriteAccessLevel(AccessLevel.Public);
                        sb.AddSimpleField(CampoCatalogo, typeof(string));
                        sb.AddSimpleField(CampoModelo, typeof(string));
                        schema = sb.Finish();
                    }
                    Entity entity = doc.ProjectInformation.GetEntity(schema);
                    if (!entity.IsValid()) entity = new Entity(schema);
                    Field fc = schema.GetField(CampoCatalogo);
                    Field fm = schema.GetField(CampoModelo);
                    // Null arguments are stored as empty strings, so a later Ler returns "" rather
                    // than null for these fields.
                    if (fc != null) entity.Set(fc, chaveCatalogo ?? string.Empty);
                    if (fm != null) entity.Set(fm, modeloAdotado ?? string.Empty);
                    doc.ProjectInformation.SetEntity(entity);
                    t.Commit();
                }
            }
            catch
            {
            }
        }
    }
}
