/*
 * Imports an older local SQLite database into the current one, and only once. PodeImportar allows
 * it only when the old file exists, no control key is recorded and the project, contact and task
 * tables are empty. Importar works on a temporary copy of the old file and runs every write inside
 * one transaction on the new connection. Contacts, members, projects, columns, tasks, checklist
 * items, days without work and preferences are copied in that order, because later tables
 * translate old integer ids through dictionaries filled by earlier steps. The control key is
 * written last, just before the commit.
 */
using Microsoft.Data.Sqlite;

namespace Verao.Data.Servidor;

public static class Importacao
{
    /// <summary>
    /// Config key that marks a finished import: PodeImportar refuses when it holds any non-empty
    /// value, and Importar writes the import timestamp into it.
    /// </summary>
    public const string ChaveDeControle = "importado.banco.antigo";

    public static bool ExisteBancoAntigo() => File.Exists(Banco.CaminhoAntigo());

    /// <summary>
    /// Só faz sentido num banco ainda vazio sem qualquer tentativa registada.
    /// </summary>
    public static bool PodeImportar(Banco espelho)
    {
        if (!ExisteBancoAntigo()) return false;
        using var c = espelho.Abrir();
        var feita = LerConfig(c, ChaveDeControle);
        // The key is written in the same transaction as the imported rows, so a value here means a
        // committed import, not a failed attempt.
        if (!string.IsNullOrEmpty(feita)) return false;
        // Only these three tables must be empty; members, columns, days and config may already
        // have rows, which the steps below merge, skip or overwrite.
        return Contar(c, "projeto") == 0 && Contar(c, "contato") == 0
             && Contar(c, "tarefa") == 0;
    }

    public static ResumoImportacao Importar(Banco espelho)
    {
        // Trabalha sobre uma cópia temporária do banco antigo.
        var cópia = Path.Combine(Path.GetTempPath(),
            $"gea-antigo-{Guid.NewGuid():N}.db");
        // The original file is only copied; the Esquema call and every read act on the copy.
        File.Copy(Banco.CaminhoAntigo(), cópia, overwrite: true);
        try
        {
            var velho = new Banco(cópia, chave: null);
            Esquema.Garantir(velho);
            using var antigo = velho.Abrir();
            using var novo = espelho.Abrir();
            // Every write goes through tx. If any step throws, Commit is never reached and the
            // transaction is disposed, so neither the rows nor the control key land and
            // PodeImportar still allows a retry.
            using var tx = novo.BeginTransaction();

            // Each dictionary maps an old integer id to the new Guid given to that row, and later
            // steps read it to rewrite foreign keys.
            var contatos = new Dictionary<long, Guid>();
            var membros = new Dictionary<long, Guid>();
            var projetos = new Dictionary<long, Guid>();
            var tarefas = new Dictionary<long, Guid>();
            var colunas = new Dictionary<long, Guid>();

            // C# evaluates arguments left to right, so Contatos fills the contacts map before
            // Projetos reads it; the last three counts are set below.
            var resumo = new ResumoImportacao(
                Contatos(antigo, novo, tx, contatos),
                Membros(antigo, novo, tx, membros),
                Projetos(antigo, novo, tx, projetos, contatos),
                0, 0, 0);

            // Columns are not counted in the summary, but their map must exist before Tarefas
            // runs.
            Colunas(antigo, novo, tx, colunas);
            resumo.Tarefas = Tarefas(antigo, novo, tx, tarefas, projetos, membros, colunas);
            resumo.ItensDeChecklist = Checklist(antigo, novo, tx, tarefas);
            resumo.DiasSemTrabalho = Dias(antigo, novo, tx);

            // Preferences come before the control key is written, so a copy of that key from the
            // old config is overwritten by the new timestamp.
            Preferencias(antigo, novo, tx);
            GravarConfig(novo, tx, ChaveDeControle,
                DateTime.Now.ToString("s"));
            tx.Commit();
            return resumo;
        }
        finally
        {
            // A failed delete is swallowed so it cannot replace the import's result or its
            // exception.
            try { File.Delete(cópia); } catch { }
        }
    }

    // --- Por tabela --------------------------------------------------------------

    private static int Contatos(SqliteConnection velho, SqliteConnection novo,
        SqliteTransaction tx, Dictionary<long, Guid> mapa) =>
        Copiar(velho, novo, tx, "contato",
            "nome, tipo, papel, documento, email, telefone, cep, logradouro,\n" +
            "numero, complemento, bairro, cidade, uf, observacoes, criado_em", mapa);

    /// <summary>
    /// Member names are trimmed and compared without case, so an old "ana " matches an existing
    /// "Ana" in the new database.
    /// </summary>
    private static int Membros(SqliteConnection velho, SqliteConnection novo,
        SqliteTransaction tx, Dictionary<long, Guid> mapa)
    {
        var colunas = new[] { "nome", "cargo", "iniciais", "email", "telefone", "documento",
            "cep", "logradouro", "numero", "complemento", "bairro", "cidade", "uf", "observacoes",
            "ativo", "criado_em" };
        // Um membro que já existe no banco novo com o mesmo nome é atualizado em vez de duplicado.
        var existentes = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // Reading on the new connection passes tx, because the open transaction requires every
        // command on that connection to carry it.
        foreach (var linha in Ler(novo, "SELECT id, nome FROM membro;", tx))
            existentes[((string)linha[1]).Trim()] = Guid.Parse((string)linha[0]);

        var linhas = Ler(velho, "SELECT id, " + string.Join(", ", colunas)
                                + " FROM membro ORDER BY id;");
        foreach (var linha in linhas)
        {
            // Builds the parameters $c0…$cN in column order; the row index is shifted by one
            // because index 0 is the old id.
            var pares = colunas.Select((_, i) => ($"$c{i}", linha[i + 1])).ToArray();
            var nome = ((string)(linha[1] ?? "")).Trim();

            // On a match, all listed columns of the existing row, its name included, are
            // overwritten with the old values, and the old id maps to the existing Guid.
            if (existentes.TryGetValue(nome, out var já))
            {
                mapa[(long)linha[0]] = já;
                var definir = string.Join(", ", colunas.Select((c, i) => $"{c} = $c{i}"));
                Executar(novo, tx, $"UPDATE membro SET {definir} WHERE id = $id;",
                    pares.Append(("$id", já)).ToArray());
            }
            else
            {
                var id = Guid.NewGuid();
                mapa[(long)linha[0]] = id;
                // The new name is recorded too, so a later old member with the same trimmed name
                // updates this row, and both old ids map to one Guid.
                existentes[nome] = id;
                var valores = string.Join(", ", colunas.Select((_, i) => $"$c{i}"));
                Executar(novo, tx,
                    $"INSERT INTO membro (id, {string.Join(", ", colunas)}) " +
                    $"VALUES ($id, {valores});",
                    new[] { ("$id", (object)id) }.Concat(pares).ToArray());
            }
        }
        // Returns how many old rows were read, whether they were inserted or merged.
        return linhas.Count;
    }

    private static int Projetos(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx,
        Dictionary<long, Guid> mapa, Dictionary<long, Guid> contatos)
    {
        var linhas = Ler(velho, """
            SELECT id, nome, codigo, cliente, contato_id, situacao, inicio, entrega, criado_em
              FROM projeto ORDER BY id;
            """);
        foreach (var linha in linhas)
        {
            var id = Guid.NewGuid();
            mapa[(long)linha[0]] = id;
            Executar(novo, tx, """
                INSERT INTO projeto (id, nome, codigo, cliente, contato_id, situacao,
                                     inicio, entrega, criado_em)
                VALUES ($id, $nome, $codigo, $cliente, $contato, $situacao,
                        $inicio, $entrega, $criado);
                """,
                ("$id", id),
                ("$nome", linha[1] ?? ""),
                ("$codigo", linha[2] ?? ""),
                ("$cliente", linha[3] ?? ""),
                ("$contato", Traduzir(linha[4], contatos)),
                ("$situacao", linha[5] ?? 0L),
                ("$inicio", linha[6]),
                ("$entrega", linha[7]),
                ("$criado", linha[8] ?? ""));
        }
        return linhas.Count;
    }

    private static void Colunas(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx,
        Dictionary<long, Guid> mapa)
    {
        // Column names are matched without case but, unlike members, without trimming.
        var existentes = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var linha in Ler(novo, "SELECT id, nome FROM coluna;", tx))
            existentes[(string)linha[1]] = Guid.Parse((string)linha[0]);

        // The list pattern takes the single value of the single row; COALESCE gives -1 for an
        // empty table, so the first new column gets ordem 0, and with an existing maximum of 3 the
        // new ones get 4, 5 and so on.
        var ordem = Ler(novo, "SELECT COALESCE(MAX(ordem), -1) FROM coluna;", tx)
            is [[var maior]] ? Convert.ToInt64(maior) : -1L;

        // The old ordem values only set the order of reading; new columns are appended after the
        // existing ones in that order.
        foreach (var linha in Ler(velho, "SELECT id, nome, ordem, conclui FROM coluna ORDER BY ordem;"))
        {
            // Quem já tinha uma coluna com esse nome fica com ela
            // e as tarefas daqui passam a apontar para ela, não para uma cópia.
            var nome = (string)(linha[1] ?? "");
            // A matched column keeps its own ordem and conclui in the new database.
            if (existentes.TryGetValue(nome, out var já))
            {
                mapa[(long)linha[0]] = já;
                continue;
            }
            var id = Guid.NewGuid();
            mapa[(long)linha[0]] = id;
            existentes[nome] = id;
            ordem++;
            Executar(novo, tx, """
                INSERT INTO coluna (id, nome, ordem, conclui)
                VALUES ($id, $nome, $ordem, $conclui);
                """,
                ("$id", id), ("$nome", nome), ("$ordem", ordem), ("$conclui", linha[3] ?? 0L));
        }
    }

    private static int Tarefas(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx,
        Dictionary<long, Guid> mapa, Dictionary<long, Guid> projetos, Dictionary<long, Guid> membros,
        Dictionary<long, Guid> colunas)
    {
        var linhas = Ler(velho, """
            SELECT id, titulo, descricao, projeto_id, membro_id, coluna_id, prioridade,
                   prazo, inicio, duracao_dias, depende_de, folga_dias, ordem,
                   criada_em, concluida_em
              FROM tarefa ORDER BY id;
            """);
        // All Guids are assigned first, so a task with id 5 that depends on task 9 can be
        // translated before task 9 is inserted.
        foreach (var linha in linhas) mapa[(long)linha[0]] = Guid.NewGuid();

        // Segunda passagem: a dependência liga duas tarefas que podem não ter sido
        // lidas na mesma ordem.
        foreach (var linha in linhas)
            Executar(novo, tx, """
                INSERT INTO tarefa (id, titulo, descricao, projeto_id, membro_id, coluna_id,
                                    prioridade, prazo, inicio, duracao_dias, depende_de,
                                    folga_dias, ordem, criada_em, concluida_em)
                VALUES ($id, $titulo, $descricao, $projeto, $membro, $coluna,
                        $prioridade, $prazo, $inicio, $duracao, $depende,
                        $folga, $ordem, $criada, $concluida);
                """,
                ("$id", mapa[(long)linha[0]]),
                ("$titulo", linha[1] ?? ""),
                ("$descricao", linha[2] ?? ""),
                ("$projeto", Traduzir(linha[3], projetos)),
                ("$membro", Traduzir(linha[4], membros)),
                ("$coluna", Traduzir(linha[5], colunas) ?? (object)""),
                ("$prioridade", linha[6] ?? 1L),
                ("$prazo", linha[7]),
                ("$inicio", linha[8]),
                ("$duracao", linha[9] ?? 1L),
                ("$depende", Traduzir(linha[10], mapa)),
                ("$folga", linha[11] ?? 0L),
                ("$ordem", linha[12] ?? 0L),
                ("$criada", linha[13] ?? ""),
                ("$concluida", linha[14]));
        return linhas.Count;
    }

    private static int Checklist(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx,
        Dictionary<long, Guid> tarefas)
    {
        var linhas = Ler(velho, "SELECT tarefa_id, texto, feito, ordem FROM checklist_item " +
                                "ORDER BY tarefa_id, ordem;");
        var contados = 0;
        foreach (var linha in linhas)
        {
            // Items whose task was not imported are skipped and not counted, so the result can be
            // lower than the rows read.
            if (Traduzir(linha[0], tarefas) is not { } tarefa) continue;
            Executar(novo, tx, """
                INSERT INTO checklist_item (id, tarefa_id, texto, feito, ordem)
                VALUES ($id, $tarefa, $texto, $feito, $ordem);
                """,
                ("$id", Guid.NewGuid()), ("$tarefa", tarefa),
                ("$texto", linha[1] ?? ""), ("$feito", linha[2] ?? 0L), ("$ordem", linha[3] ?? 0L));
            contados++;
        }
        return contados;
    }

    private static int Dias(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx)
    {
        var linhas = Ler(velho, "SELECT data, motivo FROM dia_sem_trabalho ORDER BY data;");
        foreach (var linha in linhas)
            Executar(novo, tx, """
                INSERT OR IGNORE INTO dia_sem_trabalho (id, data, motivo)
                VALUES ($id, $data, $motivo);
                """,
                ("$id", Guid.NewGuid()), ("$data", linha[0] ?? ""), ("$motivo", linha[1] ?? ""));
        return linhas.Count;
    }

    /// <summary>
    /// Copia as preferências, exceto as do escritório e as de cada utilizador,
    /// que ficam como estão no banco novo.
    /// </summary>
    private static void Preferencias(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx)
    {
        foreach (var linha in Ler(velho, "SELECT chave, valor FROM config;"))
        {
            var chave = (string)(linha[0] ?? "");
            // The remaining keys replace existing values through the upsert in GravarConfig.
            if (chave.StartsWith("escritorio.") || chave.StartsWith("usuario.")) continue;
            GravarConfig(novo, tx, chave, (string)(linha[1] ?? ""));
        }
    }

    // --- Peças -------------------------------------------------------------------

    /// <summary>
    /// Copia uma tabela sem trazer o número antigo: cada registo recebe um Guid novo.
    /// O mapa devolve a tradução para quem aponta para ele.
    /// </summary>
    private static int Copiar(SqliteConnection velho, SqliteConnection novo, SqliteTransaction tx,
        string tabela, string colunas, Dictionary<long, Guid> mapa)
    {
        // The column list may contain line breaks; TrimEntries strips them along with spaces
        // around each name.
        var nomes = colunas.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim()).ToArray();
        // Table and column names are spliced into the SQL text; only the row values are sent as
        // parameters.
        var linhas = Ler(velho, $"SELECT id, {string.Join(", ", nomes)} FROM {tabela} ORDER BY id;");
        foreach (var linha in linhas)
        {
            var id = Guid.NewGuid();
            mapa[(long)linha[0]] = id;
            var valores = string.Join(", ", nomes.Select((_, i) => $"$c{i}"));
            var parametros = new List<(string, object?)> { ("$id", id) };
            // Old rows are read with id first, so value i sits at index i + 1.
            for (var i = 0; i < nomes.Length; i++) parametros.Add(($"$c{i}", linha[i + 1]));
            Executar(novo, tx,
                $"INSERT INTO {tabela} (id, {string.Join(", ", nomes)}) " +
                $"VALUES ($id, {valores});",
                parametros.ToArray());
        }
        return linhas.Count;
    }

    /// <summary>Um número antigo aponta para um Guid novo; sem correspondente fica em nulo.</summary>
    private static Guid? Traduzir(object? numeroAntigo, Dictionary<long, Guid> mapa) =>
        numeroAntigo is long n && mapa.TryGetValue(n, out var guid) ? guid : null;

    /// <summary>
    /// Loads every row into memory and closes the reader before returning, so callers can run
    /// inserts while looping over the result.
    /// </summary>
    private static List<object?[]> Ler(SqliteConnection con, string sql,
        SqliteTransaction? tx = null)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        var linhas = new List<object?[]>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var campos = new object?[r.FieldCount];
            // SQL NULL becomes a C# null, which lets callers supply defaults with ??.
            for (var i = 0; i < r.FieldCount; i++) campos[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            linhas.Add(campos);
        }
        return linhas;
    }

    private static void Executar(SqliteConnection con, SqliteTransaction tx, string sql,
        params (string Nome, object? Valor)[] argumentos)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value so it is stored as SQL NULL.
        foreach (var (nome, valor) in argumentos) cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static long Contar(SqliteConnection con, string tabela)
    {
        using var cmd = con.CreateCommand();
        // The table name is concatenated into the SQL, and no transaction is set, so this runs
        // only before Importar opens one.
        cmd.CommandText = "SELECT COUNT(*) FROM " + tabela + ";";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static string? LerConfig(SqliteConnection con, string chave)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT valor FROM config WHERE chave = $c;";
        cmd.Parameters.AddWithValue("$c", chave);
        // Returns null when the key has no row or its value is not text.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Upsert on chave: the new Guid is used only when the key is inserted, and an existing row
    /// keeps its id and gets only the new value.
    /// </summary>
    private static void GravarConfig(SqliteConnection con, SqliteTransaction tx, string chave, string valor) =>
        Executar(con, tx, """
            INSERT INTO config (id, chave, valor) VALUES ($id, $c, $v)
            ON CONFLICT(chave) DO UPDATE SET valor = excluded.valor;
            """, ("$id", Guid.NewGuid()), ("$c", chave), ("$v", valor));
}
