/*
 * Runs the spray controller of the "Nenhum" type, which sets its flow target directly from dose,
 * speed and width. Inicializado binds the instance to one controller identity, fills in missing
 * defaults, saves them, and subscribes to transistor output status events on the bus. Each later
 * notification either receives or reloads the controller, checks it against the bound identity,
 * and then sends a flow command or updates stored state. Finalizado sends one last command and
 * then calls Dispose, which drops the subscription and clears the identity, so later calls do
 * nothing until the next initialization.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.CalibracoesFluxometro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao
{
    public class ServicoControladorPulverizacaoNenhum : ServicoControladorEspecificoPulverizacao, IDisposable
    {
        /// <summary>
        /// Used to raise the electronics-changed event after a section's current reading is saved.
        /// </summary>
        private readonly EventosDominioControlador eventosDominioControlador;
        private readonly Bus bus;

        /// <summary>
        /// Type key this service answers to; Inicializado ignores controllers whose type differs
        /// from this pair.
        /// </summary>
        private readonly IdentidadeTipoControlador identidadeTipoControlador = new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Pulverizacao, TipoControladorPulverizacao.Nenhum);
        /// <summary>
        /// Supplies the repository that every handler uses to load and save the bound controller.
        /// </summary>
        private readonly ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> servicoControlador;

        /// <summary>
        /// Identity of the single controller bound by Inicializado. It is null before that and
        /// after Dispose, and each handler compares against it before acting.
        /// </summary>
        private IdentidadeDispositivoControlando identidade;
        /// <summary>
        /// Holds the bus subscription so it can be released on re-initialization or disposal.
        /// </summary>
        private IDisposable disposable;

        public ServicoControladorPulverizacaoNenhum(EventosDominioControlador eventosDominioControlador,
                                        Bus bus,
                                        ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> servicoControlador)
        {
            this.eventosDominioControlador = eventosDominioControlador;
            this.bus = bus;
            this.servicoControlador = servicoControlador;
        }

        public void Dispose()
        {
            // Releasing the subscription stops new transistor events, and clearing the identity
            // then makes the other entry points return early.
            disposable?.Dispose();
            identidade = null;
        }

        public async Task Inicializado(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            // A controller of another type leaves the current binding and subscription untouched.
            if (identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador) return;
            identidade = ctrl.DispositivoControlando.Identidade;

            // The stored copy is loaded for saving, instead of editing the passed ctrl, so the
            // defaults set below are persisted.
            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
            if (controlador == null) return;

            // The two limits are filled independently: a stored minimum of 5 km/h with no maximum
            // keeps 5 and only gains 100 km/h as its maximum.
            if (!controlador.DispositivoControlando.Parametros.VelocidadeMinima.HasValue || !controlador.DispositivoControlando.Parametros.VelocidadeMaxima.HasValue)
            {
                if (!controlador.DispositivoControlando.Parametros.VelocidadeMinima.HasValue) controlador.DispositivoControlando.Parametros.VelocidadeMinima = new KilometrePerHour(0);
                if (!controlador.DispositivoControlando.Parametros.VelocidadeMaxima.HasValue) controlador.DispositivoControlando.Parametros.VelocidadeMaxima = new KilometrePerHour(100);
            }

            var valorIndicador = controlador.SessaoDeTrabalho.ValorIndicador;
            // TrocouPosicao adds to this value through .Value, so it must hold a number before any
            // position change arrives.
            if (!valorIndicador.DistanciaTrabalhada.HasValue) valorIndicador.DistanciaTrabalhada = Kilometre.Zero;

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

            // Dropping any previous subscription before registering keeps a repeated
            // initialization from handling each transistor event twice.
            disposable?.Dispose();
            var disposableContainer = new DisposableContainer();
            disposableContainer.Add(bus.RegisterEventHandler<StatusSaidaTransistorAlterado>(EventoStatusSaidaTransistorAlterado));
            disposable = disposableContainer;
        }
        /// <summary>
        /// A last flow command is sent before the subscription is dropped and the identity cleared.
        /// After this, all handlers return early. Another controller's end leaves this one running.
        /// </summary>
        public async Task Finalizado(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            // Only the bound controller can end the session. The command is sent while the
            // identity is still set, because Controlando returns without sending once it is
            // cleared.
            if (identidade != ctrl.DispositivoControlando.Identidade) return;
            await Controlando(ctrl, cancellationToken).NoSync();
            Dispose();
        }
        /// <summary>
        /// There is no identity check here because Controlando performs it. The same holds for the
        /// status and work change handlers below.
        /// </summary>
        public async Task TrocouComando(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }
        public async Task TrocouPosicao(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
            if (controlador == null) return;

            // The flow command is computed from the freshly loaded controller, so it reflects the
            // stored command together with the new position.
            await Controlando(controlador, cancellationToken).NoSync();
            // Distance accrues only while the controller is active: with 1.2 km stored and a 50 m
            // step, the value becomes 1.25 km. When Status is false, the step is not added, but
            // the controller is still saved.
            if (controlador.Status) controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada = controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada.Value + controlador.StatusPosicao.Distancia.ToKilometre();
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        }

        public async Task TrocouStatus(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }
        public async Task TrocouTrabalhoPorAplicacao(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }
        public async Task TrocouTrabalho(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }

        /// <summary>
        /// Receives transistor output changes from any component. Only a section wired to the
        /// reporting component is updated, and only while an identity is bound.
        /// </summary>
        private async Task EventoStatusSaidaTransistorAlterado(StatusSaidaTransistorAlterado notification, CancellationToken cancellationToken)
        {
            if (identidade == null) return;

            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
            if (controlador == null) return;

            // Sections are paired by index: position i in the device's section list and in the
            // controller's section list are treated as the same section.
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                if (controlador.DispositivoControlando.Secoes[i].ComponenteTeorico1.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    controlador.Secoes[i].Sensores.Amper = notification.StatusSaidaTransistor.Ampere;
                    // Only the first matching section receives the current reading.
                    break;
                }
            }
            
            // The save and the electronics event run even when no section matched, so every
            // transistor event received while bound produces a TrocouEletronica notification.
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
            await eventosDominioControlador.TrocouEletronica(controlador, cancellationToken).NoSync();
        }
        
        private async Task Controlando(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> controlador, CancellationToken cancellationToken)
        {
            if (identidade != controlador.DispositivoControlando.Identidade) return;

            // The dose is in litres per hectare and the speed is converted to metres per second
            // before the product below.
            float doseReal = controlador.Comando.Comando.LitrosPorHectare.DoubleToFloat();
            float velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value.DoubleToFloat();
            float largura = controlador.Largura.Value.DoubleToFloat();

            // Converts the dose to litres per minute: speed times width gives area per second,
            // times 60 gives area per minute, and dividing by 10000 turns square metres into
            // hectares. For 100 L/ha at 2 m/s over 20 m: 100 × 2 × 20 × 60 / 10000 = 24 L/min.
            var litrosPorMinuto = doseReal * velocidade * largura * 60 / 10000;

            // The target is addressed to the device's ComponenteTeorico1 component, which is the
            // flow controller that receives the new rate.
            await bus.Send(new AlterarComandoControladorFluxo(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, new ComandoControladorFluxo(litrosPorMinuto)), cancellationToken).NoSync();

        }
        /// <summary>
        /// This controller type does not apply calibration input: both branches return SemMudancas,
        /// whether or not the identity matches.
        /// </summary>
        public async Task<DomainEvent> ComandoPulverizacaoCalibrarPulsosFluxometroAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Second tempoUtilizadoNaColeta, float volumenColetadoPorBicoEmMililitro, int secaoParaFazerColeita, CancellationToken cancellationToken)
        {
            if (identidade == null || identidadeDispositivoControlando != identidade) return AlteracaoRealizada.SemMudancas;
            return AlteracaoRealizada.SemMudancas;
        }
        /// <summary>
        /// Likewise, the tank fill level is not stored, and the result is SemMudancas in every
        /// case.
        /// </summary>
        public async Task<DomainEvent> ComandoPulverizacaoLitrosAbastecidoNoTanqueAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, float litrosNoTanque, CancellationToken cancellationToken)
        {
            if (identidade == null || identidadeDispositivoControlando != identidade) return AlteracaoRealizada.SemMudancas;
            return AlteracaoRealizada.SemMudancas;
        }
    }
}
