/*
 * Holds per-category counts of imported items, exposing their sum and whether that sum is zero.
 */
namespace Verao.Data.Servidor;

public record struct ResumoImportacao(
    int Contatos,
    int Membros,
    int Projetos,
    int Tarefas,
    int ItensDeChecklist,
    int DiasSemTrabalho)
{
    /// <summary>
    /// Sum of all six counts, e.g. 2 contacts plus 3 tasks gives 5.
    /// </summary>
    public int Total => Contatos + Membros + Projetos + Tarefas + ItensDeChecklist + DiasSemTrabalho;
    public bool Vazio => Total == 0;
}
