// Composes the module as the example does: the container from ControladorModeloPulverizacao plus the
// stand-ins, with the device's components declared, and the host's actions a test needs.
global using ControladorPulverizacao = Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Controlador<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.MetasSensorPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes.MetasAlarmePulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.MetasIndicadorPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ParametroTipoAplicacaoPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.IndicadoresPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.SensoresPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ComandoPulverizacao>;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Controladores.Hospedeiro;
using Solribex.Maquina.Controladores.Modelo.Pulverizacao.DependencyInversion;
using Solribex.Maquina.Embarcado.Componentes;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using static Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ComandoPulverizacao;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao.Tests;

/// <summary>
/// Each instance builds its own service provider, so two compositions in one test (as in the
/// restart case in VazaoTests) hold separate services while sharing the controller object passed to
/// both.
/// </summary>
internal sealed class Composicao : IAsyncDisposable
{
    private readonly ServiceProvider provider;

    public Composicao()
    {
        // The module's registrations go into a fresh ServiceCollection first;
        // HospedeiroControladores.Registrar then adds the host's registrations to that same
        // collection, and only then is the provider built.
        provider = HospedeiroControladores.Registrar(new ControladorModeloPulverizacao().Populate(new ServiceCollection())).BuildServiceProvider();
        // The four properties are resolved once, here. ModuloTests checks that resolving the
        // factory again through Resolver returns this same instance.
        Hospedeiro = Resolver<HospedeiroControladores>();
        Fabrica = Resolver<ServicoControladorEspecificoPulverizacaoFabrica>();
        Dispositivo = Resolver<DispositivoEmbarcado>();
        Alarmes = Resolver<ApontamentosAlarmeMemoria>();
        // All four flow controllers are declared before any controller is created. A name left
        // out, such as f9 in DiametroTests, has no flow controller on the device.
        foreach (var nome in new[] { "f1", "f2", "s1", "s2" })
            Dispositivo.DeclararControladorFluxo(new IdentidadeComponente(nome));
        // Only s1 and s2 also get H-bridge outputs, which the Diametro sections use; the Vazao
        // sections are built without outputs.
        Dispositivo.DeclararSaidaPonteH(new IdentidadeComponente("s1"));
        Dispositivo.DeclararSaidaPonteH(new IdentidadeComponente("s2"));
    }

    public HospedeiroControladores Hospedeiro { get; }
    public ServicoControladorEspecificoPulverizacaoFabrica Fabrica { get; }
    public DispositivoEmbarcado Dispositivo { get; }
    public ApontamentosAlarmeMemoria Alarmes { get; }

    /// <summary>
    /// GetRequiredService throws when T has no registration, so a missing service fails the test at
    /// once instead of yielding null.
    /// </summary>
    public T Resolver<T>() => provider.GetRequiredService<T>();

    /// <summary>A Vazao controller: boom flow controller f1, two 6 m sections without outputs.</summary>
    public Task<ControladorPulverizacao> Vazao(ParametroTipoAplicacaoPulverizacao parametros, string? fluxo = "f1", string dispositivo = "d1", double continua = 60)
        => Criar(dispositivo, 3, fluxo, new (double, string?)[] { (6, null), (6, null) }, parametros, continua);

    /// <summary>A Diametro controller: boom flow controller f2, two 5 m sections on s1 and s2.</summary>
    public Task<ControladorPulverizacao> Diametro(ParametroTipoAplicacaoPulverizacao parametros, string fluxo = "f2", string dispositivo = "d2")
        => Criar(dispositivo, 2, fluxo, new (double, string?)[] { (5, "s1"), (5, "s2") }, parametros, 60);

    /// <summary>
    /// Value 2 gives the Diametro type and 3 the Vazao type. ModuloTests shows that the factory
    /// returns null for 4, and for any value under another application.
    /// </summary>
    public static IdentidadeTipoControlador Tipo(byte valor) => new(FabricaIdentidadeTipoAplicacao.Pulverizacao, valor);

    /// <summary>
    /// dose2 defaults to -1 and speed to 0 km/h. DiametroTests starts a simulation with (100, -1,
    /// 7.2), which is 2 m/s, and ends it by sending dose -1.
    /// </summary>
    public Task Comando(ControladorPulverizacao controlador, TipoComandoPulverizacao tipo, float dose1, float dose2 = -1, float quilometrosPorHora = 0)
        => Hospedeiro.Comando(controlador, new ComandoPulverizacao { TipoComando = tipo, DoseProduto1 = dose1, DoseProduto2 = dose2, Velocidade = new KilometrePerHour(quilometrosPorHora) });

    /// <summary>
    /// secoes holds one flag per section, in section order. Passing none sends an empty array, as
    /// VazaoTests does with Status(ctrl, true).
    /// </summary>
    public Task Status(ControladorPulverizacao controlador, bool ligado, params bool[] secoes) => Hospedeiro.Status(controlador, ligado, secoes);

    /// <summary>
    /// Feeds a flow controller report into the device as if that component had sent it: current
    /// L/min and the running total of litres.
    /// </summary>
    public Task Leitura(string componente, float litrosPorMinuto, uint totalDeLitros)
        => Dispositivo.InformarStatusControladorFluxo(new IdentidadeComponente(componente), litrosPorMinuto, totalDeLitros);

    /// <summary>
    /// Recebidos logs the messages sent to the device. OfType keeps their order while filtering by
    /// type, and ToList takes a snapshot that later messages do not change.
    /// </summary>
    public IReadOnlyList<T> Recebidos<T>() => Dispositivo.Recebidos.OfType<T>().ToList();

    /// <summary>The L/min of every flow command the component received, in order.</summary>
    public List<double> Fluxos(string componente)
        => Recebidos<AlterarComandoControladorFluxo>().Where(x => x.IdentidadeComponente.Nome == componente).Select(x => Math.Round(x.Comando.LitrosPorMinuto, 3)).ToList();

    /// <summary>
    /// Disposing the provider disposes the disposable singletons it created. Tests use await using
    /// so that each composition is torn down when the test ends.
    /// </summary>
    public ValueTask DisposeAsync() => provider.DisposeAsync();

    /// <summary>
    /// Shared by Vazao and Diametro. The controller is awaited through Hospedeiro.Criar before it
    /// is returned, so the start-up messages (such as ConfigurarControladorFluxo) are already in
    /// Recebidos when the caller gets it.
    /// </summary>
    private async Task<ControladorPulverizacao> Criar(string dispositivo, byte tipo, string? fluxo, (double, string?)[] secoes, ParametroTipoAplicacaoPulverizacao parametros, double continua)
    {
        // Each secoes tuple is a section width in metres with an optional output component name.
        // continua is passed through unchanged.
        var controlador = HospedeiroControladores.NovoControlador(dispositivo, Tipo(tipo), fluxo, secoes, parametros, continua);
        await Hospedeiro.Criar(controlador);
        return controlador;
    }
}
