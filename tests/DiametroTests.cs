/*
 * Drives the Diametro controller (type 2: boom flow controller f2, two 5 m sections on outputs s1
 * and s2) through the host, with one fresh Composicao per test. Each test creates the controller,
 * sends host calls (Status, Posicao, Comando, Leitura, Finalizar) and then checks the device's
 * message log, the controller's sensors and indicators, or the recorded alarms. Posicao takes a
 * speed in km/h, metres travelled and a time in seconds; 10.8 km/h is 3 m/s, and that feeds every
 * flow figure below. Two tests wait on real timers, one of them for over two minutes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Mathematics.Model.Dimensions.Percentage;
using Xunit;
using static Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ComandoPulverizacao;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao.Tests;

/// <summary>The Diametro controller (type 2): ServicoControladorPulverizacaoPonteH.</summary>
public class DiametroTests
{
    /// <summary>
    /// These two values are the section commands that Status sends for a section turned on (Aberta)
    /// and turned off (Fechada). A default ComandoSaidaPonteH is what Nenhum sends.
    /// </summary>
    private static readonly ComandoSaidaPonteH Aberta = new(100, false, true);
    private static readonly ComandoSaidaPonteH Fechada = new(100, true, false);

    [Fact]
    public async Task Inicializado_AssumePadroesEAfinaSoOsControladoresDeFluxoDiferentes()
    {
        await using var c = new Composicao();

        // No Proporcional is given here, so the flow controller tuning falls back to its defaults.
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });

        // A freshly created controller starts with no applied area and no target dose.
        Assert.Equal(0, ctrl.Indicador.AreaAplicada);
        Assert.Equal(0, ctrl.Sensores.DoseTeoricaLitrosPorHec);
        // Without a proportional gain the whole tuning takes its defaults, on the boom's flow controller.
        var configuracao = Assert.Single(c.Recebidos<ConfigurarControladorFluxo>());
        Assert.Equal("f2", configuracao.IdentidadeComponente.Nome);
        // Defaults: 8 pulses per litre, proportional 0.01, integral 10000, maximum power 100 %.
        Assert.Equal(new ConfiguracaoControladorFluxo { PulsosPorLitro = 8, Proporcional = 0.01f, Integral = 10000, PotenciaMaxima = new Percent(100) }, configuracao.Configuracao);

        // A second start-up finds the same tuning on the device and sends none.
        await c.Hospedeiro.Criar(ctrl);
        // Still a single configure message after the second Criar call.
        Assert.Single(c.Recebidos<ConfigurarControladorFluxo>());

        // With its own tuning, an unset valve maximum becomes 500.
        var outro = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true, Proporcional = 0.5f }, dispositivo: "d3");
        // A separate device, d3, so that this controller does not replace the first. Its unset
        // valve maximum becomes 500, and that value is sent as PotenciaMaxima 500 %.
        Assert.Equal(500, outro.DispositivoControlando.Parametros.CorrenteMaximaValvula);
        Assert.Equal(new Percent(500), c.Recebidos<ConfigurarControladorFluxo>().Last().Configuracao.PotenciaMaxima);
    }

    [Fact]
    public async Task Comandos_NenhumControlarCalibrarLimparESimularVelocidade()
    {
        await using var c = new Composicao();
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });

        await c.Comando(ctrl, TipoComandoPulverizacao.Nenhum, 0);
        // Nenhum sends each of the two sections a default H-bridge command, even before any Status
        // call.
        Assert.Equal(new[] { new ComandoSaidaPonteH(), new ComandoSaidaPonteH() }, c.Recebidos<AlterarComandoSaidaPonteH>().Select(x => x.Comando));

        await c.Status(ctrl, true, true, true);
        // 3 m/s at second 1; without a speed the Controlar flow would have nothing to scale.
        await c.Hospedeiro.Posicao(ctrl, 10.8f, 0, 1);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 150);
        await c.Comando(ctrl, TipoComandoPulverizacao.Calibrar, 50);
        // Calibrar leaves the target dose at the Controlar value of 150, not its own 50.
        Assert.Equal(150, ctrl.Sensores.DoseTeoricaLitrosPorHec);
        await c.Comando(ctrl, TipoComandoPulverizacao.Limpar, 0);
        Assert.Equal(0, ctrl.Sensores.DoseTeoricaLitrosPorHec);
        // 150 L/ha x 3 m/s x 60 / 10000 x 10 m = 27 L/min, kept by Calibrar; Limpar stops it and closes the sections.
        Assert.Equal(new[] { 0d, 27d, 27d, 0d }, c.Fluxos("f2"));
        // The last two H-bridge commands are the closes sent by Limpar.
        Assert.Equal(new[] { Fechada, Fechada }, c.Recebidos<AlterarComandoSaidaPonteH>().TakeLast(2).Select(x => x.Comando));

        // Simulated 7.2 km/h (2 m/s): each 5 m section gets 100 x 2 x 5 x 60 / 10000 = 6 L/min; dose -1 ends it.
        await c.Comando(ctrl, TipoComandoPulverizacao.SimularVelocidade, 100, -1, 7.2f);
        // During simulation each section's own flow controller gets its share, and the asserted f2
        // list gains no entry until the simulation ends.
        Assert.Equal(new[] { 6d }, c.Fluxos("s1"));
        Assert.Equal(new[] { 6d }, c.Fluxos("s2"));
        await c.Comando(ctrl, TipoComandoPulverizacao.SimularVelocidade, -1);
        // Ending the simulation adds one more 0 L/min to f2.
        Assert.Equal(new[] { 0d, 27d, 27d, 0d, 0d }, c.Fluxos("f2"));
    }

    [Fact]
    public async Task Status_AbreOuFechaCadaSecaoEDepoisEnviaOFluxo()
    {
        await using var c = new Composicao();
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        await c.Hospedeiro.Posicao(ctrl, 10.8f, 0, 1);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 150);
        // The message count is taken here, so only what the two Status calls send is compared
        // below.
        var antes = c.Dispositivo.Recebidos.Count;

        // Section s1 on and s2 off. Each Status call sends both section commands before the boom
        // flow.
        await c.Status(ctrl, true, true, false);
        // Switching off keeps the same section commands; only the boom flow drops to 0.
        await c.Status(ctrl, false, true, false);

        // Only the 5 m section that is on counts: 150 x 3 x 60 / 10000 x 5 = 13.5 L/min; off sends 0.
        Assert.Equal(new object[]
            {
                ("s1", Aberta), ("s2", Fechada), ("f2", 13.5),
                ("s1", Aberta), ("s2", Fechada), ("f2", 0d),
            },
            c.Dispositivo.Recebidos.Skip(antes).Select(x => x switch
            {
                AlterarComandoSaidaPonteH s => (object)(s.IdentidadeComponente.Nome, s.Comando),
                AlterarComandoControladorFluxo f => (f.IdentidadeComponente.Nome, Math.Round(f.Comando.LitrosPorMinuto, 3)),
                _ => x,
            }));
    }

    [Fact]
    public async Task StatusDoControladorDeFluxo_DaADoseRealComAVelocidadeOuASimulada()
    {
        await using var c = new Composicao();
        // This report, with a total of 3 litres, arrives before the controller exists; the later
        // "5, 3" reading is compared against it.
        await c.Leitura("f2", 0, 3);
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        await c.Status(ctrl, true, true, true);
        await c.Hospedeiro.Posicao(ctrl, 10.8f, 0, 1);

        // 27 L/min x 10000 / (3 m/s x 10 m x 60) = 150 L/ha.
        await c.Leitura("f2", 27, 9);
        // Compared to 3 decimal places, since the dose comes from float arithmetic.
        Assert.Equal(150, ctrl.Sensores.DoseRealLitrosPorHec.Value, 3);
        // A total still at the start-up reading, under 10 L/min, is no flow.
        await c.Leitura("f2", 5, 3);
        Assert.Equal(0, ctrl.Sensores.DoseRealLitrosPorHec);
        // With calibrated return and every section off there is no width, and no dose.
        await c.Status(ctrl, true, false, false);
        await c.Leitura("f2", 27, 9);
        // 27 L/min now gives 0 because the width is zero.
        Assert.Equal(0, ctrl.Sensores.DoseRealLitrosPorHec);
        // Both sections back on, so the 10 m width applies again.
        await c.Status(ctrl, true, true, true);
        // While simulating 2 m/s: 12 x 10000 / (2 x 10 x 60) = 100 L/ha.
        await c.Comando(ctrl, TipoComandoPulverizacao.SimularVelocidade, 100, -1, 7.2f);
        await c.Leitura("f2", 12, 9);
        Assert.Equal(100, ctrl.Sensores.DoseRealLitrosPorHec.Value, 3);
        // A position at 0 km/h, second 2. The next reading at 12 L/min then gives a real dose of
        // 0.
        await c.Hospedeiro.Posicao(ctrl, 0, 0, 2);
        await c.Leitura("f2", 12, 9);
        Assert.Equal(0, ctrl.Sensores.DoseRealLitrosPorHec);
    }

    [Fact]
    public async Task AvisoDoDispositivo_AlarmeResumidoNoMaximoUmPor30Segundos()
    {
        await using var c = new Composicao();
        // The device has no flow controller f9, so it answers every flow command with a warning.
        // Calibrated return is left unset: the whole boom counts.
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao(), fluxo: "f9");
        await c.Status(ctrl, true, true, true);

        // Controlar is sent at seconds 100, 110 and 131. The warnings at 100 and 131 are
        // summarised; 110 falls within 30 s of 100 and is not.
        foreach (var segundos in new[] { 100, 110, 131 })
        {
            await c.Hospedeiro.Posicao(ctrl, 10.8f, 0, segundos);
            await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 150);
        }

        var resumidos = c.Alarmes.Alarmes.Where(x => x.Resumido).ToList();
        Assert.Equal(2, resumidos.Count);
        // Both summarised alarms are FluxoParado with value -1.
        Assert.All(resumidos, x => Assert.Equal((FabricaIdentidadeAlarmePulverizacao.FluxoParado, -1f), (x.Identidade, x.Valor)));
    }

    [Fact]
    public async Task MudancaDeConfiguracao_SubstituiOsParametrosPelosDoCadastro()
    {
        await using var c = new Composicao();
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true, CapacidadeDoTanque = 1000 });

        // The parameter is matched by its name and replaces the value 1000 given at creation.
        await c.Hospedeiro.AlterarParametros(ctrl, new[] { new ValorParametro(new IdentidadeParametro("CapacidadeDoTanque"), 3000) });

        Assert.Equal(3000, ctrl.DispositivoControlando.Parametros.CapacidadeDoTanque);
    }

    [Fact]
    public async Task Vigias_SemSinalDoMotorESemSinalDeGps()
    {
        await using var c = new Composicao();
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        await c.Status(ctrl, true, true, true);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 150);

        // After a report the motor watchdog expects the next one within 5 s.
        await c.Leitura("f2", 27, 9);
        // 6 s is past the 5 s the motor watchdog allows after the report at the line above.
        await Task.Delay(TimeSpan.FromSeconds(6));
        var motor = c.Alarmes.Alarmes.First();
        // The first alarm recorded is FluxoParado, not summarised, with value 5000.
        Assert.Equal((FabricaIdentidadeAlarmePulverizacao.FluxoParado, 5000f, false), (motor.Identidade, motor.Valor, motor.Resumido));

        // A position restarts the GPS watchdog, which fires 2 minutes after the last one.
        await c.Hospedeiro.Posicao(ctrl, 10.8f, 0, 1);
        // 115 s after the position, still under 2 minutes, so no GPS alarm yet.
        await Task.Delay(TimeSpan.FromSeconds(115));
        Assert.DoesNotContain(c.Alarmes.Alarmes, x => x.Identidade == FabricaIdentidadeAlarmePulverizacao.PerdaDeSinalGps);
        // Now 125 s have passed, so the GPS alarm must be there.
        await Task.Delay(TimeSpan.FromSeconds(10));
        Assert.Contains(c.Alarmes.Alarmes, x => x.Identidade == FabricaIdentidadeAlarmePulverizacao.PerdaDeSinalGps);
    }

    [Fact]
    public async Task Finalizado_EnviaUmUltimoFluxoEIgnoraOQueVemDepois()
    {
        await using var c = new Composicao();
        var ctrl = await c.Diametro(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true });
        await c.Status(ctrl, true, true, true);
        await c.Hospedeiro.Posicao(ctrl, 10.8f, 0, 1);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 150);

        // After Finalizar, the reading, the new dose and the Status call below must all have no
        // effect.
        await c.Hospedeiro.Finalizar(ctrl);
        await c.Leitura("f2", 27, 9);
        await c.Comando(ctrl, TipoComandoPulverizacao.Controlar, 100);
        await c.Status(ctrl, false, false, false);

        // One 27 comes from Controlar and the other is the last flow Finalizar sends; the later
        // dose of 100 sends nothing.
        Assert.Equal(new[] { 27d, 27d }, c.Fluxos("f2"));
        Assert.Equal(0, ctrl.Sensores.DoseRealLitrosPorHec);
    }
}
