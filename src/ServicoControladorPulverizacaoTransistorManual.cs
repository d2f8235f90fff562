/*
 * Connects a manually commanded spraying controller of the transistor type to bus traffic for one
 * controlled device at a time. Inicializado takes on a device only when the device's
 * controller-type identity matches, then loads the controller and fetches its current work. It
 * then gives the session's worked distance a default, saves, and subscribes four event handlers
 * whose registrations are kept together in one disposable. The shared identidade field gates the
 * lifecycle callbacks and the handlers, so events for other devices are ignored. Manual commands
 * go out as H-bridge output commands to ComponenteTeorico1, while status changes switch the
 * transistor output of ComponenteTeorico2.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Infraestrutura.Dependency;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasFrequencia;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasFrequencia.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Eventos;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using FabricaIdentidadeTipoAplicacao = Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao
{
    public partial class ServicoControladorPulverizacaoTransistorManual :
        ServicoControladorEspecificoPulverizacao,
        ServicoControladorEspecifico<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao>,
        IDisposable
    {
        /// <summary>
        /// Used both for request/response calls through Send and, in Inicializado, to register the
        /// event handlers whose registrations end up in disposable.
        /// </summary>
        private readonly Bus bus;
        private readonly EventosDominioControlador eventosDominioControlador;
        /// <summary>
        /// Supplies the repository that every callback and handler here uses to load the controller
        /// for this device's identity and to save it back.
        /// </summary>
        private readonly ServicoControlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoControlador;

        private const int IntervaloParaAtualizacaoDeAlarmeEmMinutos = 1;
        private const int IntervaloParaAtualizacaoDeAlarmeResumidosEmMinutos = 2;

        private readonly ServicoApontamentoAlarme<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoApontamentoAlarme;

        private readonly ServicoApontamentoAlarmeResumido<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoApontamentoAlarmeResumido;

        /// <summary>
        /// Holds the container with the four handler registrations created in Inicializado. It is
        /// null until then, and disposing it stops those events from reaching this instance.
        /// </summary>
        private IDisposable disposable;
        /// <summary>
        /// Identity of the device this instance serves. It is null before Inicializado passes its
        /// type check and after Dispose. Handlers compare it with the incoming identity, and the
        /// manual command and frequency paths return early while it is null.
        /// </summary>
        private IdentidadeDispositivoControlando identidade;
        /// <summary>
        /// Filled in Inicializado from the ObterTrabalho response through TryGetValue.
        /// </summary>
        private Trabalho trabalhoAtual;
        bool horario;
        bool antiHorario;
        /// <summary>
        /// The (Pulverizacao, Transistor) pair that Inicializado compares with the device's
        /// controller type; controllers of any other type are left untouched by this instance.
        /// </summary>
        private readonly IdentidadeTipoControlador identidadeTipoControlador = new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Pulverizacao, TipoControlador.Transistor);

        public ServicoControladorPulverizacaoTransistorManual(
            Bus bus,
            EventosDominioControlador eventosDominioControlador,
            ServicoControlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> servicoControlador,
            ServicoApontamentoAlarme<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> servicoApontamentoAlarme,
            ServicoApontamentoAlarmeResumido<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> servicoApontamentoAlarmeResumido)
        {
            this.bus = bus;
            this.eventosDominioControlador = eventosDominioControlador;
            this.servicoControlador = servicoControlador;
            this.servicoApontamentoAlarme = servicoApontamentoAlarme;
            this.servicoApontamentoAlarmeResumido = servicoApontamentoAlarmeResumido;

        }

        /// <summary>
        /// Ends the subscriptions and clears identidade, so a later manual command or frequency
        /// event returns before touching the repository.
        /// </summary>
        public void Dispose()
        {
            disposable?.Dispose();
            identidade = null;
        }

        public async Task Inicializado(
            Controlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // A type mismatch returns before identidade is assigned, so this instance stays
            // inactive for that device.
            if (identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
                return;

            // Assigned before the repository lookup, so identidade stays set even when no
            // controller is found and the method returns without subscribing.
            identidade = ctrl.DispositivoControlando.Identidade;
            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

            if (controlador == null)
                return;

            // The work is looked up by the device's identity plus the work identity recorded in
            // the controller's per-application work.
            var trabalhoResponse = await bus.Send(new ObterTrabalho(identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao.Identidade.IdentidadeTrabalho), cancellationToken).NoSync();
            // The error output of TryGetValue is discarded; only the value output is kept in
            // trabalhoAtual.
            trabalhoResponse.TryGetValue(out trabalhoAtual, out _);

            var valorIndicador = controlador.SessaoDeTrabalho.ValorIndicador;
            // The null-coalescing assignment sets a value only when none exists: a null distance
            // becomes Kilometre.Zero, while an existing 3.5 km stays 3.5 km.
            valorIndicador.DistanciaTrabalhada ??= Kilometre.Zero;

            // Persists the defaulted distance before any handler is registered, so handlers that
            // restore the controller read the stored state.
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

            // Collecting the four registrations in one container lets a single Dispose, from
            // Finalizado or Dispose, remove them all.
            var disposableContainer = new DisposableContainer();
            disposableContainer.Add(bus.RegisterEventHandler<DispositivoControlandoAlterado>(new TransientEventMessageHandler<DispositivoControlandoAlterado>(EventoDispositivoControlandoAlterado)));
            disposableContainer.Add(bus.RegisterEventHandler<StatusSaidaTransistorAlterado>(new TransientEventMessageHandler<StatusSaidaTransistorAlterado>(EventoStatusSaidaTransistorAlterado)));
            disposableContainer.Add(bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(new TransientEventMessageHandler<StatusSaidaPonteHAlterado>(EventoSaidaPonteHAlterado)));
            disposableContainer.Add(bus.RegisterEventHandler<StatusEntradaFrequenciaAlterado>(new TransientEventMessageHandler<StatusEntradaFrequenciaAlterado>(EventoEntradaFrequenciaAlterado)));
            disposable = disposableContainer;

        }

        public async Task Finalizado(
            Controlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // Only the device this instance holds is finalized. Its subscriptions are disposed
            // after Controlando completes. Unlike Dispose, identidade is left assigned here.
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            await Controlando(ctrl, cancellationToken).NoSync();

            disposable?.Dispose();
        }

        public async Task TrocouComando(
            Controlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // No identity check happens here; the comparison with identidade is made inside
            // Controlando.
            await Controlando(ctrl, cancellationToken).NoSync();
        }

        public async Task TrocouStatus(
            Controlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // Ignores status changes for controllers of other devices before any output command is
            // sent.
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            // The transistor command is sent only when the controller reports a status change.
            // Status true sends 100 and false sends 0, addressed to ComponenteTeorico2 of the
            // device.
            if (ctrl.TrocouStatus)
            {
                await bus.Send(new AlterarComandoSaidaTransistor(
                    ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    ctrl.DispositivoControlando.ComponenteTeorico2.IdentidadeComponente,
                    new ComandoSaidaTransistor(ctrl.Status ? 100 : 0)), cancellationToken).NoSync();
            }

            // Runs after the output command has been awaited, so the command is sent first.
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
        /// The horario and antiHorario parameters shadow the fields of the same names; the fields
        /// are not assigned here. Every path returns AlteracaoRealizada.SemMudancas.
        /// </summary>
        public async Task<DomainEvent> ComandoControladorManualAlterado(bool horario, bool antiHorario, float potencia, ushort tempo, float pulsosPorMinutos, CancellationToken cancellationToken)
        {
            if (identidade == null)
                return AlteracaoRealizada.SemMudancas;

            // Restores the controller by the stored identity rather than receiving it as an
            // argument, so the command always targets the device captured in Inicializado.
            var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();

            if (controlador == null)
                return AlteracaoRealizada.SemMudancas;

            // Both theoretical components must have identities before a command is sent, even
            // though only ComponenteTeorico1 is addressed below.
            if (controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null ||
                controlador.DispositivoControlando.ComponenteTeorico2.IdentidadeComponente == null)
            {
                return AlteracaoRealizada.SemMudancas;
            }
            // The ushort tempo is passed as both time arguments of ComandoSaidaPonteH, alongside
            // the power and the two direction flags.
            var comando = new ComandoSaidaPonteH(potencia,horario,antiHorario, tempo, tempo);
            // Sent to ComponenteTeorico1 of the device held in identidade.
            await bus.Send(new AlterarComandoSaidaPonteH(
                identidade.IdentidadeDispositivo,
                controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                comando), cancellationToken).NoSync();

            return AlteracaoRealizada.SemMudancas;
        }

        /// <summary>
        /// Reacts to frequency input changes only for the component registered as
        /// ComponenteTeorico1 of this instance's device; notifications from any other component
        /// return before anything is saved.
        /// </summary>
        private async Task EventoEntradaFrequenciaAlterado(StatusEntradaFrequenciaAlterado notification, CancellationToken cancellationToken)
        {
            if (identidade == null) return;

            var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
            if (controlador == null) return;

            // Matches by component identity, because the subscription receives frequency events
            // from every component on the bus.
            if (controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente != notification.IdentidadeComponente)
            {
                return;
            }

            // Speed is converted to metres per second, and the controller's width is converted
            // from double to float.
            var velocidade = controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value;
            var largura = controlador.Largura.Value.DoubleToFloat();

            // When the return is not calibrated, the width becomes the sum of the widths of the
            // sections whose Status is true. For example, active sections of 2.5 m and 3 m with a
            // third inactive section give 5.5.
            if (controlador.DispositivoControlando.Parametros.ComRetornoCalibrado == false)
            {
                largura = controlador.SessaoDeTrabalho.Secoes.Where(x => x.Status).Sum(x => x.Largura.Value.DoubleToFloat());
            }

            // Saves the controller, calls TrocouEletronica with it, and then saves it again after
            // that call returns.
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
            await eventosDominioControlador.TrocouEletronica(controlador, cancellationToken).NoSync();
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        }
        private Task EventoStatusSaidaTransistorAlterado(StatusSaidaTransistorAlterado notification, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the stored controller's parameters in step with changes to the controlled device,
        /// for example the ComRetornoCalibrado flag that the frequency handler reads.
        /// </summary>
        private async Task EventoDispositivoControlandoAlterado(DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
        {
            // Changes to any other controlled device are ignored.
            if (identidade != notification.DispositivoControlando.Identidade) return;
            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

            if (controlador == null)
                return;

            // The notification's parameter collection replaces the stored values, and the result
            // is saved right after.
            controlador.DispositivoControlando.Parametros.SubstituirValores(notification.DispositivoControlando.ColecaoParametros);

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        }
        /// <summary>
        /// Compares the controller's identity with identidade and returns a completed task in both
        /// branches.
        /// </summary>
        private Task Controlando(
            Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> controlador,
            CancellationToken cancellationToken)
        {
                if (identidade != controlador.DispositivoControlando.Identidade)
                    return Task.CompletedTask;

                return Task.CompletedTask;
        }

        
    }
}
