// Stand-in for the framework this module is built on (messaging bus, results, container builder,
// validation). Only the members that src, the example and the tests call are here; each does its
// real work in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Solribex.Framework.Aplicacao.DependencyInversion;

namespace Solribex.Framework.Aplicacao.Messaging
{
    /// <summary>Base of every request sent on the bus; TResponse is the reply's type.</summary>
    public abstract record Request<TResponse>;

    /// <summary>An event handler registered for one event type.</summary>
    public sealed class TransientEventMessageHandler<T>
    {
        public TransientEventMessageHandler(Func<T, CancellationToken, Task> handler) => Handler = handler;

        public Func<T, CancellationToken, Task> Handler { get; }
    }

    /// <summary>
    /// In-memory bus: a request goes to the one handler registered for its type and its reply comes
    /// back; an event goes to every handler registered for its type.
    /// </summary>
    public sealed class Bus
    {
        private readonly ConcurrentDictionary<Type, Func<object, CancellationToken, Task<object>>> requestHandlers = new();
        private readonly List<(Type Tipo, Func<object, CancellationToken, Task> Handler)> eventHandlers = new();

        public void RegisterRequestHandler<TRequest, TResponse>(Func<TRequest, CancellationToken, Task<TResponse>> handler)
            where TRequest : Request<TResponse>
            => requestHandlers[typeof(TRequest)] = async (request, ct) => (await handler((TRequest)request, ct).ConfigureAwait(false))!;

        public async Task<TResp> Send<TResp>(Request<TResp> request, CancellationToken cancellationToken = default)
        {
            if (!requestHandlers.TryGetValue(request.GetType(), out var handler))
                throw new InvalidOperationException($"No handler registered for {request.GetType().Name}");
            return (TResp)await handler(request, cancellationToken).ConfigureAwait(false);
        }

        public IDisposable RegisterEventHandler<T>(Func<T, CancellationToken, Task> handler)
        {
            (Type, Func<object, CancellationToken, Task>) entry = (typeof(T), (evento, ct) => handler((T)evento, ct));
            lock (eventHandlers)
                eventHandlers.Add(entry);
            return new Unregister(() => { lock (eventHandlers) eventHandlers.Remove(entry); });
        }

        public IDisposable RegisterEventHandler<T>(TransientEventMessageHandler<T> handler) => RegisterEventHandler<T>(handler.Handler);

        public async Task Publish<T>(T evento, CancellationToken cancellationToken = default)
        {
            Func<object, CancellationToken, Task>[] handlers;
            lock (eventHandlers)
                handlers = eventHandlers.Where(x => x.Tipo == typeof(T)).Select(x => x.Handler).ToArray();
            foreach (var handler in handlers)
                await handler(evento!, cancellationToken).ConfigureAwait(false);
        }

        private sealed class Unregister : IDisposable
        {
            private Action? acao;

            public Unregister(Action acao) => this.acao = acao;

            public void Dispose() => Interlocked.Exchange(ref acao, null)?.Invoke();
        }
    }

    /// <summary>Holds disposables and disposes them all at once.</summary>
    public sealed class DisposableContainer : IDisposable
    {
        private readonly List<IDisposable> itens = new();

        public void Add(IDisposable item)
        {
            lock (itens)
                itens.Add(item);
        }

        public void Dispose()
        {
            IDisposable[] copia;
            lock (itens)
            {
                copia = itens.ToArray();
                itens.Clear();
            }
            foreach (var item in copia)
                item.Dispose();
        }
    }
}

namespace Solribex.Framework.Aplicacao.MessagePackSerializer
{
    public static class ShapeMapExtensions
    {
        public static float DoubleToFloat(double valor) => (float)valor;
    }
}

namespace Solribex.Framework.Modelo
{
    public abstract record DomainEvent;

    /// <summary>Outcome of a command: whether it changed anything.</summary>
    public sealed record AlteracaoRealizada(bool Alterou) : DomainEvent
    {
        public static AlteracaoRealizada SemMudancas { get; } = new(false);
        public static AlteracaoRealizada Corretamente { get; } = new(true);
    }

    /// <summary>A value, a warning, or both; TryGetValue tells whether the value is there.</summary>
    public sealed record Result<TValue, TWarning>(TValue? Value, TWarning Warning)
    {
        public bool TryGetValue(out TValue value, out TWarning warning)
        {
            value = Value!;
            warning = Warning;
            return Value is not null;
        }
    }

    public static class TaskSyncExtensions
    {
        public static ConfiguredTaskAwaitable NoSync(this Task task) => task.ConfigureAwait(false);
        public static ConfiguredTaskAwaitable<T> NoSync<T>(this Task<T> task) => task.ConfigureAwait(false);
        public static ConfiguredTaskAwaitable WithSync(this Task task) => task.ConfigureAwait(true);
        public static ConfiguredTaskAwaitable<T> WithSync<T>(this Task<T> task) => task.ConfigureAwait(true);
    }
}

namespace Solribex.Framework.Aplicacao.DependencyInversion
{
    /// <summary>
    /// One singleton registration: the service type, the class that implements it, an optional
    /// ready instance, and, for an abstraction, the registered type it forwards to.
    /// </summary>
    public sealed record ContainerRegistration(Type ServiceType, Type ImplementationType, object? Instance, Type? ForwardTo = null);

    public static class ContainerRegistrationExtensions
    {
        /// <summary>Adds, for each registration, every interface its class implements, forwarded to the same singleton.</summary>
        public static IEnumerable<ContainerRegistration> WithAbstractions(this IEnumerable<ContainerRegistration> registros)
        {
            foreach (var registro in registros)
            {
                yield return registro;
                foreach (var interfaceType in registro.ImplementationType.GetInterfaces())
                    yield return new ContainerRegistration(interfaceType, registro.ImplementationType, null, registro.ServiceType);
            }
        }
    }
}

namespace Solribex.Infraestrutura.Dependency
{
    /// <summary>A container module: a fixed set of registrations, added to a service collection.</summary>
    public abstract class ImmutableContainerBuilder
    {
        private readonly ContainerRegistration[] registros;

        protected ImmutableContainerBuilder(IEnumerable<ContainerRegistration> registros) => this.registros = registros.ToArray();

        protected static ContainerRegistration CreateSingleton<T>(object? instance) => new(typeof(T), typeof(T), instance);

        public IServiceCollection Populate(IServiceCollection servicos)
        {
            foreach (var registro in registros)
            {
                if (registro.ForwardTo is { } destino)
                    servicos.AddSingleton(registro.ServiceType, provider => provider.GetRequiredService(destino));
                else if (registro.Instance is { } instancia)
                    servicos.AddSingleton(registro.ServiceType, instancia);
                else
                    servicos.AddSingleton(registro.ServiceType, registro.ImplementationType);
            }
            return servicos;
        }
    }
}

namespace Solribex.Validation
{
    public static class Requires
    {
        public static void Argument(bool condition, string paramName)
        {
            if (!condition)
                throw new ArgumentException("Invalid argument", paramName);
        }
    }
}
