/*
 * Defines the transistor variant of the spraying controller service. It adds no behaviour of its
 * own: it only fixes the controller type identity passed to ServicoControladorPulverizacaoBase and
 * forwards the injected ServicoControlador, ServicoApontamentoAlarme and Bus to it unchanged.
 */
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposControlador;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao;

public class ServicoControladorPulverizacaoTransistor
    : ServicoControladorPulverizacaoBase
{
    /// <summary>
    /// The identity pairs FabricaIdentidadeTipoAplicacao.Pulverizacao with the Vazao member of
    /// IdentidadeTipoControladorPulverizacao. The cast keeps only the low byte of that enum value.
    /// Both injected services must use the same seven spraying type arguments that the base class
    /// expects. The class is registered through CreateSingleton in ControladorModeloPulverizacao.
    /// </summary>
    public ServicoControladorPulverizacaoTransistor(ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> servicoControlador,
                                                    ServicoApontamentoAlarme<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> servicoApontamentoAlarme,
                                                    Bus bus)
        : base(new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Pulverizacao, (byte)IdentidadeTipoControladorPulverizacao.Vazao), servicoControlador, servicoApontamentoAlarme, bus)
    {

    }

    
}
