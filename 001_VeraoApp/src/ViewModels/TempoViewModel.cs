/*
 * Drives the time tab for the signed-in user. A one-second timer refreshes the duration of the
 * running entry. Carregar rebuilds the project filter, the task choices, the running entry and the
 * entries for the chosen period. Every action that writes to the repository ends in Mudou, which
 * reloads the tab and then calls CronometroMudou. New and corrected entries share one set of form
 * fields, and _corrigindo tells Salvar which kind it is saving.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core.Modelos;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

/// <summary>Uma escolha de lista da aba Tempo: um projeto ou uma tarefa (Id nulo = todos).</summary>
public sealed record OpcaoTempo(Guid? Id, string Nome);

/// <summary>
/// A aba Tempo de quem entrou: o cronômetro, o lançamento à mão (novo ou corrigido) e os
/// lançamentos do período, com o total.
/// </summary>
public partial class TempoViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    /// <summary>
    /// Null when there is no session or no user. PodeIniciar and Salvar both refuse to act in that
    /// case.
    /// </summary>
    private readonly Guid? _usuario;
    /// <summary>
    /// Each tick only refreshes the running entry's duration on screen and never reads the
    /// repository.
    /// </summary>
    private readonly DispatcherTimer _relogio = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds the id of the entry being corrected, or null for a new entry. It is set each time the
    /// form opens.
    /// </summary>
    private Guid? _corrigindo;
    /// <summary>
    /// A reentrancy guard. Setting FiltroEscolhido inside Carregar raises OnFiltroEscolhidoChanged,
    /// which would otherwise call Carregar again in the middle of the reload.
    /// </summary>
    private bool _carregando;

    public TempoViewModel(Repositorio repo, Sessao? sessao = null)
    {
        _repo = repo;
        _usuario = sessao?.Usuario?.Id;
        _relogio.Tick += (_, _) => Ativo?.AtualizarDuracao();
        _relogio.Start();
        Carregar();
    }

    /// <summary>Chamado depois de iniciar, parar, salvar ou excluir.</summary>
    public Action? CronometroMudou { get; set; }

    public string[] Periodos { get; } = ["Hoje", "Esta semana", "Este mês", "Mês passado"];
    [ObservableProperty] private string _periodoEscolhido = "Esta semana";

    public ObservableCollection<OpcaoTempo> OpcoesFiltro { get; } = [];
    [ObservableProperty] private OpcaoTempo? _filtroEscolhido;

    public ObservableCollection<OpcaoTempo> OpcoesTarefa { get; } = [];
    [ObservableProperty] private string _textoTarefa = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeIniciar))]
    private OpcaoTempo? _tarefaEscolhida;

    public bool PodeIniciar => TarefaEscolhida?.Id is not null && _usuario is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CronometroAtivo), nameof(CronometroParado))]
    private RegistroTempoViewModel? _ativo;

    public bool CronometroAtivo => Ativo is not null;
    public bool CronometroParado => Ativo is null;

    // ---- formulário ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstaEditando))] private bool _formularioAberto;
    public bool EstaEditando => FormularioAberto;
    [ObservableProperty] private string _tituloFormulario = "";
    [ObservableProperty] private OpcaoTempo? _tarefaFormulario;
    [ObservableProperty] private DateTime? _diaFormulario;
    [ObservableProperty] private string _inicioFormulario = "";
    [ObservableProperty] private string _fimFormulario = "";
    [ObservableProperty] private string _descricaoFormulario = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemErroFormulario))] private string _erroFormulario = "";
    public bool TemErroFormulario => ErroFormulario.Length > 0;

    public ObservableCollection<RegistroTempoViewModel> Lancamentos { get; } = [];
    public bool TemLancamentos => Lancamentos.Count > 0;
    [ObservableProperty] private string _totalTexto = "0min";

    partial void OnPeriodoEscolhidoChanged(string value) => Carregar();
    partial void OnFiltroEscolhidoChanged(OpcaoTempo? value) => Carregar();

    public void Carregar()
    {
        if (_carregando) return;
        _carregando = true;
        try
        {
            var filtro = FiltroEscolhido?.Id;
            // Refazer as opções enquanto a caixa recebe a escolha deixaria a caixa em branco.
            OpcaoTempo[] projetos = [new(null, "Todos os projetos"), .. _repo.ListarProjetos().Select(p => new OpcaoTempo(p.Id, p.Nome))];
            // The options are replaced only when they differ. OpcaoTempo is a record, so
            // SequenceEqual compares ids and names by value.
            if (!projetos.SequenceEqual(OpcoesFiltro))
            {
                OpcoesFiltro.Clear();
                foreach (var opcao in projetos) OpcoesFiltro.Add(opcao);
            }
            FiltroEscolhido = OpcoesFiltro.FirstOrDefault(o => o.Id == filtro) ?? OpcoesFiltro[0];

            var tarefa = TarefaEscolhida?.Id;
            // Task options are always rebuilt. The chosen task is restored by id and becomes null
            // if it is no longer listed, which also disables Iniciar.
            OpcoesTarefa.Clear();
            foreach (var t in _repo.ListarTarefasDoQuadro())
                OpcoesTarefa.Add(new OpcaoTempo(t.Tarefa.Id,
                    t.ProjetoCodigo.Length > 0 ? $"{t.ProjetoCodigo} · {t.Tarefa.Titulo}" : t.Tarefa.Titulo));
            TarefaEscolhida = OpcoesTarefa.FirstOrDefault(o => o.Id == tarefa);

            // Builds a new running-entry view model on each load, so the timer ticks on the
            // current one.
            Ativo = _usuario is { } eu && _repo.ObterTempoAberto(eu) is { } aberto ? new RegistroTempoViewModel(aberto) : null;

            // The period bounds are computed from today's date on every load, so "Hoje" moves
            // forward after midnight on the next reload.
            var (de, ate) = Intervalo(PeriodoEscolhido, DateOnly.FromDateTime(DateTime.Today));
            Lancamentos.Clear();
            foreach (var linha in _repo.ListarTempo(de, ate, FiltroEscolhido?.Id, usuarioId: _usuario))
                Lancamentos.Add(new RegistroTempoViewModel(linha));
            OnPropertyChanged(nameof(TemLancamentos));
            // The total adds up the ticks of the loaded entries, so it follows both the project
            // filter and the period.
            TotalTexto = RegistroTempo.Formatar(new TimeSpan(Lancamentos.Sum(l => l.Registro.Duracao.Ticks)));
        }
        finally
        {
            _carregando = false;
        }
    }

    private static (DateOnly, DateOnly) Intervalo(string periodo, DateOnly hoje)
    {
        var mes = new DateOnly(hoje.Year, hoje.Month, 1);
        // DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives the days since Monday. Wednesday (3)
        // gives 2, and Sunday (0) gives 6, which puts a Sunday at the end of the week that began
        // on the Monday before it.
        var segunda = hoje.AddDays(-(((int)hoje.DayOfWeek + 6) % 7));
        // Any unmatched text falls into the week case, and "Esta semana" is handled that way. For
        // a day in March, "Mês passado" runs from 1 February to the last day of February.
        return periodo switch
        {
            "Hoje" => (hoje, hoje),
            "Este mês" => (mes, mes.AddMonths(1).AddDays(-1)),
            "Mês passado" => (mes.AddMonths(-1), mes.AddDays(-1)),
            _ => (segunda, segunda.AddDays(6)),
        };
    }

    /// <summary>O texto da busca volta ao nome da tarefa escolhida (ou a escolhe, se for igual ao nome de uma).</summary>
    public void ConfirmarTextoTarefa()
    {
        // Matching happens only when no task is chosen: the trimmed text must equal an option's
        // name exactly. The text is then reset to the chosen name, or emptied when nothing
        // matched.
        TarefaEscolhida ??= OpcoesTarefa.FirstOrDefault(o => o.Nome == TextoTarefa.Trim());
        TextoTarefa = TarefaEscolhida?.Nome ?? "";
    }

    private void Mudou()
    {
        Carregar();
        CronometroMudou?.Invoke();
    }

    [RelayCommand]
    private void Iniciar()
    {
        // PodeIniciar guarantees both ids, and the ! operators below rely on that.
        if (!PodeIniciar) return;
        _repo.IniciarTempo(TarefaEscolhida!.Id!.Value, _usuario!.Value);
        Mudou();
    }

    [RelayCommand]
    private void Parar()
    {
        if (Ativo is null) return;
        _repo.PararTempo(Ativo.Id);
        Mudou();
    }

    [RelayCommand]
    private void NovoLancamento()
    {
        _corrigindo = null;
        // A new entry starts with the currently chosen task and 9:00 to 10:00 today.
        AbrirFormulario("NOVO LANÇAMENTO", TarefaEscolhida, DateTime.Today, "9:00", "10:00", "");
    }

    [RelayCommand]
    private void Corrigir(RegistroTempoViewModel linha)
    {
        _corrigindo = linha.Id;
        var r = linha.Registro;
        // An entry still running has no end, so its end field is left empty, and Salvar rejects
        // the form until an end time is written.
        AbrirFormulario("CORRIGIR LANÇAMENTO", OpcoesTarefa.FirstOrDefault(o => o.Id == r.TarefaId), r.Inicio.Date,
            r.Inicio.ToString("H:mm"), r.Fim?.ToString("H:mm") ?? "", r.Descricao);
    }

    private void AbrirFormulario(string titulo, OpcaoTempo? tarefa, DateTime dia, string inicio, string fim, string descricao)
    {
        TituloFormulario = titulo;
        TarefaFormulario = tarefa;
        DiaFormulario = dia;
        InicioFormulario = inicio;
        FimFormulario = fim;
        DescricaoFormulario = descricao;
        ErroFormulario = "";
        FormularioAberto = true;
    }

    [RelayCommand]
    private void Salvar()
    {
        TimeSpan inicio = default, fim = default;
        // The checks run in order and only the first failure is shown. inicio and fim are assigned
        // only when the hour check is reached, which is why they are initialised with defaults.
        ErroFormulario = TarefaFormulario?.Id is null ? "Escolha a tarefa."
            : DiaFormulario is null ? "Escolha o dia."
            : _usuario is null ? "É preciso entrar na sua conta para lançar tempo."
            : !Hora(InicioFormulario, out inicio) || !Hora(FimFormulario, out fim) ? "Escreva as horas como 9:00."
            : fim <= inicio ? "O fim precisa ser depois do início."
            : "";
        if (TemErroFormulario) return;

        // The date of the chosen day plus the parsed times gives the start and end. For example,
        // day 5 with "9:00" and "10:30" gives 09:00 to 10:30 on day 5. Hora only accepts values
        // under one day, so both times fall on that day.
        var dia = DiaFormulario!.Value.Date;
        if (_corrigindo is { } id)
            _repo.AtualizarTempo(id, TarefaFormulario!.Id!.Value, dia + inicio, dia + fim, DescricaoFormulario.Trim());
        else
            _repo.LancarTempo(TarefaFormulario!.Id!.Value, _usuario!.Value, dia + inicio, dia + fim, DescricaoFormulario.Trim());
        // The form closes before the reload, so a failure inside Mudou does not leave it open.
        FormularioAberto = false;
        Mudou();
    }

    /// <summary>
    /// The formats cover "9:00", "09:30", "9" and "09". The check for less than one day keeps the
    /// result inside a single day.
    /// </summary>
    private static bool Hora(string texto, out TimeSpan hora) =>
        TimeSpan.TryParseExact(texto.Trim(), new[] { @"h\:mm", @"hh\:mm", "%h", "hh" }, CultureInfo.InvariantCulture, out hora)
        && hora < TimeSpan.FromDays(1);

    [RelayCommand]
    private void Cancelar()
    {
        // The fields are left as they are. The next AbrirFormulario sets all of them again.
        FormularioAberto = false;
        ErroFormulario = "";
    }

    public void Excluir(Guid id)
    {
        _repo.ExcluirTempo(id);
        Mudou();
    }
}
