namespace Verao.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Core.Modelos;
using Verao.Data;

/// <summary>
/// Um cartão da aba Registros: a tarefa, o projeto com o seu código, o intervalo do dia e a
/// descrição livre, com a duração formatada.
///
/// Vista pura: não bate no banco. A tarefa e o projeto chegam na linha montada pelo
/// <c>Repositorio</c>.
/// </summary>
public partial class RegistroTempoViewModel : ViewModelBase
{
    public RegistroTempoViewModel(Repositorio.RegistroNaLista linha)
    {
        Registro = linha.Registro;
        // An empty title means the task is gone; the card shows a placeholder instead.
        Tarefa = linha.TarefaTitulo.Length > 0 ? linha.TarefaTitulo : "(tarefa removida)";
        ProjetoId = linha.ProjetoId;
        Projeto = linha.ProjetoNome;
        Codigo = linha.ProjetoCodigo;
        // Duration is computed once here; a running entry only changes when AtualizarDuracao is
        // called.
        DuracaoTexto = RegistroTempo.Formatar(Registro.Duracao);
        DuracaoRelogio = RegistroTempo.Relogio(Registro.Duracao);
    }

    public RegistroTempo Registro { get; }
    public Guid Id => Registro.Id;
    public Guid TarefaId => Registro.TarefaId;

    /// <summary>Vazio quando a tarefa não tem projeto.</summary>
    public Guid? ProjetoId { get; }
    public string Tarefa { get; }
    public string Projeto { get; }
    public string Codigo { get; }

    public bool TemCodigo => Codigo.Length > 0;
    public bool TemProjeto => Projeto.Length > 0;

    /// <summary>O texto bruto da descrição.</summary>
    public string Descricao => Registro.Descricao;
    public bool TemDescricao => Descricao.Length > 0;
    public bool EmAndamento => Registro.EmAndamento;

    /// <summary>Dia curto em "ter, 05/07".</summary>
    public string DiaTexto => Registro.Inicio.ToString("ddd, dd/MM");

    /// <summary>O intervalo do dia em "9:00 – 9:54"; quem ainda roda termina em "agora".</summary>
    public string HorarioTexto => Registro.Fim is { } fim
        ? $"{Registro.Inicio:HH:mm} – {fim:HH:mm}"
        : $"{Registro.Inicio:HH:mm} – agora";

    /// <summary>A duração formatada para a lista.</summary>
    [ObservableProperty]
    public partial string DuracaoTexto { get; set; }

    /// <summary>A duração na forma de relógio.</summary>
    [ObservableProperty]
    public partial string DuracaoRelogio { get; set; }

    /// <summary>Refaz as duas formas da duração a partir do registro, sem pedir o banco.</summary>
    public void AtualizarDuracao()
    {
        // Read once so both texts come from the same value even while the entry runs.
        var duracao = Registro.Duracao;
        DuracaoTexto = RegistroTempo.Formatar(duracao);
        DuracaoRelogio = RegistroTempo.Relogio(duracao);
    }
}
