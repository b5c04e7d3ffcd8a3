// Stands in for Autodesk's Revit API (RevitAPI.dll): the Autodesk.Revit.Creation namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() { return new CategorySet(); }

        public InstanceBinding NewInstanceBinding(CategorySet categorySet) { return new InstanceBinding(categorySet); }

        public TypeBinding NewTypeBinding(CategorySet categorySet) { return new TypeBinding(categorySet); }
    }

    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document doc;

        internal Document(Autodesk.Revit.DB.Document doc) { this.doc = doc; }

        /// <summary>A view-specific instance (detail item or annotation) placed in the view.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            if (specView == null) throw new ArgumentNullException("specView");
            FamilyInstance fi = Nova(origin, symbol, ElementId.InvalidElementId);
            fi.VistaDonaId = specView.Id;
            return (FamilyInstance)doc.Adicionar(fi);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return (FamilyInstance)doc.Adicionar(Nova(location, symbol, ElementId.InvalidElementId));
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (level == null) throw new ArgumentNullException("level");
            return (FamilyInstance)doc.Adicionar(Nova(location, symbol, level.Id));
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            if (host == null) throw new ArgumentNullException("host");
            FamilyInstance fi = Nova(location, symbol, host.LevelId);
            fi.HostId = host.Id;
            return (FamilyInstance)doc.Adicionar(fi);
        }

        private FamilyInstance Nova(XYZ local, FamilySymbol simbolo, ElementId nivel)
        {
            if (local == null) throw new ArgumentNullException("location");
            if (simbolo == null) throw new ArgumentNullException("symbol");
            if (simbolo.Document != doc) throw new ArgumentException("The symbol does not belong to the document.", "symbol");
            if (!simbolo.IsActive) throw new ArgumentException("The symbol is not active.", "symbol");
            var fi = new FamilyInstance
            {
                TipoId = simbolo.Id,
                CategoriaInterna = simbolo.Category,
                LevelId = nivel,
                Location = new LocationPoint(local),
            };
            fi.Name = simbolo.Name;
            foreach (Connector.Modelo m in simbolo.ModelosConectores) Carregador.AdicionarConector(fi, m);
            return fi;
        }

        /// <summary>An elbow of the first fitting type of the curves' category where the two connectors meet, connected to both.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            if (connector1 == null || connector2 == null) throw new ArgumentNullException(connector1 == null ? "connector1" : "connector2");
            if (connector1.IsConnected || connector2.IsConnected) throw new InvalidOperationException("The connectors are already connected.");
            BuiltInCategory cat = connector1.Owner.Category != null && connector1.Owner.Category.BuiltInCategory == BuiltInCategory.OST_CableTray
                ? BuiltInCategory.OST_CableTrayFitting : BuiltInCategory.OST_ConduitFitting;
            FamilySymbol tipo = doc.TodosElementos().OfType<FamilySymbol>().FirstOrDefault(s => s.Category != null && s.Category.BuiltInCategory == cat);
            if (tipo == null) throw new InvalidOperationException("Failed to insert elbow: no fitting type is loaded.");
            XYZ ponto = (connector1.Origin + connector2.Origin) / 2.0;
            var fi = new FamilyInstance
            {
                TipoId = tipo.Id,
                CategoriaInterna = tipo.Category,
                LevelId = connector1.Owner.LevelId,
                Location = new LocationPoint(ponto),
                Name = tipo.Name,
            };
            foreach (Connector c in new[] { connector1, connector2 })
                Carregador.AdicionarConector(fi, new Connector.Modelo { Dominio = c.Domain, Forma = c.Shape, Origem = c.Origin - ponto, Direcao = c.CoordinateSystem.BasisZ.Negate() });
            doc.Adicionar(fi);
            fi.Conectores[0].ConnectTo(connector1);
            fi.Conectores[1].ConnectTo(connector2);
            return fi;
        }
    }
}
