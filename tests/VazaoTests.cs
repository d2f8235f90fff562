/*
 * Drives the Vazao controller (type 3: boom flow controller f1, two 6 m sections without outputs,
 * 12 m in all) through the host, with one fresh Composicao per test. Each test creates the
 * controller, sends Status, Posicao, Comando and Leitura calls, and checks the flow commands,
 * sensors, indicators and alarms. Posicao takes a speed in km/h, metres travelled and a time in
 * seconds; at 6 km/h, which is 100 m/min, the flow figures below work out round. The monitor tests
 * wait on real timers and time their waits between ticks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Controladores.Hospedeiro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua;
using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua.Dados;
using Xunit;
using static Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ComandoPulverizacao;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao.Tests;

/// <summary>The Vazao controller (type 3): ServicoControladorPulverizacaoTransistor on the base class.</summary>
public class VazaoTests
{
    [Fact]
    public async Task Inicializado_ZeraLeiturasEConfiguraOControladorDeFluxo()
    {
        await using var c = new Composicao();

        // PulsosPorLitro is left unset, so the start-up replaces it before configuring.
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { Proporcional = 0.5f, Integral = 2, Derivativa = 0.1f });

        // Right after creation, the readings and indicators checked here are all zero.
        Assert.Equal(0, ctrl.Sensores.DoseRealLitrosPorHec);
        Assert.Equal(0, ctrl.Secoes[1].Sensores.VazaoLitrosPorMin);
        Assert.Equal(0, ctrl.Indicador.CapacidadeTanqueAtual);
        Assert.Equal(0, ctrl.Indicador.TempoTrabalhado);
        // A missing pulses-per-litre value becomes 1 before the flow controller is configured.
        var configuracao = Assert.Single(c.Recebidos<ConfigurarControladorFluxo>());
        Assert.Equal("f1", configuracao.IdentidadeComponente.Nome);
        // The expected configuration sets no PotenciaMaxima, unlike the Diametro defaults.
        Assert.Equal(new ConfiguracaoControladorFluxo { PulsosPorLitro = 1, Proporcional = 0.5f, Integral = 2, Derivativa = 0.1f }, configuracao.Configuracao);
        Assert.Equal(1, ctrl.DispositivoControlando.Parametros.PulsosPorLitro);
    }

    [Fact]
    public async Task Comando_NovaDoseEnviaLitrosPorMinutoEAMesmaDoseNada()
    {
        await using var c = new Composicao();
        // With calibrated return the whole 12 m boom counts, even with the sections off.
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        // Controller on with no section flags.
        await c.Status(ctrl, true);
        await c.Hospedeiro.Posicao(ctrl, 6, 0, 1);

        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 100);
        // The repeated dose of 100 adds no flow command.
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 100);

        // 100 L/ha x 12 m x 100 m/min / 10000 = 12 L/min; the position before it sent the 0 dose.
        Assert.Equal(new[] { 0d, 12d }, c.Fluxos("f1"));
        // Target dose 100 after the two identical Controlar commands.
        Assert.Equal(100, ctrl.Sensores.DoseTeoricaLitrosPorHec);
    }

    [Fact]
    public async Task Posicao_AtualizaIndicadoresEEnviaOFluxoNoMaximoUmaVezPorSegundo()
    {
        await using var c = new Composicao();
        // Tank of 2000 L, so the 5 L reported below leaves 1995.
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true, CapacidadeDoTanque = 2000 });
        await c.Status(ctrl, true, true, true);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 100);

        await c.Hospedeiro.Posicao(ctrl, 6, 500, 1);
        await c.Leitura("f1", 12, 5);
        // The 50 ms wait lets real time pass between the two positions, so the worked time is
        // above zero.
        await Task.Delay(50);
        await c.Hospedeiro.Posicao(ctrl, 6, 500, 2);

        // The second position, 50 ms after the first, adds no flow command.
        Assert.Equal(new[] { 0d, 12d }, c.Fluxos("f1"));
        // Two positions of 500 m across a 12 m width: 12000 m², which is 1.2 ha.
        Assert.Equal(1.2, ctrl.Indicador.AreaPercorridaHectare.Value, 3);
        Assert.True(ctrl.Indicador.TempoTrabalhado > 0);
        // Yield is the area over the worked time, checked to a relative tolerance of 1e-4.
        Assert.Equal(1.2 / ctrl.Indicador.TempoTrabalhado.Value, ctrl.Indicador.RendimentoHectare.Value, 1.2 / ctrl.Indicador.TempoTrabalhado.Value * 1e-4);
        Assert.Equal(1995, ctrl.Indicador.CapacidadeTanqueAtual);
        Assert.Equal(6, ctrl.Sensores.Velocidade);
        // Each section carries the same speed as the controller.
        Assert.Equal(6, ctrl.Secoes[1].Sensores.Velocidade);

        // Standing still while on is idle time; moving while off is transit time.
        await c.Hospedeiro.Posicao(ctrl, 0, 0, 3);
        await Task.Delay(50);
        await c.Hospedeiro.Posicao(ctrl, 0, 0, 4);
        Assert.True(ctrl.Indicador.TempoParado > 0);
        await c.Status(ctrl, false);
        await c.Hospedeiro.Posicao(ctrl, 6, 0, 5);
        await Task.Delay(50);
        await c.Hospedeiro.Posicao(ctrl, 6, 0, 6);
        Assert.True(ctrl.Indicador.TempoTranslado > 0);

        // A restarted service adds its area to the saved one.
        await using var reinicio = new Composicao();
        // The same controller object goes into a new composition, keeping its saved 1.2 ha.
        await reinicio.Hospedeiro.Criar(ctrl);
        await reinicio.Status(ctrl, true);
        // Another 500 m × 12 m adds 0.6 ha, for 1.8 in all.
        await reinicio.Hospedeiro.Posicao(ctrl, 6, 500, 7);
        Assert.Equal(1.8, ctrl.Indicador.AreaPercorridaHectare.Value, 3);
    }

    [Fact]
    public async Task Status_DesligarEnviaZeroESemRetornoCalibradoALarguraSegueAsSecoesLigadas()
    {
        await using var c = new Composicao();
        // Without calibrated return the width follows the sections that are on.
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = false });

        // Only the first 6 m section is on.
        await c.Status(ctrl, true, true, false);
        await c.Hospedeiro.Posicao(ctrl, 6, 0, 1);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 100);
        await c.Status(ctrl, false, true, false);

        // First 0, then 100 L/ha × 6 m × 100 m/min / 10000 = 6 L/min, then 0 when switched off.
        Assert.Equal(new[] { 0d, 6d, 0d }, c.Fluxos("f1"));
    }

    [Fact]
    public async Task StatusDoControladorDeFluxo_DaDoseRealEErroUmaVezPorSegundo()
    {
        await using var c = new Composicao();
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        await c.Status(ctrl, true);
        await c.Hospedeiro.Posicao(ctrl, 6, 0, 1);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 100);

        // Another component's report is ignored, and starts no one-second window.
        await c.Leitura("s1", 30, 9);
        // The s1 report leaves the flow at 0.
        Assert.Equal(0, ctrl.Sensores.VazaoLitrosPorMin);
        await c.Leitura("f1", 12, 5);
        // This second report, right after the first, is dropped, so 12 L/min and the 5 L total
        // remain.
        await c.Leitura("f1", 24, 6);

        Assert.Equal(12, ctrl.Sensores.VazaoLitrosPorMin);
        // Product used is the reported total of 5 L.
        Assert.Equal(5, ctrl.Indicador.QuantidadeProdutoGasto);
        // 12 L/min x 600 / 6 km/h / 12 m = 100 L/ha, which is 100 % of the target.
        Assert.Equal(100, ctrl.Sensores.DoseRealLitrosPorHec.Value, 3);
        Assert.Equal(100, ctrl.Sensores.ErroDosePorcentagem.Value, 3);
        // Section 0 shows the same real dose as the controller.
        Assert.Equal(100, ctrl.Secoes[0].Sensores.DoseRealLitrosPorHec.Value, 3);
    }

    [Fact]
    public async Task MudancaDeConfiguracao_ComPulsosPorLitroReconfiguraESalva()
    {
        await using var c = new Composicao();
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { PulsosPorLitro = 60, Proporcional = 0.5f });

        // Changing Proporcional alone sends no new configuration.
        await c.Hospedeiro.AlterarParametros(ctrl, new[] { new ValorParametro(new IdentidadeParametro("Proporcional"), 3) });
        // Changing PulsosPorLitro reconfigures with 120, and the proportional gain sent stays 0.5.
        await c.Hospedeiro.AlterarParametros(ctrl, new[] { new ValorParametro(FabricaIdentidadeParametroPulverizacao.PulsosPorLitro, 120) });

        var configuracoes = c.Recebidos<ConfigurarControladorFluxo>();
        Assert.Equal(new[] { 60f, 120f }, configuracoes.Select(x => x.Configuracao.PulsosPorLitro));
        Assert.Equal(0.5f, configuracoes[1].Configuracao.Proporcional);
        // The new pulses-per-litre value is also saved on the controller.
        Assert.Equal(120, ctrl.DispositivoControlando.Parametros.PulsosPorLitro);
    }

    [Fact]
    public async Task MonitorDeAlarmes_TanqueEVazaoAbaixoDoMinimoEDesligaOControlador()
    {
        await using var c = new Composicao();
        // The tank capacity of 100 is under the minimum of 150, and VazaoMinima is 2 while no flow
        // is reported.
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true, CapacidadeDoTanque = 100, CapacidadeTanqueMinima = 150, VazaoMinima = 2 });
        await c.Status(ctrl, true);
        await c.Hospedeiro.Posicao(ctrl, 6, 0, 1);

        // Half-way between the minute ticks, so that the test ends with no tick running.
        await Task.Delay(TimeSpan.FromSeconds(90));

        // Exactly two alarms, identities 1 then 2, with values 100 and 0.
        Assert.Equal(new (byte, float)[] { (1, 100), (2, 0) }, c.Alarmes.Alarmes.Select(x => (x.Identidade.Valor, x.Valor)));
        // The monitor has also switched the controller off.
        Assert.False(ctrl.Status);
    }

    [Fact]
    public async Task MonitorDeMediaPonderada_GuardaAsMediasDaPaginaDeTelemetria()
    {
        await using var c = new Composicao();
        // continua is 1 here instead of the default 60.
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true }, continua: 1);
        await c.Status(ctrl, true);

        // Ticks come every 2 s; each wait ends half-way between two, so that no tick runs when the test ends.
        // A page whose real doses add up to zero leaves the averages as they are.
        c.Hospedeiro.AdicionarTelemetria(ctrl, 0, 50);
        await Task.Delay(3000);
        // The average dose error stays at 0 after this page.
        Assert.Equal(0, ctrl.Indicador.MediaErroDosePorTrabalho);

        c.Hospedeiro.AdicionarTelemetria(ctrl, 200, 100);
        await Task.Delay(2000);
        Assert.Equal(100, ctrl.Indicador.MediaDoseRealPorTrabalho);
        // After the second page, the averages are 100 for real dose and 75 for dose error.
        Assert.Equal(75, ctrl.Indicador.MediaErroDosePorTrabalho);

        // A tick whose query fails is dropped, and the next tick runs.
        var falhas = 0;
        // Replaces the telemetry query handler with one that counts each call and throws
        // TimeoutException.
        c.Resolver<Bus>().RegisterRequestHandler<ObterTodasTelemetriasContinuaGeometriaPorTrabalhoPorAplicacao, Result<PaginacaoTelemetriaContinuaGeometria, AvisosTelemetriaContinua>>(
            (_, _) => { falhas++; throw new TimeoutException(); });
        await Task.Delay(4000);
        // Two failing ticks in 4 s; each one was counted, so the failure did not stop the next
        // tick.
        Assert.Equal(2, falhas);
    }

    [Fact]
    public async Task Finalizado_IgnoraOsEventosEPosicoesSeguintes()
    {
        await using var c = new Composicao();
        var ctrl = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        await c.Status(ctrl, true);

        // Finalising a controller that the service does not hold leaves its own running.
        await c.Hospedeiro.Finalizar(HospedeiroControladores.NovoControlador("d4", Composicao.Tipo(3), "f1", Array.Empty<(double, string?)>(), new ParametroTipoAplicacaoPulverizacao(), 60));
        // 100 m × 12 m = 1200 m², which is 0.12 ha.
        await c.Hospedeiro.Posicao(ctrl, 6, 100, 1);
        Assert.Equal(0.12, ctrl.Indicador.AreaPercorridaHectare.Value, 3);

        await c.Hospedeiro.Finalizar(ctrl);
        await c.Leitura("f1", 12, 5);
        // After Finalizar, this reading and position must change nothing.
        await c.Hospedeiro.Posicao(ctrl, 6, 100, 2);

        Assert.Equal(0, ctrl.Sensores.VazaoLitrosPorMin);
        Assert.Equal(0.12, ctrl.Indicador.AreaPercorridaHectare.Value, 3);
        // The flow log holds a single 0 command.
        Assert.Equal(new[] { 0d }, c.Fluxos("f1"));
    }
}
