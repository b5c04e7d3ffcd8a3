/*
 * Describes one cable type choice: its element id (also as a long), name, source, material,
 * insulation and temperature. ToString shows the name, or a generic label when the name is blank.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal sealed class BelravelTipoCaboProjetoItem
    {
        public ElementId TipoId { get; set; }
        public long TipoId64 { get; set; }
        public string Nome { get; set; }
        public string Fonte { get; set; }
        public string Material { get; set; }
        public string Isolacao { get; set; }
        public double TemperaturaC { get; set; }
        public bool EhCableTypeNovo { get; set; }

        /// <summary>
        /// Built on every read by BelravelCapacidadeConducaoService; this class stores no copy of
        /// it.
        /// </summary>
        public string DescricaoCompleta
        {
            get
            {
                return BelravelCapacidadeConducaoService.ObterDescricaoTipoCabo(this);
            }
        }

        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Nome))
                return Nome;

            return "Tipo de cabo";
        }
    }
}
