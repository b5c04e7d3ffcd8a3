using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Licensing
{
    /// <summary>
    /// Disponibilidade dos botões protegidos no Ribbon: responde pelo estado da licença, sem abrir
    /// janela. O próprio comando ainda confere a licença ao ser executado.
    /// </summary>
    public class ProtectedCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            try
            {
                return LicenseManager.EstaLiberado();
            }
            catch
            {
                return false;
            }
        }
    }
}
