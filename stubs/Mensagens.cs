// Stand-in for the machine's message and registry types (identities, parameters, sensors,
// indicators, commands, work sessions, telemetry) as the spraying services read and write them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Dominio.Mensagens.ModuloCapacidade.Dados
{
    public sealed record IdentidadeDispositivo(string Nome)
    {
        public override string ToString() => Nome;
    }
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados
{
    public sealed record IdentidadeComponente(string Nome)
    {
        public override string ToString() => Nome;
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao
{
    public sealed record IdentidadeTipoAplicacao(byte Valor);

    public static class FabricaIdentidadeTipoAplicacao
    {
        public static IdentidadeTipoAplicacao Pulverizacao { get; } = new(1);
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados
{
    public sealed record IdentidadeTipoControlador(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, byte Valor);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados
{
    public sealed record IdentidadeDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador);

    /// <summary>The changed data of a controlled device, as an event carries it.</summary>
    public sealed class DispositivoControlando
    {
        public DispositivoControlando(IdentidadeDispositivoControlando identidade, ColecaoParametros colecaoParametros)
        {
            Identidade = identidade;
            ColecaoParametros = colecaoParametros;
        }

        public IdentidadeDispositivoControlando Identidade { get; }
        public ColecaoParametros ColecaoParametros { get; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos
{
    public sealed record DispositivoControlandoAlterado(DispositivoControlando DispositivoControlando);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros
{
    public sealed record IdentidadeParametro(string Nome);

    public sealed record ValorParametro(IdentidadeParametro IdentidadeParametro, float Dado);

    public sealed class ColecaoParametros
    {
        public ColecaoParametros(IReadOnlyList<ValorParametro> listaParametros) => ListaParametros = listaParametros;

        public int Count => ListaParametros.Count;
        public IReadOnlyList<ValorParametro> ListaParametros { get; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados
{
    public sealed record IdentidadeSensor(string Nome);

    public sealed record ValorSensor(IdentidadeSensor IdentidadeSensor, float Valor);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico
{
    public sealed class ComponenteTeorico
    {
        public ComponenteTeorico(IdentidadeComponente? identidadeComponente) => IdentidadeComponente = identidadeComponente;

        public IdentidadeComponente? IdentidadeComponente { get; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando
{
    /// <summary>A registered controlled device: its identity, parameters, boom flow controller and sections.</summary>
    public sealed class DispositivoControlando<TParametro>
    {
        public DispositivoControlando(IdentidadeDispositivoControlando identidade, TParametro parametros, ComponenteTeorico componenteTeorico1, IReadOnlyList<SecaoDispositivoControlando> secoes)
        {
            Identidade = identidade;
            Parametros = parametros;
            ComponenteTeorico1 = componenteTeorico1;
            Secoes = secoes;
        }

        public IdentidadeDispositivoControlando Identidade { get; }
        public TParametro Parametros { get; }
        public ComponenteTeorico ComponenteTeorico1 { get; }
        public IReadOnlyList<SecaoDispositivoControlando> Secoes { get; }
    }

    public sealed class SecaoDispositivoControlando
    {
        public SecaoDispositivoControlando(ComponenteTeorico componenteTeorico0, Metre largura)
        {
            ComponenteTeorico0 = componenteTeorico0;
            Largura = largura;
        }

        public ComponenteTeorico ComponenteTeorico0 { get; }
        public Metre Largura { get; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes
{
    using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;

    public sealed class MetasAlarmePulverizacao { }

    public enum IdentidadeAlarmePulverizacao : byte
    {
        CapacidadeTanqueMinima = 1,
        VazaoMinima = 2,
    }

    public static class FabricaIdentidadeAlarmePulverizacao
    {
        public static IdentidadeAlarme FluxoParado { get; } = new(FabricaIdentidadeTipoAplicacao.Pulverizacao, 3);
        public static IdentidadeAlarme PerdaDeSinalGps { get; } = new(FabricaIdentidadeTipoAplicacao.Pulverizacao, 4);
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores
{
    public sealed class MetasIndicadorPulverizacao { }

    public sealed class IndicadoresPulverizacao
    {
        public float? AreaPercorridaHectare { get; set; }
        public float? RendimentoHectare { get; set; }
        public float? TempoParado { get; set; }
        public float? TempoTrabalhado { get; set; }
        public float? TempoTranslado { get; set; }
        public float? MediaDoseRealPorTrabalho { get; set; }
        public float? MediaErroDosePorTrabalho { get; set; }
        public float? QuantidadeProdutoGasto { get; set; }
        public float? CapacidadeTanqueAtual { get; set; }
        public float? AreaAplicada { get; set; }
        public float? DistanciaAplicada { get; set; }
        public float? QuantidadedeAbastecimento { get; set; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores
{
    public sealed class MetasSensorPulverizacao { }

    public sealed class SensoresPulverizacao
    {
        public float? VazaoLitrosPorMin { get; set; }
        public float? PressaoBAR { get; set; }
        public float? DoseRealLitrosPorHec { get; set; }
        public float? DoseTeoricaLitrosPorHec { get; set; }
        public float? ErroDosePorcentagem { get; set; }
        public float? Velocidade { get; set; }
        public float? LitrosPorMinuto { get; set; }
    }

    public static class FabricaIdentidadeSensorPulverizacao
    {
        public static IdentidadeSensor DoseRealLitrosPorHec { get; } = new(nameof(SensoresPulverizacao.DoseRealLitrosPorHec));
        public static IdentidadeSensor ErroDosePorcentagem { get; } = new(nameof(SensoresPulverizacao.ErroDosePorcentagem));
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao
{
    /// <summary>
    /// The spraying parameters of a controlled device, each kept under its identity (the property's
    /// name), so they can be listed and replaced as parameter values. A bool is kept as 1 or 0.
    /// </summary>
    public sealed class ParametroTipoAplicacaoPulverizacao
    {
        private readonly Dictionary<string, float> valores = new();

        public float? PulsosPorLitro { get => Ler(); set => Gravar(value); }
        public float? Proporcional { get => Ler(); set => Gravar(value); }
        public float? Integral { get => Ler(); set => Gravar(value); }
        public float? Derivativa { get => Ler(); set => Gravar(value); }
        public float? CorrenteMaximaValvula { get => Ler(); set => Gravar(value); }
        public float? CorrenteMinimaValvula { get => Ler(); set => Gravar(value); }
        public float? CapacidadeTanqueMinima { get => Ler(); set => Gravar(value); }
        public float? VazaoMinima { get => Ler(); set => Gravar(value); }
        public float? VelocidadeDeSimulacao { get => Ler(); set => Gravar(value); }
        public float? CapacidadeDoTanque { get => Ler(); set => Gravar(value); }
        public float? NivelErroDesligamentoValvula { get => Ler(); set => Gravar(value); }
        public bool? RetornoCalibrado { get => Ler() is float valor ? valor != 0 : null; set => Gravar(value is null ? null : value.Value ? 1 : 0); }

        public IEnumerable<ValorParametro> ListarParametros()
        {
            lock (valores)
                return valores.Select(x => new ValorParametro(new IdentidadeParametro(x.Key), x.Value)).ToList();
        }

        /// <summary>Stores each given value; with limparAusentes, the values not given are dropped first.</summary>
        public void SubstituirValores(IEnumerable<ValorParametro> novosValores, bool limparAusentes)
        {
            lock (valores)
            {
                if (limparAusentes)
                    valores.Clear();
                foreach (var valor in novosValores)
                    valores[valor.IdentidadeParametro.Nome] = valor.Dado;
            }
        }

        private float? Ler([CallerMemberName] string nome = "")
        {
            lock (valores)
                return valores.TryGetValue(nome, out var valor) ? valor : null;
        }

        private void Gravar(float? valor, [CallerMemberName] string nome = "")
        {
            lock (valores)
            {
                if (valor is null)
                    valores.Remove(nome);
                else
                    valores[nome] = valor.Value;
            }
        }
    }

    public sealed class ComandoPulverizacao
    {
        public enum TipoComandoPulverizacao
        {
            Nenhum,
            Controlar,
            Calibrar,
            Limpar,
            SimularVelocidade,
        }

        public TipoComandoPulverizacao TipoComando { get; init; }
        public float DoseProduto1 { get; init; }
        public float DoseProduto2 { get; init; }
        public KilometrePerHour Velocidade { get; init; }
    }

    public static class FabricaIdentidadeParametroPulverizacao
    {
        public static IdentidadeParametro PulsosPorLitro { get; } = new(nameof(ParametroTipoAplicacaoPulverizacao.PulsosPorLitro));
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposControlador
{
    public enum IdentidadeTipoControladorPulverizacao : byte
    {
        Diametro = 2,
        Vazao = 3,
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.DispositivosControlando
{
    public enum AvisosDispositivoControlando
    {
        Nenhum,
        NaoEncontrado,
    }

    /// <summary>Asks the host for the registered data of a controlled device.</summary>
    public sealed record ObterDispositivoControlandoPulverizacao(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeDispositivoControlando IdentidadeDispositivoControlando)
        : Request<Result<DispositivoControlando<ParametroTipoAplicacaoPulverizacao>, AvisosDispositivoControlando>>;

    public static class RepositorioDispositivoControlandoPulverizacao
    {
        public static Task<Result<DispositivoControlando<ParametroTipoAplicacaoPulverizacao>, AvisosDispositivoControlando>> Obter(
            Bus bus, IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken)
            => bus.Send(new ObterDispositivoControlandoPulverizacao(identidadeDispositivo, identidade), cancellationToken);
    }
}

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Status
{
    /// <summary>The machine's last position report.</summary>
    public sealed class StatusPosicao
    {
        public KilometrePerHour Velocidade { get; init; }
        public Metre Distancia { get; init; }
        public SolribexEpochDateTime Horario { get; init; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme
{
    public sealed record IdentidadeAlarme(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, byte Valor);
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.SessoesDeTrabalho
{
    public sealed class SessaoDeTrabalho<TIndicadores>
    {
        public SessaoDeTrabalho(TIndicadores valorIndicador, IReadOnlyList<SecaoSessaoDeTrabalho> secoes)
        {
            ValorIndicador = valorIndicador;
            Secoes = secoes;
        }

        public TIndicadores ValorIndicador { get; }
        public IReadOnlyList<SecaoSessaoDeTrabalho> Secoes { get; }
    }

    /// <summary>A section in the work session: its on/off status, and the width of the device's section.</summary>
    public sealed class SecaoSessaoDeTrabalho
    {
        private readonly SecaoDispositivoControlando secaoDispositivo;

        public SecaoSessaoDeTrabalho(SecaoDispositivoControlando secaoDispositivo) => this.secaoDispositivo = secaoDispositivo;

        public bool Status { get; set; }
        public Metre Largura => secaoDispositivo.Largura;
    }
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.TrabalhosPorAplicacao
{
    public sealed record IdentidadeTrabalhoPorAplicacao(int Valor);

    public sealed class TrabalhoPorAplicacao
    {
        public TrabalhoPorAplicacao(IdentidadeTrabalhoPorAplicacao identidade) => Identidade = identidade;

        public IdentidadeTrabalhoPorAplicacao Identidade { get; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua
{
    public enum AvisosTelemetriaContinua
    {
        Nenhum,
    }

    public sealed record ObterTodasTelemetriasContinuaGeometriaPorTrabalhoPorAplicacao(
        IdentidadeDispositivo identidadeDispositivo,
        IdentidadeTrabalhoPorAplicacao identidadeTrabalhoPorAplicacao,
        int idPaginaSolicitada,
        int tamanhoMaximoPagina) : Request<Result<PaginacaoTelemetriaContinuaGeometria, AvisosTelemetriaContinua>>;
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua.Dados
{
    public sealed class PaginacaoTelemetriaContinuaGeometria
    {
        public PaginacaoTelemetriaContinuaGeometria(TelemetriaContinuaGeometria[] itens) => Itens = itens;

        public TelemetriaContinuaGeometria[] Itens { get; }
    }

    public sealed class TelemetriaContinuaGeometria
    {
        public TelemetriaContinuaGeometria(MediaSensoresSecao? mediaSensoresSecao) => MediaSensoresSecao = mediaSensoresSecao;

        public MediaSensoresSecao? MediaSensoresSecao { get; }
    }

    public sealed class MediaSensoresSecao
    {
        public MediaSensoresSecao(IEnumerable<ValorSensor> listaSensores) => ListaSensores = listaSensores;

        public IEnumerable<ValorSensor> ListaSensores { get; }
    }
}
