/*
 * Checks the module's container wiring and the pulverisation factory on their own. The factory and
 * both services resolve as single instances, and the enumerable of the specific-service interface
 * holds exactly those two services. The factory's Criar maps a controller type to its service.
 * ComandoCalibracaoAlterado answers with SemMudancas, Corretamente or ControladorNaoEncontrado
 * depending on which controller is running.
 */
using System.Linq;
using System.Threading.Tasks;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Xunit;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao.Tests;

public class ModuloTests
{
    [Fact]
    public async Task Container_ResolveFabricaEOsDoisServicosUmaInstanciaCada()
    {
        await using var c = new Composicao();

        var transistor = c.Resolver<ServicoControladorPulverizacaoTransistor>();
        var ponteH = c.Resolver<ServicoControladorPulverizacaoPonteH>();
        // Same instance on repeated resolution, for the factory and for each service.
        Assert.Same(c.Fabrica, c.Resolver<ServicoControladorEspecificoPulverizacaoFabrica>());
        Assert.Same(transistor, c.Resolver<ServicoControladorPulverizacaoTransistor>());
        Assert.Same(ponteH, c.Resolver<ServicoControladorPulverizacaoPonteH>());
        // WithAbstractions forwards each interface to the same singleton.
        var especificos = c.Resolver<System.Collections.Generic.IEnumerable<ServicoControladorEspecifico<
            Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.MetasSensorPulverizacao,
            Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes.MetasAlarmePulverizacao,
            Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao,
            Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.IndicadoresPulverizacao,
            Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.SensoresPulverizacao,
            ComandoPulverizacao>>>().ToList();
        // Exactly two entries, one for each service, with no duplicates from the forwarding.
        Assert.Equal(2, especificos.Count);
        Assert.Contains(transistor, especificos);
        Assert.Contains(ponteH, especificos);
    }

    [Fact]
    public async Task Criar_DaOServicoDeCadaTipoENuloParaOsDemais()
    {
        await using var c = new Composicao();

        Assert.Same(c.Resolver<ServicoControladorPulverizacaoPonteH>(), c.Fabrica.Criar(Composicao.Tipo(2)));
        Assert.Same(c.Resolver<ServicoControladorPulverizacaoTransistor>(), c.Fabrica.Criar(Composicao.Tipo(3)));
        // Type 4 under the pulverisation application has no service.
        Assert.Null(c.Fabrica.Criar(Composicao.Tipo(4)));
        // Application 9 gives null even with the Vazao type value 3.
        Assert.Null(c.Fabrica.Criar(new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(9), 3)));
    }

    [Fact]
    public async Task Calibracao_ComandaOFluxoNaVelocidadeDeSimulacaoSoParaVazaoIniciada()
    {
        // The Vazao service serves one controller at a time, so the one without a component has its own composition.
        await using (var sem = new Composicao())
        {
            // An identity for device d0 with the Vazao type, used both before and after a Vazao
            // controller without a flow component exists.
            var semComponente = new IdentidadeDispositivoControlando(new("d0"), Composicao.Tipo(3));
            // No controller has been created yet, and the call reports no change.
            Assert.Same(AlteracaoRealizada.SemMudancas, await sem.Fabrica.ComandoCalibracaoAlterado(new("d0"), semComponente, 150, 5000, default));
            await sem.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true }, fluxo: null, dispositivo: "d0");
            // With the controller started but no flow component (fluxo null), the call still
            // reports no change.
            Assert.Same(AlteracaoRealizada.SemMudancas, await sem.Fabrica.ComandoCalibracaoAlterado(new("d0"), semComponente, 150, 5000, default));
        }

        await using var c = new Composicao();
        // The simulation speed of 6 km/h is what the calibration flow is computed from.
        var vazao = await c.Vazao(new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = true, VelocidadeDeSimulacao = 6 });
        var id = vazao.DispositivoControlando.Identidade;
        Assert.Same(AlteracaoRealizada.Corretamente, await c.Fabrica.ComandoCalibracaoAlterado(id.IdentidadeDispositivo, id, 150, 5000, default));
        // 150 L/ha over 12 m at 6 km/h (100 m/min) is 18 L/min.
        var comando = c.Recebidos<AlterarComandoControladorFluxo>().Last().Comando;
        Assert.Equal(18, comando.LitrosPorMinuto, 3);
        // The 5000 ms duration is passed through to the flow command unchanged.
        Assert.Equal(5000, comando.TotalDeTempoMS);

        var diametro = new IdentidadeDispositivoControlando(new("d2"), Composicao.Tipo(2));
        var outraAplicacao = new IdentidadeDispositivoControlando(new("d1"), new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(9), 3));
        // d2 with the Diametro type, in a composition where only a Vazao controller was created,
        // is reported as not found.
        Assert.Equal(new ControladorNaoEncontrado(diametro), await c.Fabrica.ComandoCalibracaoAlterado(new("d2"), diametro, 150, 5000, default));
        // The same result for the Vazao type value under application 9.
        Assert.Equal(new ControladorNaoEncontrado(outraAplicacao), await c.Fabrica.ComandoCalibracaoAlterado(new("d1"), outraAplicacao, 150, 5000, default));
    }
}
