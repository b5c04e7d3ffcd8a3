namespace EvviLin.Commands
{
    /// <summary>
    /// O que GerarHtml lê da janela de opções do memorial, sem nomear o tipo WPF.
    /// </summary>
    internal interface IOpcoesMemorialTecnico
    {
        DadosEmpreendimento DadosDoEmpreendimento { get; }

        bool GerarMemorialDescritivo { get; }

        bool GerarMemorialCalculo { get; }

        bool IncluirGraficos { get; }

        bool IncluirTabelaCompletaCircuitos { get; }
    }
}
