/*
 * Two static helpers for the quick-circuiting window. The first relieves an overloaded circuit by
 * moving whole groups or single outlet items onto another circuit, which is either an existing one
 * or a newly generated one. It changes the shared grupos collection and its items in place, and it
 * reports the outcome through its bool result and the detalhe text. The second checks the
 * bulk-entry phase and voltage fields before they are applied. It blocks an invalid phase count
 * and asks the user to confirm a voltage that is not one of the usual values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace EvviLin.Commands
{
 public partial class CmdCircuitarAmbiente : Autodesk.Revit.UI.IExternalCommand
 {
  private partial class CircuitarAmbienteWindow : Window
  {
   private partial class CircuitarRapidaWindow : Window
   {
    /// <summary>
    /// Returns true only when the moves cover the whole excess load. Every exit writes an
    /// explanation to detalhe, and an exception returns its message instead.
    /// </summary>
    private static bool AplicarCorrecaoCargaRapida(ObservableCollection<CircuitarGrupoRapido> grupos, ResumoCircuitoRapido resumo, string circuitoDestino, bool criarNovoCircuito, out string detalhe)
    {
     detalhe = string.Empty;
     try
     {
      if (grupos == null || resumo == null || string.IsNullOrWhiteSpace(resumo.Circuito))
      {
       detalhe = "Não foi possível identificar o circuito a corrigir.";
       return false;
      }

      // The source groups are those whose circuit key, taken through
      // ChaveCircuitoResumoCompletoRapido, matches the summary's circuit key, ignoring case.
      var origem = grupos
       .Where(g => g != null)
               .Where(g => string.Equals(ChaveCircuitoResumoCompletoRapido(g.Circuito), ChaveCircuitoResumoCompletoRapido(resumo.Circuito), StringComparison.OrdinalIgnoreCase))
       .ToList();

      if (origem.Count == 0)
      {
       detalhe = "O circuito selecionado não possui grupos disponíveis.";
       return false;
      }

      // A single FORCA-type group is enough to reject the whole circuit.
      if (origem.Any(g => string.Equals(TipoCompatibilidadeCircuitoRapido(g), "FORCA", StringComparison.OrdinalIgnoreCase)))
      {
       detalhe = "Circuitos de força/uso específico não são redistribuídos automaticamente.";
       return false;
      }

      // The first source group serves as the template for a generated circuit and as the fallback
      // for capacity.
      CircuitarGrupoRapido modelo = origem.FirstOrDefault();
      string destino = criarNovoCircuito
       ? GerarNovoCircuitoCorrecao(grupos, modelo)
       : (circuitoDestino ?? string.Empty).Trim();

      if (string.IsNullOrWhiteSpace(destino))
      {
       detalhe = "Nenhum circuito de destino válido foi encontrado.";
       return false;
      }

      if (string.Equals(ChaveCircuitoResumoCompletoRapido(destino), ChaveCircuitoResumoCompletoRapido(resumo.Circuito), StringComparison.OrdinalIgnoreCase))
      {
       detalhe = "O circuito de destino é igual ao circuito de origem.";
       return false;
      }

      double cargaOrigem = origem.Sum(g => PotenciaResumoGrupoRapido(g));
      // Capacity is resumo.LimiteVa when it is positive, otherwise the template's voltage times
      // its current limit. For example, 127 × 10 gives 1270 VA, so a load of 1500 VA leaves an
      // excess of 230 VA.
      double capacidadeAtual = resumo.LimiteVa > 0 ? resumo.LimiteVa : Math.Max(0, TensaoGrupoRapido(modelo) * LimiteCorrenteGrupoRapido(modelo));
      double excesso = Math.Max(0, cargaOrigem - capacidadeAtual);
      if (excesso <= 0.01)
      {
       detalhe = "O circuito já está dentro da regra de sugestão.";
       return false;
      }

      // When a new circuit is created the destination has no cap, and the capacity checks below
      // are skipped.
      double capacidadeMaximaDestino = double.MaxValue;
      if (!criarNovoCircuito)
      {
        var destinoExistente = grupos
         .Where(g => g != null)
                       .Where(g => string.Equals(ChaveCircuitoResumoCompletoRapido(g.Circuito), ChaveCircuitoResumoCompletoRapido(destino), StringComparison.OrdinalIgnoreCase))
         .ToList();
       if (destinoExistente.Count == 0)
       {
        detalhe = "O circuito sugerido não foi encontrado na Circuitação Rápida.";
        return false;
       }

       // Every source group must be mixable with every destination group, otherwise nothing moves.
       if (!origem.All(o => destinoExistente.All(d => CorrecaoAutomaticaPodeMisturar(d, o))))
       {
        detalhe = "O circuito sugerido deixou de ser compatível com a carga selecionada.";
        return false;
       }

       double cargaDestino = destinoExistente.Sum(g => PotenciaResumoGrupoRapido(g));
       // The destination limit is the smallest voltage × current among its groups, and free room
       // is that limit minus its current load. For example, limits of 1270 and 2200 with a load of
       // 900 leave 370 VA of room.
       double capacidadeDestino = destinoExistente
        .Where(g => g != null)
        .Select(g => TensaoGrupoRapido(g) * LimiteCorrenteGrupoRapido(g))
        .DefaultIfEmpty(0)
        .Min();
       capacidadeMaximaDestino = Math.Max(0, capacidadeDestino - cargaDestino);
       if (capacidadeMaximaDestino <= 0.01)
       {
        detalhe = "O circuito sugerido não possui capacidade disponível pela regra de sugestão.";
        return false;
       }
      }

      double redistribuido = 0;
      List<CircuitarGrupoRapido> novos = new List<CircuitarGrupoRapido>();
      // Larger groups are visited first, so the excess is usually reached with fewer moves. The
      // redistribuido total accumulates across all groups.
      foreach (CircuitarGrupoRapido grupo in origem.OrderByDescending(x => PotenciaResumoGrupoRapido(x)))
      {
       if (grupo == null)
        continue;

       // TOMADA groups with more than one item are split item by item. All other groups move as a
       // whole.
       bool homogeneo = string.Equals(TipoCompatibilidadeCircuitoRapido(grupo), "TOMADA", StringComparison.OrdinalIgnoreCase)
        && grupo.Itens != null
        && grupo.Itens.Count > 1;

       if (homogeneo)
       {
        // Lighting-command items never move. An item without its own power uses the group's
        // PotenciaVa, both for ordering and for the running total.
        var itensOrdenados = grupo.Itens
         .Where(i => i != null)
         .Where(i => !ItemEhComandoDeIluminacao(i))
         .OrderByDescending(i => i.PotenciaVa > 0 ? i.PotenciaVa : grupo.PotenciaVa)
        .ToList();

        List<CircuitarDispositivoItem> aMover = new List<CircuitarDispositivoItem>();
        foreach (CircuitarDispositivoItem item in itensOrdenados)
        {
         double potenciaItem = item.PotenciaVa > 0 ? item.PotenciaVa : Math.Max(0, grupo.PotenciaVa);
         // An item that would overflow the destination's free room is skipped, but a smaller item
         // later in the list may still fit.
         if (!criarNovoCircuito && redistribuido + potenciaItem > capacidadeMaximaDestino + 0.01)
          continue;

         aMover.Add(item);
         redistribuido += potenciaItem;
         if (redistribuido + 0.01 >= excesso)
          break;
        }

        if (aMover.Count == 0)
         continue;

        foreach (CircuitarDispositivoItem item in aMover)
        {
         // Moved items leave the source group, and Qtd is resynced to the remaining item count.
         grupo.Itens.Remove(item);
         item.Circuito = destino;
        }
        grupo.Qtd = grupo.Itens.Count;

        // The moved items form a cloned group on the destination. These clones are gathered in
        // novos and appended to grupos after the loop.
        CircuitarGrupoRapido novo = ClonarGrupoRapidoParaCorrecao(grupo, aMover, destino);
        if (novo != null)
         novos.Add(novo);
       }
       else
       {
        double potenciaGrupo = PotenciaResumoGrupoRapido(grupo);
        if (potenciaGrupo <= 0 || (!criarNovoCircuito && redistribuido + potenciaGrupo > capacidadeMaximaDestino + 0.01))
         continue;
        // A sole source group that carries the whole load is not moved. Moving it would just
        // relocate the full load instead of splitting it.
        if (origem.Count == 1 && potenciaGrupo >= cargaOrigem - 0.01)
         continue;

        grupo.Circuito = destino;
        if (grupo.Itens != null)
         foreach (CircuitarDispositivoItem item in grupo.Itens.Where(i => i != null))
          item.Circuito = destino;
        redistribuido += potenciaGrupo;
       }

       if (redistribuido + 0.01 >= excesso)
        break;
      }

      // Source groups that item moves have emptied are removed from grupos. The removal iterates
      // over a snapshot.
      foreach (CircuitarGrupoRapido grupo in origem.ToList().Where(g => g != null && g.Itens != null && g.Itens.Count == 0))
       grupos.Remove(grupo);

      foreach (CircuitarGrupoRapido novo in novos)
       grupos.Add(novo);

      // Any group or item moves made above are already applied to grupos when this branch returns
      // false.
      if (redistribuido + 0.01 < excesso)
      {
       detalhe = criarNovoCircuito
        ? "Não foi possível separar carga suficiente sem quebrar grupos que devem permanecer juntos."
        : "A capacidade livre do circuito sugerido não foi suficiente para retirar todo o excedente. Nenhuma correção completa foi encontrada.";
       return false;
      }

      // Descriptions are rebuilt from a snapshot of grupos after all the changes.
      RecalcularDescricoesRapidasPorCircuito(grupos.ToList());
      detalhe = "Correção preparada na Circuitação Rápida.\n\n" +
       "Origem: " + resumo.Circuito + "\n" +
       "Destino: " + destino + "\n" +
       "Carga redistribuída: " + redistribuido.ToString("0", CultureInfo.InvariantCulture) + " VA.\n\n" +
       "Confira a tabela e use Aplicar Grupos para gravar no Revit.";
      return true;
     }
     catch (Exception ex)
     {
      detalhe = ex.Message;
      return false;
     }
    }

    /// <summary>
    /// An empty field skips its own check. A bad phase count shows a message and returns false. An
    /// unusual or unparsed voltage returns the result of the confirmation dialog.
    /// </summary>
    private static bool ValidarValoresMassaRapidaComAviso(string tensaoTxt, bool temTensao, double tensao, string fasesTxt)
    {
     try
     {
      if (!string.IsNullOrWhiteSpace(fasesTxt))
      {
       int fasesTmp;
       // The phase count must parse as an invariant integer of 1, 2 or 3. For example, "2.0" or
       // "4" fails.
       if (!int.TryParse((fasesTxt ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out fasesTmp) ||
        (fasesTmp != 1 && fasesTmp != 2 && fasesTmp != 3))
       {
        MostrarMensagemTecnologica(
         "BELRAVEL Electric Tools - Conferir Valores",
         "Nº De Fases Inválido",
         "O valor informado em Nº Fases foi: " + (fasesTxt ?? string.Empty).Trim() + "\n\n" +
         "Use apenas:\n" +
         "1 - Monofásico\n" +
         "2 - Bifásico\n" +
         "3 - Trifásico\n\n" +
         "Corrija o campo Nº Fases antes de aplicar.");
        return false;
       }
      }

      if (!string.IsNullOrWhiteSpace(tensaoTxt))
      {
       bool tensaoUsual = false;
       if (temTensao)
       {
        // The voltage is rounded before the comparison. So 219.6 becomes 220 and is accepted,
        // while 219.4 becomes 219 and triggers the confirmation.
        double tensaoNormalizada = Math.Round(tensao, 0);
        tensaoUsual = Math.Abs(tensaoNormalizada - 127.0) < 0.5 ||
         Math.Abs(tensaoNormalizada - 220.0) < 0.5 ||
         Math.Abs(tensaoNormalizada - 380.0) < 0.5 ||
         Math.Abs(tensaoNormalizada - 440.0) < 0.5;
       }

       // Voltage text that did not parse (temTensao false) also leads to the confirmation dialog.
       if (!temTensao || !tensaoUsual)
       {
        string mensagem =
         "A tensão informada foi: " + (tensaoTxt ?? string.Empty).Trim() + " V\n\n" +
         "Valores usuais esperados:\n" +
         "127 V\n" +
         "220 V\n" +
         "380 V\n" +
         "440 V\n\n" +
         "Esse valor pode estar correto em algum projeto específico.\n\n" +
         "Deseja continuar mesmo assim?";

        return MostrarConfirmacaoTecnologica(
         "BELRAVEL Electric Tools - Conferir Valores",
         "Tensão Fora Do Padrão Usual",
         mensagem,
         "Continuar",
         "Corrigir");
       }
      }

      return true;
     }
     catch
     {
      // Any exception during the checks lets the values through.
      return true;
     }
    }
   }
  }
 }
}
