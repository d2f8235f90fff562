/*
 * Tracks one spraying controller's work session and drives its flow controller over the bus.
 * Inicializado binds the service to a controller's identity, replaces null indicators and sensors
 * with zero, takes the saved totals as offsets, sends the flow controller its settings, starts two
 * timers and registers two bus handlers. Position changes run three stopwatches and a distance
 * total, rebuild times, area, yield and tank level, save them, and at most once a second resend a
 * litres-per-minute target through Controlando. Flow-status events write real flow, dose and dose
 * error back into the sensors, and the timers raise alarms and average dose telemetry. Identidade,
 * the implement width and the stopwatches are shared by every handler, and Dispose clears
 * Identidade, after which the handlers return early.
 */
namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using Timer = System.Timers.Timer;
    using Solribex.Framework.Aplicacao.Messaging;
    using Solribex.Framework.Modelo;
    using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
    using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
    using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
    using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
    using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
    using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
    using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
    using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.SessoesDeTrabalho;
    using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.TrabalhosPorAplicacao;
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
    using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
    using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua;
    using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua.Dados;
    using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
    using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
    using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
    using System.Collections.Generic;
    using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
    using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
    using Solribex.Validation;
    using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
    using Solribex.Mathematics.Model.Dimensions.Length;

    /// <summary>
    /// Spraying-specific service over the generic controller types. Each instance works for the one
    /// controller identity that Inicializado stores in Identidade, and its handlers compare
    /// incoming controllers or events against it.
    /// </summary>
    public abstract class ServicoControladorPulverizacaoBase : ServicoControladorEspecifico<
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
        /// Created at the end of Inicializado to hold the two bus handler registrations, so it is
        /// null before start-up, which the null-conditional call in Dispose allows for.
        /// </summary>
        protected internal DisposableContainer DisposableContainer;
        /// <summary>
        /// Controller type this service accepts. Inicializado ignores controllers of any other
        /// type, and the constructor requires its application type to be spraying.
        /// </summary>
        private readonly Maquina.Mensagens.ModuloControlador.TiposControlador.Dados.IdentidadeTipoControlador identidadeTipoControlador;
        /// <summary>
        /// Three stopwatches split time by state: productive while the controller is on and moving,
        /// unproductive while on and stopped, and transit while off and moving. TrocouPosicao adds
        /// their elapsed minutes to the matching start-up offsets.
        /// </summary>
        private readonly Stopwatch cronometroTempoProdutivo;
        private readonly Stopwatch cronometroTempoEmTranslado;
        private readonly Stopwatch cronometroTempoImprodutivo;

        /// <summary>
        /// One-minute alarm timer, built once in the constructor and started only at the end of
        /// Inicializado.
        /// </summary>
        private readonly Timer monitorAlarmes;
        /// <summary>
        /// Dose-averaging timer, null until Inicializado builds it with a period taken from the
        /// controller's configuration.
        /// </summary>
        private Timer monitorMediaPonderada;

        /// <summary>
        /// Each stopwatch starts from zero in every run, so the indicator written on each update is
        /// the offset plus the elapsed time, which keeps totals from earlier runs.
        /// </summary>
        private float startOffSetTempoProdutivo;
        private float startOffSetTempoEmTranslado;
        private float startOffSetTempoImprodutivo;
        private float startOffSetAreaPercorrida;

        private Kilometre? distanciaTrabalhada = null;
        /// <summary>
        /// Width the area and dose formulas treat as metres. It stays 0 until Inicializado sets it,
        /// and while it is 0 the litres-per-minute conversion gives 0 and no real dose is
        /// calculated.
        /// </summary>
        private double larguraImplemento = 0;

        /// <summary>
        /// When true, the width is the sum of all sections and ConfigurarRetornoCalibrado leaves it
        /// alone. When false, the width follows only the sections whose status is on.
        /// </summary>
        private bool controladorIniciadoComRetornoCalibrado = false;

        /// <summary>
        /// DateTime.MinValue means no call has been made yet, so the first call to Controlando from
        /// TrocouPosicao is never throttled.
        /// </summary>
        private DateTime ultimaExecucaoControlando = DateTime.MinValue;
        /// <summary>
        /// Same MinValue convention, used to throttle the flow-status event handler.
        /// </summary>
        private DateTime ultimaExecucaoEventoStatusControladorDeFluxoAlterado = DateTime.MinValue;

        /// <summary>
        /// Stores the dependencies and builds the stopwatches and the alarm timer. Nothing is
        /// started here: the timers start in Inicializado and the stopwatches in TrocouPosicao.
        /// </summary>
        protected internal ServicoControladorPulverizacaoBase(
            Maquina.Mensagens.ModuloControlador.TiposControlador.Dados.IdentidadeTipoControlador identidadeTipoControlador,
            ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> servicoControlador,
            ServicoApontamentoAlarme<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> servicoApontamentoAlarme,
            Bus bus)
        {
            // Checks that the given controller type belongs to the spraying application before any
            // field is set.
            Requires.Argument(identidadeTipoControlador.IdentidadeTipoAplicacao == FabricaIdentidadeTipoAplicacao.Pulverizacao, nameof(identidadeTipoControlador));

            this.identidadeTipoControlador = identidadeTipoControlador;
            this.ServicoControlador = servicoControlador;
            this.ServicoApontamentoAlarme = servicoApontamentoAlarme;

            this.Bus = bus;

            this.cronometroTempoProdutivo = new Stopwatch();
            this.cronometroTempoImprodutivo = new Stopwatch();
            this.cronometroTempoEmTranslado = new Stopwatch();

            // 1000 * 60 ms is 60000 ms, one minute. AutoReset is on, but the handler stops the
            // timer and restarts it itself.
            this.monitorAlarmes = new Timer(1000 * 60)
            {
                AutoReset = true,
            };

            // The handler is attached only here, so stopping and restarting the timer never adds a
            // second handler.
            this.monitorAlarmes.Elapsed += this.MonitorAlarmes_Elapsed;
        }

        /// <summary>
        /// Null until Inicializado accepts a controller and null again after Dispose. Most handlers
        /// return early while it is null, and the identity checks compare against it.
        /// </summary>
        protected Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados.IdentidadeDispositivoControlando Identidade { get; private set; }
        protected Bus Bus { get; }
        protected ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ServicoControlador { get; }
        protected ServicoApontamentoAlarme<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ServicoApontamentoAlarme { get; }

        /// <summary>
        /// Identidade is cleared before the timers are stopped, so a timer handler that is still
        /// running sees null in its finally block.
        /// </summary>
        public virtual void Dispose()
        {
            this.Identidade = null;

            this.cronometroTempoProdutivo?.Stop();
            this.cronometroTempoImprodutivo?.Stop();
            this.cronometroTempoEmTranslado?.Stop();
            this.monitorAlarmes?.Stop();
            this.monitorAlarmes?.Dispose();
            this.monitorMediaPonderada?.Stop();
            this.monitorMediaPonderada?.Dispose();
            // Disposing the container ends the handler registrations that Inicializado added to
            // it. The controller service passed to the constructor is disposed after it.
            this.DisposableContainer?.Dispose();

            ((IDisposable)ServicoControlador)?.Dispose();
        }

        public virtual Task Finalizado(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            // Only the controller this service started is finalised; any other leaves it running.
            if (this.Identidade != ctrl.DispositivoControlando.Identidade)
                return Task.CompletedTask;

            // Finalising the controller disposes this whole service: timers, stopwatches, handler
            // registrations and the controller service.
            this.Dispose();

            return Task.CompletedTask;
        }

        public virtual async Task Inicializado(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            // A controller of another type is ignored. For a matching type, Identidade is set
            // before loading, so it stays set even when the load below finds nothing.
            if (this.identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
                return;

            this.Identidade = ctrl.DispositivoControlando.Identidade;

            var controlador = await ServicoControlador.Repositorio.ObterParaSalvar(this.Identidade, cancellationToken).NoSync();
            if (controlador is null)
                return;

            // Every null indicator is written back as 0 on the stored session. The float casts of
            // these values into the offsets below would throw on a null nullable, so this must run
            // first.
            var indicadoresTrabalho = controlador.SessaoDeTrabalho.ValorIndicador;

            var valorIndicadorAreaPercorrida = indicadoresTrabalho.AreaPercorridaHectare;
            var valorIndicadorRendimentoHectare = indicadoresTrabalho.RendimentoHectare;
            var valorIndicadorTempoParado = indicadoresTrabalho.TempoParado;
            var valorIndicadorTempoTrabalhado = indicadoresTrabalho.TempoTrabalhado;
            var valorIndicadorTempoTranslado = indicadoresTrabalho.TempoTranslado;
            var valorIndicadorMediaDoseReal = indicadoresTrabalho.MediaDoseRealPorTrabalho;
            var valorIndicadorMediaErroDose = indicadoresTrabalho.MediaErroDosePorTrabalho;
            var valorIndicadorQuantidadeProdutoGasto = indicadoresTrabalho.QuantidadeProdutoGasto;
            var valorIndicadorCapacidadeTanqueAtual = indicadoresTrabalho.CapacidadeTanqueAtual;

            if (valorIndicadorAreaPercorrida == null)
            {
                valorIndicadorAreaPercorrida = indicadoresTrabalho.AreaPercorridaHectare = 0;
            }

            if (valorIndicadorRendimentoHectare == null)
            {
                valorIndicadorRendimentoHectare = indicadoresTrabalho.RendimentoHectare = 0;
            }

            if (valorIndicadorTempoParado == null)
            {
                valorIndicadorTempoParado = indicadoresTrabalho.TempoParado = 0;
            }

            if (valorIndicadorTempoTrabalhado == null)
            {
                valorIndicadorTempoTrabalhado = indicadoresTrabalho.TempoTrabalhado = 0;
            }

            if (valorIndicadorTempoTranslado == null)
            {
                valorIndicadorTempoTranslado = indicadoresTrabalho.TempoTranslado = 0;
            }

            if (valorIndicadorMediaDoseReal == null)
            {
                valorIndicadorMediaDoseReal = indicadoresTrabalho.MediaDoseRealPorTrabalho = 0;
            }

            if (valorIndicadorMediaErroDose == null)
            {
                valorIndicadorMediaErroDose = indicadoresTrabalho.MediaErroDosePorTrabalho = 0;
            }

            if (valorIndicadorQuantidadeProdutoGasto == null)
            {
                valorIndicadorQuantidadeProdutoGasto = indicadoresTrabalho.QuantidadeProdutoGasto = 0;
            }

            if (valorIndicadorCapacidadeTanqueAtual == null)
            {
                valorIndicadorCapacidadeTanqueAtual = indicadoresTrabalho.CapacidadeTanqueAtual = 0;
            }

            // These saved totals, in minutes and hectares, become the offsets that the stopwatch
            // time and the area of this run are added to.
            this.startOffSetAreaPercorrida = (float)controlador.SessaoDeTrabalho.ValorIndicador.AreaPercorridaHectare;
            this.startOffSetTempoEmTranslado = (float)controlador.SessaoDeTrabalho.ValorIndicador.TempoTranslado;
            this.startOffSetTempoImprodutivo = (float)controlador.SessaoDeTrabalho.ValorIndicador.TempoParado;
            this.startOffSetTempoProdutivo = (float)controlador.SessaoDeTrabalho.ValorIndicador.TempoTrabalhado;

            // The same zero-filling for the main sensors, so the values copied into the sections
            // and used in later arithmetic start at 0 and not null.
            var valorSensorVazaoLitrosPorMin = controlador.Sensores.VazaoLitrosPorMin;
            var valorSensorPressaoBAR = controlador.Sensores.PressaoBAR;
            var valorSensorDoseReal = controlador.Sensores.DoseRealLitrosPorHec;
            var valorSensorDoseTeorica = controlador.Sensores.DoseTeoricaLitrosPorHec;
            var valorSensorErroDosePorcentagem = controlador.Sensores.ErroDosePorcentagem;
            var valorSensorVelocidade = controlador.Sensores.Velocidade;

            if (valorSensorVazaoLitrosPorMin is null)
            {
                valorSensorVazaoLitrosPorMin = controlador.Sensores.VazaoLitrosPorMin = 0;
            }

            if (valorSensorPressaoBAR == null)
            {
                valorSensorPressaoBAR = controlador.Sensores.PressaoBAR = 0;
            }

            if (valorSensorDoseReal == null)
            {
                valorSensorDoseReal = controlador.Sensores.DoseRealLitrosPorHec = 0;
            }

            if (valorSensorDoseTeorica == null)
            {
                valorSensorDoseTeorica = controlador.Sensores.DoseTeoricaLitrosPorHec = 0;
            }

            if (valorSensorErroDosePorcentagem == null)
            {
                valorSensorErroDosePorcentagem = controlador.Sensores.ErroDosePorcentagem = 0;
            }

            if (valorSensorVelocidade == null)
            {
                valorSensorVelocidade = controlador.Sensores.Velocidade = 0;
            }

            // The main sensors are copied into every section before saving, so sections and
            // controller agree.
            AtualizarSensoresDasSecoes(controlador);
            await ServicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

            // The period is Continua seconds times 1000 times 2 ms, so Continua 5 gives 10000 ms,
            // one run every 10 s. System.Timers.Timer rejects an interval that is not positive, so
            // Continua must be above zero.
            this.monitorMediaPonderada = new(controlador.Configuracao.Continua.Value * 1000 * 2)
            {
                AutoReset = true
            };
            this.monitorMediaPonderada.Elapsed += this.MonitorMediaPonderada_Elapsed;

            distanciaTrabalhada = Kilometre.Zero;

            // A missing RetornoCalibrado counts as false.
            this.controladorIniciadoComRetornoCalibrado = controlador.Configuracao.DispositivoControlando.Parametros.RetornoCalibrado.GetValueOrDefault();
            if (this.controladorIniciadoComRetornoCalibrado)
            {
                // With calibrated return, every section's width counts whatever its status. For
                // example, two 6 m sections with one off give 12 m here and 6 m in the other
                // branch.
                this.larguraImplemento = controlador.SessaoDeTrabalho.Secoes
                        .Sum(x => x.Largura.Value);
            }
            else
            {
                this.larguraImplemento = controlador.SessaoDeTrabalho.Secoes
                    .Where(x => x.Status)
                    .Sum(x => x.Largura.Value);
            }

            // Flow commands and settings are only sent when a flow component is linked. Without
            // one, this block is skipped and Controlando, TrocouStatus and the calibration command
            // skip their sends as well.
            if (controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente != null)
            {
                // A missing or zero pulses-per-litre is set to 1 on ctrl's parameters, which keeps
                // the flow controller from being configured with zero pulses.
                if (
                    ctrl.DispositivoControlando.Parametros.PulsosPorLitro == null 
                    || ctrl.DispositivoControlando.Parametros.PulsosPorLitro == 0)
                    ctrl.DispositivoControlando.Parametros.PulsosPorLitro = 1;

                // Sends pulses-per-litre and the three controller gains. Missing gains are sent as
                // 0.
                await this.Bus.Send(
                    new ConfigurarControladorFluxo(
                        this.Identidade.IdentidadeDispositivo,
                        controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                        new(){
                            PulsosPorLitro = ctrl.DispositivoControlando.Parametros.PulsosPorLitro ?? 1,
                            Proporcional = ctrl.DispositivoControlando.Parametros.Proporcional ?? 0,
                            Integral = ctrl.DispositivoControlando.Parametros.Integral ?? 0,
                            Derivativa = ctrl.DispositivoControlando.Parametros.Derivativa ?? 0,
                        }), cancellationToken).NoSync();
            }

            // The timers are started only after the flow controller has been configured and the
            // width is known, because both timer handlers rely on that state.
            this.monitorMediaPonderada.Start();
            this.monitorAlarmes.Start();

            // A new container is created on each start-up and takes both bus handler
            // registrations.
            this.DisposableContainer = new();
            this.DisposableContainer.Add(this.Bus.RegisterEventHandler<StatusControladorFluxoAlterado>(this.EventoStatusControladorDeFluxoAlterado));
            this.DisposableContainer.Add(this.Bus.RegisterEventHandler<DispositivoControlandoAlterado>(this.EventoDispositivoControlandoAlterado));
        }

        /// <summary>
        /// Nothing is sent when the theoretical dose already equals the commanded product-1 dose.
        /// Otherwise Controlando copies the commanded dose into the sensor and sends the matching
        /// flow target.
        /// </summary>
        public async Task TrocouComando(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            if (
                ctrl.Sensores.DoseTeoricaLitrosPorHec == ctrl.Comando.Comando.DoseProduto1)
                return;
            await this.Controlando(ctrl, cancellationToken).NoSync();
        }

        public async Task TrocouPosicao(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            // Position updates for any controller but the bound one are ignored. That includes
            // every update before Inicializado, while Identidade is null.
            if (this.Identidade != ctrl.DispositivoControlando.Identidade)
                return;

            var controlador = await this.ServicoControlador.Repositorio.ObterParaSalvar(this.Identidade, cancellationToken).NoSync();
            if (controlador is null)
                return;

            // Controller on: time is split into productive and unproductive, and area, yield and
            // tank level are updated. Controller off: only transit time changes.
            if (controlador.Status)
            {
                this.cronometroTempoEmTranslado.Stop();

                // Only a speed above zero counts as moving, so zero speed runs the unproductive
                // stopwatch.
                if (controlador.StatusPosicao.Velocidade.Value > 0f)
                {
                    if (!this.cronometroTempoProdutivo.IsRunning)
                        this.cronometroTempoProdutivo.Start();

                    if (this.cronometroTempoImprodutivo.IsRunning)
                        this.cronometroTempoImprodutivo.Stop();
                }
                else
                {
                    if (!this.cronometroTempoImprodutivo.IsRunning)
                        this.cronometroTempoImprodutivo.Start();

                    if (this.cronometroTempoProdutivo.IsRunning)
                        this.cronometroTempoProdutivo.Stop();
                }

                // For example, an offset of 30 minutes plus 90 s on the stopwatch gives 31.5
                // minutes.
                controlador.SessaoDeTrabalho.ValorIndicador.TempoParado =
                    this.startOffSetTempoImprodutivo +
                    Convert.ToSingle(this.cronometroTempoImprodutivo.Elapsed.TotalMinutes);

                controlador.SessaoDeTrabalho.ValorIndicador.TempoTrabalhado =
                    this.startOffSetTempoProdutivo +
                    Convert.ToSingle(this.cronometroTempoProdutivo.Elapsed.TotalMinutes);

                // Each position update adds its own leg to a running total. The total starts at
                // zero in Inicializado, and its area is added to the saved area, as the times
                // resume from their saved offsets.
                this.distanciaTrabalhada =
                    this.distanciaTrabalhada + Conversion.ToKilometre(controlador.StatusPosicao.Distancia);

                // The distance in km is turned into metres, multiplied by the width in metres and
                // divided by 10000 m² per hectare. For example, 0.5 km over 20 m gives 500 * 20 /
                // 10000 = 1 ha. A null distance gives null, which is then stored as 0.
                // The area saved at start-up is added to it.
                double? areaPercorrida = this.startOffSetAreaPercorrida +
                    (this.distanciaTrabalhada?.Value * 1000)
                    * this.larguraImplemento
                    / 10000;

                // The double area is cast to float for storage, and the null case falls back to 0.
                controlador.SessaoDeTrabalho.ValorIndicador.AreaPercorridaHectare = (float?)areaPercorrida ?? 0;

                // TempoTrabalhado is kept in minutes, so the yield below is hectares per minute of
                // worked time. The yield is only updated when both area and time are positive,
                // which avoids dividing by zero.
                var tempoTrabalhadoEmMinutos = controlador.SessaoDeTrabalho.ValorIndicador.TempoTrabalhado;

                if (areaPercorrida > 0f && tempoTrabalhadoEmMinutos > 0f)
                {
                    // For example, 3 ha over 120 minutes gives 0.025 ha per minute. Both operands
                    // passed the positive checks above, so neither is null here.
                    controlador.SessaoDeTrabalho.ValorIndicador.RendimentoHectare = (float)(areaPercorrida / tempoTrabalhadoEmMinutos ?? 0.1);
                }

                // Product used is set by the flow-status handler, so, for example, a 2000 L tank
                // with 350 L used shows 1650 L.
                controlador.SessaoDeTrabalho.ValorIndicador.CapacidadeTanqueAtual =
                    controlador.DispositivoControlando.Parametros.CapacidadeDoTanque -
                    controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProdutoGasto;
            }
            else
            {
                // While the controller is off, both working stopwatches are paused, so that time
                // counts neither as worked nor as stopped.
                if (this.cronometroTempoImprodutivo.IsRunning)
                    this.cronometroTempoImprodutivo.Stop();

                if (this.cronometroTempoProdutivo.IsRunning)
                    this.cronometroTempoProdutivo.Stop();

                // Moving while off counts as transit. Stopping halts the transit stopwatch, and
                // moving again resumes it from its elapsed time.
                if (controlador.StatusPosicao.Velocidade.Value > 0f)
                {
                    if (!this.cronometroTempoEmTranslado.IsRunning)
                    {
                        this.cronometroTempoEmTranslado.Start();
                    }
                }
                else
                {
                    this.cronometroTempoEmTranslado.Stop();
                }

                controlador.SessaoDeTrabalho.ValorIndicador.TempoTranslado =
                    this.startOffSetTempoEmTranslado +
                    Convert.ToSingle(this.cronometroTempoEmTranslado.Elapsed.TotalMinutes);
            }

            // In both branches the speed sensor mirrors the position's speed before the save.
            controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade.Value;

            AtualizarSensoresDasSecoes(controlador);
            await ServicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

            // Controlando runs only while the controller is on, and at most once per second,
            // measured from the last accepted call. It gets the aggregate just saved, not ctrl.
            if (controlador.Status)
            {
                if (this.ultimaExecucaoControlando == DateTime.MinValue
                    || (DateTime.Now - this.ultimaExecucaoControlando).TotalSeconds >= 1)
                {
                    this.ultimaExecucaoControlando = DateTime.Now;
                    await this.Controlando(controlador, cancellationToken).NoSync();
                }
            }
        }

        public async Task TrocouStatus(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, LocalControlador secao, CancellationToken cancellationToken)
        {
            // Nothing is done before Inicializado or when no flow component is linked.
            if (this.Identidade == null
                || ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return;

            // Switching the controller off sends a target of 0 L/min to the flow controller.
            // Switching it on sends nothing here, so the next Controlando call from a position
            // update sets the target.
            if (!ctrl.Status)
            {
                await this.Bus.Send(
                    new AlterarComandoControladorFluxo(
                        this.Identidade.IdentidadeDispositivo,
                        ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                        new()
                        {
                            LitrosPorMinuto = 0,
                        }), cancellationToken).NoSync();
            }

            // After any status change of a section or the controller, the width is recomputed from
            // the sections that are on, unless start-up used calibrated return.
            await this.ConfigurarRetornoCalibrado().NoSync();
        }

        /// <summary>
        /// Job changes need no action from this service. Both methods complete at once.
        /// </summary>
        public Task TrocouTrabalho(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task TrocouTrabalhoPorAplicacao(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Sends a timed calibration flow. Litres per hectare are turned into litres per minute
        /// with the configured simulation speed instead of the GPS speed, and a missing simulation
        /// speed gives 0 L/min.
        /// </summary>
        public async Task<DomainEvent> ComandoCalibracaoAlterado(float litrosPorHectare, ushort tempoTotalMS, CancellationToken cancellationToken)
        {
            // SemMudancas is returned when the service is not bound, the controller is not found
            // or no flow component is linked. Corretamente is returned only after the command has
            // been sent.
            if (this.Identidade == null)
                return AlteracaoRealizada.SemMudancas;

            var controlador = await this.ServicoControlador.Repositorio.Restaurar(this.Identidade.IdentidadeDispositivo, cancellationToken).NoSync();
            if (controlador is null)
                return AlteracaoRealizada.SemMudancas;

            if (controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return AlteracaoRealizada.SemMudancas;

            var litrosPorMinuto = this.ConverterLitrosPorHectareParaLitrosPorMinuto(litrosPorHectare, controlador.DispositivoControlando.Parametros.VelocidadeDeSimulacao.GetValueOrDefault());

            await this.Bus.Send(
                new AlterarComandoControladorFluxo(
                    this.Identidade.IdentidadeDispositivo,
                    controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                    new()
                    {
                        LitrosPorMinuto = litrosPorMinuto,
                        TotalDeTempoMS = tempoTotalMS
                    }), cancellationToken).NoSync();

            return AlteracaoRealizada.Corretamente;
        }

        /// <summary>
        /// Copies the six main sensor values into each section. Every method that changes sensors
        /// calls it before saving. A null controller is ignored.
        /// </summary>
        private static void AtualizarSensoresDasSecoes(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> controlador)
        {
            if (controlador is null)
                return;

            for (int i = 0; i < controlador.Secoes.Count; i++)
            {
                controlador.Secoes[i].Sensores.VazaoLitrosPorMin = controlador.Sensores.VazaoLitrosPorMin;
                controlador.Secoes[i].Sensores.PressaoBAR = controlador.Sensores.PressaoBAR;
                controlador.Secoes[i].Sensores.DoseRealLitrosPorHec = controlador.Sensores.DoseRealLitrosPorHec;
                controlador.Secoes[i].Sensores.DoseTeoricaLitrosPorHec = controlador.Sensores.DoseTeoricaLitrosPorHec;
                controlador.Secoes[i].Sensores.ErroDosePorcentagem = controlador.Sensores.ErroDosePorcentagem;
                controlador.Secoes[i].Sensores.Velocidade = controlador.Sensores.Velocidade;
            }
        }

        /// <summary>
        /// Copies the commanded product-1 dose into the theoretical-dose sensor of the object
        /// passed in, converts it with the current speed and sends the result as the flow target.
        /// This method does not save.
        /// </summary>
        private async Task Controlando(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> ctrl, CancellationToken cancellationToken)
        {
            if (this.Identidade != ctrl.DispositivoControlando.Identidade)
                return;

            if (ctrl is null)
                return;

            if (ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return;

            ctrl.Sensores.DoseTeoricaLitrosPorHec = ctrl.Comando.Comando.DoseProduto1;
            var litrosPorMinuto = this.ConverterLitrosPorHectareParaLitrosPorMinuto(ctrl.Sensores.DoseTeoricaLitrosPorHec.Value, ctrl.StatusPosicao.Velocidade.Value);

            await this.Bus.Send(
                new AlterarComandoControladorFluxo(
                    this.Identidade.IdentidadeDispositivo,
                    ctrl.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                    new()
                    {
                        LitrosPorMinuto = litrosPorMinuto,
                    }), cancellationToken).NoSync();
        }

        /// <summary>
        /// Converte Litros por Hectare (L/ha) para Litros por Minuto (L/min)
        /// </summary>
        /// <param name="litrosPorHectare">L/ha</param>
        /// <param name="velocidadeKmPorHora">km/h</param>
        /// <returns>Litros por Minuto</returns>
        private float ConverterLitrosPorHectareParaLitrosPorMinuto(float litrosPorHectare, float velocidadeKmPorHora)
        {
            // For example, 6 km/h is 6000 / 60 = 100 m per minute, and 100 L/ha over 10 m at 100
            // m/min gives 100 * 10 * 100 / 10000 = 10 L/min.
            var velocidadeEmMetroPorMinuto = velocidadeKmPorHora * 1000 / 60;

            var litrosPorMinuto = litrosPorHectare * (float)this.larguraImplemento * velocidadeEmMetroPorMinuto / 10000;

            return litrosPorMinuto;
        }

        private async void MonitorAlarmes_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // The timer is stopped while this handler runs and restarted in finally, so a slow
                // run cannot overlap the next tick. A failed tick is dropped, since an exception
                // leaving this async void handler would end the process.
                this.monitorAlarmes.Stop();

                // No alarm is checked while the service is unbound, the controller is missing or
                // the controller is off.
                if (this.Identidade == null)
                    return;

                var controlador = await this.ServicoControlador.Repositorio.Restaurar(this.Identidade).NoSync();
                if (controlador is null)
                    return;

                if (!controlador.Status)
                    return;

                // The tank alarm is checked only when a minimum above zero is configured. For
                // example, a minimum of 200 L with 150 L left raises it on each one-minute tick
                // while the level stays low.
                if (
                    controlador.DispositivoControlando.Parametros.CapacidadeTanqueMinima > 0 &&
                    (controlador.SessaoDeTrabalho.ValorIndicador.CapacidadeTanqueAtual < controlador.DispositivoControlando.Parametros.CapacidadeTanqueMinima)
                    )
                {
                    // The alarm identity combines the application type with the alarm's byte code,
                    // and the current tank level is recorded with it.
                    await this.ServicoApontamentoAlarme.Criar(
                        new(
                            this.Identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao,
                            Convert.ToByte(IdentidadeAlarmePulverizacao.CapacidadeTanqueMinima, System.Globalization.CultureInfo.InvariantCulture)),
                            controlador.SessaoDeTrabalho.ValorIndicador.CapacidadeTanqueAtual ?? 10,
                            0,
                            controlador).NoSync();
                }

                // The flow alarm works the same way but also asks ServicoControlador to set the
                // controller status to false, with LocalControlador.Manual, right after recording
                // the alarm.
                if (controlador.DispositivoControlando.Parametros.VazaoMinima > 0
                    && controlador.Sensores.VazaoLitrosPorMin < controlador.DispositivoControlando.Parametros.VazaoMinima)
                {
                    await this.ServicoApontamentoAlarme.Criar(
                        new(
                            this.Identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao,
                            Convert.ToByte(IdentidadeAlarmePulverizacao.VazaoMinima, System.Globalization.CultureInfo.InvariantCulture)),
                        controlador.Sensores.VazaoLitrosPorMin ?? 10,
                        0,
                        controlador).NoSync();

                    await this.ServicoControlador.AlterarStatus(this.Identidade, false, LocalControlador.Manual, true).NoSync();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // After Dispose, which clears Identidade first, the disposed timer stays stopped.
                if (this.Identidade != null)
                    this.monitorAlarmes.Start();
            }
        }

        private async void MonitorMediaPonderada_Elapsed(object sender, ElapsedEventArgs e)
        {
            // This return comes before the try block, so its finally block never calls Start on a
            // null timer.
            if (this.monitorMediaPonderada == null)
                return;

            try
            {
                // As with the alarm timer, stopping here and restarting in finally keeps runs from
                // overlapping.
                this.monitorMediaPonderada.Stop();

                if (this.Identidade == null)
                    return;

                // Averages are only computed while the bound controller is on.
                var controlador1 = await this.ServicoControlador.Repositorio.Restaurar(this.Identidade).NoSync();
                if (controlador1 is null || !controlador1.Status)
                    return;

                // Requests the first page, of at most 720 continuous-telemetry items, for this
                // device and its current job.
                var result = await
                    this.Bus.Send(new ObterTodasTelemetriasContinuaGeometriaPorTrabalhoPorAplicacao(
                        this.Identidade.IdentidadeDispositivo,
                        controlador1.TrabalhoPorAplicacao.Identidade,
                        idPaginaSolicitada: 0,
                        tamanhoMaximoPagina: 720)).NoSync();

                if (result.TryGetValue(out var paginacaoTelemetriasContinuaGeometria, out var avisoTelemetriaContinua))
                {
                    // Only a page with no warning and at least one item is used.
                    if (avisoTelemetriaContinua is AvisosTelemetriaContinua.Nenhum && paginacaoTelemetriasContinuaGeometria.Itens.Length > 0)
                    {
                        // For each item, the values of all section sensors with the dose identity
                        // are summed and then the error values. An item without section averages
                        // adds 0 but still counts in the divisor. For example, items summing 100,
                        // 110 and 0 give 210 / 3 = 70.
                        var valorIndicadorMediaDoseReal = 0f;
                        var valorIndicadorMediaErroDose = 0f;
                        foreach (var item in paginacaoTelemetriasContinuaGeometria.Itens)
                        {
                            valorIndicadorMediaDoseReal += (item.MediaSensoresSecao?.ListaSensores.Where(x => x.IdentidadeSensor == FabricaIdentidadeSensorPulverizacao.DoseRealLitrosPorHec).Sum(y => y.Valor)) ?? 0;
                            valorIndicadorMediaErroDose += (item.MediaSensoresSecao?.ListaSensores.Where(x => x.IdentidadeSensor == FabricaIdentidadeSensorPulverizacao.ErroDosePorcentagem).Sum(y => y.Valor)) ?? 0;
                        }
                        // A total of zero or less saves nothing, so the earlier averages stay.
                        if (valorIndicadorMediaDoseReal > 0f)
                        {
                            var controlador = await this.ServicoControlador.Repositorio.ObterParaSalvar(this.Identidade.IdentidadeDispositivo).NoSync();
                            if (controlador is null)
                                return;
                            controlador.SessaoDeTrabalho.ValorIndicador.MediaDoseRealPorTrabalho = valorIndicadorMediaDoseReal / paginacaoTelemetriasContinuaGeometria.Itens.Length;
                            controlador.SessaoDeTrabalho.ValorIndicador.MediaErroDosePorTrabalho = valorIndicadorMediaErroDose / paginacaoTelemetriasContinuaGeometria.Itens.Length;
                            await ServicoControlador.Repositorio.Salvar(controlador).NoSync();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Restarts only while the service is still bound.
                if (this.Identidade != null)
                    this.monitorMediaPonderada.Start();
            }
        }

        /// <summary>
        /// Keeps the width equal to the sum of the sections that are on. A service started with
        /// calibrated return keeps its all-sections width instead.
        /// </summary>
        private async Task ConfigurarRetornoCalibrado()
        {
            if (this.controladorIniciadoComRetornoCalibrado)
                return;

            if (this.Identidade is null)
                return;

            var controlador = await this.ServicoControlador.Repositorio.Restaurar(this.Identidade).NoSync();
            if (controlador is null)
                return;

            this.larguraImplemento = controlador.SessaoDeTrabalho.Secoes
                .Where(x => x.Status)
                .Sum(x => x.Largura.Value);
        }

        private async Task EventoStatusControladorDeFluxoAlterado(StatusControladorFluxoAlterado evento, CancellationToken cancellationToken)
        {
            if (this.Identidade is null)
                return;

            // Events are ignored while the controller is off, and also when they come from a
            // component other than this controller's flow component.
            var controlador1 = await ServicoControlador.Repositorio.Restaurar(this.Identidade.IdentidadeDispositivo, cancellationToken).NoSync();
            if (controlador1 is null || !controlador1.Status)
                return;

            if (controlador1.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente != evento.IdentidadeComponente)
                return;

            // This handler ignores events that arrive less than one second after the last one it
            // accepted. The timestamp is set after the identity, status and component checks, so
            // another flow controller's events do not start a new one-second window.
            if (this.ultimaExecucaoEventoStatusControladorDeFluxoAlterado != DateTime.MinValue
                && (DateTime.Now - this.ultimaExecucaoEventoStatusControladorDeFluxoAlterado).TotalSeconds < 1)
                return;

            this.ultimaExecucaoEventoStatusControladorDeFluxoAlterado = DateTime.Now;

            var controlador = await ServicoControlador.Repositorio.ObterParaSalvar(this.Identidade.IdentidadeDispositivo, cancellationToken).NoSync();
            if (controlador is null)
                return;

            // The flow controller's running total of litres replaces product used, and its current
            // rate becomes the flow sensor value.
            controlador.SessaoDeTrabalho.ValorIndicador.QuantidadeProdutoGasto = evento.StatusControladorFluxo.TotalDeLitros;
            controlador.Sensores.VazaoLitrosPorMin = evento.StatusControladorFluxo.LitrosPorMinuto;

            // Real dose is calculated only with a positive width and speed, which avoids dividing
            // by zero. Otherwise the previous dose stays.
            if (this.larguraImplemento > 0 && controlador.StatusPosicao.Velocidade.Value > 0f)
            {
                // Worked example: 10 L/min * 600 / 6 km/h / 10 m = 100 L/ha, since 1 km/h over 1 m
                // of width covers 1/600 ha per minute.
                controlador.Sensores.DoseRealLitrosPorHec = Convert.ToSingle(
                    controlador.Sensores.VazaoLitrosPorMin * 600 / controlador.StatusPosicao.Velocidade.Value / this.larguraImplemento,
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            // Pressure is always written as 0 here.
            controlador.Sensores.PressaoBAR = 0;

            // The error is the ratio of real to theoretical dose in percent, not their difference.
            // For example, 95 L/ha against 100 L/ha gives 95. It is only set when the theoretical
            // dose is positive.
            if (controlador.Sensores.DoseTeoricaLitrosPorHec > 0)
            {
                controlador.Sensores.ErroDosePorcentagem = Convert.ToSingle(
                    100 * controlador.Sensores.DoseRealLitrosPorHec / controlador.Sensores.DoseTeoricaLitrosPorHec,
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            AtualizarSensoresDasSecoes(controlador);
            await this.ServicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        }

        private async Task EventoDispositivoControlandoAlterado(DispositivoControlandoAlterado dispositivoControlandoAlterado, CancellationToken cancellationToken)
        {
            // Changes to any device but the bound one are ignored, as are all changes before
            // Inicializado.
            if (this.Identidade != dispositivoControlandoAlterado.DispositivoControlando.Identidade)
                return;

            var controlador = await ServicoControlador.Repositorio.Restaurar(this.Identidade.IdentidadeDispositivo, cancellationToken).NoSync();
            if (controlador is null)
                return;

            if (controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return;

            // The flow controller is only reconfigured when the change carries a pulses-per-litre
            // parameter. That value, with a zero replaced by 1 as at start-up, is then saved back
            // to the device's parameters.
            var pulsosPorLitro = dispositivoControlandoAlterado.DispositivoControlando.ColecaoParametros.ListaParametros.FirstOrDefault(x => x.IdentidadeParametro == FabricaIdentidadeParametroPulverizacao.PulsosPorLitro);
            if (pulsosPorLitro is null)
                return;

            // The gains are taken from the stored parameters, not from the change message. Only
            // pulses-per-litre comes from the message.
            await this.Bus.Send(new ConfigurarControladorFluxo(
                    this.Identidade.IdentidadeDispositivo,
                    controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                    new()
                    {
                        PulsosPorLitro = pulsosPorLitro.Dado == 0 ? 1 : pulsosPorLitro.Dado,
                        Proporcional = controlador.DispositivoControlando.Parametros.Proporcional ?? 0,
                        Integral = controlador.DispositivoControlando.Parametros.Integral ?? 0,
                        Derivativa = controlador.DispositivoControlando.Parametros.Derivativa ?? 0,
                    }), cancellationToken).NoSync();

            // The aggregate is loaded again for saving after the flow controller has been
            // reconfigured, and only the pulses value is changed on it.
            var controlador1 = await ServicoControlador.Repositorio.ObterParaSalvar(this.Identidade.IdentidadeDispositivo, cancellationToken).NoSync();
            if (controlador1 is null)
                return;

            controlador1.DispositivoControlando.Parametros.PulsosPorLitro = pulsosPorLitro.Dado == 0 ? 1 : pulsosPorLitro.Dado;

            await ServicoControlador.Repositorio.Salvar(controlador1, cancellationToken).NoSync();
        }
    }
}
