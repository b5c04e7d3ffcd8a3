// Stands in for Autodesk's Revit API (RevitAPI.dll): the Autodesk.Revit.ApplicationServices namespace.
using System;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The Revit session. Revit creates it; here the host (RevitHost or a test) does.</summary>
    public partial class Application
    {
        public Application()
        {
            Create = new Autodesk.Revit.Creation.Application();
            SharedParametersFilename = string.Empty;
        }

        public Autodesk.Revit.Creation.Application Create { get; private set; }
        public string SharedParametersFilename { get; set; }
        public string VersionNumber { get { return "2025"; } }
        public string VersionName { get { return "Autodesk Revit 2025"; } }

        /// <summary>The length below which Revit refuses a curve (1/32 inch), as Line.CreateBound checks.</summary>
        public double ShortCurveTolerance { get { return 1.0 / 12.0 / 32.0; } }

        /// <summary>Opens a model from the stand-in's JSON model file (see Carregador for the format).</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName");
            if (!File.Exists(fileName)) throw new FileNotFoundException("The model file does not exist.", fileName);
            return Carregador.Abrir(this, fileName);
        }

        /// <summary>The shared parameter file named by SharedParametersFilename, or null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Ler(SharedParametersFilename);
        }
    }

    public partial class ControlledApplication
    {
        public ControlledApplication() { }

        public string VersionNumber { get { return "2025"; } }
    }
}
