namespace EvviLin.Commands
{
    internal enum EstadoSeletividadeMemorial
    {
        NaoComprovada,
        Comprovada,
        NaoAvaliada,
        NaoConforme
    }
}
