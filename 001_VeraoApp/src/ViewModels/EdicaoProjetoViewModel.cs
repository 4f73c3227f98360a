using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

public partial class EdicaoProjetoViewModel : ViewModelBase
{
  private readonly Repositorio _repo;
  private readonly Projeto _projeto;
  private readonly System.Action _aoMudar;
  /// <summary>
  /// While true, Gravar does nothing and ConfirmarTudo returns at once; property setters in the
  /// constructor would otherwise save the project back as it loads.
  /// </summary>
  private bool _silencioso = true;   // true até a carga inicial terminar
  public Guid Id => _projeto.Id;

  public EdicaoProjetoViewModel(Projeto projeto, Repositorio repo, System.Action aoMudar)
  {
    _projeto = projeto;
    _repo = repo;
    _aoMudar = aoMudar;

    Nome = projeto.Nome;
    Codigo = projeto.Codigo;
    Modelos = repo.ListarModelos();
    RecarregarClientes();
    Cliente = projeto.Cliente;
    // Matches only by the stored ContatoId; a contact id that is no longer among the clients
    // leaves the selection null, and the first save after that drops the link.
    ClienteSelecionado =
      Clientes.FirstOrDefault(c => projeto.ContatoId.HasValue && c.Id == projeto.ContatoId.Value);
    Situacao = projeto.Situacao;
    Inicio = projeto.Inicio?.ToDateTime(TimeOnly.MinValue);
    Entrega = projeto.Entrega?.ToDateTime(TimeOnly.MinValue);
    // Cleared only after every field is loaded, so the first save comes from a real edit or a
    // confirmation.
    _silencioso = false;
  }

  [ObservableProperty] private string nome = "";
  [ObservableProperty] private string codigo = "";

  // Contatos marcados como cliente. Escolher um liga o projeto ao cadastro e grava
  // o cliente sozinho; deixar livre continua valendo — o que vale é o vínculo.
  public ObservableCollection<Contato> Clientes { get; } = new();

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(PodeCriarContato), nameof(SituacaoCliente))]
  private string cliente = "";

  // Quando o projeto está ligado a um contato, a grafia vem do cadastro.
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(PodeCriarContato), nameof(SituacaoCliente))]
  private Contato? clienteSelecionado;

  /// <summary>
  /// Also runs when ConfirmarCliente or CriarContatoCliente sets the selection, so one confirmation
  /// can save twice.
  /// </summary>
  partial void OnClienteSelecionadoChanged(Contato? value)
  {
    // Setting Cliente here does not unlink; only a null selection does.
    if (value is not null) Cliente = value.Nome;   // o cadastro manda na grafia
    Gravar();
  }

  public bool ClienteVinculado => ClienteSelecionado is not null;

  public bool PodeCriarContato =>
    !string.IsNullOrWhiteSpace(Cliente) && ClienteSelecionado is null;

  // Frase curta sobre a situação do cliente.
  public string SituacaoCliente => ClienteSelecionado is not null
    ? "ligado ao cadastro de contatos"
    : string.IsNullOrWhiteSpace(Cliente) ? "" : "não está no cadastro";

  [ObservableProperty] private SituacaoProjeto situacao;

  partial void OnSituacaoChanged(SituacaoProjeto value)
  {
    OnPropertyChanged(nameof(EhAtivo)); OnPropertyChanged(nameof(EhPausado));
    OnPropertyChanged(nameof(EhConcluido)); OnPropertyChanged(nameof(EhArquivado));
    Gravar();
  }

  public bool EhAtivo => Situacao == SituacaoProjeto.Ativo;
  public bool EhPausado => Situacao == SituacaoProjeto.Pausado;
  public bool EhConcluido => Situacao == SituacaoProjeto.Concluido;
  public bool EhArquivado => Situacao == SituacaoProjeto.Arquivado;

  [RelayCommand]
  private void DefinirSituacao(string? qual) =>
    Situacao = qual switch
    {
      "pausado" => SituacaoProjeto.Pausado,
      "concluido" => SituacaoProjeto.Concluido,
      "arquivado" => SituacaoProjeto.Arquivado,
      _ => SituacaoProjeto.Ativo,
    };

  [ObservableProperty] private DateTime? inicio;
  [ObservableProperty] private DateTime? entrega;

  partial void OnInicioChanged(DateTime? value) => Gravar();
  partial void OnEntregaChanged(DateTime? value) => Gravar();

  [RelayCommand]
  private void LimparInicio()
  {
    Inicio = null;
  }

  [RelayCommand]
  private void LimparEntrega()
  {
    Entrega = null;
  }

  public System.Collections.Generic.List<ModeloProjeto> Modelos { get; private set; } = new();

  public bool TemModelos => Modelos.Count > 0;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(PodeAplicar))]
  private ModeloProjeto? modeloEscolhido;

  public bool PodeAplicar => ModeloEscolhido is not null;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(TemRecadoModelo))]
  private string recadoModelo = "";

  public bool TemRecadoModelo => RecadoModelo.Length > 0;

  // Data da primeira tarefa do template: o campo Início quando há um, hoje caso contrário
  public void AplicarModelo()
  {
    if (ModeloEscolhido is not { } modelo) return;
    // DateOnly.FromDateTime drops the time part, so a value such as 03/05/2025 14:00 gives
    // 03/05/2025.
    var data = Inicio.HasValue ? DateOnly.FromDateTime(Inicio.Value) : DateOnly.FromDateTime(DateTime.Today);
    var resumo = _repo.AplicarModelo(modelo.Id, _projeto.Id, data);
    // With zero tasks the checklist count is not shown; otherwise the message reads, for example,
    // "1 tarefa e 4 itens de checklist a partir de 03/05/2025."
    RecadoModelo = resumo.Tarefas == 0
      ? "Esse template está vazio."
      : $"{Contar(resumo.Tarefas, "tarefa", "tarefas")} e {Contar(resumo.Itens, "item de checklist", "itens de checklist")} "
      + $"a partir de {data:dd/MM/yyyy}.";
    // Clearing the choice turns PodeAplicar false, so the same template is not applied twice by
    // accident.
    ModeloEscolhido = null;   // volta para "escolha um"
    _aoMudar();
  }

  static string Contar(int n, string um, string varios) => $"{n} {(n == 1 ? um : varios)}";

  [RelayCommand]
  private void CriarContatoCliente()
  {
    var nome = Cliente.Trim();
    if (string.IsNullOrEmpty(nome)) return;
    var id = _repo.CriarContato(nome);   // já nasce marcado como cliente
    // The list is reloaded before the lookup, because the new contact only appears after reading
    // from the repository again.
    RecarregarClientes();
    ClienteSelecionado = Clientes.FirstOrDefault(c => c.Id == id);
  }

  private void RecarregarClientes()
  {
    Clientes.Clear();
    foreach (var c in _repo.ListarContatosPorPapel(PapelContato.Cliente))
      Clientes.Add(c);
  }

  // Confirmação: chamada ao perder o foco em cada campo e ao fechar a tela
  public void ConfirmarNome()
  {
    var limpo = Nome.Trim();
    // A blank name brings back the last saved one and skips saving.
    if (string.IsNullOrEmpty(limpo)) { Nome = _projeto.Nome; return; }   // não esvazia
    Nome = limpo;
    Gravar();
  }

  public void ConfirmarCodigo()
  {
    Codigo = Codigo.Trim().ToUpperInvariant();
    Gravar();
  }

  // O que foi digitado à mão tenta casar com o cadastro — com a mesma grafia muda a
  // ligação, cliente na mão e cliente cadastrado andam juntos. Campo vazio desvincula.
  public void ConfirmarCliente()
  {
    Cliente = Cliente.Trim();
    // An existing link is kept even if the text no longer matches; only an empty field removes it.
    if (ClienteSelecionado is null)
      ClienteSelecionado = Clientes.FirstOrDefault(c =>
        string.Equals(c.Nome, Cliente, StringComparison.CurrentCultureIgnoreCase));
    // Comes after the matching step, so a blank field always ends unlinked even if some contact
    // has an empty name.
    if (string.IsNullOrEmpty(Cliente)) ClienteSelecionado = null;  // sem nome, sem vínculo
    Gravar();
  }

  public void ConfirmarTudo()
  {
    // Also stops any confirmation after Encerrar, which sets the flag back to true.
    if (_silencioso) return;   // antes da carga inicial não há o que confirmar
    ConfirmarNome();
    ConfirmarCodigo();
    ConfirmarCliente();
  }

  // Passo único de confirmação ao fechar a tela e de silêncio depois:
  // fechou, não grava mais
  public void Encerrar()
  {
    ConfirmarTudo();
    // Set after ConfirmarTudo, so the last edits are saved first and any later focus-loss events
    // from the closing screen save nothing.
    _silencioso = true;
  }

  private void Gravar()
  {
    if (_silencioso) return;
    _projeto.Nome = Nome;
    _projeto.Codigo = Codigo;
    // O vínculo manda no texto: o que sai é o nome do cadastro.
    _projeto.Cliente = ClienteSelecionado?.Nome ?? Cliente;
    _projeto.ContatoId = ClienteSelecionado?.Id;
    _projeto.Situacao = Situacao;
    // Times picked in the field are dropped; only the date is stored.
    _projeto.Inicio = Inicio.HasValue ? DateOnly.FromDateTime(Inicio.Value) : null;
    _projeto.Entrega = Entrega.HasValue ? DateOnly.FromDateTime(Entrega.Value) : null;
    _repo.SalvarProjeto(_projeto);
    _aoMudar();   // nome, situação e cliente aparecem na lista
  }
}
