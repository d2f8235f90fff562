/*
 * Declares the contract for a spraying controller service: it fixes the generic
 * specific-controller service to the spraying types and adds two commands, each taking a
 * controlled device's identity and a cancellation token and asynchronously returning a
 * DomainEvent. Because it also extends IDisposable, whoever holds an implementation must dispose
 * it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.ControladoresEspecificos.Eventos.Pulverizacao;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao
{
    /// <summary>
    /// The base type arguments go in this order: MetasSensorPulverizacao, MetasAlarmePulverizacao,
    /// MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
    /// SensoresPulverizacao, ComandoPulverizacao.
    /// </summary>
    public interface ServicoControladorEspecificoPulverizacao :
        ServicoControladorEspecifico<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao
    >, IDisposable
    {
        /// <summary>
        /// Calibration input is a collection run: its duration as Second, the millilitres collected
        /// per nozzle, and the section given in secaoParaFazerColeita.
        /// </summary>
        Task<DomainEvent> ComandoPulverizacaoCalibrarPulsosFluxometroAlterado(
            IdentidadeDispositivoControlando identidadeDispositivoControlando,
            Second tempoUtilizadoNaColeta,
            float volumenColetadoPorBicoEmMililitro,
            int secaoParaFazerColeita,
            CancellationToken cancellationToken
        );

        /// <summary>
        /// Takes the tank's fill in litres.
        /// </summary>
        Task<DomainEvent> ComandoPulverizacaoLitrosAbastecidoNoTanqueAlterado(
            IdentidadeDispositivoControlando identidadeDispositivoControlando,
            float litrosNoTanque,
            CancellationToken cancellationToken
        );
    }
}
