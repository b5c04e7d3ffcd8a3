// Stands in for Autodesk's Revit API (RevitAPI.dll): the indexers of Categories, DefinitionGroups and Definitions,
// which the wiring, circuit, wiring table and conductor migration commands use; other files call get_Item.
// Revit exposes Item both as a C# indexer and through get_Item; the indexer here gets another
// metadata name so both forms compile against the same stand-in.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public partial class Categories
    {
        [IndexerName("ItemIndexado")]
        public Category this[BuiltInCategory categoryId] { get { return get_Item(categoryId); } }
    }

    public partial class DefinitionGroups
    {
        [IndexerName("ItemIndexado")]
        public DefinitionGroup this[string name] { get { return get_Item(name); } }
    }

    public partial class Definitions
    {
        [IndexerName("ItemIndexado")]
        public Definition this[string name] { get { return get_Item(name); } }
    }
}
