using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using EvviLin.Commands;
using Xunit;

namespace EvviLin.Tests
{
    /// <summary>
    /// Tags de eletrocalha sobre Models/Fiacao.json: a eletrocalha 80 tem
    /// BELRAVEL_Linhas_Condutores_Tag = 3; a tag dela é criada aqui, com o mesmo parâmetro vinculado.
    /// </summary>
    public class TagsEletrocalhasTests
    {
        private const string Parametro = "BELRAVEL_Linhas_Condutores_Tag";

        private static IndependentTag CriarTag(Document doc, Element bandeja)
        {
            using (var t = new Transaction(doc, "Tag de eletrocalha"))
            {
                t.Start();
                IndependentTag tag = IndependentTag.Create(doc, new ElementId(21), doc.ActiveView.Id, new Reference(bandeja), false, TagOrientation.Horizontal, new XYZ(3, 10, 0));
                CategorySet categorias = doc.Application.Create.NewCategorySet();
                categorias.Insert(bandeja.Category);
                categorias.Insert(tag.Category);
                doc.ParameterBindings.ReInsert(bandeja.LookupParameter(Parametro).Definition, doc.Application.Create.NewInstanceBinding(categorias));
                t.Commit();
                return tag;
            }
        }

        [Fact]
        public void SincronizarDaVista_GravaNaTagAsLinhasDaEletrocalha()
        {
            Document doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(Modelo());
            Element bandeja = doc.GetElement(new ElementId(80));
            IndependentTag tag = CriarTag(doc, bandeja);

            Assert.Equal(1, CmdTagsEletrocalhas.SincronizarTagsEletrocalhas(doc, doc.ActiveView, null, out int encontradas));
            Assert.Equal(1, encontradas);
            Assert.Equal(3, tag.LookupParameter(Parametro).AsInteger());
        }

        [Fact]
        public void SincronizarSelecao_SoTagsDosTrechosSelecionadosENadaSeJaIgual()
        {
            Document doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(Modelo());
            Element bandeja = doc.GetElement(new ElementId(80));
            IndependentTag tag = CriarTag(doc, bandeja);

            Assert.Equal(0, CmdTagsEletrocalhas.SincronizarTagsEletrocalhas(doc, doc.ActiveView, new List<ElementId> { new ElementId(70) }, out int encontradas));
            Assert.Equal(0, encontradas);
            Assert.Equal(1, CmdTagsEletrocalhas.SincronizarTagsEletrocalhas(doc, doc.ActiveView, new List<ElementId> { bandeja.Id }, out encontradas));
            Assert.Equal(0, CmdTagsEletrocalhas.SincronizarTagsEletrocalhas(doc, doc.ActiveView, new List<ElementId> { tag.Id }, out encontradas));
            Assert.Equal(1, encontradas);
        }

        private static string Modelo([CallerFilePath] string fonte = "")
        {
            return Path.Combine(Path.GetDirectoryName(fonte), "Models", "Fiacao.json");
        }
    }
}
