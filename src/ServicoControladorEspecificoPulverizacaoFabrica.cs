/*
 * Routes controller-type identities for the spraying application to one of two injected controller
 * services, and forwards changes to the calibration command to the service that can handle them.
 * Both methods first check the identity's application type, then read its numeric value as the
 * spraying controller-type enum and switch on it. Criar returns the matching service as the
 * generic specific-controller type, or null when nothing matches. The calibration path answers
 * with a ControladorNaoEncontrado event instead of null.
 */
using System.Threading;
using System.Threading.Tasks;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ServicosTipoAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao;

public sealed class ServicoControladorEspecificoPulverizacaoFabrica : ServicoControladorEspecificoFabrica<MetasSensorPulverizacao,
                                       MetasAlarmePulverizacao,
                                       MetasIndicadorPulverizacao,
                                       ParametroTipoAplicacaoPulverizacao,
                                       IndicadoresPulverizacao,
                                       SensoresPulverizacao,
                                       ComandoPulverizacao>
{
    /// <summary>
    /// Returned by Criar for the Diametro type. It is set once in the constructor, so every such
    /// call returns this same instance.
    /// </summary>
    private readonly ServicoControladorPulverizacaoPonteH servicoControladorPulverizacaoPonteH;
    /// <summary>
    /// Serves the Vazao type in Criar and is the only service the calibration path forwards to.
    /// </summary>
    private readonly ServicoControladorPulverizacaoTransistor servicoControladorPulverizacaoTransistor;

    public ServicoControladorEspecificoPulverizacaoFabrica(ServicoControladorPulverizacaoPonteH servicoControladorPulverizacaoPonteH,
                               ServicoControladorPulverizacaoTransistor servicoControladorPulverizacaoTransistor)
    {
        this.servicoControladorPulverizacaoPonteH = servicoControladorPulverizacaoPonteH;
        this.servicoControladorPulverizacaoTransistor = servicoControladorPulverizacaoTransistor;
    }
    public override ServicoControladorEspecifico<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>? Criar(IdentidadeTipoControlador identidade)
    {
        // A non-spraying identity returns null before the cast, so its value is never read as a
        // spraying enum.
        if (identidade.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Pulverizacao)
            return null;

        // Any value other than the two cases below falls through to the final null.
        switch ((IdentidadeTipoControladorPulverizacao)identidade.Valor)
        {
            case IdentidadeTipoControladorPulverizacao.Diametro:
                return servicoControladorPulverizacaoPonteH;
            case IdentidadeTipoControladorPulverizacao.Vazao:
                return servicoControladorPulverizacaoTransistor;
        }

        return null;
    }

    public override async Task<DomainEvent> ComandoCalibracaoAlterado(IdentidadeDispositivo solicitante, IdentidadeDispositivoControlando identidade, float litrosPorHectare, ushort tempoTotalMS, CancellationToken cancellationToken)
    {
        // Uses the same application-type check as Criar but answers with an event instead of null,
        // so callers always get a DomainEvent.
        if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Pulverizacao)
            return new ControladorNaoEncontrado(identidade);

        switch ((IdentidadeTipoControladorPulverizacao)identidade.IdentidadeTipoControlador.Valor)
        {
            // Only Vazao has a calibration handler, so a Diametro identity also ends at
            // ControladorNaoEncontrado even though Criar accepts it.
            case IdentidadeTipoControladorPulverizacao.Vazao:
                // litrosPorHectare, tempoTotalMS and the token are passed on unchanged, and the
                // event the transistor service produces is returned as is.
                return await servicoControladorPulverizacaoTransistor.ComandoCalibracaoAlterado(litrosPorHectare, tempoTotalMS, cancellationToken).NoSync();
        }

        return new ControladorNaoEncontrado(identidade);
    }
}
