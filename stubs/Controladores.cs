// Stand-in for the controller aggregate of the host runtime: the controller record the services work
// on, the repository and service contracts the host provides, the alarm-recording contracts, and the
// host's callback contract that the spraying services implement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Status;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.TrabalhosPorAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladores
{
    public enum LocalControlador
    {
        Manual,
    }

    /// <summary>
    /// A controller as the host keeps it. Its sections are one list seen three ways: the device's
    /// sections (component, width), the work session's (status, width) and the controller's
    /// (sensors, status); status and width are each stored once.
    /// </summary>
    public sealed class Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        public Controlador(DispositivoControlando<TParametro> dispositivoControlando, TIndicadores indicadores, TSensores sensores,
            Func<TSensores> sensoresSecao, TComando comando, Second continua, TrabalhoPorAplicacao trabalhoPorAplicacao)
        {
            DispositivoControlando = dispositivoControlando;
            Configuracao = new ConfiguracaoControlador<TParametro>(continua, dispositivoControlando);
            SessaoDeTrabalho = new SessaoDeTrabalho<TIndicadores>(indicadores, dispositivoControlando.Secoes.Select(x => new SecaoSessaoDeTrabalho(x)).ToList());
            Secoes = SessaoDeTrabalho.Secoes.Select(x => new SecaoControlador<TSensores>(x, sensoresSecao())).ToList();
            Sensores = sensores;
            Comando = new ComandoControlador<TComando>(comando);
            TrabalhoPorAplicacao = trabalhoPorAplicacao;
        }

        public DispositivoControlando<TParametro> DispositivoControlando { get; }
        public ConfiguracaoControlador<TParametro> Configuracao { get; }
        public SessaoDeTrabalho<TIndicadores> SessaoDeTrabalho { get; }
        public TIndicadores Indicador => SessaoDeTrabalho.ValorIndicador;
        public TSensores Sensores { get; }
        public IReadOnlyList<SecaoControlador<TSensores>> Secoes { get; }
        public ComandoControlador<TComando> Comando { get; }
        public StatusPosicao StatusPosicao { get; set; } = new();
        public Metre Largura => new(DispositivoControlando.Secoes.Sum(x => x.Largura.Value));
        public TrabalhoPorAplicacao TrabalhoPorAplicacao { get; }
        public bool Status { get; set; }
    }

    public sealed class ConfiguracaoControlador<TParametro>
    {
        public ConfiguracaoControlador(Second continua, DispositivoControlando<TParametro> dispositivoControlando)
        {
            Continua = continua;
            DispositivoControlando = dispositivoControlando;
        }

        /// <summary>The continuous-telemetry interval.</summary>
        public Second Continua { get; }
        public DispositivoControlando<TParametro> DispositivoControlando { get; }
    }

    public sealed class ComandoControlador<TComando>
    {
        public ComandoControlador(TComando comando) => Comando = comando;

        public TComando Comando { get; set; }
    }

    public sealed class SecaoControlador<TSensores>
    {
        private readonly SecaoSessaoDeTrabalho secaoSessao;

        public SecaoControlador(SecaoSessaoDeTrabalho secaoSessao, TSensores sensores)
        {
            this.secaoSessao = secaoSessao;
            Sensores = sensores;
        }

        public TSensores Sensores { get; }
        public bool Status { get => secaoSessao.Status; set => secaoSessao.Status = value; }
    }

    public interface RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> Restaurar(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default);
        Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> Restaurar(IdentidadeDispositivo identidade, CancellationToken cancellationToken = default);
        Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> ObterParaSalvar(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default);
        Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> ObterParaSalvar(IdentidadeDispositivo identidade, CancellationToken cancellationToken = default);
        Task Salvar(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador, CancellationToken cancellationToken = default);
    }

    public interface ServicoControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> : IDisposable
    {
        RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> Repositorio { get; }

        /// <summary>Switches a controller on or off.</summary>
        Task AlterarStatus(IdentidadeDispositivoControlando identidade, bool status, LocalControlador local, bool notificar);
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos
{
    public sealed record ControladorNaoEncontrado(IdentidadeDispositivoControlando Identidade) : DomainEvent;
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme
{
    public interface ServicoApontamentoAlarme<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        /// <summary>Records an alarm for the controller, with its value and a second figure.</summary>
        Task Criar(IdentidadeAlarme identidade, float valor, float referencia,
            Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador,
            bool notificar = false, CancellationToken cancellationToken = default);
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido
{
    public interface ServicoApontamentoAlarmeResumido<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        /// <summary>Records a summary alarm for the controller.</summary>
        Task Criar(IdentidadeAlarme identidade, float valor,
            Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador,
            bool notificar, CancellationToken cancellationToken);
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos
{
    /// <summary>The callbacks the host calls on the service that serves a controller.</summary>
    public interface ServicoControladorEspecifico<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        Task Inicializado(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task Finalizado(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouComando(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouPosicao(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouStatus(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, LocalControlador secao, CancellationToken cancellationToken);
        Task TrocouTrabalho(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouTrabalhoPorAplicacao(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
    }

    public abstract class ServicoControladorEspecificoFabrica<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        public abstract ServicoControladorEspecifico<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>? Criar(IdentidadeTipoControlador identidade);

        public abstract Task<DomainEvent> ComandoCalibracaoAlterado(IdentidadeDispositivo solicitante, IdentidadeDispositivoControlando identidade,
            float litrosPorHectare, ushort tempoTotalMS, CancellationToken cancellationToken);
    }
}
