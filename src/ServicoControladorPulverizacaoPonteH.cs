/*
 * Drives a sprayer controller whose flow is set through a flow controller component and whose
 * sections are switched through PonteH outputs, turning controller lifecycle callbacks and bus
 * events into commands, stored readings and alarms. Inicializado must run first: it accepts only
 * controllers of the matching type, stores their identity, fills missing readings with zero,
 * registers bus handlers and starts the position and motor watchdog timers. The lifecycle
 * callbacks act only for that stored identity, while the bus handlers and timer callbacks return
 * early while it is null. Command, status, job and position changes lead to Controlando, which
 * computes litres per minute from dose, speed and width and sends that setpoint to the flow
 * controller. Flow status events turn the measured litres per minute back into a dose per hectare,
 * which is saved through the repository. Finalizado and Dispose remove the registrations and clear
 * the identity.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Infraestrutura.ProcessReactor.Notification;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes.Eventos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.Mensagens;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.Mensagens.Eventos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Trabalhos.Eventos;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Percentage;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.DispositivosControlando;
using Solribex.Dominio.Modelo.Estrutura;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.MessagePackSerializer;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.FalhasComando;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Geometrias;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Status;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Eventos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.FalhasComando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Status;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPontaImplemento.Sensores;
using Solribex.Maquina.Mensagens.ModuloControlador.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;




namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao
{
    /// <summary>
    /// Serves one controller at a time: the identidade field holds the one being served, so a later
    /// matching Inicializado replaces it and every callback then follows the new one.
    /// </summary>
    public class ServicoControladorPulverizacaoPonteH : ServicoControladorEspecifico<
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
        /// Minimum gap, in seconds of position time, between two resumed FluxoParado alarms raised
        /// when the flow controller rejects a setpoint. It is also the start value of
        /// totalTimeSecondAlarmeResumidoQtProduto.
        /// </summary>
        private const float TotalTimeSecondAlarmeResumido = 30.0f;

        private readonly Bus bus;
        private readonly ServicoControlador<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servico;

        private readonly RepositorioControlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> repositorioControlador;

        private readonly ServicoApontamentoAlarme<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoApontamentoAlarme;

        private readonly ServicoApontamentoAlarmeResumido<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoApontamentoAlarmeResumido;

        /// <summary>
        /// Position watchdog. Inicializado sets it to 2 minutes and TrocouPosicao restarts it, so
        /// it fires only when position updates stop arriving.
        /// </summary>
        private readonly System.Timers.Timer timerSensorPosicao;
        /// <summary>
        /// Motor watchdog. It waits 60 s after Inicializado, then 5 s once the first flow status
        /// event arrives, because that handler stops it and restarts it with the shorter interval.
        /// </summary>
        private readonly System.Timers.Timer timerMotor;
        private readonly System.Timers.Timer timerCalibracao;

        /// <summary>
        /// Only controllers whose device type equals this Pulverizacao/Diametro pair are handled.
        /// Inicializado compares against it before storing any identity.
        /// </summary>
        private readonly IdentidadeTipoControlador identidadeTipoControlador = new(FabricaIdentidadeTipoAplicacao.Pulverizacao, (byte)IdentidadeTipoControladorPulverizacao.Diametro);
        /// <summary>
        /// Identity of the controller being served. It is null before Inicializado accepts one and
        /// after Finalizado or Dispose, and the bus handlers and timer callbacks return early while
        /// it is null.
        /// </summary>
        private IdentidadeDispositivoControlando? identidade;
        /// <summary>
        /// Position timestamps of the last alarm of each kind. Inicializado resets them to the
        /// epoch, so the first elapsed-time check always passes.
        /// </summary>
        private SolribexEpochDateTime alarmeResumidoQtProduto;

        private SolribexEpochDateTime alarmeRpmMaxima;
        private SolribexEpochDateTime alarmeVelocidadeMaxima;
        /// <summary>
        /// Updated only when EnviarComandoControladorFluxo raises its resumed FluxoParado alarm. It
        /// is then compared against the 30-second gap.
        /// </summary>
        private SolribexEpochDateTime alarmeSemEletronica;
        private SolribexEpochDateTime alarmeSemSensorPosicao;
        private float totalTimeSecondAlarmeResumidoQtProduto = TotalTimeSecondAlarmeResumido;
        /// <summary>
        /// Position time of the last setpoint that Controlando let through, used by its one-second
        /// throttle.
        /// </summary>
        private SolribexEpochDateTime ultimoControlando;

        /// <summary>
        /// Flow controller litre total read in ConfigurarControladorMotor. While the live total
        /// still equals it and flow is under 10 L/min, the measured dose is reported as zero.
        /// </summary>
        private uint? litrosMotorInicial;
        /// <summary>
        /// Latest litre total reported by a flow status event.
        /// </summary>
        private uint? litrosMotorAtual;

        /// <summary>
        /// Tank level computed in Inicializado as a percentage of tank capacity, or 1 when no
        /// percentage is set.
        /// </summary>
        private float nivelTanque;

        /// <summary>
        /// Litres per minute last computed by Controlando and sent as the flow setpoint; it is zero
        /// while the controller status is off.
        /// </summary>
        private float? litrosPorMinutoTeorico;
        /// <summary>
        /// Setpoint from the previous pass through Controlando, which is the centre of its ±2 L/min
        /// band.
        /// </summary>
        private float? litrosPorMinutoTeoricoAnterior;
        private float? rpmMaximo;

        /// <summary>
        /// Holds the bus handler registrations made in Inicializado, so Finalizado and Dispose can
        /// remove them together.
        /// </summary>
        private DisposableContainer? disposable;

        /// <summary>
        /// Cleared whenever Inicializado runs, the controller status turns on, or the device
        /// parameters are reloaded.
        /// </summary>
        private bool teveAlarmeQtProduto;
        /// <summary>
        /// Simulated speed in metres per second. carregaSimulada decides whether it replaces the
        /// GPS speed when the flow status handler computes the measured dose per hectare.
        /// </summary>
        private float velocidadeSimulada;
        private bool carregaSimulada;

        /// <summary>
        /// Set when a FluxoParado alarm is created and cleared by every flow controller status
        /// event.
        /// </summary>
        private bool gerouAlarmeMotor;

        /// <summary>
        /// The timers are created with a 5 s interval but are not started and have no handlers;
        /// Inicializado sets the intervals it uses and attaches the callbacks.
        /// </summary>
        public ServicoControladorPulverizacaoPonteH(
            Bus bus,
            ServicoControlador<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servico,
            RepositorioControlador<
            MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> repositorioControlador,
            ServicoApontamentoAlarme<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoApontamentoAlarme,
            ServicoApontamentoAlarmeResumido<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            IndicadoresPulverizacao,
            SensoresPulverizacao,
            ComandoPulverizacao> servicoApontamentoAlarmeResumido)
        {
            this.bus = bus;
            this.servico = servico;
            this.repositorioControlador = repositorioControlador;
            this.servicoApontamentoAlarme = servicoApontamentoAlarme;
            this.servicoApontamentoAlarmeResumido = servicoApontamentoAlarmeResumido;

            this.timerSensorPosicao = new System.Timers.Timer(5000);
            this.timerMotor = new System.Timers.Timer(5000);
            this.timerCalibracao = new System.Timers.Timer();
        }

        /// <summary>
        /// Disposes the timers and bus registrations, then clears the identity so any late timer
        /// tick or event returns early.
        /// </summary>
        public void Dispose()
        {
            this.timerSensorPosicao.Dispose();
            this.timerCalibracao.Dispose();
            this.timerMotor.Dispose();

            disposable?.Dispose();
            identidade = null;
        }

        /// <summary>
        /// Prepares the service for a newly started controller: it fills defaults, resets alarm and
        /// counter state, registers bus handlers, configures the motor and arms both watchdogs, in
        /// that order.
        /// </summary>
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
            // Controllers of another type are ignored, and identidade is left untouched.
            if (identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
                return;

            identidade = ctrl.DispositivoControlando.Identidade;

            // The stored copy is loaded for saving so the defaults below are persisted. ctrl is
            // still used for the tank level and the motor configuration.
            Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao>? controlador
                    = await repositorioControlador.ObterParaSalvar(identidade, cancellationToken).NoSync();
            // Returns before any handler or timer is set up; identidade stays set.
            if (controlador == null) return;

            ParametroTipoAplicacaoPulverizacao parametros
                = controlador.DispositivoControlando.Parametros;

            // ??= only fills values that are null, so readings already stored survive a restart of
            // the controller.
            parametros.CorrenteMaximaValvula
                ??= 500;

            controlador.Indicador.TempoParado
                ??= 0;

            controlador.Indicador.RendimentoHectare
                ??= 0;

            controlador.Indicador.TempoTrabalhado
                ??= 0;

            controlador.Indicador.TempoTranslado
                ??= 0;

            controlador.Sensores.DoseTeoricaLitrosPorHec
                ??= 0;

            controlador.Sensores.LitrosPorMinuto
                ??= 0;

            controlador.Sensores.DoseRealLitrosPorHec
                ??= 0;

            controlador.Sensores.ErroDosePorcentagem
                ??= 0;

            controlador.Sensores.Velocidade
                ??= 0;

            controlador.Indicador.AreaAplicada
                ??= 0;

            controlador.Indicador.DistanciaAplicada
                ??= 0;

            controlador.Indicador.QuantidadedeAbastecimento ??= 0;

            // Saved once, after all defaults are filled.
            await repositorioControlador.Salvar(controlador, cancellationToken).NoSync();

            // Epoch timestamps make every "seconds since the last alarm" check pass on the first
            // occurrence.
            alarmeResumidoQtProduto = SolribexEpochDateTime.Epoch;
            alarmeRpmMaxima = SolribexEpochDateTime.Epoch;
            alarmeVelocidadeMaxima = SolribexEpochDateTime.Epoch;
            ultimoControlando = SolribexEpochDateTime.Epoch;
            alarmeSemEletronica = SolribexEpochDateTime.Epoch;
            alarmeSemSensorPosicao = SolribexEpochDateTime.Epoch;
            // Litre counters and setpoint history start at zero. ConfigurarControladorMotor then
            // replaces litrosMotorInicial when the flow controller answers.
            litrosMotorInicial = 0;
            litrosMotorAtual = 0;
            litrosPorMinutoTeorico = 0;
            litrosPorMinutoTeoricoAnterior = 0;
            rpmMaximo = 0;
            teveAlarmeQtProduto = false;

            // The tank level is the configured percentage of capacity. For example, 20 % of a 3000
            // L tank gives 20 × 3000 / 100 = 600. A missing or zero percentage yields 1.
            if (ctrl.DispositivoControlando.Parametros.NivelErroDesligamentoValvula == null
                || ctrl.DispositivoControlando.Parametros.NivelErroDesligamentoValvula == 0)
                nivelTanque = 1;
            else
                nivelTanque = ctrl.DispositivoControlando.Parametros.NivelErroDesligamentoValvula.Value
                    * ctrl.DispositivoControlando.Parametros.CapacidadeDoTanque.Value
                    / 100;

            // Earlier registrations are disposed first, so a repeated Inicializado does not leave
            // duplicate bus handlers.
            disposable?.Dispose();
            disposable = new DisposableContainer();
            disposable.Add(bus.RegisterEventHandler(new TransientEventMessageHandler<StatusControladorFluxoAlterado>(EventoStatusControladorFluxoAlterado)));
            disposable.Add(bus.RegisterEventHandler(new TransientEventMessageHandler<StatusSaidaPonteHAlterado>(EventoStatusPonteHAlterado)));
            disposable.Add(bus.RegisterEventHandler(new TransientEventMessageHandler<DispositivoControlandoAlterado>(EventoDispositivoControlandoAlterado)));


            // Sends the PID gains and current limits to the flow controller and records its litre
            // total, which the dose calculation compares against.
            await ConfigurarControladorMotor(ctrl, cancellationToken).NoSync();

            // Setting Interval while the timer is enabled restarts the count with the new value,
            // so the position watchdog first fires 2 minutes from here.
            timerSensorPosicao.Elapsed += TempoSemSinalSensorPosicao;
            timerSensorPosicao.Enabled = true;
            timerSensorPosicao.AutoReset = true;
            timerSensorPosicao.Interval = 120000;//2 minutos

            // Before any flow status arrives, the motor watchdog waits 60 s; the flow status
            // handler later shortens this to 5 s.
            timerMotor.Elapsed += TempoSemSinalMotor;
            timerMotor.Enabled = true;
            timerMotor.AutoReset = true;
            timerMotor.Interval = 60000;

            timerSensorPosicao.Start();
            timerMotor.Start();
        }

        /// <summary>
        /// Ends service of the matching controller: watchdogs stop and lose their handlers, one
        /// last setpoint pass runs, and the bus registrations are removed.
        /// </summary>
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
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            // Both watchdogs are stopped and detached before the final pass, so no new tick can
            // raise an alarm for a controller that is being finalised.
            this.timerSensorPosicao.Stop();
            this.timerMotor.Stop();

            this.timerSensorPosicao.Elapsed -= TempoSemSinalSensorPosicao;
            this.timerMotor.Elapsed -= TempoSemSinalMotor;

            // One forced Controlando pass sends the setpoint for the current state; it does
            // nothing unless the command is Controlar or Calibrar.
            await Controlando(ctrl, true, cancellationToken).NoSync();

            disposable?.Dispose();
            // Clearing identidade last makes the bus handlers and any late tick return early from
            // here on.
            identidade = null;
        }

        /// <summary>
        /// Reacts to a new command on the matching controller by branching on its type. Each branch
        /// either stops the outputs, updates the stored theoretical dose, or sends simulated-speed
        /// setpoints.
        /// </summary>
        public async Task TrocouComando(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            switch (ctrl.Comando.Comando.TipoComando)
            {
                // Nenhum sends default-constructed commands to the flow controller and to each
                // section's PonteH output.
                case ComandoPulverizacao.TipoComandoPulverizacao.Nenhum:
                    {
                        var comandoNenhum = new ComandoControladorFluxo();
                        var comandoNenhumSaidaPonteH = new ComandoSaidaPonteH();
                        await EnviaComandoTodosControladoresFluxo(ctrl, comandoNenhum, true, cancellationToken).NoSync();
                        await EnviaComandoTodosPonteH(ctrl, comandoNenhumSaidaPonteH, true, true, cancellationToken).NoSync();
                        break;
                    }
                // Controlar and Calibrar share one path. Only Controlar copies DoseProduto1 into
                // the theoretical dose, so Calibrar keeps the dose already stored.
                case ComandoPulverizacao.TipoComandoPulverizacao.Controlar:
                case ComandoPulverizacao.TipoComandoPulverizacao.Calibrar:
                    {
                        var controlador = await repositorioControlador.ObterParaSalvar(identidade, cancellationToken).NoSync();
                        if (controlador != null)
                        {
                            // This inner switch reads the command from the stored copy, not from
                            // ctrl.
                            switch (controlador.Comando.Comando.TipoComando)
                            {
                                case ComandoPulverizacao.TipoComandoPulverizacao.Controlar:
                                    controlador.Sensores.DoseTeoricaLitrosPorHec = controlador.Comando.Comando.DoseProduto1;
                                    break;
                            }
                            await repositorioControlador.Salvar(controlador, cancellationToken).NoSync();

                            // A forced pass makes the new dose take effect at once, without
                            // waiting for the next status, job or position change.
                            await Controlando(ctrl, true, cancellationToken).NoSync();
                        }
                        break;
                    }
                // Limpar clears the theoretical dose. Only when DoseProduto1 is zero or negative
                // is the flow controller set to 0 L/min and every section output switched off.
                case ComandoPulverizacao.TipoComandoPulverizacao.Limpar:
                    {
                        var controlador = await repositorioControlador.ObterParaSalvar(identidade, cancellationToken).NoSync();
                        if (controlador != null)
                            controlador.Sensores.DoseTeoricaLitrosPorHec = 0;

                        await repositorioControlador.Salvar(controlador, cancellationToken).NoSync();

                        if (ctrl.Comando.Comando.DoseProduto1 <= 0)
                        {
                            ComandoControladorFluxo comandoParar = new(0);
                            // ComandoPonteH(false) builds the same command that
                            // AlterarEletronicaSecoes sends for a section whose status is off.
                            ComandoSaidaPonteH comandoPararPonteH = ComandoPonteH(false);
                            await EnviaComandoTodosControladoresFluxo(ctrl, comandoParar, true, cancellationToken).NoSync();
                            await EnviaComandoTodosPonteH(ctrl, comandoPararPonteH, true, false, cancellationToken).NoSync();
                        }
                        break;
                    }
                // SimularVelocidade with DoseProduto1 equal to -1 ends the simulation and stops
                // flow and sections; any other value starts or updates it.
                case ComandoPulverizacao.TipoComandoPulverizacao.SimularVelocidade:
                    {
                        var controlador = await repositorioControlador.ObterParaSalvar(identidade, cancellationToken).NoSync();
                        if (controlador != null)
                            controlador.Sensores.DoseTeoricaLitrosPorHec = 0;

                        await repositorioControlador.Salvar(controlador, cancellationToken).NoSync();

                        if (ctrl.Comando.Comando.DoseProduto1 == -1)
                        {
                            carregaSimulada = false;
                            ComandoControladorFluxo comandoParar = new(0);
                            ComandoSaidaPonteH comandoPararPonteH = ComandoPonteH(false);
                            await EnviaComandoTodosControladoresFluxo(ctrl, comandoParar, true, cancellationToken).NoSync();
                            await EnviaComandoTodosPonteH(ctrl, comandoPararPonteH, true, false, cancellationToken).NoSync();
                        }
                        else
                        {
                            // Speed is stored in metres per second, and carregaSimulada makes the
                            // flow status handler use it in place of GPS speed.
                            velocidadeSimulada = ctrl.Comando.Comando.Velocidade.ToMetrePerSecond().Value;
                            carregaSimulada = true;
                            // For each section, a per-section setpoint is sent for each product
                            // dose that is not -1, product 1 first and then product 2. Both go to
                            // the same section component.
                            for (byte i = 0; i < ctrl.Secoes.Count; i++)
                            {
                                if (ctrl.Comando.Comando.DoseProduto1 != -1)
                                {
                                    await CarregarVelocidadeSimulada(ctrl, velocidadeSimulada, ctrl.Comando.Comando.DoseProduto1, i, cancellationToken).NoSync();
                                }


                                if (ctrl.Comando.Comando.DoseProduto2 != -1)
                                {
                                    await CarregarVelocidadeSimulada(ctrl, velocidadeSimulada, ctrl.Comando.Comando.DoseProduto2, i, cancellationToken).NoSync();
                                }
                            }
                        }

                        break;
                    }

            }
        }


        /// <summary>
        /// A status change re-sends the on/off state of every section output, then forces a
        /// setpoint pass. With the controller off and a Controlar or Calibrar command, that pass
        /// sends 0 L/min.
        /// </summary>
        public async Task TrocouStatus(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, LocalControlador secao,
            CancellationToken cancellationToken)
        {
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            // Turning the controller on clears the product alarm flag.
            if (ctrl.Status)
                teveAlarmeQtProduto = false;

            // Section outputs are switched before the setpoint pass, so the flow change follows
            // the new section state.
            await AlterarEletronicaSecoes(ctrl, cancellationToken).NoSync();
            await Controlando(ctrl, true, cancellationToken).NoSync();
        }

        public Task TrocouPosicao(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            // Each position of this controller restarts the 2-minute GPS watchdog.
            if (identidade == ctrl.DispositivoControlando.Identidade)
            {
                timerSensorPosicao.Stop();
                timerSensorPosicao.Start();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A change of job by application forces a setpoint pass for the matching controller.
        /// </summary>
        public async Task TrocouTrabalhoPorAplicacao(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            await Controlando(ctrl, true, cancellationToken).NoSync();
        }

        /// <summary>
        /// A job change forces a setpoint pass for the matching controller, so width and dose
        /// changes reach the flow controller at once.
        /// </summary>
        public async Task TrocouTrabalho(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            if (identidade != ctrl.DispositivoControlando.Identidade) return;

            await Controlando(ctrl, true, cancellationToken).NoSync();
        }

        /// <summary>
        /// Converts a dose in litres per hectare into litres per minute for one section: dose ×
        /// speed (m/s) × section width (m) × 60 / 10000. For 150 L/ha at 3 m/s over a 2 m section,
        /// that is 150 × 3 × 2 × 60 / 10000 = 5.4 L/min.
        /// </summary>
        private async Task CarregarVelocidadeSimulada(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, float velocidade, float doseProduto,
            byte secao, CancellationToken cancellationToken)
        {
            double calculo = 0;
            // A zero speed or dose sends 0 L/min instead of skipping the section.
            if (velocidade != 0 && doseProduto != 0)
            {
                calculo = doseProduto * velocidade * ctrl.DispositivoControlando.Secoes[secao].Largura.Value * 60 / 10000;
            }

            var comando = new ComandoControladorFluxo(ShapeMapExtensions.DoubleToFloat(calculo));
            await EnviaComandoControladorFluxoSecao(ctrl, comando, secao, true, cancellationToken).NoSync();
        }

        /// <summary>
        /// Computes the theoretical flow from dose, GPS speed and working width, then sends it to
        /// the flow controller. It returns at once for any command other than Controlar or
        /// Calibrar.
        /// </summary>
        private Task Controlando(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, bool force, CancellationToken cancellationToken)
        {
            if ((ctrl.Comando.Comando.TipoComando
            != ComandoPulverizacao.TipoComandoPulverizacao.Controlar)
            && (ctrl.Comando.Comando.TipoComando
            != ComandoPulverizacao.TipoComandoPulverizacao.Calibrar))
                return Task.CompletedTask;

            bool dentroDaFaixa = true;

            // With RetornoCalibrado set, the width is the sum of the sections active in the work
            // session, so closing sections lowers the setpoint. Otherwise it is the full
            // controller width.
            double largura = ctrl.Largura.Value;

            if (ctrl.DispositivoControlando.Parametros.RetornoCalibrado.GetValueOrDefault())
                largura
                    = ctrl.SessaoDeTrabalho.Secoes.Where(x => x.Status).Sum(x => x.Largura.Value);

            // Litres per minute = dose (L/ha) × speed (m/s) × 60 / 10000 × width (m). For example,
            // 100 L/ha at 2 m/s over 20 m gives 100 × 2 × 60 / 10000 × 20 = 24 L/min.
            float litrosPorMinutoCalculo = (float)(ctrl.Sensores.DoseTeoricaLitrosPorHec.GetValueOrDefault()
                * ctrl.StatusPosicao.Velocidade.ToMetrePerSecond().Value * 60 / 10000
                * largura);

            // While the controller status is off, the setpoint is forced to zero whatever the dose
            // and speed.
            if (ctrl.Status)
                litrosPorMinutoTeorico = litrosPorMinutoCalculo;
            else
                litrosPorMinutoTeorico = 0;

            // The new value is in range when it is within 2 L/min of the previous one. With 23
            // before, anything from 21 to 25 is in range.
            if (!((litrosPorMinutoTeorico >= (litrosPorMinutoTeoricoAnterior - 2))
                && (litrosPorMinutoTeorico <= (litrosPorMinutoTeoricoAnterior + 2))))
            {
                dentroDaFaixa = false;
            }

            // Only an out-of-range value that is not forced and arrives less than 1 s after the
            // last send is dropped. An in-range or forced value always goes through, and the calls
            // shown here all pass force as true.
            if (!dentroDaFaixa && !force && MathematicsExtensions.Subtract(ctrl.StatusPosicao.Horario, ultimoControlando).TotalSeconds.Value < 1)
            {
                return Task.CompletedTask;
            }

            // The time and value are recorded before sending, so the next pass measures its gap
            // and band from this one.
            ultimoControlando = ctrl.StatusPosicao.Horario;
            litrosPorMinutoTeoricoAnterior = litrosPorMinutoTeorico;

            // No setpoint is sent when ComponenteTeorico1 has no component.
            if (ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente != null)
            {
                EnviarComandoControladorFluxo(ctrl, cancellationToken);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends litrosPorMinutoTeorico to the flow controller on ComponenteTeorico1. It reads
        /// .Value, so Controlando must set the setpoint first.
        /// </summary>
        private async Task EnviarComandoControladorFluxo(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            IdentidadeComponente idMotor = ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente;

            var alterar = new AlterarComandoControladorFluxo(
                           ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo,
                           idMotor, new ComandoControladorFluxo(litrosPorMinutoTeorico.Value));

            AvisosControladorFluxo aviso = await bus.Send(alterar, cancellationToken).NoSync();

            // A rejected setpoint raises a resumed FluxoParado alarm only when a dose is set, the
            // controller is on, and at least 30 s of position time have passed since the last one.
            // With the last alarm at 100 s, a rejection at 120 s stays silent and one at 131 s
            // raises an alarm.
            if (aviso != AvisosControladorFluxo.Nenhum)
            {
                if (ctrl.Sensores.DoseTeoricaLitrosPorHec != 0)
                    if (ctrl.Status)
                        if (MathematicsExtensions.Subtract(ctrl.StatusPosicao.Horario, alarmeSemEletronica).TotalSeconds.Value
                            >= TotalTimeSecondAlarmeResumido)
                        {
                            await servicoApontamentoAlarmeResumido.Criar(FabricaIdentidadeAlarmePulverizacao.FluxoParado, -1, ctrl, false, CancellationToken.None).NoSync();
                            alarmeSemEletronica = ctrl.StatusPosicao.Horario;
                            gerouAlarmeMotor = true;
                        }
            }
        }
        #region Configurar Motor
        /// <summary>
        /// Pushes the PID gains, pulses per litre and current limits from the parameters to the
        /// flow controller on ComponenteTeorico1. It sends only when the controller's configuration
        /// differs.
        /// </summary>
        private async Task ConfigurarControladorMotor(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> controlador, CancellationToken cancellationToken)
        {
            // A missing or zero proportional gain resets all six motor parameters to defaults,
            // including any that were already set.
            if (controlador.DispositivoControlando.Parametros.Proporcional == null ||
                controlador.DispositivoControlando.Parametros.Proporcional == 0)
            {
                controlador.DispositivoControlando.Parametros.Proporcional = 0.01f;
                controlador.DispositivoControlando.Parametros.Integral = 10000f;
                controlador.DispositivoControlando.Parametros.Derivativa = 0f;
                controlador.DispositivoControlando.Parametros.PulsosPorLitro = 8;
                controlador.DispositivoControlando.Parametros.CorrenteMaximaValvula = 100;
                controlador.DispositivoControlando.Parametros.CorrenteMinimaValvula = 0;
            }

            // The component comes from ComponenteTeorico1 on each pass, so every iteration
            // addresses the same flow controller, once per section.
            for (int i = 0; i < controlador.DispositivoControlando.Secoes.Count; i++)
            {
                IdentidadeComponente idMotor = controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente;

                if (idMotor == null) continue;

                var obter = new ObterControladorFluxo(
                    controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    idMotor, false, false);

                var result = await bus.Send(obter, cancellationToken).NoSync();

                // A failed read skips this pass without configuring the motor or recording litres.
                if (!result.TryGetValue(out ControladorFluxo? motor, out AvisosControladorFluxo aviso)) continue;

                // The litre total at start is kept so the dose calculation can tell whether any
                // product has flowed since.
                litrosMotorInicial = motor.Status.TotalDeLitros;

                // object.Equals on the boxed values matches only equal values of the same type,
                // and a null parameter never matches a present value. When all six match, nothing
                // is sent.
                if (object.Equals(motor.Configuracao.Proporcional, controlador.DispositivoControlando.Parametros.Proporcional)
                    && object.Equals(motor.Configuracao.Integral, controlador.DispositivoControlando.Parametros.Integral)
                    && object.Equals(motor.Configuracao.Derivativa, controlador.DispositivoControlando.Parametros.Derivativa)
                    && object.Equals(motor.Configuracao.PulsosPorLitro, controlador.DispositivoControlando.Parametros.PulsosPorLitro)
                    && object.Equals(motor.Configuracao.PotenciaMaxima.Value, controlador.DispositivoControlando.Parametros.CorrenteMaximaValvula)
                    && object.Equals(motor.Configuracao.PotenciaMinima.Value, controlador.DispositivoControlando.Parametros.CorrenteMinimaValvula)) continue;

                // Each null parameter falls back to the same default used when the proportional
                // gain is unset.
                motor.Configuracao.Proporcional = controlador.DispositivoControlando.Parametros.Proporcional ?? 0.01f;
                motor.Configuracao.Integral = controlador.DispositivoControlando.Parametros.Integral ?? 10000f;
                motor.Configuracao.Derivativa = controlador.DispositivoControlando.Parametros.Derivativa ?? 0;
                motor.Configuracao.PulsosPorLitro = controlador.DispositivoControlando.Parametros.PulsosPorLitro ?? 8f;
                motor.Configuracao.PotenciaMaxima = new Percent(controlador.DispositivoControlando.Parametros.CorrenteMaximaValvula ?? 100);
                motor.Configuracao.PotenciaMinima = new Percent(controlador.DispositivoControlando.Parametros.CorrenteMinimaValvula ?? 0);

                var configurar = new ConfigurarControladorFluxo(
                    controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    idMotor, motor.Configuracao);

                // A rejected configuration is not retried; the loop moves on to the next pass.
                aviso = await bus.Send(configurar, cancellationToken).NoSync();

                if (aviso != AvisosControladorFluxo.Nenhum) continue;
                motor = null;
            }
        }
        #endregion

        /// <summary>
        /// Reloads the parameters of the served controller when its device definition changes, then
        /// saves and clears the product alarm flag.
        /// </summary>
        private async Task EventoDispositivoControlandoAlterado(DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
        {
            if ((identidade == null) || (identidade != notification.DispositivoControlando.Identidade)) return;

            // An event with no parameters changes nothing, not even the alarm flag.
            if (notification.DispositivoControlando.ColecaoParametros.Count == 0) return;

            Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao>? controlador =
                await repositorioControlador.ObterParaSalvar(identidade, cancellationToken).NoSync();
            if (controlador == null) return;

            if (controlador.DispositivoControlando.Parametros.ListarParametros().ToList()
                != notification.DispositivoControlando.ColecaoParametros.ListaParametros.ToList())
            {
                // Fresh parameters are read through the repository query and copied into the
                // stored controller with SubstituirValores. If the query fails, the stored values
                // stay as they are.
                var consultaDispositivoControlando
                    = await RepositorioDispositivoControlandoPulverizacao.Obter(
                        bus, identidade.IdentidadeDispositivo, identidade, cancellationToken).NoSync();

                if (consultaDispositivoControlando.TryGetValue(
                    out DispositivoControlando<ParametroTipoAplicacaoPulverizacao>?
                    newDispositivoControlando, out _))
                {
                    controlador.DispositivoControlando
                        .Parametros.SubstituirValores(
                        newDispositivoControlando.Parametros.ListarParametros(), false);
                }
            }

            await repositorioControlador.Salvar(controlador, cancellationToken).NoSync();
            teveAlarmeQtProduto = false;
        }

        /// <summary>
        /// Handles every flow controller status on the bus while a controller is served. It rearms
        /// the motor watchdog and, for the ComponenteTeorico1 component only, stores the measured
        /// dose.
        /// </summary>
        private async Task EventoStatusControladorFluxoAlterado(StatusControladorFluxoAlterado notification, CancellationToken cancellationToken)
        {
            if (identidade == null) return;

            Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao>? ctrl
                    = await repositorioControlador.Restaurar(identidade, cancellationToken).NoSync();
            if (ctrl == null) return;

            // Any flow status, even one from another component, counts as a motor sign of life:
            // the alarm flag is cleared and the watchdog stopped before the component check.
            gerouAlarmeMotor = false;
            timerMotor.Stop();

            if (ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente
                == notification.IdentidadeComponente)
            {
                // Local function that uses the captured cancellation token. It loads the stored
                // controller, derives the dose, and saves it.
                async Task CalcularQuantidadeProduto(IdentidadeDispositivoControlando id, StatusControladorFluxo status)
                {
                    Controlador<
                        MetasSensorPulverizacao,
                        MetasAlarmePulverizacao,
                        MetasIndicadorPulverizacao,
                        ParametroTipoAplicacaoPulverizacao,
                        IndicadoresPulverizacao,
                        SensoresPulverizacao,
                        ComandoPulverizacao>? controlador
                            = await repositorioControlador.ObterParaSalvar(id, cancellationToken).NoSync();

                    #region Calcular quantidade Produto
                    // The width follows the same RetornoCalibrado rule as Controlando: active
                    // work-session sections when it is set, otherwise the full width.
                    double largura = 0;

                    if (controlador.DispositivoControlando.Parametros.RetornoCalibrado.GetValueOrDefault())
                        largura
                            = controlador.SessaoDeTrabalho.Secoes.Where(x => x.Status).Sum(x => x.Largura.Value);
                    else
                        largura = controlador.Largura.Value;

                    litrosMotorAtual = status.TotalDeLitros;
                    // No litres added since the motor was configured and less than 10 L/min means
                    // the flow is treated as stopped. For example, 4 L/min with an unchanged total
                    // gives a dose of 0.
                    if (status.TotalDeLitros == litrosMotorInicial && status.LitrosPorMinuto < 10)
                    {
                        controlador.Sensores.DoseRealLitrosPorHec = 0;
                    }
                    else
                    {
                        // Otherwise, the raw litres per minute are stored first and converted to
                        // L/ha below.
                        controlador.Sensores.DoseRealLitrosPorHec = status.LitrosPorMinuto;
                    }
                    // When the speed sensor, the speed used below or the width is 0, the applied
                    // dose is 0. This keeps the per-hectare division from running with a zero.
                    if (controlador.Sensores.Velocidade != 0 && largura != 0
                        && (carregaSimulada ? velocidadeSimulada : controlador.StatusPosicao.Velocidade.Value) != 0)
                    {
                        if (status.TotalDeLitros == litrosMotorInicial && status.LitrosPorMinuto < 10)
                        {
                            controlador.Sensores.DoseRealLitrosPorHec = 0;
                        }
                        else
                        {
                            // Dose (L/ha) = L/min × 10000 / (speed m/s × width m × 60), the
                            // inverse of the setpoint formula. For example, 24 L/min at 2 m/s over
                            // 20 m gives 24 × 10000 / 2400 = 100 L/ha.
                            if (carregaSimulada)
                                controlador.Sensores.DoseRealLitrosPorHec
                                    = controlador.Sensores.DoseRealLitrosPorHec
                                    * 10000
                                    / ShapeMapExtensions.DoubleToFloat(
                                        velocidadeSimulada * largura * 60);
                            else
                                controlador.Sensores.DoseRealLitrosPorHec
                                    = controlador.Sensores.DoseRealLitrosPorHec
                                    * 10000
                                    / ShapeMapExtensions.DoubleToFloat(
                                        controlador.StatusPosicao.Velocidade.ToMetrePerSecond().Value
                                        * largura * 60);
                        }
                    }
                    else
                    {
                        controlador.Sensores.DoseRealLitrosPorHec = 0;
                    }
                    #endregion
                    // The same stored copy loaded at the start of the local function is saved, so
                    // the dose is the only reading changed here.
                    await repositorioControlador.Salvar(controlador, cancellationToken).NoSync();
                }
                await CalcularQuantidadeProduto(identidade, notification.StatusControladorFluxo).NoSync();
            }

            // The watchdog restarts at 5 s, so TempoSemSinalMotor fires if no further flow status
            // arrives within that time, and again every 5 s after that.
            timerMotor.Interval = 5000;
            timerMotor.Start();
        }

        /// <summary>
        /// Runs on a timer thread. It restores the controller by the identity field with a default
        /// token, since no caller token exists here.
        /// </summary>
        private async void TempoSemSinalSensorPosicao(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // A failed tick is dropped, since an exception leaving this async void handler would
            // end the process.
            try
            {
                if (identidade == null) return;

                Controlador<
                    MetasSensorPulverizacao,
                    MetasAlarmePulverizacao,
                    MetasIndicadorPulverizacao,
                    ParametroTipoAplicacaoPulverizacao,
                    IndicadoresPulverizacao,
                    SensoresPulverizacao,
                    ComandoPulverizacao>? ctrl
                        = await repositorioControlador.Restaurar(identidade, default).NoSync();
                if (ctrl == null) return;

                // Fires 2 minutes after the last position update, and every 2 minutes after that
                // while none arrives, reporting a lost position signal on each tick.
                await servicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmePulverizacao.PerdaDeSinalGps, 0, 1, ctrl, false, CancellationToken.None).NoSync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fires when no flow status arrived within the motor watchdog interval. While the
        /// controller is on and DoseProduto1 is positive, it raises FluxoParado carrying that
        /// interval in milliseconds.
        /// </summary>
        private async void TempoSemSinalMotor(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Exceptions are swallowed as in the position watchdog, because this handler is async
            // void.
            try
            {
                if (identidade == null) return;

                Controlador<
                    MetasSensorPulverizacao,
                    MetasAlarmePulverizacao,
                    MetasIndicadorPulverizacao,
                    ParametroTipoAplicacaoPulverizacao,
                    IndicadoresPulverizacao,
                    SensoresPulverizacao,
                    ComandoPulverizacao>? ctrl
                        = await repositorioControlador.Restaurar(identidade, default).NoSync();
                if (ctrl == null) return;

                if (ctrl.Status)
                    if (ctrl.Comando.Comando.DoseProduto1 > 0)
                    {
                        await servicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmePulverizacao.FluxoParado, (float)timerMotor.Interval, 1, ctrl, false, CancellationToken.None).NoSync();
                        gerouAlarmeMotor = true;
                    }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a flow command to ComponenteTeorico1 only, not per section. It returns false when
        /// the bus answers with any warning, and true when p1 is false or no component is set.
        /// </summary>
        private async Task<bool> EnviaComandoTodosControladoresFluxo(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, ComandoControladorFluxo comando,
            bool p1 = true, CancellationToken cancellationToken = default)
        {
            bool ret = true;

            if (p1)
            {
                IdentidadeComponente idMotor = ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente;

                if (idMotor != null)
                {
                    var alterar = new AlterarComandoControladorFluxo(
                                ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo,
                                idMotor, comando);

                    var aviso = await bus.Send(alterar, cancellationToken).NoSync();

                    if (aviso != AvisosControladorFluxo.Nenhum)
                        ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sends the same PonteH command to each section's ComponenteTeorico0, skipping sections
        /// without one. A warning from any section makes the result false, but the remaining
        /// sections are still sent.
        /// </summary>
        private async Task<bool> EnviaComandoTodosPonteH(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, ComandoSaidaPonteH comando,
            bool p1 = true, bool p2 = false, CancellationToken cancellationToken = default)
        {

            bool ret = true;

            for (int i = 0; i < ctrl.DispositivoControlando.Secoes.Count; i++)
            {
                if (p1)
                {
                    IdentidadeComponente idMotor = ctrl.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente;

                    if (idMotor != null)
                    {
                        var alterar = new AlterarComandoSaidaPonteH(
                                    ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo,
                                    idMotor, comando);

                        var aviso = await bus.Send(alterar, cancellationToken).NoSync();

                        if (aviso != AvisosSaidaPonteH.Nenhum)
                            ret = false;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Sends a flow command to a single section's ComponenteTeorico0. An index at or past the
        /// section count returns false without sending.
        /// </summary>
        private async Task<bool> EnviaComandoControladorFluxoSecao(Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao> ctrl, ComandoControladorFluxo comando,
            byte secao, bool p1 = true, CancellationToken cancellationToken = default)
        {
            bool ret = true;

            if (secao >= ctrl.DispositivoControlando.Secoes.Count) return false;

            if (p1)
            {
                IdentidadeComponente idMotor = ctrl.DispositivoControlando.Secoes[secao].ComponenteTeorico0.IdentidadeComponente;

                if (idMotor != null)
                {
                    var alterar = new AlterarComandoControladorFluxo(
                                ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo,
                                idMotor, comando);

                    var aviso = await bus.Send(alterar, cancellationToken).NoSync();

                    if (aviso != AvisosControladorFluxo.Nenhum)
                        ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps each section status to an on or off PonteH command. It walks ctrl.Secoes but reads
        /// components from DispositivoControlando.Secoes by the same index, so the two lists must
        /// line up.
        /// </summary>
        private async Task AlterarEletronicaSecoes(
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
            if (ctrl == null)
                return;

            for (int i = 0; i < ctrl.Secoes.Count; i++)
            {
                // Sections with no component are skipped, so a partly wired implement still gets
                // commands for the rest.
                if (ctrl.DispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente == null) continue;

                await EnviaComandoSaidaPonteH(
                    ctrl.DispositivoControlando.Secoes[i].ComponenteTeorico0,
                    ctrl.Secoes[i].Status,
                    cancellationToken).WithSync();
            }
        }

        /// <summary>
        /// Uses the identidade field for the device, so it is meaningful only after Inicializado.
        /// The bus answer is ignored.
        /// </summary>
        private async Task EnviaComandoSaidaPonteH(
            ComponenteTeorico componenteTeorico0, bool status, CancellationToken cancellationToken)
        {
            ComandoSaidaPonteH comandoPonteH = ComandoPonteH(status);

            await bus.Send(new AlterarComandoSaidaPonteH(
                    identidade.IdentidadeDispositivo,
                    componenteTeorico0.IdentidadeComponente,
                    comandoPonteH),
                cancellationToken).WithSync();
        }

        /// <summary>
        /// Both commands carry 100 and differ only in that the two flags are swapped. true builds
        /// the command used for an active section.
        /// </summary>
        private ComandoSaidaPonteH ComandoPonteH(bool ligar)
        {
            if (ligar)
                return new ComandoSaidaPonteH(
                    100f,
                    false,
                    true);
            else
                return new ComandoSaidaPonteH(
                    100f,
                    true,
                    false);
        }

        private async Task EventoStatusPonteHAlterado(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
        {
            if (identidade == null) return;

            Controlador<
                MetasSensorPulverizacao,
                MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao,
                IndicadoresPulverizacao,
                SensoresPulverizacao,
                ComandoPulverizacao>? ctrl
                    = await repositorioControlador.Restaurar(identidade, cancellationToken).NoSync();
            if (ctrl == null) return;
        }
    }
}
