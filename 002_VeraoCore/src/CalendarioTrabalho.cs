namespace Verao.Core;

/// <summary>
/// O calendário útil: quais dias contam e quais são folga.
///
/// Por padrão considera-se dia útil de segunda a sexta. As folgas entram
/// à parte como uma lista de datas.
///
/// A classe não conhece o banco nem a tela. Recebe as datas prontas e
/// responde às perguntas que o cronograma precisa fazer.
/// </summary>
public sealed class CalendarioTrabalho
{
    private readonly HashSet<DateOnly> _folgas;

    /// <param name="folgas">
    /// Datas que valem como folga, além dos fins de semana. Sábado e domingo
    /// já são tratados sempre.
    /// </param>
    public CalendarioTrabalho(IEnumerable<DateOnly>? folgas = null)
    {
        // The set is copied from the argument, so later changes to the caller's collection do not
        // alter this calendar; duplicate dates collapse into one.
        _folgas = folgas is null ? new HashSet<DateOnly>() : new HashSet<DateOnly>(folgas);
    }

    /// <summary>As folgas marcadas, além dos fins de semana.</summary>
    public IReadOnlyCollection<DateOnly> Folgas => _folgas;

    /// <summary>Verdadeiro se o dia foi marcado como folga.</summary>
    public bool EhFolgaMarcada(DateOnly dia) => _folgas.Contains(dia);

    /// <summary>Sábado e domingo, independente de terem sido marcados como folga.</summary>
    public bool EhFimDeSemana(DateOnly dia)
    {
        DayOfWeek diaDaSemana = dia.DayOfWeek;
        return diaDaSemana == DayOfWeek.Saturday || diaDaSemana == DayOfWeek.Sunday;
    }

    /// <summary>
    /// Dia contado para prazo: nem fim de semana, nem folga marcada.
    /// </summary>
    public bool EhDiaUtil(DateOnly dia) =>
        !EhFimDeSemana(dia) && !_folgas.Contains(dia);

    /// <summary>
    /// Devolve o próprio dia se ele já for útil, ou o próximo útil seguinte.
    /// Por exemplo: um trabalho marcado para começar num sábado, na prática,
    /// só pode começar na segunda-feira.
    /// </summary>
    public DateOnly ProximoDiaUtil(DateOnly dia)
    {
        // O limite só evita um laço sem fim. 10 anos de tentativas cobrem
        // com folga qualquer calendário real.
        for (int tentativas = 0; tentativas < 3650; tentativas++)
        {
            // The starting day itself is checked first, so an already working day comes back
            // unchanged.
            if (EhDiaUtil(dia)) return dia;
            dia = dia.AddDays(1);
        }
        // Reached only if 3650 consecutive days were all days off; the date returned then is not a
        // working day.
        return dia;
    }

    /// <summary>
    /// A data em que um trabalho de <paramref name="diasUteis"/> dias úteis
    /// termina. O dia em que começa conta como o primeiro — começar na
    /// sexta-feira e durar 1 dia útil significa entregar na sexta mesmo.
    /// </summary>
    public DateOnly Fim(DateOnly inicio, int diasUteis)
    {
        // A start on a day off is moved first, so a Saturday start with 1 day ends on Monday.
        DateOnly atual = ProximoDiaUtil(inicio);
        // Zero or negative durations count as 1, so the result is never before the adjusted start.
        // Example: Thursday with 3 days gives Thursday, Friday, Monday.
        for (int restantes = 1; restantes < Math.Max(1, diasUteis); restantes++)
        {
            atual = ProximoDiaUtil(atual.AddDays(1));
        }
        return atual;
    }

    /// <summary>Quantos dias úteis contém o período entre duas datas, contando as duas pontas.</summary>
    public int ContarDiasUteis(DateOnly de, DateOnly ate)
    {
        // An inverted range yields 0 rather than a negative count.
        if (ate < de) return 0;
        int contados = 0;
        // Walks day by day, so the cost grows with the length of the range.
        for (DateOnly d = de; d <= ate; d = d.AddDays(1))
        {
            if (EhDiaUtil(d)) contados++;
        }
        return contados;
    }
}
