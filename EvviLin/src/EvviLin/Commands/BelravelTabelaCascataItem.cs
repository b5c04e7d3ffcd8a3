namespace EvviLin.Commands
{
    /// <summary>
    /// Uma combinação de cascata/backup: o dispositivo a montante garante ao jusante a capacidade
    /// combinada de interrupção na tensão indicada.
    /// </summary>
    internal sealed class BelravelTabelaCascataItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Fabricante { get; set; } = "";
        public string ModeloMontante { get; set; } = "";
        public string ModeloJusante { get; set; } = "";
        public double TensaoV { get; set; } = 220;
        public double CapacidadeCombinadaKa { get; set; }
        public string Fonte { get; set; } = "Cadastro manual";
        public string Observacao { get; set; } = "";
        public bool ImportadaProjetista { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
