// The host's part, as a console program: builds the container from ControladorModeloPulverizacao
// plus the stand-ins, then applies one host action a line from standard input (see README) and
// prints what the device received, the alarms created and each controller's readings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Controladores.Hospedeiro;
using Solribex.Maquina.Controladores.Modelo.Pulverizacao;
using Solribex.Maquina.Controladores.Modelo.Pulverizacao.DependencyInversion;
using Solribex.Maquina.Embarcado.Componentes;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using ControladorPulverizacao = Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Controlador<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.MetasSensorPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Alarmes.MetasAlarmePulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.MetasIndicadorPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ParametroTipoAplicacaoPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Indicadores.IndicadoresPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.Sensores.SensoresPulverizacao,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloPulverizacao.TiposAplicacao.ComandoPulverizacao>;

// The spraying model's registrations go into the collection first and the host's own are added on
// top. The provider is disposed asynchronously when the program ends, because of await using.
var servicos = HospedeiroControladores.Registrar(new ControladorModeloPulverizacao().Populate(new ServiceCollection()));
await using var provider = servicos.BuildServiceProvider();
var hospedeiro = provider.GetRequiredService<HospedeiroControladores>();
var fabrica = provider.GetRequiredService<ServicoControladorEspecificoPulverizacaoFabrica>();
var dispositivo = provider.GetRequiredService<DispositivoEmbarcado>();
var alarmes = provider.GetRequiredService<ApontamentosAlarmeMemoria>();
// Keyed by the device name given in the controlador action. A controller is added only when the
// host accepted it, so any later action that names a rejected or unknown device fails the lookup.
var controladores = new Dictionary<string, ControladorPulverizacao>();
// Counts of device commands and alarms already printed, so that Mostrar prints only what arrived
// since the previous action.
int comandosVistos = 0, alarmesVistos = 0;

string? linha;
// Runs until standard input ends, when ReadLine returns null.
while ((linha = Console.ReadLine()) is not null)
{
    var partes = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Leading spaces are dropped by the split, so "   # note" is skipped like "# note". Skipped
    // lines are not echoed.
    if (partes.Length == 0 || partes[0].StartsWith('#'))
        continue;
    Console.WriteLine($"> {linha.Trim()}");
    try
    {
        // A missing argument (IndexOutOfRangeException), an unknown device (KeyNotFoundException),
        // a bad number or enum name, an unknown action, or an out-of-range integer is reported as
        // an invalid line. An InvalidOperationException is reported as not applied. Any other
        // exception ends the program. In every caught case Mostrar is skipped.
        await Executar(partes);
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException or ArgumentException or OverflowException)
    {
        Console.WriteLine($"  linha inválida: {e.Message}");
        continue;
    }
    catch (InvalidOperationException e)
    {
        Console.WriteLine($"  não aplicada: {e.Message}");
        continue;
    }
    // The second token selects the controller to show only when it names a known controller. For
    // "componentes fluxo A" it is "fluxo", so every controller is shown.
    Mostrar(partes.Length > 1 && controladores.ContainsKey(partes[1]) ? partes[1] : null);
}

async Task Executar(string[] p)
{
    switch (p[0])
    {
        // The when guard sends any subtype other than fluxo or ponteh to default, where it throws
        // as an unknown action. Each remaining token is one component name.
        case "componentes" when p[1] == "fluxo":
            foreach (var nome in p.Skip(2)) dispositivo.DeclararControladorFluxo(new IdentidadeComponente(nome));
            break;
        case "componentes" when p[1] == "ponteh":
            foreach (var nome in p.Skip(2)) dispositivo.DeclararSaidaPonteH(new IdentidadeComponente(nome));
            break;
        case "controlador":
            await CriarControlador(p);
            break;
        case "comando":
            // Only the command type and the first dose are required. For example "comando D <tipo>
            // 150" sends a second dose of -1 and a speed of 0 km/h. Enum.Parse is case-sensitive
            // here.
            await hospedeiro.Comando(controladores[p[1]], new ComandoPulverizacao
            {
                TipoComando = Enum.Parse<ComandoPulverizacao.TipoComandoPulverizacao>(p[2]),
                DoseProduto1 = Numero(p, 3),
                DoseProduto2 = p.Length > 4 ? Numero(p, 4) : -1,
                Velocidade = new KilometrePerHour(p.Length > 5 ? Numero(p, 5) : 0),
            });
            break;
        case "posicao":
            await hospedeiro.Posicao(controladores[p[1]], Numero(p, 2), Numero(p, 3), Numero(p, 4));
            break;
        case "status":
            // Only the exact text "1" gives true. The optional fourth token gives one flag per
            // character, so "101" becomes [true, false, true]. Without it, null is passed.
            await hospedeiro.Status(controladores[p[1]], p[2] == "1", p.Length > 3 ? p[3].Select(c => c == '1').ToList() : null);
            break;
        case "leitura":
            // Arguments are the component, then the litres per minute, then the total litres,
            // which must be a whole non-negative number because it is parsed as uint.
            await dispositivo.InformarStatusControladorFluxo(new IdentidadeComponente(p[1]), Numero(p, 2), uint.Parse(p[3], CultureInfo.InvariantCulture));
            break;
        case "ponteh":
            await dispositivo.InformarStatusSaidaPonteH(new IdentidadeComponente(p[1]));
            break;
        case "parametro":
            await hospedeiro.AlterarParametros(controladores[p[1]], Parametros(p.Skip(2)).ToList());
            break;
        case "telemetria":
            hospedeiro.AdicionarTelemetria(controladores[p[1]], Numero(p, 2), Numero(p, 3));
            break;
        case "calibracao":
            var identidade = controladores[p[1]].DispositivoControlando.Identidade;
            // The controller's own device identity is passed as the requester. The time is parsed
            // as ushort, so a value above 65535 throws OverflowException and is reported as an
            // invalid line.
            var evento = await fabrica.ComandoCalibracaoAlterado(identidade.IdentidadeDispositivo, identidade, Numero(p, 2), ushort.Parse(p[3], CultureInfo.InvariantCulture), default);
            Console.WriteLine($"  calibração: {evento}");
            break;
        case "espera":
            // The value may be fractional: "espera 0.5" waits 500 ms.
            await Task.Delay(TimeSpan.FromSeconds(Numero(p, 1)));
            break;
        case "finaliza":
            await hospedeiro.Finalizar(controladores[p[1]]);
            break;
        default:
            throw new ArgumentException($"ação desconhecida '{p[0]}'");
    }
}

// controlador <dispositivo> [<aplicação>/]<tipo> <fluxo|-> <largura:saída|->,... [Parâmetro=valor ...] [Continua=s]
async Task CriarControlador(string[] p)
{
    // "3/2" gives application 3 and type 2. A bare "2" gives the spraying application and type 2.
    // The type is always the last piece, so in "1/2/3" the middle piece is ignored.
    var tipo = p[2].Split('/');
    var aplicacao = tipo.Length > 1 ? new IdentidadeTipoAplicacao(byte.Parse(tipo[0], CultureInfo.InvariantCulture)) : FabricaIdentidadeTipoAplicacao.Pulverizacao;
    // "3.5:S1,3.5:-" gives two sections of 3.5, the first with output S1 and the second with none.
    // A section without a colon fails on s[1]. The Select is lazy, so parse errors surface when
    // NovoControlador enumerates it.
    var secoes = p[4].Split(',').Select(s => s.Split(':')).Select(s => (double.Parse(s[0], CultureInfo.InvariantCulture), s[1] == "-" ? null : s[1]));
    var valores = Parametros(p.Skip(5)).ToList();
    var parametros = new ParametroTipoAplicacaoPulverizacao { RetornoCalibrado = false };
    parametros.SubstituirValores(valores.Where(x => x.IdentidadeParametro.Nome != "Continua"), false);
    // Continua is removed from the parameter set and passed on its own. It defaults to 60 when
    // absent, and "Continua=30" gives 30.
    var continua = valores.FirstOrDefault(x => x.IdentidadeParametro.Nome == "Continua")?.Dado ?? 60;
    // The type byte comes from tipo[^1]. A flow token of "-" means no flow component.
    var controlador = HospedeiroControladores.NovoControlador(p[1], new IdentidadeTipoControlador(aplicacao, byte.Parse(tipo[^1], CultureInfo.InvariantCulture)),
        p[3] == "-" ? null : p[3], secoes, parametros, continua);
    // A null result means no service serves the type, so the controller is not kept in the
    // dictionary.
    if (await hospedeiro.Criar(controlador) is null)
        Console.WriteLine($"  sem serviço para o tipo {p[2]}: controlador deixado de lado");
    else
        controladores[p[1]] = controlador;
}

// Each token must be Nome=valor. A token without '=' fails on x[1], and anything after a second
// '=' is ignored.
static IEnumerable<ValorParametro> Parametros(IEnumerable<string> pares) => pares.Select(x => x.Split('='))
    .Select(x => new ValorParametro(new IdentidadeParametro(x[0]), float.Parse(x[1], CultureInfo.InvariantCulture)));

// Invariant culture keeps the decimal point a dot whatever the machine's locale is.
static float Numero(string[] p, int i) => float.Parse(p[i], CultureInfo.InvariantCulture);

// What the device received and the alarms created since the last action, then the named controller (or all).
void Mostrar(string? controlador)
{
    // A snapshot is taken, so the counter is set from the same list that was printed. Commands
    // that arrive while it prints appear on the next call.
    var recebidos = dispositivo.Recebidos;
    foreach (var comando in recebidos.Skip(comandosVistos))
        Console.WriteLine($"  dispositivo recebeu: {comando}");
    comandosVistos = recebidos.Count;
    var criados = alarmes.Alarmes;
    foreach (var alarme in criados.Skip(alarmesVistos))
        Console.WriteLine($"  alarme{(alarme.Resumido ? " resumido" : "")} {alarme.Identidade.Valor} em {alarme.Controlador.IdentidadeDispositivo}: valor {alarme.Valor:0.###}");
    alarmesVistos = criados.Count;
    foreach (var (nome, c) in controladores.Where(x => controlador is null || x.Key == controlador))
        Console.WriteLine($"  {nome}: {(c.Status ? "ligado" : "desligado")} | sensores {Valores(c.Sensores)} | indicadores {Valores(c.Indicador)}");
}

// Lists every public property whose value is a float, and skips properties of other types and null
// values. For example, a property X holding 1.23456 prints as X=1.235.
static string Valores(object objeto) => string.Join(" ", objeto.GetType().GetProperties()
    .Select(x => (x.Name, Valor: x.GetValue(objeto) as float?)).Where(x => x.Valor is not null)
    .Select(x => string.Create(CultureInfo.InvariantCulture, $"{x.Name}={x.Valor:0.###}")));
