/*
 * Holds one row of a protection-coordination check between an upstream and a downstream breaker
 * for a circuit. Plain settable properties carry the input data and the results, which other code
 * fills in. Computed properties turn the rated currents and trip curves into a current ratio and a
 * magnetic band, and format them for display. Because the setters raise no change events, callers
 * must invoke Atualizar after changing values so that bound views re-read every property.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.ComponentModel;
using Microsoft.Win32;
using System.Text.Json;
using System.Runtime.Versioning;

namespace EvviLin.Commands;

internal sealed class BelravelSelectividadeItem : INotifyPropertyChanged
{
    public ElementId CircuitoId { get; set; }
    /// <summary>
    /// Default label for the coordination level; it applies unless a caller assigns another one.
    /// </summary>
    public string NivelCoordenacao { get; set; } = "QDC → Circuito";
    public string Painel { get; set; }
    public string Circuito { get; set; }
    public string Descricao { get; set; }
    public string ProtecaoMontante { get; set; }
    public double InMontanteA { get; set; }
    public string CurvaMontante { get; set; }
    public double InJusanteA { get; set; }
    public string CurvaJusante { get; set; }
    public double IccDisponivelKa { get; set; }
    public string Resultado { get; set; }
    public string Status { get; set; }

    public string FabricanteMontante { get; set; }
    public string ModeloMontante { get; set; }
    public string OrigemMontante { get; set; }

    public string FabricanteJusante { get; set; }
    public string ModeloJusante { get; set; }
    public string OrigemJusante { get; set; }

    public double TensaoCircuitoV { get; set; }
    public double TensaoTabelaV { get; set; }
    public string TipoSelectividadeTabela { get; set; }
    public double LimiteSelectividadeTabelaKa { get; set; }
    public string FonteTabelaSelectividade { get; set; }
    public string ResultadoGenerico { get; set; }
    public bool ComprovadaPorTabela { get; set; }
    public bool TabelaSelectividadeImportadaProjetista { get; set; }

    public double IcnMontanteKa { get; set; }
    public double IcnJusanteKa { get; set; }

    public string CascataFabricante { get; set; }
    public string CascataModeloMontante { get; set; }
    public string CascataModeloJusante { get; set; }
    public double CascataTensaoV { get; set; }
    public double CascataCapacidadeCombinadaKa { get; set; }
    public string CascataFonte { get; set; }
    public string CascataObservacao { get; set; }
    public string ResultadoCascata { get; set; }
    public string StatusCascata { get; set; }
    public bool CascataComprovada { get; set; }

    /// <summary>
    /// Both currents must be positive, otherwise the result is 0. Display code treats 0 as no data.
    /// For example, 40 A upstream and 16 A downstream give 2.5.
    /// </summary>
    public double RazaoCorrentes => InMontanteA > 0 && InJusanteA > 0 ? InMontanteA / InJusanteA : 0;
    /// <summary>
    /// The magnetic comparison applies only when both curves are B, C or D. A null, empty or other
    /// curve on either side turns it off.
    /// </summary>
    public bool TemCriterioMagneticoBcd => EhCurvaBcd(CurvaMontante) && EhCurvaBcd(CurvaJusante);
    /// <summary>
    /// Highest magnetic trip current of the downstream device. For example, curve C at 16 A gives
    /// 10 × 16 = 160 A. It is 0 when the comparison does not apply or the current is missing.
    /// </summary>
    public double LimiteMagneticoJusanteA => TemCriterioMagneticoBcd && InJusanteA > 0 ? MultiploSuperior(CurvaJusante) * InJusanteA : 0;
    /// <summary>
    /// Lowest magnetic trip current of the upstream device. For example, curve C at 40 A gives 5 ×
    /// 40 = 200 A. The 0 fallback works the same way as for the downstream limit.
    /// </summary>
    public double InicioMagneticoMontanteA => TemCriterioMagneticoBcd && InMontanteA > 0 ? MultiploInferior(CurvaMontante) * InMontanteA : 0;

    /// <summary>
    /// Numbers use the current culture, so the decimal separator follows the user's locale. A zero
    /// or negative current shows as "Pendente".
    /// </summary>
    public string InMontanteTexto => InMontanteA > 0 ? InMontanteA.ToString("0.##", CultureInfo.CurrentCulture) + " A" : "Pendente";
    public string InJusanteTexto => InJusanteA > 0 ? InJusanteA.ToString("0.##", CultureInfo.CurrentCulture) + " A" : "Pendente";
    public string RazaoTexto => RazaoCorrentes > 0 ? RazaoCorrentes.ToString("0.##", CultureInfo.CurrentCulture) + " : 1" : "—";
    /// <summary>
    /// Shows "downstream limit / upstream start", for example "160 A / 200 A". A dash appears
    /// unless both values are positive.
    /// </summary>
    public string FaixaMagneticaTexto => LimiteMagneticoJusanteA > 0 && InicioMagneticoMontanteA > 0
        ? LimiteMagneticoJusanteA.ToString("0", CultureInfo.CurrentCulture) + " A / " + InicioMagneticoMontanteA.ToString("0", CultureInfo.CurrentCulture) + " A"
        : "—";
    public string IccTexto => IccDisponivelKa > 0 ? IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "—";
    public string IcnJusanteTexto => IcnJusanteKa > 0 ? IcnJusanteKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "—";
    public string CapacidadeCombinadaCascataTexto => CascataCapacidadeCombinadaKa > 0 ? CascataCapacidadeCombinadaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "—";
    public string TensaoCascataTexto => CascataTensaoV > 0 ? CascataTensaoV.ToString("0.###", CultureInfo.CurrentCulture) + " V" : "—";

    /// <summary>
    /// Trimming and upper-casing make " c " count as curve C. A null curve is treated as empty and
    /// fails the check.
    /// </summary>
    private static bool EhCurvaBcd(string? curva)
    {
        var c = (curva ?? string.Empty).Trim().ToUpperInvariant();
        return c is "B" or "C" or "D";
    }

    /// <summary>
    /// Lower trip multiple per curve: B is 3, C is 5 and D is 10. Any other curve gives 0.
    /// </summary>
    private static double MultiploInferior(string? curva)
    {
        return (curva ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "B" => 3.0,
            "C" => 5.0,
            "D" => 10.0,
            _ => 0
        };
    }

    /// <summary>
    /// Upper trip multiple per curve: B is 5, C is 10 and D is 20. Any other curve gives 0.
    /// </summary>
    private static double MultiploSuperior(string? curva)
    {
        return (curva ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "B" => 5.0,
            "C" => 10.0,
            "D" => 20.0,
            _ => 0
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// An empty property name tells WPF bindings that all properties changed. This one call
    /// refreshes every computed text.
    /// </summary>
    public void Atualizar() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
