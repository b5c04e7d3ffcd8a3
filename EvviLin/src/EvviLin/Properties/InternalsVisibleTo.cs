using System.Runtime.CompilerServices;

// Os testes chamam a decisão da licença e a consulta de atualização, que são internas.
[assembly: InternalsVisibleTo("EvviLin.Tests")]
