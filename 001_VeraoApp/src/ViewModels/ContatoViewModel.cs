using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>
/// Um contato do cadastro, já nos moldes aceitos pela casa: o documento, o telefone e o
/// CEP nascem formatados, pelas máscaras da Verão; o estado segue a letra de duas
/// casas; o tipo e o papel vão nos botões.
///
/// Dois ritos, e não um — porque o tipo e o papel não são um texto para terminar de
/// digitar, são uma escolha de botão. O tipo e o papel gravam no instante em que o
/// botão troca; o texto grava quando se sai dele, como os do caixa.
/// </summary>
public partial class ContatoViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    private readonly Contato _contato;
    /// <summary>
    /// Starts true so that the property assignments in the constructor don't save. Setting Tipo and
    /// Papel there fires OnTipoChanged and OnPapelChanged, which call Gravar. It is set to false
    /// only once loading ends.
    /// </summary>
    private bool _silencioso = true;

    public Guid Id => _contato.Id;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Iniciais))] private string _nome = "";
    [ObservableProperty] private string _documento = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TelefoneNaLista))] private string _telefone = "";
    [ObservableProperty] private string _cep = "";
    [ObservableProperty] private string _logradouro = "";
    [ObservableProperty] private string _numero = "";
    [ObservableProperty] private string _complemento = "";
    [ObservableProperty] private string _bairro = "";
    [ObservableProperty] private string _cidade = "";
    [ObservableProperty] private string _uf = "";
    [ObservableProperty] private string _observacoes = "";

    /// <summary>Pessoa — o normal — ou empresa.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EhFisica), nameof(EhJuridica),
         nameof(RotuloDocumento), nameof(RotuloNome))]
    private TipoPessoa _tipo;

    /// <summary>
    /// Como pessoa ele conta na casa: cliente, fornecedor, colaborador, ou nada dos três.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EhCliente), nameof(EhFornecedor),
         nameof(EhColaborador), nameof(EhOutro), nameof(PapelTexto))]
    private PapelContato _papel;

    /// <summary>O documento bate as contas? O selo mostra na hora, e a casa deixa salvar errado.</summary>
    [ObservableProperty] private bool _documentoOk = true;

    public bool EhFisica => Tipo == TipoPessoa.Fisica;
    public bool EhJuridica => Tipo == TipoPessoa.Juridica;

    /// <summary>O que fica escrito na caixa do nome: nome, ou razão social.</summary>
    public string RotuloNome => EhJuridica ? "RAZÃO SOCIAL" : "NOME";

    /// <summary>O que é o documento: CPF, ou CNPJ.</summary>
    public string RotuloDocumento => EhJuridica ? "CNPJ" : "CPF";

    public bool EhCliente => Papel == PapelContato.Cliente;
    public bool EhFornecedor => Papel == PapelContato.Fornecedor;
    public bool EhColaborador => Papel == PapelContato.Colaborador;
    public bool EhOutro => Papel == PapelContato.Outro;

    /// <summary>A bolinha do nome: as iniciais dele.</summary>
    public string Iniciais => Repositorio.Iniciais(Nome);

    /// <summary>O telefone na lista, ou um travessão quando não há.</summary>
    public string TelefoneNaLista => string.IsNullOrWhiteSpace(Telefone) ? "—" : Telefone;

    /// <summary>O papel como se lê na lista e no cabeçalho do registro.</summary>
    public string PapelTexto => Papel switch
    {
        PapelContato.Cliente => "Cliente",
        PapelContato.Fornecedor => "Fornecedor",
        PapelContato.Colaborador => "Colaborador",
        _ => "Outro"
    };

    public ContatoViewModel(Contato contato, Repositorio repo)
    {
        _contato = contato;
        _repo = repo;

        // Aparece como está no registro, com as contas já da casa.
        Nome = contato.Nome;
        // Tipo is set before Documento, so the validity check fired by OnTipoChanged still sees an
        // empty document here. The check on line 108 redoes it with the loaded value.
        Tipo = contato.Tipo;
        Papel = contato.Papel;
        Documento = Documentos.FormatarDocumento(contato.Documento);
        Email = contato.Email;
        Telefone = Documentos.FormatarTelefone(contato.Telefone);
        Cep = Documentos.FormatarCep(contato.Cep);
        Logradouro = contato.Logradouro;
        Numero = contato.Numero;
        Complemento = contato.Complemento;
        Bairro = contato.Bairro;
        Cidade = contato.Cidade;
        Uf = contato.Uf;
        Observacoes = contato.Observacoes;

        // Runs once every field is loaded, so DocumentoOk matches the stored document and the
        // stored tipo.
        AtualizarValidade();
        _silencioso = false;
    }

    /// <summary>
    /// Any argument other than "juridica", including null, gives Fisica.
    /// </summary>
    [RelayCommand]
    private void DefinirTipo(string qual) =>
        Tipo = qual == "juridica" ? TipoPessoa.Juridica : TipoPessoa.Fisica;

    /// <summary>
    /// An unknown or null argument falls back to Cliente.
    /// </summary>
    [RelayCommand]
    private void DefinirPapel(string qual) => Papel = qual switch
    {
        "fornecedor" => PapelContato.Fornecedor,
        "colaborador" => PapelContato.Colaborador,
        "outro" => PapelContato.Outro,
        _ => PapelContato.Cliente
    };

    public void ConfirmarNome()
    {
        var d = Nome.Trim();
        // A name left blank or only spaces goes back to the name last held by the contact, so a
        // contact never saves with an empty name.
        Nome = string.IsNullOrEmpty(d) ? _contato.Nome : d;
        OnPropertyChanged(nameof(Iniciais));
        Gravar();
    }

    /// <summary>
    /// Validity is checked again after formatting, and Gravar runs even when DocumentoOk is false.
    /// An invalid document is flagged but still saved.
    /// </summary>
    public void ConfirmarDocumento() { Documento = Documentos.FormatarDocumento(Documento); AtualizarValidade(); Gravar(); }
    public void ConfirmarTelefone() { Telefone = Documentos.FormatarTelefone(Telefone); Gravar(); }
    public void ConfirmarCep() { Cep = Documentos.FormatarCep(Cep); Gravar(); }
    /// <summary>
    /// Trims, upper-cases and cuts to two letters: " sp " becomes "SP", and "spx" becomes "SP".
    /// </summary>
    public void ConfirmarUf() { Uf = Uf.Trim().ToUpperInvariant(); if (Uf.Length > 2) Uf = Uf[..2]; Gravar(); }
    public void ConfirmarTexto()
    {
        Email = Email.Trim(); Logradouro = Logradouro.Trim(); Numero = Numero.Trim();
        Complemento = Complemento.Trim(); Bairro = Bairro.Trim(); Cidade = Cidade.Trim();
        Gravar();
    }

    public void ConfirmarTudo()
    {
        // Does nothing while still loading, so no field is rewritten from a half-filled state.
        if (_silencioso) return;
        // Each Confirmar method saves on its own, so this writes the contact six times in a row.
        ConfirmarNome(); ConfirmarDocumento(); ConfirmarTelefone(); ConfirmarCep();
        ConfirmarUf(); ConfirmarTexto();
    }

    /// <summary>
    /// The document rules depend on the tipo (CPF or CNPJ), so validity is checked again before
    /// saving.
    /// </summary>
    partial void OnTipoChanged(TipoPessoa value) { AtualizarValidade(); Gravar(); }
    partial void OnPapelChanged(PapelContato value) => Gravar();

    private void AtualizarValidade() => DocumentoOk = Documentos.DocumentoValido(Documento, EhJuridica);

    private void Gravar()
    {
        if (_silencioso) return;
        _contato.Nome = Nome;
        _contato.Tipo = Tipo;
        _contato.Papel = Papel;
        // Document, phone and postcode are kept as digits only. The masks exist only in the view
        // model and are added again on load.
        _contato.Documento = Documentos.SoDigitos(Documento);
        _contato.Email = Email;
        _contato.Telefone = Documentos.SoDigitos(Telefone);
        _contato.Cep = Documentos.SoDigitos(Cep);
        _contato.Logradouro = Logradouro;
        _contato.Numero = Numero;
        _contato.Complemento = Complemento;
        _contato.Bairro = Bairro;
        _contato.Cidade = Cidade;
        _contato.Uf = Uf;
        _contato.Observacoes = Observacoes;
        _repo.SalvarContato(_contato);
    }
}
