// Stand-in for the embedded device behind the bus: its flow-controller and H-bridge messages, and
// DispositivoEmbarcado, which keeps each declared flow controller's configuration and status, logs
// every command it receives, and publishes the status events the hardware reports.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Percentage;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados
{
    public sealed record ConfiguracaoControladorFluxo
    {
        public float PulsosPorLitro { get; set; }
        public float Proporcional { get; set; }
        public float Integral { get; set; }
        public float Derivativa { get; set; }
        public Percent PotenciaMaxima { get; set; }
        public Percent PotenciaMinima { get; set; }
    }

    public sealed record ComandoControladorFluxo(float LitrosPorMinuto = 0)
    {
        public ushort TotalDeTempoMS { get; init; }
    }

    public sealed record StatusControladorFluxo(uint TotalDeLitros, float LitrosPorMinuto);

    public sealed record ControladorFluxo(StatusControladorFluxo Status, ConfiguracaoControladorFluxo Configuracao);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo
{
    public enum AvisosControladorFluxo
    {
        Nenhum,
        ComponenteNaoEncontrado,
    }

    public sealed record ConfigurarControladorFluxo(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente, ConfiguracaoControladorFluxo Configuracao)
        : Request<AvisosControladorFluxo>;

    public sealed record AlterarComandoControladorFluxo(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente, ComandoControladorFluxo Comando)
        : Request<AvisosControladorFluxo>;

    public sealed record ObterControladorFluxo(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente, bool AtualizarStatus, bool AtualizarConfiguracao)
        : Request<Result<ControladorFluxo, AvisosControladorFluxo>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos
{
    public sealed record StatusControladorFluxoAlterado(IdentidadeComponente IdentidadeComponente, StatusControladorFluxo StatusControladorFluxo);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados
{
    public sealed record ComandoSaidaPonteH(float Potencia = 0, bool Horario = false, bool AntiHorario = false);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH
{
    public enum AvisosSaidaPonteH
    {
        Nenhum,
        ComponenteNaoEncontrado,
    }

    public sealed record AlterarComandoSaidaPonteH(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente, ComandoSaidaPonteH Comando)
        : Request<AvisosSaidaPonteH>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos
{
    public sealed record StatusSaidaPonteHAlterado(IdentidadeComponente IdentidadeComponente);
}

namespace Solribex.Maquina.Embarcado.Componentes
{
    /// <summary>
    /// The device: answers the commands for its declared components with Nenhum, and for any other
    /// component with a warning. Every command it receives is logged in Recebidos.
    /// </summary>
    public sealed class DispositivoEmbarcado
    {
        private readonly Bus bus;
        private readonly Dictionary<IdentidadeComponente, ControladorFluxo> controladoresFluxo = new();
        private readonly HashSet<IdentidadeComponente> saidasPonteH = new();
        private readonly List<object> recebidos = new();

        public DispositivoEmbarcado(Bus bus)
        {
            this.bus = bus;
            bus.RegisterRequestHandler<ConfigurarControladorFluxo, AvisosControladorFluxo>((r, _) =>
            {
                lock (recebidos)
                    if (controladoresFluxo.TryGetValue(r.IdentidadeComponente, out var controlador))
                        controladoresFluxo[r.IdentidadeComponente] = controlador with { Configuracao = r.Configuracao with { } };
                return Receber(r, () => controladoresFluxo.ContainsKey(r.IdentidadeComponente), AvisosControladorFluxo.Nenhum, AvisosControladorFluxo.ComponenteNaoEncontrado);
            });
            bus.RegisterRequestHandler<AlterarComandoControladorFluxo, AvisosControladorFluxo>((r, _) =>
                Receber(r, () => controladoresFluxo.ContainsKey(r.IdentidadeComponente), AvisosControladorFluxo.Nenhum, AvisosControladorFluxo.ComponenteNaoEncontrado));
            bus.RegisterRequestHandler<AlterarComandoSaidaPonteH, AvisosSaidaPonteH>((r, _) =>
                Receber(r, () => saidasPonteH.Contains(r.IdentidadeComponente), AvisosSaidaPonteH.Nenhum, AvisosSaidaPonteH.ComponenteNaoEncontrado));
            bus.RegisterRequestHandler<ObterControladorFluxo, Result<ControladorFluxo, AvisosControladorFluxo>>((r, _) =>
            {
                lock (recebidos)
                    return Task.FromResult(controladoresFluxo.TryGetValue(r.IdentidadeComponente, out var controlador)
                        ? new Result<ControladorFluxo, AvisosControladorFluxo>(controlador with { Configuracao = controlador.Configuracao with { } }, AvisosControladorFluxo.Nenhum)
                        : new Result<ControladorFluxo, AvisosControladorFluxo>(null, AvisosControladorFluxo.ComponenteNaoEncontrado));
            });
        }

        /// <summary>The commands received, in order: the request records as they came.</summary>
        public IReadOnlyList<object> Recebidos
        {
            get { lock (recebidos) return recebidos.ToArray(); }
        }

        public void DeclararControladorFluxo(IdentidadeComponente identidade)
        {
            lock (recebidos)
                controladoresFluxo.TryAdd(identidade, new ControladorFluxo(new StatusControladorFluxo(0, 0), new ConfiguracaoControladorFluxo()));
        }

        public void DeclararSaidaPonteH(IdentidadeComponente identidade)
        {
            lock (recebidos)
                saidasPonteH.Add(identidade);
        }

        /// <summary>The hardware reports a flow controller's status: it is kept and published.</summary>
        public Task InformarStatusControladorFluxo(IdentidadeComponente identidade, float litrosPorMinuto, uint totalDeLitros, CancellationToken cancellationToken = default)
        {
            var status = new StatusControladorFluxo(totalDeLitros, litrosPorMinuto);
            lock (recebidos)
                if (controladoresFluxo.TryGetValue(identidade, out var controlador))
                    controladoresFluxo[identidade] = controlador with { Status = status };
            return bus.Publish(new StatusControladorFluxoAlterado(identidade, status), cancellationToken);
        }

        /// <summary>The hardware reports an H-bridge output's status.</summary>
        public Task InformarStatusSaidaPonteH(IdentidadeComponente identidade, CancellationToken cancellationToken = default)
            => bus.Publish(new StatusSaidaPonteHAlterado(identidade), cancellationToken);

        private Task<TAviso> Receber<TAviso>(object comando, System.Func<bool> declarado, TAviso nenhum, TAviso naoEncontrado)
        {
            lock (recebidos)
            {
                recebidos.Add(comando);
                return Task.FromResult(declarado() ? nenhum : naoEncontrado);
            }
        }
    }
}
