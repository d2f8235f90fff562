/*
 * Simulates a spraying controller for a single tracked device, whose identity is stored when a
 * matching controller is initialized. Events about command, work, status and finish changes all go
 * through Controlando. Controlando turns the commanded litres per hectare, the ground speed and
 * the working width into litres per minute. It sends that rate to the flow controller over the
 * bus, then reads the flow controller back and corrects its status if the rate differs. Position
 * changes also raise GPS and speed alarms, update the session's amperage, peak speed and distance
 * indicators, and save the controller before Controlando runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloSimulado.ModuloFrequencia;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Dispositivos.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao
{
    public class ServicoControladorPulverizacaoSimulado : ServicoControladorEspecificoPulverizacao, IDisposable
    {
        /// <summary>
        /// Carries every command and query sent to the flow controller component.
        /// </summary>
        private readonly Bus bus;
        /// <summary>
        /// Gives repository access, used to restore or load the controller by its identity and to
        /// save it after position updates.
        /// </summary>
        private readonly ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
            SensoresPulverizacao, ComandoPulverizacao> servicoControlador;

        /// <summary>
        /// Raises the GPS-loss and overspeed alarms from TrocouPosicao.
        /// </summary>
        private readonly ServicoApontamentoAlarme<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
            SensoresPulverizacao, ComandoPulverizacao> servicoApontamentoAlarme;

        /// <summary>
        /// Holds the one device this service acts on. It is set by Inicializado and cleared by
        /// Dispose or by a failed restore, and while it is null every identity-guarded handler
        /// returns early.
        /// </summary>
        private IdentidadeDispositivoControlando identidade;
        /// <summary>
        /// Holds the fix that worked distance is measured from. It is null until the first position
        /// event.
        /// </summary>
        private Position2D? lastPosition;
        /// <summary>
        /// Holds the controller type this service accepts; Inicializado ignores controllers of any
        /// other type.
        /// </summary>
        private readonly IdentidadeTipoControlador identidadeTipoControlador = new(FabricaIdentidadeTipoAplicacao.Pulverizacao, 1);
        /// <summary>
        /// Holds the start of the current five-second throttle window. It starts at construction
        /// time and moves forward to the position timestamp each time a window opens.
        /// </summary>
        private SolribexEpochDateTime timerAlterarIndicadores = SolribexEpochDateTime.Now;

        public ServicoControladorPulverizacaoSimulado(Bus bus, ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
            SensoresPulverizacao, ComandoPulverizacao> servicoControlador, ServicoApontamentoAlarme<MetasSensorPulverizacao,
            MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
            SensoresPulverizacao, ComandoPulverizacao> servicoApontamentoAlarme)
        {
            this.bus = bus;
            this.servicoControlador = servicoControlador;
            this.servicoApontamentoAlarme = servicoApontamentoAlarme;
        }

        /// <summary>
        /// Clearing the identity makes later events fall through the identity checks, so nothing
        /// more is sent or saved.
        /// </summary>
        public void Dispose()
        {
            identidade = null;
        }

        public async Task Inicializado(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // A controller of another type leaves any identity already stored untouched.
            if (identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
                return;

            identidade = ctrl.DispositivoControlando.Identidade;
            // Stores the identity first, then confirms that the repository can restore it. If the
            // restore returns null, the identity is dropped again.
            var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken)
                .NoSync();
            if (controlador == null)
                identidade = null;
        }

        public async Task Finalizado(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // Controlando runs its own identity check, so this handler and the other unguarded
            // ones act only for the tracked device.
            await Controlando(ctrl, cancellationToken).NoSync();
        }

        public async Task TrocouComando(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }


        public async Task TrocouPosicao(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
            MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
            SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            // Only position events from the tracked device are processed.
            if (identidade != ctrl.DispositivoControlando.Identidade)
                return;

            // Loads the controller in its to-be-saved form, because this method changes indicators
            // and persists them below.
            var controlador = await servicoControlador.Repositorio
                .ObterParaSalvar(identidade, cancellationToken)
                .NoSync();
            if (controlador == null)
                return;

            var controlaPosicaoSegura = false;
            // Fewer than four satellites raises a GPS-loss alarm carrying the satellite count.
            // Processing continues even when the alarm is raised.
            if (controlador.StatusPosicao.NumSatelites < 4)
                await servicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmePulverizacao.PerdaSinalGps,
                        controlador.StatusPosicao.NumSatelites, 0, controlador, false, cancellationToken)
                    .NoSync();

            // A window opens only while the controller is on and strictly more than five seconds
            // have passed. For example, with the timer at 10:00:00, a fix at 10:00:04 (4 s) opens
            // nothing, while a fix at 10:00:06 (6 s) opens a window and moves the timer to
            // 10:00:06. While the controller is off, no window opens and lastPosition follows
            // every fix, so ground covered while off is not counted.
            if (controlador.Status)
                if (controlador.StatusPosicao.Horario.Subtract(timerAlterarIndicadores).TotalSeconds.Value > 5)
                {
                    controlaPosicaoSegura = true;
                    timerAlterarIndicadores = controlador.StatusPosicao.Horario;
                }

            // This check reads the configured maximum from the loaded controller but takes the
            // speed from the incoming ctrl. The peak-speed indicator below uses the loaded
            // controller's speed.
            if (controlador.DispositivoControlando.Parametros.VelocidadeMaxima <
                ctrl.StatusPosicao.Velocidade)
                await servicoApontamentoAlarme.Criar(FabricaIdentidadeAlarmePulverizacao.VelocidadeMaxima,
                        ctrl.StatusPosicao.Velocidade.Value, 0, controlador, false, cancellationToken)
                    .NoSync();
            // Total amperage is rebuilt on every call from the section readings. For example,
            // sections at 3, 4 and 5 A give 12 A.
            controlador.Sensores.Amper = controlador.Secoes.Sum(x => x.Sensores.Amper);

            // Keeps the highest amperage seen in the session. The first reading seeds the value
            // when none is stored yet.
            if (controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo != null)
            {
                if (controlador.Sensores.Amper >
                    controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo)
                    controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo = controlador.Sensores.Amper;
            }
            else
            {
                controlador.SessaoDeTrabalho.ValorIndicador.AmperMaximo = controlador.Sensores.Amper;
            }

            // Same peak-keeping rule as amperage, applied to ground speed.
            if (controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima != null)
            {
                if (controlador.StatusPosicao.Velocidade >
                    controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima)
                    controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima =
                        controlador.StatusPosicao.Velocidade;
            }
            else
            {
                controlador.SessaoDeTrabalho.ValorIndicador.VelocidadeMaxima =
                    controlador.StatusPosicao.Velocidade;
            }

            // Distance is added only when the throttle window below has opened, so it is measured
            // between positions at least five seconds apart. While the controller is on,
            // lastPosition only moves when a window opens, so each window measures from the fix of
            // the one before.
            if (lastPosition != null && controlaPosicaoSegura)
            {
                // Starting from zero matters because adding to an unset nullable value would leave
                // it unset.
                controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada ??= Kilometre.Zero;

                // Both fixes are projected to UTM so the distance comes out in metres. It is then
                // divided by 1000, so for example 250 m adds 0.25 km.
                var distance = lastPosition.Value.ToUtm()
                    .ToMetrePoint()
                    .Distance(controlador.StatusPosicao.Posicao.ToUtm().ToMetrePoint());
                controlador.SessaoDeTrabalho.ValorIndicador.DistanciaTrabalhada +=
                    new Kilometre(distance / 1000d);
            }

            // Updated after the distance step, so the next window measures from this fix.
            if (lastPosition == null || controlaPosicaoSegura || !controlador.Status)
                lastPosition = controlador.StatusPosicao.Posicao;

            // The indicators are saved before the flow command, so the session values persist even
            // if a bus send later fails.
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
            await Controlando(controlador, cancellationToken).NoSync();
        }

        public async Task TrocouStatus(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            if (identidade != ctrl.DispositivoControlando.Identidade)
                return;

            await Controlando(ctrl, cancellationToken).NoSync();
        }

        public async Task TrocouTrabalhoPorAplicacao(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }

        public async Task TrocouTrabalho(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> ctrl,
            CancellationToken cancellationToken)
        {
            await Controlando(ctrl, cancellationToken).NoSync();
        }

        /// <summary>
        /// Returns SemMudancas when no device is tracked or the controller is restored. It returns
        /// ControladorDesligado only when the tracked identity can no longer be restored.
        /// </summary>
        public async Task<DomainEvent> ComandoControladorLitroAlterado(
            float quantidadeDeLitrosPorMinuto, byte secao, CancellationToken cancellationToken)
        {
            if (identidade == null)
                return AlteracaoRealizada.SemMudancas;

            var controlador = await servicoControlador.Repositorio
                .Restaurar(identidade, cancellationToken)
                .NoSync();
            if (controlador == null)
                return new ControladorDesligado(identidade);

            return AlteracaoRealizada.SemMudancas;
        }

        private async Task Controlando(Controlador<MetasSensorPulverizacao, MetasAlarmePulverizacao,
                MetasIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao,
                SensoresPulverizacao, ComandoPulverizacao> controlador,
            CancellationToken cancellationToken)
        {
            // Acts on the tracked device only. After Dispose or a failed restore, identidade is
            // null and every call returns here.
            if (controlador.DispositivoControlando.Identidade != identidade)
                return;

            // Speed is converted to metres per second so that it fits the hectare formula below.
            var velocidade = controlador.StatusPosicao.Velocidade
                .ToMetrePerSecond().Value;
            var litrosPorHectare = controlador.Comando.Comando.LitrosPorHectare;

            // Uses the full controller width by default. Without a calibrated return, the width is
            // instead the sum of the session sections that are on; for example, three 3 m sections
            // with one off give 6 m.
            var largura = controlador.Largura.Value.DoubleToFloat();
            if (controlador.DispositivoControlando.Parametros.ComRetornoCalibrado == false)
                largura = controlador.SessaoDeTrabalho.Secoes.Where(y => y.Status).Sum(x => x.Largura.Value.DoubleToFloat());
            // Metres per second times metres gives square metres per second. Multiplying by 60
            // gives square metres per minute, and dividing by 10000 gives hectares per minute. For
            // example, 100 L/ha at 2 m/s over 10 m gives 100 × 2 × 10 × 60 / 10000 = 12 L/min.
            var litrosPorMinuto = litrosPorHectare * velocidade * largura * 60 / 10000;

            // Sends the computed rate as the command for the flow controller component identified
            // as ComponenteTeorico1.
            await bus.Send(new AlterarComandoControladorFluxo(
                    controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
                    new ComandoControladorFluxo(litrosPorMinuto)),
                cancellationToken).NoSync();

            // Reads the flow controller back so its reported status can be compared with the rate
            // just commanded.
            var result = await bus.Send(new ObterControladorFluxo(
                controlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, false, false), cancellationToken).NoSync();

            // When the query returns no flow controller, nothing more is done and no error is
            // raised.
            if (result.TryGetValue(out var controladorFluxo, out _))
            {
                // Compares the floats exactly, so any difference at all triggers the update.
                if (!Equals(controladorFluxo.Status.LitrosPorMinuto, litrosPorMinuto))
                {
                    // Writes the target rate into the status just read. It then sends that status
                    // as a manual change for the simulated flow-rate component, so the reported
                    // flow matches the command.
                    controladorFluxo.Status.LitrosPorMinuto = litrosPorMinuto;
                    var comando = new AlterarControladorFluxoManual(
                        controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, true,
                        FabricaIdentidadeComponente.ControladorFluxoSimulado.ControladorFluxoVazao,
                        controladorFluxo.Status);
                    await bus.Send(comando, cancellationToken).NoSync();
                }
            }
        }

        public async Task<DomainEvent> ComandoPulverizacaoCalibrarPulsosFluxometroAlterado(
            IdentidadeDispositivoControlando identidadeDispositivoControlando,
            Second tempoUtilizadoNaColeta, float volumenColetadoPorBicoEmMililitro, int secaoParaFazerColeita,
            CancellationToken cancellationToken)
        {
            // Returns SemMudancas in every case, whether or not the identity matches the tracked
            // device.
            if (identidade == null || identidadeDispositivoControlando != identidade)
                return AlteracaoRealizada.SemMudancas;

            return AlteracaoRealizada.SemMudancas;
        }

        public async Task<DomainEvent> ComandoPulverizacaoLitrosAbastecidoNoTanqueAlterado(
            IdentidadeDispositivoControlando identidadeDispositivoControlando,
            float litrosNoTanque, CancellationToken cancellationToken)
        {
            // Returns SemMudancas in every case, whatever tank volume is given and whether or not
            // the identity matches.
            if (identidade == null || identidadeDispositivoControlando != identidade)
                return AlteracaoRealizada.SemMudancas;

            return AlteracaoRealizada.SemMudancas;
        }
    }
}
