/*
 * Builds a dependency container whose registrations are fixed at construction. ObterRegistros
 * yields three singleton registrations, one of them for the transistor spraying controller
 * service, and the constructor passes that sequence through WithAbstractions before handing it to
 * the base builder.
 */
using System.Collections.Generic;
using Solribex.Framework.Aplicacao.DependencyInversion;
using Solribex.Infraestrutura.Dependency;
using Solribex.Maquina.Controladores.Modelo.AgregadoApontamentosAlarme.Dependencies;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Dependencies;

namespace Solribex.Maquina.Controladores.Modelo.Pulverizacao.DependencyInversion;

public sealed class ControladorModeloPulverizacao: ImmutableContainerBuilder
{
    public ControladorModeloPulverizacao()
        : base(ObterRegistros().WithAbstractions())
    { }

    private static IEnumerable<ContainerRegistration> ObterRegistros()
    {
        // The iterator is lazy, so each registration is only created when WithAbstractions or the
        // base builder enumerates the sequence.
        yield return CreateSingleton<ServicoControladorEspecificoPulverizacaoFabrica>(null);
        yield return CreateSingleton<ServicoControladorPulverizacaoTransistor>(null);
        yield return CreateSingleton<ServicoControladorPulverizacaoPonteH>(null);
    }
}
