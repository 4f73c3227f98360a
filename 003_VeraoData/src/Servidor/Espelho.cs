using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Verao.Data.Servidor;

/// <summary>
/// Copia local do que está na nuvem.
///
/// Quem trabalha lê o SQLite deste computador, que continua pronto e
/// veloz.  Este módulo é quem mantém essa cópia em dia: subimos o que
/// foi feito enquanto estávamos offline (a fila de pendentes) e, logo
/// em seguida, baixamos de lá o que outros membros mexeram.
/// </summary>
public sealed partial class Espelho
{
    /// <summary>
    /// Opens a fresh connection for each use; no connection is held between calls.
    /// </summary>
    private Banco cn;
    private Sessao co;

    /// <summary>
    /// Linhas que o servidor recusou na última rodada. Não derrubam o
    /// espelho inteiro: as demais seguem, e estas ficam na fila para
    /// tentar de novo, depois de olhar por que o servidor não aceitou.
    /// </summary>
    private readonly List<string> _falhas;

    public Espelho(Banco banco, Sessao sessao)
    {
        cn = banco;
        co = sessao;
        _falhas = new List<string>();
    }

    /// <summary>
    /// Rows the server refused in the latest round of EnviarPendentesAsync, as "table: message".
    /// The list is cleared at the start of each round that has a company.
    /// </summary>
    public IReadOnlyList<string> Falhas => _falhas;

    /// <summary>Quantas alterações ainda esperam por subir.</summary>
    public int Pendentes()
    {
        using SqliteConnection c1 = cn.Abrir();
        using SqliteCommand c2 = c1.CreateCommand();
        // Counts queue entries, not distinct rows, so a row marked several times counts more than
        // once.
        c2.CommandText = "select count(*) from pendente;";
        return Convert.ToInt32(c2.ExecuteScalar());
    }

    /// <summary>
    /// Baixa do servidor todo o banco da equipe e o grava aqui.
    ///
    /// Apagamos tudo no nosso antes e colocamos o do servidor no lugar.
    /// A fila de pendentes é descartada, porque já cuidamos dela.
    /// </summary>
    public async Task BaixarTudoAsync(CancellationToken ct = default)
    {
        // 1) Subimos primeiro: nada feito offline pode se perder aqui.
        if (Pendentes() > 0)
        {
            // If the connection drops, the exception leaves this method before anything local is
            // touched. Entries already confirmed have left the queue by then.
            await EnviarPendentesAsync(ct);
        }

        // 2) Baixamos tudo do servidor — antes de mexer no nosso, porque
        //    ficar sem internet aqui não deve deixar o aparelho pela metade.
        //    As listas vêm no formato da nossa API (JsonObject), é só
        //    repassar cada linha.
        DateTimeOffset? inicio = co.HoraDoServidor;

        // Every table is fetched before the local database changes, so a network failure partway
        // leaves the local copy as it was. A null response is treated as an empty table.
        Dictionary<string, JsonArray> baixado = new Dictionary<string, JsonArray>();
        foreach (string tabela in Ordem)
        {
            JsonArray? linhas = await co.ObterAsync<JsonArray>("/" + tabela + "?select=*", ct);
            baixado[tabela] = linhas ?? new JsonArray();
        }

        using SqliteConnection cn = this.cn.Abrir();
        // Switched back off in the finally block, even when the transaction fails or rolls back.
        EsquemaEspelho.Baixando(cn, true);
        try
        {
            using SqliteTransaction tx = cn.BeginTransaction();

            // Deletes in reverse order, so rows that reference others go before the rows they
            // point to.
            foreach (string tabela in Ordem.Reverse())
            {
                Executar(cn, tx, "delete from " + tabela + ";");
            }

            // Inserts in dependency order, so referenced rows exist before the rows that point to
            // them.
            foreach (string tabela in Ordem)
            {
                // Array entries that are not objects are skipped.
                foreach (JsonObject linha in baixado[tabela].OfType<JsonObject>())
                {
                    Inserir(cn, tx, tabela, linha);
                }
            }

            // O que o servidor confirmou vale: o que estava pendente já foi,
            // ou volta daqui a pouco como alterado e mais recente.
            Executar(cn, tx, "delete from pendente;");

            // The server time read before the downloads starts the window, so anything changed
            // during the download is fetched again next time. The later reading is used only when
            // the earlier one is null.
            GravarMarco(cn, tx, inicio ?? co.HoraDoServidor);

            // Disposing the transaction without this commit rolls everything back, including the
            // queue wipe.
            tx.Commit();
        }
        finally
        {
            EsquemaEspelho.Baixando(cn, false);
        }
    }

    /// <summary>
    /// Sobe o que está pendente e traz, do servidor, o que mudou de lá para
    /// cá.
    ///
    /// É o que faz o aparelho enxergar os colegas e o que eles fizeram.
    /// </summary>
    public async Task<Resultado> AtualizarAsync(CancellationToken ct = default)
    {
        // 1) Subimos o que passou: nada feito offline pode se misturar
        //    com o que chega de fora.
        int enviados = await EnviarPendentesAsync(ct);

        //    O marco só é gravado junto com a transação: se a rede cair no
        //    meio do caminho, a próxima rodada ainda pergunta daqui mesmo.
        if (LerMarco() is not { } de)
        {
            // Nunca houve um espelho: traz tudo de uma vez.
            await BaixarTudoAsync(ct);
            // A Baixados of -1 means a full download happened instead of a count.
            return new Resultado(Enviados: enviados, Baixados: -1, Removidos: 0);
        }

        // Marca a janela depois do envio.
        DateTimeOffset? inicio = co.HoraDoServidor;
        // The mark was stored in UTC, and Momento sends it in UTC too, so both ends compare the
        // same instant.
        string desde = Momento(de);

        // 2) Tudo de uma vez, antes de mexer no banco — ficar sem rede
        //    aqui não deixa o quadro pela metade.
        //
        //    `atualizado_em=gte` com a mesma marca que chegou do servidor:
        //    a comparação é por desigualdade, então nada falta. O que volta
        //    igual ao que a gente já tem não é contado (MarcaLocal).
        Dictionary<string, JsonArray> baixado = new Dictionary<string, JsonArray>();
        // Only rows whose atualizado_em is on or after the mark. With gte, a row stamped exactly
        // at the mark comes back again and is skipped by the MarcaLocal comparison.
        foreach (string tabela in Ordem)
        {
            JsonArray? mudou = await co.ObterAsync<JsonArray>(
                "/" + tabela + "?select=*&atualizado_em=gte." + desde, ct);
            baixado[tabela] = mudou ?? new JsonArray();
        }

        // Deletions are logged on the server in removido; only their table and id are needed here.
        JsonArray sumiu = await co.ObterAsync<JsonArray>(
            "/removido?select=tabela,linha_id&em=gte." + desde, ct)
            ?? new JsonArray();

        // 3) Grava tudo numa transação só: ou chega inteiro ou não chega.
        using SqliteConnection cn = this.cn.Abrir();
        // Read before the transaction. Rows still waiting to be sent are never overwritten or
        // deleted by what comes down, so local edits survive until they are uploaded.
        HashSet<(string Tabela, string Id)> pendentes = IdsPendentes(cn);
        EsquemaEspelho.Baixando(cn, true);
        try
        {
            using SqliteTransaction tx = cn.BeginTransaction();
            int chegaram = 0;

            foreach (string tabela in Ordem)
            {
                foreach (JsonObject linha in baixado[tabela].OfType<JsonObject>())
                {
                    // Ids are uppercased to match how Inserir and IdsPendentes store them; a row
                    // without an id is ignored.
                    string? id = linha["id"]?.GetValue<string>()?.ToUpperInvariant();
                    if (id is null || pendentes.Contains((tabela, id)))
                    {
                        // A local pending change wins for now. The server's version comes back on
                        // a later round, after the upload.
                        continue;
                    }

                    // Só é notícia o que muda o quadro: igual ao que a
                    // gente já tem não conta.
                    bool novo = MarcaLocal(cn, tx, tabela, id) != linha["atualizado_em"]?.GetValue<string>();
                    // The comparison has to happen before this replace, which overwrites the local
                    // atualizado_em.
                    Inserir(cn, tx, tabela, linha);
                    if (novo)
                    {
                        chegaram += 1;
                    }
                }
            }

            int partiram = 0;
            // Deletions run in reverse order so dependent rows go first.
            foreach (string tabela in Ordem.Reverse())
            {
                foreach (JsonObject quando in sumiu.OfType<JsonObject>())
                {
                    if (quando["tabela"]?.GetValue<string>() != tabela)
                    {
                        continue;
                    }

                    string? id = quando["linha_id"]?.GetValue<string>()?.ToUpperInvariant();
                    if (id is null || pendentes.Contains((tabela, id)))
                    {
                        continue;
                    }

                    // Counts only rows that actually existed here; deletions of unknown ids add
                    // zero.
                    partiram += Apagar(cn, tx, tabela, id);
                }
            }

            // Written in the same transaction as the data, so the mark never moves ahead of rows
            // that were not saved.
            GravarMarco(cn, tx, inicio ?? co.HoraDoServidor);
            tx.Commit();

            return new Resultado(enviados, chegaram, partiram);
        }
        finally
        {
            EsquemaEspelho.Baixando(cn, false);
        }
    }

    /// <summary>
    /// Millisecond precision in UTC. The ':' characters are escaped so the value survives inside
    /// the query string.
    /// </summary>
    private static string Momento(DateTimeOffset quando)
    {
        // Sempre em UTC, com milissegundos, já escapado para a URL.
        return Uri.EscapeDataString(quando.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"));
    }

    /// <summary>
    /// Null when there is no mark or it does not parse. AtualizarAsync then treats that as never
    /// having mirrored and downloads everything.
    /// </summary>
    private DateTimeOffset? LerMarco()
    {
        using SqliteConnection cn = this.cn.Abrir();
        using SqliteCommand cmd = cn.CreateCommand();
        cmd.CommandText = "select valor from marca where chave = 'lido_ate';";

        return cmd.ExecuteScalar() is string texto
            && DateTimeOffset.TryParse(texto, null, DateTimeStyles.RoundtripKind, out DateTimeOffset quando)
            ? quando
            : null;
    }

    private static void GravarMarco(SqliteConnection con, SqliteTransaction tx, DateTimeOffset? quando)
    {
        // With no server time known, the old mark is kept, so the next round asks again from the
        // same point.
        if (quando is not { } agora)
        {
            return;
        }

        // UtcDateTime e 'O': o LerMarco sempre devolve o offset +00:00, para
        // a comparação com o que vier da rede não errar pelo relógio do PC.
        using SqliteCommand cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "insert into marca (chave, valor) values ('lido_ate', $v)\n" +
            "on conflict(chave) do update set valor = excluded.valor;";
        cmd.Parameters.AddWithValue("$v", agora.UtcDateTime.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null for a missing row or an empty value, so either one counts as different from any
    /// server timestamp.
    /// </summary>
    private static string? MarcaLocal(SqliteConnection con, SqliteTransaction tx, string tabela, string id)
    {
        using SqliteCommand cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select atualizado_em from " + tabela + " where id = $i;";
        cmd.Parameters.AddWithValue("$i", id);
        // An empty string is folded into null.
        return cmd.ExecuteScalar() is string texto && texto.Length > 0 ? texto : null;
    }

    private static HashSet<(string, string)> IdsPendentes(SqliteConnection con)
    {
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "select tabela, linha_id from pendente;";
        HashSet<(string, string)> ids = new HashSet<(string, string)>();
        using SqliteDataReader dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // Uppercased so lookups by server ids match whatever case the queue stored.
            ids.Add((dr.GetString(0), dr.GetString(1).ToUpperInvariant()));
        }
        return ids;
    }

    /// <summary>
    /// Returns the number of rows removed: 0 when the id is not present, 1 when it is.
    /// </summary>
    private static int Apagar(SqliteConnection con, SqliteTransaction tx, string tabela, string id)
    {
        using SqliteCommand cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "delete from " + tabela + " where id = $i;";
        cmd.Parameters.AddWithValue("$i", id);
        return cmd.ExecuteNonQuery();
    }

    private static void Executar(SqliteConnection con, SqliteTransaction tx, string sql)
    {
        using SqliteCommand cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Grava uma linha vinda do servidor, substituindo a que já houver com
    /// o mesmo id. Booleano vira 0/1 e identificador fica em maiúsculas.
    /// </summary>
    private static void Inserir(SqliteConnection con, SqliteTransaction tx, string tabela, JsonObject linha)
    {
        // Throws for a table that is not in Mapa. Only names from Ordem are passed in.
        Coluna[] colunas = Mapa[tabela];
        string nomes = string.Join(", ", colunas.Select(c => c.Nome));
        string valores = string.Join(", ", colunas.Select(c => "$" + c.Nome));

        using SqliteCommand cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // "insert or replace" replaces the whole row on a matching key. Columns not listed in Mapa
        // therefore do not keep their old values.
        cmd.CommandText = $"insert or replace into {tabela} ({nomes}) values ({valores});";
        foreach (Coluna coluna in colunas)
        {
            JsonNode? no = linha[coluna.Nome];
            object? valor = null;
            // A missing key and a JSON null both become SQL NULL.
            if (no is not null && no.GetValueKind() != JsonValueKind.Null)
            {
                valor = coluna.Tipo switch
                {
                    Tipo.Booleano => no.GetValue<bool>() ? 1 : 0,
                    Tipo.Numero => no.GetValue<int>(),
                    Tipo.Identificador => no.GetValue<string>().ToUpperInvariant(),
                    _ => no.GetValue<string>(),
                };
            }

            // DBNull is needed because a plain null parameter value is not accepted as NULL.
            cmd.Parameters.AddWithValue("$" + coluna.Nome, valor ?? DBNull.Value);
        }
        cmd.ExecuteNonQuery();
    }

    public readonly record struct Resultado(int Enviados, int Baixados, int Removidos)
    {
        /// <summary>
        /// Quer dizer se o quadro tem algo novo para mostrar: algo chegou
        /// ou sumiu (Baixados -1: o espelho inteiro foi baixado de novo).
        /// </summary>
        public bool MudouAlgo => Baixados != 0 || Removidos > 0;
    }
}
