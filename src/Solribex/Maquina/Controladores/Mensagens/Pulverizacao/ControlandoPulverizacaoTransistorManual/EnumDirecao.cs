namespace Solribex.Maquina.Controladores.Mensagens.Pulverizacao.ControlandoPulverizacaoTransistorManual
{
    /// <summary>
    /// Enumerativo para direções dos transistores
    /// </summary>
    public enum EnumDirecao : byte { 
        /// <summary>
        /// Nenhum
        /// </summary>
        Nenhum,
        /// <summary>
        /// A direita
        /// </summary>
        Direita,
        /// <summary>
        /// A esquerda
        /// </summary>
        Esquerda,
        /// <summary>
        /// Travar
        /// </summary>
        Travar,
    }
}
