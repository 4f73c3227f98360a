using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Core;

namespace Verao.App.ViewModels;

/// <summary>A escala que o cronograma mostra.</summary>
public enum PeriodoVisivel { Semana, Mes, Ano, Projeto }

/// <summary>
/// O que o controle Gantt desenha, seja de um projeto ou de um modelo: a régua de dias e semanas,
/// uma barra por tarefa (linhas de 40 de altura) e as ligações de dependência. Quem herda carrega as
/// barras e responde ao que o controle pede (abrir, mover, redimensionar, excluir, marcar folga).
/// </summary>
public abstract partial class GanttViewModel : ViewModelBase
{
    /// <summary>A altura de uma linha do gráfico.</summary>
    public const double AlturaLinha = 40;

    public ObservableCollection<BarraViewModel> Barras { get; } = [];
    public ObservableCollection<LigacaoViewModel> Ligacoes { get; } = [];
    public ObservableCollection<DiaViewModel> Dias { get; } = [];
    public ObservableCollection<SemanaViewModel> Semanas { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemTarefas))]
    private int _total;

    public bool TemTarefas => Total > 0;

    [ObservableProperty] private double _larguraTotal;
    [ObservableProperty] private double _alturaTotal;

    /// <summary>A largura de um dia na régua.</summary>
    [ObservableProperty] private double _larguraDia = 32;

    /// <summary>Enquanto o controle arrasta uma barra: as datas que ela tomaria.</summary>
    [ObservableProperty] private bool _intervalo;
    [ObservableProperty] private string _rotuloPeriodo = "";

    /// <summary>O calendário da última carga.</summary>
    public CalendarioTrabalho Calendario { get; private set; } = new();

    public virtual bool PodeMarcarDiaSemTrabalho => true;

    public abstract void Carregar();
    public abstract void AbrirTarefa(Guid tarefaId);
    public abstract void ExcluirTarefa(Guid tarefaId);
    public abstract void MoverPara(Guid tarefaId, DateOnly novoInicio);
    public abstract void MoverInicioPara(Guid tarefaId, DateOnly novoInicio);
    public abstract void RedimensionarAte(Guid tarefaId, DateOnly novoFim);
    public abstract void AlternarDiaSemTrabalho(DiaViewModel dia);

    /// <summary>A régua de <paramref name="inicio"/> a <paramref name="fim"/>, e o tamanho do gráfico para <paramref name="linhas"/> barras.</summary>
    protected void MontarRegua(DateOnly inicio, DateOnly fim, CalendarioTrabalho calendario, DateOnly hoje, int linhas)
    {
        Calendario = calendario;
        Dias.Clear();
        Semanas.Clear();
        var cultura = CultureInfo.GetCultureInfo("pt-BR");
        for (var dia = inicio; dia <= fim; dia = dia.AddDays(1))
        {
            double x = (dia.DayNumber - inicio.DayNumber) * LarguraDia;
            Dias.Add(new DiaViewModel
            {
                Data = dia, X = x, Largura = LarguraDia, Rotulo = dia.Day.ToString(),
                EhFimDeSemana = calendario.EhFimDeSemana(dia), EhFolgaMarcada = calendario.EhFolgaMarcada(dia),
                EhHoje = dia == hoje,
            });
            // Uma semana começa na segunda (ou no primeiro dia da régua).
            if (dia == inicio || dia.DayOfWeek == DayOfWeek.Monday)
                Semanas.Add(new SemanaViewModel(dia.ToString("d MMM", cultura), x, 0));
            var atual = Semanas[^1];
            Semanas[^1] = atual with { Largura = x + LarguraDia - atual.X };
        }
        LarguraTotal = Dias.Count * LarguraDia;
        AlturaTotal = linhas * AlturaLinha;
    }

    /// <summary>Uma ligação do fim de cada antecessora ao começo da sucessora, quando as duas estão à vista.</summary>
    protected void LigarBarras(Func<Guid, Guid?> anteriorDe)
    {
        Ligacoes.Clear();
        foreach (var barra in Barras)
        {
            if (anteriorDe(barra.Id) is not { } id || Barras.FirstOrDefault(b => b.Id == id) is not { } anterior) continue;
            Ligacoes.Add(new LigacaoViewModel(anterior.X + anterior.Largura, anterior.Y + AlturaLinha / 2,
                                              barra.X, barra.Y + AlturaLinha / 2));
        }
    }
}

/// <summary>Uma barra do Gantt, já posta em pixels.</summary>
public sealed class BarraViewModel
{
    public Guid Id { get; init; }
    public string Titulo { get; init; } = "";
    public string ProjetoCodigo { get; init; } = "";
    public string Responsavel { get; init; } = "";
    public DateOnly Inicio { get; init; }
    public DateOnly Fim { get; init; }
    public int DiasUteis { get; init; }
    public double X { get; init; }
    public double Largura { get; init; }
    public double LarguraDoGrafico { get; init; }
    public double Y { get; init; }
    public bool Concluida { get; init; }
    public bool Atrasada { get; init; }
    /// <summary>De 0 a 1.</summary>
    public double Progresso { get; init; }
    public int ChecklistTotal { get; init; }
    public int ChecklistFeitos { get; init; }
}

/// <summary>Um dia da régua.</summary>
public sealed class DiaViewModel
{
    public DateOnly Data { get; init; }
    public double X { get; init; }
    public double Largura { get; init; }
    public string Rotulo { get; init; } = "";
    public bool EhFimDeSemana { get; init; }
    public bool EhFolgaMarcada { get; init; }
    public bool EhHoje { get; init; }
}

/// <summary>Uma semana da régua, com o dia em que começa.</summary>
public sealed record SemanaViewModel(string Rotulo, double X, double Largura);

/// <summary>A seta de uma dependência: do fim da antecessora ao começo da sucessora.</summary>
public sealed record LigacaoViewModel(double X1, double Y1, double X2, double Y2);
