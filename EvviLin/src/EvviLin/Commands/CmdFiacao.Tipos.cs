/*
 * Holds the shared types of the wiring command's partial class: private enums for its modes and
 * segment kinds, plain result and info holders whose lists and strings start empty rather than
 * null, a natural-order label comparer, and two Revit selection filters for picking conduits or
 * spaces. The comparer splits each string into digit and non-digit runs and compares them run by
 * run, so numbered labels sort by value. The filters hold no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Each of these enums gives its Cancelar or None member the value 0, so a
        /// default-initialised field or variable of the type reads as the cancel or no-kind case.
        /// </summary>
        private enum FiacaoEstiloAutomatico
        {
            Cancelar = 0,
            SemLeader = 1,
            ComLeader = 2
        }

        private enum FiacaoModoApagar
        {
            Cancelar = 0,
            TodasDaVista = 1,
            DeUmEspaco = 2
        }

        private enum FiacaoModoExecucao
        {
            Cancelar = 0,
            Manual = 1,
            AutomaticoSelecionados = 2,
            AutomaticoEspaco = 3,
            AutomaticoVista = 4,
            ApagarAnotacoes = 5,
            TagsEletrocalhas = 6
        }

        private enum FiacaoPreflightAction
        {
            Cancelar = 0,
            Prosseguir = 1,
            AbrirTabelaQdc = 2
        }

        private enum LightingSegmentKind
        {
            None = 0,
            ControlToLight = 1,
            ParallelToLight = 2,
            PanelToParallel = 3,
            ParallelFeedWithTravellers = 4,
            ParallelReturnWithTravellers = 5,
            LightToLightSameCommand = 6,
            ParallelToParallel = 7
        }
    }

    /// <summary>
    /// Every list property starts as an empty list, so a new instance can be appended to or
    /// enumerated without a null check; Found starts false.
    /// </summary>
    internal class PathSearchResult
    {
        public bool Found { get; set; }
        public List<long> OwnerPath { get; set; } = new List<long>();
        public List<string> NodePath { get; set; } = new List<string>();
        public List<long> EdgeOwners { get; set; } = new List<long>();
    }

    internal class SegmentAnalysisResult
    {
        public int ApprovedTerminalCount { get; set; }
        public List<string> FinalLabels { get; set; } = new List<string>();
        public List<string> DebugLines { get; set; } = new List<string>();
        public List<AcceptedLabelInfo> Accepted { get; set; } = new List<AcceptedLabelInfo>();
    }

    internal class AcceptedLabelInfo
    {
        public long TerminalId { get; set; }
        public long PanelElementId { get; set; }
        public string Label { get; set; } = "";
        public string BaseCircuit { get; set; } = "";
        public string PanelName { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string Reason { get; set; } = "";
        public string PathOwnersPreview { get; set; } = "";
    }

    internal class DeviceCircuitInfo
    {
        public ElementId ElementId { get; set; }
        public bool IsLighting { get; set; }
        public bool IsControlDevice { get; set; }
        public bool IsParallelControl { get; set; }
        public bool IsApproved { get; set; }
        public long PanelElementId { get; set; }
        public string ElementName { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string Source { get; set; } = "";
        public string CircuitNumberRaw { get; set; } = "";
        public string BaseCircuit { get; set; } = "";
        public string CommandSuffix { get; set; } = "";
        public string PanelName { get; set; } = "";
        public string Label { get; set; } = "";
        public string CableSize { get; set; } = "";
        public string GroundCableSize { get; set; } = "";
        public string DistributionSystem { get; set; } = "";
    }

    internal class LabelDistanceInfo
    {
        public int Distance { get; set; }
        public string Label { get; set; } = "";
    }

    internal class NaturalLabelComparer : IComparer<string>, System.Collections.IComparer
    {
        /// <summary>
        /// Compares token by token: two digit runs are compared as integers, anything else
        /// ordinally ignoring case. Example: "C10" against "C2" gives ["C","10"] and ["C","2"]; the
        /// first tokens tie, then 10 beats 2, so "C2" sorts first, unlike a plain string sort. Null
        /// counts as empty, and empty or whitespace-only strings yield no tokens, so they tie with
        /// each other and sort before any other label.
        /// </summary>
        public int Compare(string x, string y)
        {
            List<string> left = Tokenize(x ?? "");
            List<string> right = Tokenize(y ?? "");
            int count = Math.Min(left.Count, right.Count);

            for (int i = 0; i < count; i++)
            {
                // A digit run too long for int fails TryParse and falls back to the string
                // comparison, as does a digit run facing a letter run at the same position.
                bool leftIsNumber = int.TryParse(left[i], out int leftNumber);
                bool rightIsNumber = int.TryParse(right[i], out int rightNumber);

                int result = leftIsNumber && rightIsNumber
                    ? leftNumber.CompareTo(rightNumber)
                    : string.Compare(left[i], right[i], StringComparison.OrdinalIgnoreCase);

                if (result != 0)
                    return result;
            }

            // When all shared tokens tie, the string with fewer tokens sorts first, so "C1" comes
            // before "C1A".
            return left.Count.CompareTo(right.Count);
        }

        /// <summary>
        /// Non-generic entry for APIs that take System.Collections.IComparer; a non-string argument
        /// becomes null through the as cast and compares like an empty string.
        /// </summary>
        int System.Collections.IComparer.Compare(object x, object y)
        {
            return Compare(x as string, y as string);
        }

        /// <summary>
        /// Splits into maximal runs of digits and non-digits, for example "QD-12A" into "QD-", "12"
        /// and "A".
        /// </summary>
        private List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(s))
                return tokens;

            var current = new StringBuilder();
            // Null until the first character, so no empty token is emitted before it.
            bool? currentIsDigit = null;

            foreach (char ch in s)
            {
                bool isDigit = char.IsDigit(ch);
                if (currentIsDigit.HasValue && currentIsDigit.Value != isDigit)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
                current.Append(ch);
                currentIsDigit = isDigit;
            }

            // Adds the last run, which the loop itself never adds.
            if (current.Length > 0)
                tokens.Add(current.ToString());

            return tokens;
        }
    }

    internal class ConduitSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Accepts Conduit instances, or any element whose lowercased category name contains one of
        /// the listed substrings; an element without a category gets an empty name and is rejected.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem == null)
                return false;

            if (elem is Conduit)
                return true;

            string categoryName = elem.Category?.Name?.ToLowerInvariant() ?? "";
            if (categoryName.Contains("conduit"))
                return true;
            if (categoryName.Contains("eletroduto"))
                return true;
            if (categoryName.Contains("conduíte"))
                return true;

            return false;
        }

        /// <summary>
        /// Returns true for every reference, leaving all filtering to AllowElement.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }

    internal class SpaceSelectionFilterFiacao : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Any exception from the type check becomes a rejection instead of propagating to the
            // caller.
            try
            {
                return elem is Space;
            }
            catch
            {
                return false;
            }
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }

    internal class ConductorSummary
    {
        public int Hot { get; set; }
        public int Neutral { get; set; }
        public int Ground { get; set; }
        public int Return { get; set; }
        public int Parallel { get; set; }
        public bool PreferirFaseComandoPorLetra { get; set; }
        public long PanelElementId { get; set; }
        /// <summary>
        /// Defaults to 1, while every other count starts at 0 and every string empty.
        /// </summary>
        public int PowerParallelPerPhase { get; set; } = 1;
        public string DisplayLabel { get; set; } = "";
        public string CableSize { get; set; } = "";
        public string GroundCableSize { get; set; } = "";
        public string DistributionSystem { get; set; } = "";
        public string FasesExplicitas { get; set; } = "";
        public string PanelName { get; set; } = "";
    }
}
