using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Modelo.Eventos;
using Solribex.Maquina.Controladores.Mensagens.Pulverizacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Mensagens.ModuloControlador.ControladoresEspecificos.Eventos.Pulverizacao;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao.AgregadoPulverizacao
{
    /// <summary>
    /// Receives the domain events a sprayer controller raises for one controlled device, identified
    /// by its device identity, rather than the service returning state directly.
    /// </summary>
    public interface EventoDominioControladorPulverizacao
    {

        /// <summary>
        /// Tratamento para o evento de volume do tanque
        /// </summary>
        /// <param name="identidade">Identidade do dispositivo controlando</param>
        /// <param name="nivelDoTanqueEmLitros">Nível do tanque em litros</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task EventoVolumenDeTanque(IdentidadeDispositivoControlando identidade, float nivelDoTanqueEmLitros,  CancellationToken cancellationToken);
        /// <summary>
        /// Reports a flow-meter calibration outcome; the pulses-per-litre value is the one
        /// currently in use, and calibracaoFeita tells whether calibration took place.
        /// </summary>
        Task EventoPulverizacaoResultadoCalibracao(IdentidadeDispositivoControlando identidade, float valorAtualPulsosPorLitroControladorFluxo, bool calibracaoFeita, CancellationToken cancellationToken);
    }
}
