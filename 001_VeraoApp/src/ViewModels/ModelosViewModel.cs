using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>Os modelos de projeto: a lista da base e a montagem do modelo aberto.</summary>
public partial class ModelosViewModel : ViewModelBase
{
    private readonly Repositorio _repo;

    public ModelosViewModel(Repositorio repo)
    {
        _repo = repo;
        Gantt = new CronogramaDoModeloViewModel(repo, IrPara, Recarregar);
        Carregar();
    }

    /// <summary>Para a prévia sem banco real: cria um banco temporário com o esquema antes de seguir.</summary>
    public ModelosViewModel() : this(RepositorioDePrevia())
    {
    }

    /// <summary>O Gantt do modelo aberto.</summary>
    public CronogramaDoModeloViewModel Gantt { get; }

    public Repositorio Repositorio => _repo;

    /// <summary>Os modelos da base, um por linha. Guarda, ao lado do modelo, a contagem do que há dentro dele, para o cartão trazer "3 etapas · 9 tarefas · 7 itens de checklist" sem ter que abrir o modelo.</summary>
    public ObservableCollection<ModeloNaLista> Modelos { get; } = [];

    /// <summary>As tarefas do modelo aberto, na ordem da base.</summary>
    public ObservableCollection<ModeloTarefaViewModel> Tarefas { get; } = [];

    /// <summary>As tarefas do modelo aberto agrupadas por etapa.</summary>
    public ObservableCollection<EtapaDoModeloViewModel> Etapas { get; } = [];

    /// <summary>As etapas que o usuário recolheu, para continuarem recolhidas depois de recarregar.</summary>
    private readonly HashSet<string> _recolhidas = [];

    /// <summary>Um modelo da base acompanhado do tamanho do que ele guarda dentro.</summary>
    public sealed record ModeloNaLista(ModeloProjeto Modelo, int Etapas, int Tarefas, int Itens)
    {
        public Guid Id => Modelo.Id;
        public string Nome => Modelo.Nome;
        public string Descricao => Modelo.Descricao;
        public string Resumo => $"{Frase(Etapas, "etapa", "etapas")} · {Frase(Tarefas, "tarefa", "tarefas")} · {Frase(Itens, "item de checklist", "itens de checklist")}";

        private static string Frase(int n, string um, string varios) => $"{n} {(n == 1 ? um : varios)}";
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemModelos))]
    public partial int Total { get; set; }
    public bool TemModelos => Total > 0;

    /// <summary>O modelo aberto para montagem.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstaAberto), nameof(MostrandoLista), nameof(MostrandoTarefas), nameof(MostrandoCronograma))]
    public partial ModeloProjeto? Aberto { get; set; }

    /// <summary>Lista ou Cronograma. A montagem do modelo sempre começa na lista, e o cronograma precisa ser pedido.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MostrandoTarefas), nameof(MostrandoCronograma), nameof(EmLista), nameof(EmCronograma))]
    public partial VisaoModelo Visao { get; set; } = VisaoModelo.Lista;
    public bool EstaAberto => Aberto is not null;
    public bool MostrandoLista => Aberto is null;
    public bool MostrandoTarefas => Aberto is not null && Visao == VisaoModelo.Lista;
    public bool MostrandoCronograma => Aberto is not null && Visao == VisaoModelo.Cronograma;
    public bool EmLista => Visao == VisaoModelo.Lista;
    public bool EmCronograma => Visao == VisaoModelo.Cronograma;

    /// <summary>O nome no cabeçalho do modelo aberto, gravado só quando o modelo é fechado ou duplicado.</summary>
    [ObservableProperty] public partial string NomeAberto { get; set; } = "";

    /// <summary>Pede à tela que ponha o foco na tarefa indicada.</summary>
    public event Action<Guid>? PedirFoco;

    /// <summary>O recado mostrado depois de ligar ou soltar as tarefas do modelo.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemRecado))]
    public partial string Recado { get; set; } = "";
    public bool TemRecado => Recado.Length > 0;

    public void Carregar()
    {
        Modelos.Clear();
        foreach (ModeloProjeto m in _repo.ListarModelos())
        {
            List<ModeloTarefa> tarefas = _repo.ListarTarefasDoModelo(m.Id);
            // Items are counted with one repository query per template task, so the list makes one
            // call per template plus one per task of every template.
            int itens = tarefas.Sum(t => _repo.ListarItensDoModelo(t.Id).Count);
            // Tasks with an empty stage name do not count as a stage. Tasks in "A", "A", "" and
            // "B" give 2 stages.
            int etapas = tarefas.Select(t => t.Etapa).Distinct().Count(e => e.Length > 0);
            Modelos.Add(new(m, etapas, tarefas.Count, itens));
        }
        Total = Modelos.Count;
        // O que estava aberto pode não existir mais. Ficar preso numa tela em branco, sem como voltar à lista, seria pior — então fecha.
        ModeloProjeto? aberto = Aberto;
        // Tests the template that was open before the reload, so an open template deleted
        // elsewhere closes the editor instead of leaving it with no template behind it.
        if (aberto is not null && !Modelos.Any(m => m.Id == aberto.Id))
        {
            Fechar();
            return;
        }
        // Reloading the tasks only while a template is open keeps a closed editor from filling its
        // lists again.
        if (Aberto is not null) CarregarTarefas();
    }

    [RelayCommand]
    private void NovoModelo()
    {
        // The new template is created before the list reloads, so the card shows up and then opens
        // at once.
        Guid id = _repo.CriarModelo("Novo template", "");
        Carregar();
        Abrir(id);
    }

    public void Abrir(Guid id)
    {
        Aberto = _repo.ObterModelo(id);
        // The Gantt follows the opened template; a null here leaves it with no template when the
        // id is not found.
        Gantt.ModeloId = Aberto?.Id;
        NomeAberto = Aberto?.Nome ?? "";
        // Every opening starts in the list view, even when the previous template was on the
        // timeline.
        Visao = VisaoModelo.Lista;
        Recado = "";
        CarregarTarefas();
    }

    [RelayCommand]
    private void Fechar()
    {
        // The name is saved before the template is released, because after Aberto becomes null the
        // edited name has no template left to go to.
        GravarNome();
        Aberto = null;
        Gantt.ModeloId = null;
        Tarefas.Clear();
        Etapas.Clear();
        Gantt.Carregar();
        Carregar();
    }

    /// <summary>Grava o nome tal como está no cabeçalho, sem passar pela notificação de cada tecla. Nome vazio ou igual ao atual não é gravado.</summary>
    public void GravarNome()
    {
        ModeloProjeto? m = Aberto;
        if (m is null) return;
        string nome = NomeAberto.Trim();
        if (nome.Length == 0 || nome == m.Nome) return;
        m.Nome = nome;
        _repo.SalvarModelo(m);
    }

    /// <summary>Duplica o modelo aberto inteiro num único clique e abre a cópia.</summary>
    [RelayCommand]
    private void Duplicar()
    {
        ModeloProjeto? m = Aberto;
        if (m is null) return;
        // Saves a pending rename first, so the copy takes the name as typed and not the one last
        // saved.
        GravarNome();
        // The copy name is built from m.Nome, which GravarNome has just updated when the typed
        // name was valid.
        Guid novo = _repo.DuplicarModelo(m.Id, m.Nome + " (cópia)");
        Carregar();
        Abrir(novo);
    }

    public void Excluir(Guid id)
    {
        _repo.ExcluirModelo(id);
        // Only the open template is released; deleting another one leaves the editor where it is.
        if (Aberto?.Id == id) Aberto = null;
        Carregar();
    }

    private void CarregarTarefas()
    {
        Tarefas.Clear();
        Etapas.Clear();
        // O Gantt sai da mesma base que a lista, para as barras refletirem o que acabou de ser editado.
        Gantt.Carregar();
        ModeloProjeto? m = Aberto;
        if (m is null) return;
        List<ModeloTarefa> reais = _repo.ListarTarefasDoModelo(m.Id);
        // Maps each task to its title so every row can show which task it waits for. A dependency
        // on an id missing from the template shows an empty name.
        Dictionary<Guid, string> titulos = reais.ToDictionary(t => t.Id, t => t.Titulo);
        // Grouping keeps the database order of the tasks, and the stages come out in the order of
        // their first task.
        foreach (var grupo in reais.GroupBy(t => t.Etapa))
        {
            // A etapa volta recolhida se o usuário a recolheu antes; o estado fica só na janela, não na base.
            EtapaDoModeloViewModel etapa = new(grupo.Key, [.. grupo], _repo, Recarregar, _recolhidas.Contains(grupo.Key));
            etapa.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(EtapaDoModeloViewModel.Recolhida)) return;
                // The stage is remembered by Original, so the collapsed state follows the name the
                // stage had when it loaded.
                if (etapa.Recolhida) _recolhidas.Add(etapa.Original);
                else _recolhidas.Remove(etapa.Original);
            };
            foreach (ModeloTarefa t in grupo)
            {
                ModeloTarefaViewModel tarefa = new(t, _repo, t.DependeDe is { } d && titulos.TryGetValue(d, out string? anterior) ? anterior : "", Recarregar);
                Tarefas.Add(tarefa);
                etapa.Tarefas.Add(tarefa);
            }
            Etapas.Add(etapa);
        }
    }

    /// <summary>Relê as tarefas do modelo aberto e a lista de modelos.</summary>
    private void Recarregar()
    {
        // Tasks load before the list so that the Carregar check on the open template runs with the
        // editor already filled.
        CarregarTarefas();
        Carregar();
    }

    [RelayCommand]
    private void NovaTarefa()
    {
        ModeloProjeto? m = Aberto;
        if (m is null) return;
        // Entra na etapa da última tarefa que já existe, para empilhar e não abrir etapa nova a cada tarefa.
        string etapa = _repo.ListarTarefasDoModelo(m.Id).LastOrDefault()?.Etapa ?? "";
        Guid novaTarefa = _repo.CriarTarefaDoModelo(m.Id, "Nova tarefa", etapa);
        // Opens the target stage so the new task can be seen when the focus reaches it.
        _recolhidas.Remove(etapa);
        Recarregar();

        // O foco vai para a tarefa nova.
        PedirFoco?.Invoke(novaTarefa);
    }

    /// <summary>Abre na lista o ponto do mapa que a tarefa ocupa. A etapa recolhida do modelo recolhe o ponto, então abre a etapa antes de focar a tarefa.</summary>
    public void IrPara(Guid tarefaId)
    {
        // A task missing from the loaded stages does nothing, and the view stays as it was.
        EtapaDoModeloViewModel? etapa = Etapas.FirstOrDefault(e => e.Tarefas.Any(t => t.Id == tarefaId));
        if (etapa is null)
            return;

        // Expands the stage and goes to the list before asking for focus, since a row hidden in a
        // collapsed stage or on the timeline cannot take it.
        etapa.Recolhida = false;
        Visao = VisaoModelo.Lista;
        PedirFoco?.Invoke(tarefaId);
    }

    /// <summary>Dependência serial entre as tarefas na ordem da lista — cada uma espera a anterior terminar.</summary>
    [RelayCommand]
    private void EncadearEmFila()
    {
        ModeloProjeto? m = Aberto;
        if (m is null) return;
        List<ModeloTarefa> tarefas = _repo.ListarTarefasDoModelo(m.Id);
        for (int i = 0; i < tarefas.Count; i++)
        {
            // The first task never depends on another, so the chain has no cycle. Three tasks A,
            // B, C give A none, B→A, C→B. Any earlier dependency is replaced.
            tarefas[i].DependeDe = i == 0 ? null : tarefas[i - 1].Id;
            // Saves one task at a time, so a failure partway leaves the tasks before it already
            // chained.
            _repo.SalvarTarefaDoModelo(tarefas[i]);
        }
        Recado = tarefas.Count == 0
            ? "" : $"{tarefas.Count} tarefas ligadas em sequência. Solte as que correm juntas.";
        Recarregar();
    }

    /// <summary>Solta todas as dependências.</summary>
    [RelayCommand]
    private void SoltarCorrente()
    {
        ModeloProjeto? m = Aberto;
        if (m is null) return;
        foreach (ModeloTarefa t in _repo.ListarTarefasDoModelo(m.Id))
        {
            t.DependeDe = null;
            _repo.SalvarTarefaDoModelo(t);
        }
        // The message is set even when the template has no tasks.
        Recado = "Todas as tarefas soltas. Elas passam a começar no mesmo dia.";
        Recarregar();
    }

    private static Repositorio RepositorioDePrevia()
    {
        // The preview database is a fixed file in the temp folder, shared by every preview that
        // runs.
        Banco banco = new(Path.Combine(Path.GetTempPath(), "gea-previa.db"), null);
        using (Microsoft.Data.Sqlite.SqliteConnection conn = banco.Abrir())
            Verao.Data.Servidor.EsquemaEspelho.Criar(conn);
        return new Repositorio(banco);
    }
}
