using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Core;
using Verao.Data;
using Verao.Core.Modelos;

namespace Verao.App.ViewModels;

/// <summary>
/// O formulário de um membro da equipe.
///
/// Esta tela não tem botão de Salvar. Ela salva sozinha: cada campo confirmado
/// grava o membro no repositório na mesma hora.
///
/// Telefone, documento e CEP aparecem formatados na tela e são guardados só
/// com os dígitos.
/// </summary>
public partial class MembroViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    private readonly Membro _membro;

    /// <summary>Enquanto o formulário é montado, nada é gravado.</summary>
    private bool _silencioso = true;

    public MembroViewModel(Membro membro, Repositorio repo)
    {
        _membro = membro;
        _repo = repo;

        // Each assignment here raises change events, and setting Ativo calls Gravar. _silencioso
        // is still true, so loading never writes back.
        Nome = membro.Nome;
        Cargo = membro.Cargo;
        Email = membro.Email;
        Telefone = Documentos.FormatarTelefone(membro.Telefone);
        Documento = Documentos.FormatarDocumento(membro.Documento);
        Cep = Documentos.FormatarCep(membro.Cep);
        Logradouro = membro.Logradouro;
        Numero = membro.Numero;
        Complemento = membro.Complemento;
        Bairro = membro.Bairro;
        Cidade = membro.Cidade;
        Uf = membro.Uf;
        Observacoes = membro.Observacoes;
        Ativo = membro.Ativo;
        // This runs while still silent, so DocumentoOk reflects the loaded document without a
        // save.
        AtualizarValidade();

        // Só depois de carregar tudo as mudanças passam a gravar.
        _silencioso = false;
    }

    public Guid Id => _membro.Id;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Iniciais))] private string _nome = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CargoNaLista))] private string _cargo = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TelefoneNaLista))] private string _telefone = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _documento = "";
    [ObservableProperty] private string _cep = "";
    [ObservableProperty] private string _logradouro = "";
    [ObservableProperty] private string _numero = "";
    [ObservableProperty] private string _complemento = "";
    [ObservableProperty] private string _bairro = "";
    [ObservableProperty] private string _cidade = "";
    [ObservableProperty] private string _uf = "";
    [ObservableProperty] private string _observacoes = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SituacaoTexto))] private bool _ativo = true;
    [ObservableProperty] private bool _documentoOk = true;

    /// <summary>O que mora na coluna da lista.</summary>
    public string Iniciais => Repositorio.Iniciais(Nome);
    /// <summary>
    /// A blank phone shows a dash in the list instead of an empty cell.
    /// </summary>
    public string TelefoneNaLista => string.IsNullOrWhiteSpace(Telefone) ? "—" : Telefone;
    public string CargoNaLista => string.IsNullOrWhiteSpace(Cargo) ? "—" : Cargo;

    /// <summary>A etiqueta do detalhe, calculada na hora a partir de <c>Ativo</c>.</summary>
    public string SituacaoTexto => Ativo ? "Ativo" : "Desligado";

    /// <summary>
    /// Confirma o nome digitado. Um nome em branco volta ao que estava guardado.
    /// </summary>
    public void ConfirmarNome()
    {
        var c = Nome.Trim();
        // A blank or all-space name falls back to the last stored name, so the member never keeps
        // an empty name.
        Nome = string.IsNullOrEmpty(c) ? _membro.Nome : c;
        Gravar();
    }

    /// <summary>CPF ou CNPJ: chega como veio do teclado, sai formatado, e a validade
    /// é recalculada.</summary>
    public void ConfirmarDocumento()
    {
        Documento = Documentos.FormatarDocumento(Documento);
        // Validity is checked after formatting, on the same text the user now sees.
        AtualizarValidade();
        Gravar();
    }

    public void ConfirmarTelefone()
    {
        Telefone = Documentos.FormatarTelefone(Telefone);
        Gravar();
    }

    public void ConfirmarCep()
    {
        Cep = Documentos.FormatarCep(Cep);
        Gravar();
    }

    public void ConfirmarUf()
    {
        Uf = Uf.Trim().ToUpperInvariant();
        // Only the first two characters are kept. For example, " sp x" becomes "SP X" and then
        // "SP".
        if (Uf.Length > 2) Uf = Uf[..2];
        Gravar();
    }

    /// <summary>O resto, em cara de texto mesmo — Cargo, Email e endereço.</summary>
    public void ConfirmarTexto()
    {
        Cargo = Cargo.Trim();
        Email = Email.Trim();
        Logradouro = Logradouro.Trim();
        Numero = Numero.Trim();
        Complemento = Complemento.Trim();
        Bairro = Bairro.Trim();
        Cidade = Cidade.Trim();
        Gravar();
    }

    /// <summary>
    /// Confirma todos os campos de uma vez, fora da montagem do formulário.
    /// </summary>
    public void ConfirmarTudo()
    {
        // Each Confirmar below calls Gravar on its own, so one call saves the member six times.
        if (_silencioso) return;
        ConfirmarNome(); ConfirmarDocumento(); ConfirmarTelefone(); ConfirmarCep();
        ConfirmarUf(); ConfirmarTexto();
    }

    private void AtualizarValidade() =>
        DocumentoOk = Documentos.DocumentoValido(Documento, juridica: false);

    /// <summary>
    /// Passa os campos da tela para o membro e o salva no repositório.
    /// </summary>
    private void Gravar()
    {
        // This guard is what makes the constructor silent. Every path that saves passes through
        // here.
        if (_silencioso) return;

        _membro.Nome = Nome;
        _membro.Cargo = Cargo;
        // The stored initials are recomputed from Nome on every save, so they stay in step with
        // the list column.
        _membro.Iniciais = Repositorio.Iniciais(Nome);
        _membro.Email = Email;
        // Only the digits are stored, so the format used on screen never reaches the repository.
        _membro.Telefone = Documentos.SoDigitos(Telefone);
        _membro.Documento = Documentos.SoDigitos(Documento);
        _membro.Cep = Documentos.SoDigitos(Cep);
        _membro.Logradouro = Logradouro;
        _membro.Numero = Numero;
        _membro.Complemento = Complemento;
        _membro.Bairro = Bairro;
        _membro.Cidade = Cidade;
        _membro.Uf = Uf;
        _membro.Observacoes = Observacoes;
        _membro.Ativo = Ativo;

        _repo.SalvarMembro(_membro);
    }

    // Trocar Ativo grava na hora.
    partial void OnAtivoChanged(bool value) => Gravar();
}
