using Autodesk.Revit.DB.Mechanical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Linha da lista de escolha de espaços do Planejar Ambiente.
    /// </summary>
    internal sealed class SpaceEscolhaPlanejamentoItem
    {
        public Space Space { get; set; }
        public string Texto { get; set; }
        public string Grupo { get; set; }
        public string Nome { get; set; }
        public string Nivel { get; set; }

        public override string ToString()
        {
            return Texto ?? string.Empty;
        }
    }
}
