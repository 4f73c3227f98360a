namespace Verao.Core.Modelos;

/// <summary>
/// Um pedacinho de tempo trabalhado numa tarefa: o cronômetro do cartão
/// ficou rodando por um intervalo, que pode ou não ter terminado
/// ainda (<see cref="EmAndamento"/>).
///
/// <para>
/// Várias pausas e retomadas na mesma tarefa viram vários registros — o
/// tempo total da tarefa é a soma deles.
/// </para>
/// </summary>
public sealed class RegistroTempo
{
    public Guid Id { get; set; }
    public Guid TarefaId { get; set; }
    public Guid UsuarioId { get; set; }
    public DateTime Inicio { get; set; }

    /// <summary><see langword="null"/> enquanto o cronômetro ainda está rodando.</summary>
    public DateTime? Fim { get; set; }

    /// <summary>Anotação opcional sobre o que aconteceu nesse pedaço de tempo.</summary>
    public string Descricao { get; set; } = "";
    public DateTime CriadoEm { get; set; } = DateTime.Now;

    /// <summary>
    /// Any registro with no Fim counts as running, even an old one.
    /// </summary>
    public bool EmAndamento => Fim is null;

    /// <summary>Duração deste registro: até o fim guardado, ou até agora se ele ainda está rodando.</summary>
    public TimeSpan Duracao => (Fim ?? DateTime.Now) - Inicio;

    /// <summary>Texto curto da duração, como "1h 5min".</summary>
    public static string Formatar(TimeSpan duracao)
    {
        // Negative durations, such as a Fim before the Inicio, are shown as zero.
        if (duracao < TimeSpan.Zero) duracao = TimeSpan.Zero;
        // TotalHours is truncated, so 1 day 2 hours shows as "26h"; the seconds are dropped.
        int horas = (int)duracao.TotalHours;
        int minutos = duracao.Minutes;
        // Under an hour only the minutes show, so 0 seconds to 59 seconds shows "0min".
        if (horas == 0) return $"{minutos}min";
        return minutos == 0 ? $"{horas}h" : $"{horas}h {minutos}min";
    }

    /// <summary>Número grande do cronômetro ao vivo: "00:58:14".</summary>
    public static string Relogio(TimeSpan duracao)
    {
        if (duracao < TimeSpan.Zero) duracao = TimeSpan.Zero;
        // Hours are not wrapped at 24: 25.5 hours shows "25:30:00".
        return $"{(int)duracao.TotalHours:00}:{duracao.Minutes:00}:{duracao.Seconds:00}";
    }
}
