// Stand-in for the host runtime that calls the spraying services: an in-memory controller
// repository and controller service, alarm services that record each alarm, the registered devices'
// data and telemetry that the host answers bus queries from, and HospedeiroControladores, which
// applies the host's actions to a controller and routes each one through the factory's service.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Status;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.TrabalhosPorAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Pulverizacao;
using Solribex.Maquina.Embarcado.Componentes;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua;
using Solribex.Maquina.Mensagens.ModuloOperacao.TelemetriasContinua.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.TimeDate;
using ControladorPulverizacao = Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Controlador<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.MetasSensorPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes.MetasAlarmePulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.MetasIndicadorPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ParametroTipoAplicacaoPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.IndicadoresPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.SensoresPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ComandoPulverizacao>;

namespace Solribex.Maquina.Controladores.Hospedeiro
{
    /// <summary>Keeps each controller in memory; every read hands out the stored instance.</summary>
    public sealed class RepositorioControladorMemoria : RepositorioControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
        ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>
    {
        private readonly List<ControladorPulverizacao> controladores = new();

        public Task<ControladorPulverizacao?> Restaurar(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default)
            => Buscar(x => x.Identidade == identidade);

        public Task<ControladorPulverizacao?> Restaurar(IdentidadeDispositivo identidade, CancellationToken cancellationToken = default)
            => Buscar(x => x.Identidade.IdentidadeDispositivo == identidade);

        public Task<ControladorPulverizacao?> ObterParaSalvar(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default)
            => Restaurar(identidade, cancellationToken);

        public Task<ControladorPulverizacao?> ObterParaSalvar(IdentidadeDispositivo identidade, CancellationToken cancellationToken = default)
            => Restaurar(identidade, cancellationToken);

        public Task Salvar(ControladorPulverizacao controlador, CancellationToken cancellationToken = default)
        {
            lock (controladores)
            {
                controladores.RemoveAll(x => x.DispositivoControlando.Identidade == controlador.DispositivoControlando.Identidade);
                controladores.Add(controlador);
            }
            return Task.CompletedTask;
        }

        private Task<ControladorPulverizacao?> Buscar(System.Func<DispositivoControlando<ParametroTipoAplicacaoPulverizacao>, bool> criterio)
        {
            lock (controladores)
                return Task.FromResult(controladores.FirstOrDefault(x => criterio(x.DispositivoControlando)));
        }
    }

    public sealed class ServicoControladorMemoria : ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
        ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>
    {
        public ServicoControladorMemoria(RepositorioControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> repositorio) => Repositorio = repositorio;

        public RepositorioControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> Repositorio { get; }

        /// <summary>Sets the controller's status and saves it.</summary>
        public async Task AlterarStatus(IdentidadeDispositivoControlando identidade, bool status, LocalControlador local, bool notificar)
        {
            var controlador = await Repositorio.ObterParaSalvar(identidade).NoSync();
            if (controlador is null)
                return;
            controlador.Status = status;
            await Repositorio.Salvar(controlador).NoSync();
        }

        public void Dispose() { }
    }

    public sealed record AlarmeCriado(IdentidadeDispositivoControlando Controlador, IdentidadeAlarme Identidade, float Valor, bool Resumido);

    /// <summary>Records every alarm and summary alarm created, in order.</summary>
    public sealed class ApontamentosAlarmeMemoria :
        ServicoApontamentoAlarme<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>,
        ServicoApontamentoAlarmeResumido<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>
    {
        private readonly List<AlarmeCriado> alarmes = new();

        public IReadOnlyList<AlarmeCriado> Alarmes
        {
            get { lock (alarmes) return alarmes.ToArray(); }
        }

        public Task Criar(IdentidadeAlarme identidade, float valor, float referencia, ControladorPulverizacao controlador, bool notificar = false, CancellationToken cancellationToken = default)
            => Registrar(new AlarmeCriado(controlador.DispositivoControlando.Identidade, identidade, valor, false));

        public Task Criar(IdentidadeAlarme identidade, float valor, ControladorPulverizacao controlador, bool notificar, CancellationToken cancellationToken)
            => Registrar(new AlarmeCriado(controlador.DispositivoControlando.Identidade, identidade, valor, true));

        private Task Registrar(AlarmeCriado alarme)
        {
            lock (alarmes)
                alarmes.Add(alarme);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The host's part: keeps the registered devices' data and telemetry (and answers the bus queries
    /// for them), builds controllers, and applies each action to a controller before handing it to
    /// the service that the factory gives for its type.
    /// </summary>
    public sealed class HospedeiroControladores
    {
        private readonly ServicoControladorEspecificoPulverizacaoFabrica fabrica;
        private readonly Bus bus;
        private readonly RepositorioControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> repositorio;
        private readonly Dictionary<IdentidadeDispositivoControlando, DispositivoControlando<ParametroTipoAplicacaoPulverizacao>> cadastro = new();
        private readonly List<(IdentidadeDispositivo Dispositivo, IdentidadeTrabalhoPorAplicacao Trabalho, TelemetriaContinuaGeometria Item)> telemetrias = new();

        public HospedeiroControladores(ServicoControladorEspecificoPulverizacaoFabrica fabrica, Bus bus,
            RepositorioControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao> repositorio)
        {
            this.fabrica = fabrica;
            this.bus = bus;
            this.repositorio = repositorio;

            bus.RegisterRequestHandler<ObterDispositivoControlandoPulverizacao, Result<DispositivoControlando<ParametroTipoAplicacaoPulverizacao>, AvisosDispositivoControlando>>((r, _) =>
            {
                lock (cadastro)
                    return Task.FromResult(cadastro.TryGetValue(r.IdentidadeDispositivoControlando, out var dados)
                        ? new Result<DispositivoControlando<ParametroTipoAplicacaoPulverizacao>, AvisosDispositivoControlando>(dados, AvisosDispositivoControlando.Nenhum)
                        : new Result<DispositivoControlando<ParametroTipoAplicacaoPulverizacao>, AvisosDispositivoControlando>(null, AvisosDispositivoControlando.NaoEncontrado));
            });
            bus.RegisterRequestHandler<ObterTodasTelemetriasContinuaGeometriaPorTrabalhoPorAplicacao, Result<PaginacaoTelemetriaContinuaGeometria, AvisosTelemetriaContinua>>((r, _) =>
            {
                lock (telemetrias)
                    return Task.FromResult(new Result<PaginacaoTelemetriaContinuaGeometria, AvisosTelemetriaContinua>(
                        new PaginacaoTelemetriaContinuaGeometria(telemetrias
                            .Where(x => x.Dispositivo == r.identidadeDispositivo && x.Trabalho == r.identidadeTrabalhoPorAplicacao)
                            .Skip(r.idPaginaSolicitada * r.tamanhoMaximoPagina).Take(r.tamanhoMaximoPagina)
                            .Select(x => x.Item).ToArray()),
                        AvisosTelemetriaContinua.Nenhum));
            });
        }

        /// <summary>The host's stand-ins, to be added to a collection that holds ControladorModeloPulverizacao.</summary>
        public static IServiceCollection Registrar(IServiceCollection servicos)
        {
            var bus = new Bus();
            var repositorio = new RepositorioControladorMemoria();
            var alarmes = new ApontamentosAlarmeMemoria();
            servicos.AddSingleton(bus);
            servicos.AddSingleton(new DispositivoEmbarcado(bus));
            servicos.AddSingleton<RepositorioControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>>(repositorio);
            servicos.AddSingleton<ServicoControlador<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>>(new ServicoControladorMemoria(repositorio));
            servicos.AddSingleton(alarmes);
            servicos.AddSingleton<ServicoApontamentoAlarme<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>>(alarmes);
            servicos.AddSingleton<ServicoApontamentoAlarmeResumido<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
                ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>>(alarmes);
            servicos.AddSingleton<HospedeiroControladores>();
            return servicos;
        }

        /// <summary>
        /// Builds a controller on a device (its sections as width and output component, its boom flow
        /// controller, its parameters), stores it with a copy of its device data, and starts it.
        /// Returns null when the factory has no service for its type.
        /// </summary>
        public async Task<ServicoControladorEspecifico<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>?> Criar(
            ControladorPulverizacao controlador, CancellationToken cancellationToken = default)
        {
            var dados = controlador.DispositivoControlando;
            var parametros = new ParametroTipoAplicacaoPulverizacao();
            parametros.SubstituirValores(dados.Parametros.ListarParametros(), true);
            lock (cadastro)
                cadastro[dados.Identidade] = new DispositivoControlando<ParametroTipoAplicacaoPulverizacao>(dados.Identidade, parametros, dados.ComponenteTeorico1, dados.Secoes);

            await repositorio.Salvar(controlador, cancellationToken).NoSync();
            var servico = Servico(controlador);
            if (servico is not null)
                await servico.Inicializado(controlador, cancellationToken).NoSync();
            return servico;
        }

        public static ControladorPulverizacao NovoControlador(string dispositivo, IdentidadeTipoControlador tipo, string? fluxo,
            IEnumerable<(double Largura, string? Saida)> secoes, ParametroTipoAplicacaoPulverizacao parametros, double continua)
            => new(
                new DispositivoControlando<ParametroTipoAplicacaoPulverizacao>(
                    new IdentidadeDispositivoControlando(new IdentidadeDispositivo(dispositivo), tipo),
                    parametros,
                    Componente(fluxo),
                    secoes.Select(x => new SecaoDispositivoControlando(Componente(x.Saida), new Metre(x.Largura))).ToList()),
                new IndicadoresPulverizacao(), new SensoresPulverizacao(), () => new SensoresPulverizacao(), new ComandoPulverizacao(),
                new Second(continua), new TrabalhoPorAplicacao(new IdentidadeTrabalhoPorAplicacao(1)));

        /// <summary>A position report: speed (km/h), distance travelled (m) and the position's time (s).</summary>
        public Task Posicao(ControladorPulverizacao controlador, float quilometrosPorHora, double metros, double segundos, CancellationToken cancellationToken = default)
        {
            controlador.StatusPosicao = new StatusPosicao
            {
                Velocidade = new KilometrePerHour(quilometrosPorHora),
                Distancia = new Metre(metros),
                Horario = new SolribexEpochDateTime(segundos),
            };
            controlador.Sensores.Velocidade = quilometrosPorHora;
            return Servico(controlador)?.TrocouPosicao(controlador, cancellationToken) ?? Task.CompletedTask;
        }

        /// <summary>The controller switched on or off, and each section's status (when given).</summary>
        public Task Status(ControladorPulverizacao controlador, bool ligado, IReadOnlyList<bool>? secoes, CancellationToken cancellationToken = default)
        {
            controlador.Status = ligado;
            for (var i = 0; secoes is not null && i < secoes.Count && i < controlador.Secoes.Count; i++)
                controlador.Secoes[i].Status = secoes[i];
            return Servico(controlador)?.TrocouStatus(controlador, LocalControlador.Manual, cancellationToken) ?? Task.CompletedTask;
        }

        public Task Comando(ControladorPulverizacao controlador, ComandoPulverizacao comando, CancellationToken cancellationToken = default)
        {
            controlador.Comando.Comando = comando;
            return Servico(controlador)?.TrocouComando(controlador, cancellationToken) ?? Task.CompletedTask;
        }

        /// <summary>The device's registered parameters change: the host's data is updated and the change published.</summary>
        public Task AlterarParametros(ControladorPulverizacao controlador, IReadOnlyList<ValorParametro> valores, CancellationToken cancellationToken = default)
        {
            var identidade = controlador.DispositivoControlando.Identidade;
            lock (cadastro)
                cadastro[identidade].Parametros.SubstituirValores(valores, false);
            return bus.Publish(new DispositivoControlandoAlterado(new DispositivoControlando(identidade, new ColecaoParametros(valores))), cancellationToken);
        }

        /// <summary>A continuous-telemetry item of the controller's current work: the real dose and dose error it averaged.</summary>
        public void AdicionarTelemetria(ControladorPulverizacao controlador, float doseReal, float erroDose)
        {
            var item = new TelemetriaContinuaGeometria(new MediaSensoresSecao(new[]
            {
                new ValorSensor(FabricaIdentidadeSensorPulverizacao.DoseRealLitrosPorHec, doseReal),
                new ValorSensor(FabricaIdentidadeSensorPulverizacao.ErroDosePorcentagem, erroDose),
            }));
            lock (telemetrias)
                telemetrias.Add((controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao.Identidade, item));
        }

        public Task Finalizar(ControladorPulverizacao controlador, CancellationToken cancellationToken = default)
            => Servico(controlador)?.Finalizado(controlador, cancellationToken) ?? Task.CompletedTask;

        private ServicoControladorEspecifico<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao,
            ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao, ComandoPulverizacao>? Servico(ControladorPulverizacao controlador)
            => fabrica.Criar(controlador.DispositivoControlando.Identidade.IdentidadeTipoControlador);

        private static ComponenteTeorico Componente(string? nome) => new(nome is null ? null : new IdentidadeComponente(nome));
    }
}
