using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Data;
using Verao.Data.Servidor;
using Microsoft.Data.Sqlite;

namespace Verao.App.ViewModels;

/// <summary>A shell da aplicação: a navegação lateral e o conteúdo de cada seção.</summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly Repositorio? _repo;
    private readonly CronogramaViewModel? _cronograma;
    private readonly TarefasViewModel? _tarefas;
    private ProjetosViewModel? _projetos;
    private ContatosViewModel? _contatos;
    private EquipeViewModel? _equipe;
    private ModelosViewModel? _modelos;
    private TempoViewModel? _tempo;

    /// <summary>Atualiza a Revoada com quem está trabalhando agora.</summary>
    private void ContarRevoada()
    {
        // Any failure while listing empties Revoada instead of propagating, since this also runs
        // from the timer tick.
        try
        {
            // With no repository this yields an empty list, so Revoada is cleared rather than left
            // stale.
            var trabalhando = _repo?.ListarTrabalhando() ?? new List<Repositorio.QuemTrabalha>();
            var itens = new List<string>();
            // A person with an empty task shows the name alone; otherwise "Nome · Tarefa", e.g.
            // "Ana · Planta baixa".
            itens.AddRange(trabalhando.Select(q => q.Tarefa.Length > 0 ? $"{q.Nome} · {q.Tarefa}" : q.Nome));
            Revoada = [.. itens];
        }
        catch { Revoada = Array.Empty<string>(); }
    }

    [ObservableProperty] private NavSection selectedSection;

    /// <summary>O escritório e o usuário ligados.</summary>
    public string Escritorio { get; }
    public string Usuario { get; }

    /// <summary>True quando o sair deve aparecer (está ligado a um escritório).</summary>
    public bool PodeSair => _sessao is not null;

    [RelayCommand]
    private void Sair()
    {
        // Ends the session, if any, before the callback runs, so the callback sees it already
        // closed.
        _sessao?.Sair();
        // The shell is replaced after this; its clock would keep it alive, reading the mirror.
        _revoadaRelogio.Stop();
        _aoSair?.Invoke();
    }

    /// <summary>Abre a tarefa que foi desarquivada: vai até o quadro e carrega o painel dela.</summary>
    public void AbrirTarefaNoQuadro(System.Guid tarefaId)
    {
        if (_tarefas is null) return;
        // Searches only tasks already loaded in the board's columns; a task not loaded there is
        // silently ignored.
        var tarefa = _tarefas.Colunas.SelectMany(c => c.Tarefas).FirstOrDefault(t => t.Id == tarefaId);
        if (tarefa is null) return;
        // Looks the section up by its title, so renaming "Tarefas" in the constructor breaks this
        // navigation.
        SelectedSection = Sections.FirstOrDefault(s => s.Title == "Tarefas");
        _tarefas.AbrirTarefa(tarefa);
    }

    /// <summary>A versão do assembly em execução, no formato vX.Y.Z.</summary>
    public static string Versao =>
        typeof(MainViewModel).Assembly.GetName().Version is { } v ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemRecadoSincronismo))]
    private string recadoSincronismo = "";

    public bool TemRecadoSincronismo => RecadoSincronismo.Length > 0;

    /// <summary>Nomes de quem está trabalhando agora — o chamado Revoada.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> revoada = Array.Empty<string>();

    private readonly Avalonia.Threading.DispatcherTimer _revoadaRelogio =
        new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>A aplicação só é utilizável com conexão.</summary>
    public bool Utilizavel => !SemConexao;

    public ObservableCollection<NavSection> Sections { get; } = new ObservableCollection<NavSection>();
    private readonly Sessao? _sessao;
    private readonly Action? _aoSair;

    public MainViewModel() : this(NovoRepositorioPadrao()) { }

    public MainViewModel(Repositorio repo, Sessao? sessao = null, Action? aoSair = null)
    {
        _sessao = sessao;
        _aoSair = aoSair;
        _repo = repo;
        ContarRevoada();

        // Recarrega a Revoada a cada 30 segundos.
        _revoadaRelogio.Tick += (_, _) => ContarRevoada();
        _revoadaRelogio.Start();

        // Session names win; without a session the names come from the local config, with the
        // given defaults.
        Escritorio = sessao?.NomeEmpresa ?? repo.LerConfig("escritorio.nome", "Escritório Modelo");
        Usuario = sessao?.NomeUsuario ?? repo.LerConfig("usuario.nome", "Usuário Exemplo");

        // O quadro de tarefas nasce primeiro, para que os projetos possam avisá-lo quando mudam.
        var tarefas = new TarefasViewModel(repo, sessao);

        var projetos = new ProjetosViewModel(repo, () =>
        {
            tarefas.RecarregarProjetos();   // o quadro de tarefas filtra pelos projetos
            // Runs on every project change, even while the schedule tab is closed, so its list
            // stays in step.
            AtualizarCronograma();          // e o cronograma espelha a lista
        }, sessao);
        Sections.Add(new NavSection { Title = "Projetos", Conteudo = projetos });

        // A equipe avisa o quadro de tarefas quando muda.
        var equipe = new EquipeViewModel(repo, tarefas.RecarregarEquipe, sessao);
        Sections.Add(new NavSection { Title = "Equipe", Conteudo = equipe });
        Sections.Add(new NavSection { Title = "Tarefas", Conteudo = tarefas });
        _cronograma = new CronogramaViewModel(repo);
        _tarefas = tarefas;
        _projetos = projetos;
        _equipe = equipe;

        Sections.Add(new NavSection { Title = "Cronograma", Conteudo = _cronograma });

        // Os templates e o tempo registrado.
        _modelos = new ModelosViewModel(repo);
        Sections.Add(new NavSection { Title = "Templates", Conteudo = _modelos });

        _tempo = new TempoViewModel(repo, sessao);
        // Starting or stopping the stopwatch refreshes Revoada at once instead of waiting up to 30
        // seconds.
        _tempo.CronometroMudou = ContarRevoada;  // o cronômetro atualiza a Revoada
        Sections.Add(new NavSection { Title = "Tempo", Conteudo = _tempo });

        var contatos = new ContatosViewModel(repo, sessao);
        Sections.Add(new NavSection { Title = "Contatos", Conteudo = contatos });

        Adicionar("Documentos", "Geração de documentos a partir dos dados cadastrados.", new[]
        {
            "Modelos .docx com campos substituíveis",
            "Preenchimento automático com dados de contato e projeto",
            "Contratos, propostas, memoriais e recibos",
            "Exportação em .docx e .pdf"
        });

        Adicionar("Financeiro", "Entradas e saídas a partir de notas e cobranças.", new[]
        {
            "Importação de notas fiscais em XML",
            "Geração de links de pagamento e assinaturas",
            "Baixa automática via webhook do gateway",
            "Fluxo de caixa por projeto"
        });

        Adicionar("Arquivos", "Um hub único sobre as nuvens já utilizadas.", new[]
        {
            "Conexão com Google Drive, OneDrive e Dropbox",
            "Navegação unificada por projeto",
            "Busca sobre as três nuvens ao mesmo tempo",
            "Vínculo de arquivos a tarefas e documentos"
        });

        // Com sessão aberta, a aba de configurações existe.
        if (sessao is not null)
            Sections.Add(new NavSection { Title = "Configurações", Conteudo = new ConfiguracoesViewModel(sessao, Sair) });

        _contatos = contatos;
        // First throws if no "Tarefas" section exists; the board is always added above, so the app
        // opens on it.
        SelectedSection = Sections.First(s => s.Title == "Tarefas");
    }

    /// <summary>Recarrega a aba do cronograma quando ela é aberta, para que projeto novo apareça na lista.</summary>
    partial void OnSelectedSectionChanged(NavSection? value)
    {
        // Reloaded on each open, since projects created elsewhere are not otherwise pushed to the
        // schedule.
        if (value?.Conteudo is CronogramaViewModel cronograma) cronograma.RecarregarProjetos();
    }

    private void AtualizarCronograma() => _cronograma?.RecarregarProjetos();

    /// <summary>True se algum cadastro está em edição — o tick do sincronismo não atualiza nesse caso.</summary>
    public bool AlguemEditando =>
        (_tarefas?.PainelAberto ?? false) || (_tarefas?.Colunas.Any(c => c.Editando) ?? false)
        || (_contatos?.EstaEditando ?? false)
        || (_equipe?.EstaEditando ?? false) || (_tempo?.EstaEditando ?? false)
        || SelectedSection?.Conteudo is ModelosViewModel { EstaAberto: true };

    /// <summary>Recarrega do espelho tudo o que o sincronismo pode ter trazido de outra máquina.</summary>
    public void RecarregarTudo()
    {
        // Skips the whole reload while any editor is open, so a sync never overwrites unsaved
        // input; nothing is queued, and the data only refreshes on a later call.
        if (AlguemEditando) return;
        _projetos?.Carregar();
        _contatos?.Carregar();
        _equipe?.Carregar();
        // The board's project and team filters are reloaded before its tasks, so tasks load
        // against the current lists.
        _tarefas?.RecarregarProjetos();
        _tarefas?.RecarregarEquipe();
        _tarefas?.Carregar();
        _cronograma?.RecarregarProjetos();
        _modelos?.Carregar();
        _tempo?.Carregar();
        ContarRevoada();
    }

    public void MostrarConexao(bool ligado, int pendentes)
    {
        // The pending count is not used; only the connected flag affects the screen.
        SemConexao = !ligado;
    }

    [ObservableProperty] private bool semConexao;

    /// <summary>Quando a conexão cai, as janelas de edição fecham.</summary>
    partial void OnSemConexaoChanged(bool value)
    {
        OnPropertyChanged(nameof(Utilizavel));
        // Only a drop closes the panels; when the connection returns, editors stay closed and only
        // Utilizavel is notified.
        if (!value) return;       // só reage quando cai
        _tarefas?.FecharPainel();
        _projetos?.FecharPainel();
        // Contacts, team and time have no close method here, so their back or cancel command is
        // run directly.
        _contatos?.VoltarCommand.Execute(null);
        _equipe?.VoltarCommand.Execute(null);
        _tempo?.CancelarCommand.Execute(null);
    }

    private void Adicionar(string titulo, string subtitulo, string[] previsto)
    {
        Sections.Add(new NavSection
        {
            Title = titulo,
            Conteudo = new PlaceholderViewModel { Titulo = titulo, Subtitulo = subtitulo, Previsto = previsto }
        });
    }

    private static Repositorio NovoRepositorioPadrao()
    {
        // Num arquivo temporário, com o esquema garantido: usada só quando a aplicação abre sem apontar a um banco.
        var banco = new Banco(Path.Combine(Path.GetTempPath(), "gea-previa.db"));
        // The connection only creates the schema and is disposed before the repository opens its
        // own.
        using (var conexao = banco.Abrir())
            EsquemaEspelho.Criar(conexao);
        // Semeia os dados de exemplo na primeira abertura.
        var repo = new Repositorio(banco);
        // Seeds sample data only on the first open of this temporary file; later opens keep what
        // is there.
        repo.SemearSePrimeiraVez();
        return repo;
    }
}
