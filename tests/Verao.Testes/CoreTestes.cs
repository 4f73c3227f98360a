/*
 * Tests the core scheduling and document helpers with in-memory tasks and no database.
 * Cronograma.Calcular turns a task list into bars keyed by task id, using a CalendarioTrabalho and
 * a "today" date that decides lateness. Cronograma.CandidatasA filters which tasks may become a
 * dependency. CalendarioTrabalho counts and advances working days, and Documentos validates and
 * masks CPF, CNPJ, phone and postal-code strings. Each test makes fresh Guids, so no test depends
 * on another or on the real clock.
 */
using Verao.Core;
using Verao.Core.Modelos;

namespace Verao.Testes;

public class CoreTestes
{
    // 2026-12-10 é uma quinta-feira.
    static readonly DateOnly Quinta = new(2026, 12, 10);

    [Fact]
    public void Calcular_encadeia_com_folga_pulando_o_fim_de_semana()
    {
        // A starts on Thursday and lasts two working days, so it ends on Friday, as asserted
        // below.
        var a = new Tarefa { Id = Guid.NewGuid(), Inicio = Quinta, DuracaoDias = 2 };
        // B has no Inicio of its own. Its start comes from A's end plus FolgaDias working days.
        var b = new Tarefa { Id = Guid.NewGuid(), DependeDe = a.Id, FolgaDias = 1, DuracaoDias = 2 };

        // The last argument is "today". It falls before every bar here, so nothing can be late.
        var barras = Cronograma.Calcular(new[] { a, b }, new CalendarioTrabalho(), new DateOnly(2026, 12, 1));

        Assert.Equal(new DateOnly(2026, 12, 11), barras[a.Id].Fim);
        // Segunda é o dia útil seguinte; a folga de 1 leva a terça.
        Assert.Equal(new DateOnly(2026, 12, 15), barras[b.Id].Inicio);
        // The start day counts as the first day, so two days starting Tuesday end on Wednesday.
        Assert.Equal(new DateOnly(2026, 12, 16), barras[b.Id].Fim);
        Assert.False(barras[b.Id].Atrasada);
    }

    [Fact]
    public void Calcular_empurra_para_hoje_a_tarefa_aberta_vencida_e_a_marca_atrasada()
    {
        // Open one-day task whose end lies before the "today" passed below.
        var a = new Tarefa { Id = Guid.NewGuid(), Inicio = new DateOnly(2026, 12, 1), DuracaoDias = 1 };
        // Completed task: its effective end comes from ConcluidaEm rather than from its duration.
        var feita = new Tarefa { Id = Guid.NewGuid(), Inicio = new DateOnly(2026, 12, 1), ConcluidaEm = new DateTime(2026, 12, 2) };

        var barras = Cronograma.Calcular(new[] { a, feita }, new CalendarioTrabalho(), Quinta);

        Assert.True(barras[a.Id].Atrasada);
        // For an overdue open task, both the effective end and the plain end are pushed to today.
        Assert.Equal(Quinta, barras[a.Id].FimEfetivo);
        Assert.Equal(Quinta, barras[a.Id].Fim);
        Assert.False(barras[feita.Id].Atrasada);
        Assert.Equal(new DateOnly(2026, 12, 2), barras[feita.Id].FimEfetivo);
    }

    [Fact]
    public void Calcular_nao_trava_num_ciclo_de_dependencias()
    {
        // After the assignment two lines below, a and b depend on each other. The test only
        // requires that Calcular returns and still yields one bar per task.
        var a = new Tarefa { Id = Guid.NewGuid(), Inicio = Quinta };
        var b = new Tarefa { Id = Guid.NewGuid(), Inicio = Quinta, DependeDe = a.Id };
        a.DependeDe = b.Id;

        var barras = Cronograma.Calcular(new[] { a, b }, new CalendarioTrabalho(), Quinta);

        Assert.Equal(2, barras.Count);
    }

    [Fact]
    public void CandidatasA_deixa_de_fora_a_propria_outro_projeto_e_quem_fecharia_ciclo()
    {
        Guid p = Guid.NewGuid();
        var tarefa = new Tarefa { Id = Guid.NewGuid(), ProjetoId = p, Titulo = "T" };
        var livre = new Tarefa { Id = Guid.NewGuid(), ProjetoId = p, Titulo = "Livre" };
        var outroProjeto = new Tarefa { Id = Guid.NewGuid(), ProjetoId = Guid.NewGuid(), Titulo = "Outro" };
        // dependente hangs directly on tarefa and neta hangs on it indirectly. Picking either as
        // tarefa's predecessor would close a cycle.
        var dependente = new Tarefa { Id = Guid.NewGuid(), ProjetoId = p, Titulo = "Dep", DependeDe = tarefa.Id };
        var neta = new Tarefa { Id = Guid.NewGuid(), ProjetoId = p, Titulo = "Neta", DependeDe = dependente.Id };

        // Excluded are the task itself, the task from another project, and its direct and indirect
        // dependents. Only livre remains.
        var candidatas = Cronograma.CandidatasA(new[] { tarefa, livre, outroProjeto, dependente, neta }, tarefa.Id);

        Assert.Equal(new[] { livre.Id }, candidatas.Select(c => c.Id));
    }

    [Fact]
    public void Fim_pula_o_dia_sem_trabalho_marcado()
    {
        // Calendar with one marked day off: the Friday right after Quinta.
        var calendario = new CalendarioTrabalho(new[] { new DateOnly(2026, 12, 11) });

        // Thursday counts as day one, Friday is marked off and the weekend is skipped, so the
        // second working day lands on Monday.
        Assert.Equal(new DateOnly(2026, 12, 14), calendario.Fim(Quinta, 2));
        // Starting on a Saturday, a one-day span still ends on Monday, because a non-working start
        // is carried forward.
        Assert.Equal(new DateOnly(2026, 12, 14), calendario.Fim(new DateOnly(2026, 12, 12), 1));
        // From Thursday to Monday inclusive, only Thursday and Monday are working days, which
        // gives 2.
        Assert.Equal(2, calendario.ContarDiasUteis(Quinta, new DateOnly(2026, 12, 14)));
    }

    [Fact]
    public void Documentos_validam_cpf_e_cnpj_e_aplicam_as_mascaras()
    {
        // Masked input is accepted. A wrong last check digit fails, and so does a CPF made of one
        // repeated digit.
        Assert.True(Documentos.CpfValido("529.982.247-25"));
        Assert.False(Documentos.CpfValido("529.982.247-24"));
        Assert.False(Documentos.CpfValido("111.111.111-11"));
        // CNPJ is accepted without a mask, and a masked one with a wrong last check digit fails.
        Assert.True(Documentos.CnpjValido("11222333000181"));
        Assert.False(Documentos.CnpjValido("11.222.333/0001-80"));
        // An empty document counts as valid. A valid CPF is still rejected when juridica asks for
        // a CNPJ.
        Assert.True(Documentos.DocumentoValido("", juridica: true));
        Assert.False(Documentos.DocumentoValido("52998224725", juridica: true));

        // The mask is chosen by digit count: 11 digits as CPF and 14 as CNPJ. Phones with 11
        // digits get a five-digit prefix and those with 10 digits get four.
        Assert.Equal("529.982.247-25", Documentos.FormatarDocumento("52998224725"));
        Assert.Equal("11.222.333/0001-81", Documentos.FormatarDocumento("11222333000181"));
        Assert.Equal("(31) 91234-5678", Documentos.FormatarTelefone("31912345678"));
        Assert.Equal("(31) 3333-4444", Documentos.FormatarTelefone("3133334444"));
        Assert.Equal("35500-000", Documentos.FormatarCep("35500000"));
        // A digit count that matches no mask returns only the digits, with the punctuation
        // stripped.
        Assert.Equal("123", Documentos.FormatarDocumento("1.2.3"));
    }
}
