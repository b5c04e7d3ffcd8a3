/*
 * Mutable record of one circuit's values, with no logic of its own: text properties, numeric
 * doubles, a few flags and integers, and a dictionary of extra named values. Callers fill it one
 * property at a time after construction, and nothing here checks ranges or ties one property to
 * another.
 */
using System.Collections.Generic;

namespace EvviLin.Commands
{
    /// <summary>
    /// Sealed and internal, so it cannot be subclassed and is used only inside this assembly.
    /// </summary>
    internal sealed class CircuitoInfo
    {
        /// <summary>
        /// Every string property starts as string.Empty rather than null, so a fresh instance can
        /// be formatted or compared without null checks; numeric properties start at 0 and flags at
        /// false.
        /// </summary>
        public string Painel { get; set; } = string.Empty;

        public string Numero { get; set; } = string.Empty;

        public string Descricao { get; set; } = string.Empty;

        public string Uso { get; set; } = string.Empty;

        public string PainelDestino { get; set; } = string.Empty;

        public bool EhAlimentadorSnapshot { get; set; }

        public string TensaoTexto { get; set; } = string.Empty;

        public double TensaoV { get; set; }

        public double PotenciaVa { get; set; }

        public double FatorPotencia { get; set; }

        public double CorrenteNominalA { get; set; }

        public double CorrenteProjetoA { get; set; }

        public double DisjuntorA { get; set; }

        public double SecaoPreMm2 { get; set; }

        public double SecaoFinalSugeridaMm2 { get; set; }

        public double SecaoAdotadaMm2 { get; set; }

        /// <summary>
        /// Defaults to 1, not 0, so a new instance counts a single conductor per phase until a
        /// caller sets another value, and anything that multiplies or divides by it sees 1
        /// meanwhile.
        /// </summary>
        public int CondutoresParalelosPorFase { get; set; } = 1;

        public string TipoInstalacao { get; set; } = string.Empty;

        public string FabricanteCondutor { get; set; } = string.Empty;

        public double DiametroExternoCaboMm { get; set; }

        public double AreaExternaCaboMm2 { get; set; }

        public double TemperaturaAmbienteC { get; set; }

        public double TemperaturaIsolacaoC { get; set; }

        public double QuantidadeAgrupada { get; set; }

        public double Fct { get; set; }

        public double Fca { get; set; }

        public double Frho { get; set; }

        public double FatorCorrecaoTotal { get; set; }

        public string CriterioFca { get; set; } = string.Empty;

        public string CriterioFct { get; set; } = string.Empty;

        public string CriterioQueda { get; set; } = string.Empty;

        public double IzTabeladaA { get; set; }

        public double IzCorrigidaPorCondutorA { get; set; }

        public double IzCorrigidaA { get; set; }

        public double ComprimentoAproxM { get; set; }

        public double ComprimentoConsideradoM { get; set; }

        public double QuedaTensaoPct { get; set; }

        public double LimiteQuedaPct { get; set; }

        public double QuedaAnteriorPct { get; set; }

        public double QuedaAcumuladaPct { get; set; }

        public double LimiteQuedaGlobalPct { get; set; }

        public string OrigemQuedaAcumulada { get; set; } = string.Empty;

        public string Resultado { get; set; } = string.Empty;

        public bool IdrConfigurado { get; set; }

        public bool UsaIdr { get; set; }

        public string ModoIdr { get; set; } = string.Empty;

        public int GrupoIdr { get; set; }

        public double CorrenteIdrA { get; set; }

        public double SensibilidadeIdrMa { get; set; }

        public string TipoIdr { get; set; } = string.Empty;

        public int PolosIdr { get; set; }

        public double TensaoNominalIdrV { get; set; }

        public string OrigemIdr { get; set; } = string.Empty;

        public string StatusIdr { get; set; } = string.Empty;

        /// <summary>
        /// Get-only and created with the instance, so callers can add or overwrite entries but
        /// cannot replace or null the dictionary; it uses the default comparer, so keys that differ
        /// only in case are separate entries.
        /// </summary>
        public Dictionary<string, string> ParametrosBelravel { get; } = new Dictionary<string, string>();
    }
}
