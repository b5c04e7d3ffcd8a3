/*
 * Accumulates wiring records for one panel and circuit. Each call to Adicionar registers the
 * element and notes whether it carries a phase conductor. It also collects the phase
 * cross-sections, raises the preliminary or final flag from the wiring state, and adds length ×
 * quantity to a per-conductor total. The read-only properties report the distinct element count,
 * the phase sections and the longest accumulated phase total.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands
{
    /// <summary>
    /// Resumo estruturado das fiações de um circuito.
    /// </summary>
    internal sealed class BelravelFiacaoCircuitoResumo
    {
        /// <summary>
        /// Metres per conductor name, compared without case, so "Fase R" and "fase r" share one
        /// total.
        /// </summary>
        private readonly Dictionary<string, double> _comprimentoPorCondutor =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Distinct element ids, so several records from one element count once in
        /// QuantidadeTrechos.
        /// </summary>
        private readonly HashSet<long> _elementos = new HashSet<long>();
        private readonly HashSet<long> _elementosComFase = new HashSet<long>();
        private readonly HashSet<double> _secoesFaseMm2 = new HashSet<double>();

        public string Circuito { get; set; }
        public string Painel { get; set; }

        public bool TemEstadoFinal { get; private set; }
        public bool TemEstadoPreliminar { get; private set; }

        public IReadOnlyCollection<double> SecoesFaseMm2 =>
            _secoesFaseMm2;

        public IEnumerable<long> ElementosComFase =>
            _elementosComFase;

        public int QuantidadeTrechos =>
            _elementos.Count;

        /// <summary>
        /// Largest total among phase conductors only. E.g. Fase R 7.0, Fase S 5.0 and Neutro 9.0
        /// give 7.0; with no phase total the result is 0.0.
        /// </summary>
        public double ComprimentoFaseMaximoM
        {
            get
            {
                double maior = 0.0;

                foreach (KeyValuePair<string, double> kv
                    in _comprimentoPorCondutor)
                {
                    if (!BelravelFiacaoDataService.EhCondutorFase(kv.Key))
                    {
                        continue;
                    }

                    if (kv.Value > maior)
                    {
                        maior = kv.Value;
                    }
                }

                return maior;
            }
        }

        public void Adicionar(
            long elementoId,
            string condutor,
            double comprimentoM,
            int quantidade,
            double secaoMm2 = 0.0,
            string estadoFiacao = null)
        {
            // A non-positive quantity drops the record before anything is stored, so the element
            // is not counted.
            if (quantidade <= 0)
            {
                return;
            }

            _elementos.Add(elementoId);

            string key = string.IsNullOrWhiteSpace(condutor)
                ? "Condutor"
                : condutor.Trim();

            if (BelravelFiacaoDataService.EhCondutorFase(key))
            {
                _elementosComFase.Add(elementoId);

                // Sections at or below 0.0001 mm², including the 0.0 default, are not listed.
                if (secaoMm2 > 0.0001)
                {
                    _secoesFaseMm2.Add(secaoMm2);
                }
            }

            string estado = (estadoFiacao ?? string.Empty)
                .Trim()
                .ToUpperInvariant();

            // PRELIM is tested first, so a state holding both words marks only preliminary;
            // neither flag is ever reset.
            if (estado.Contains("PRELIM"))
            {
                TemEstadoPreliminar = true;
            }
            else if (estado.Contains("FINAL"))
            {
                TemEstadoFinal = true;
            }

            // The element, phase mark and section are already recorded; only the length total is
            // skipped.
            if (comprimentoM <= 0.0)
            {
                return;
            }

            // E.g. 3.5 m with quantity 2 adds 7.0 m; for a new key TryGetValue leaves atual at 0.
            double comprimentoDesteTrecho = comprimentoM * quantidade;

            double atual;
            _comprimentoPorCondutor.TryGetValue(key, out atual);
            _comprimentoPorCondutor[key] =
                atual + comprimentoDesteTrecho;
        }
    }
}
