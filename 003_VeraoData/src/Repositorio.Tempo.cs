/*
 * Records time spent on tasks in registro_tempo, where a row with fim NULL is a running timer.
 * IniciarTempo closes the user's open timers and opens a new one in one transaction. PararTempo
 * closes a single timer after checking it, and LancarTempo and AtualizarTempo write finished or
 * edited entries directly. The listing queries share SelecaoTempo, which joins each entry to its
 * task and project, and LerRegistro turns each row into a RegistroNaLista. ListarTrabalhando
 * reports who has a timer running and reads member names only when membro has a usuario_id column.
 */
namespace Verao.Data;

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    /// <summary>
    /// An entry plus task and project data from the joins. Title, name and code are '' and
    /// ProjetoId is null when the task or project row is missing.
    /// </summary>
    public sealed record RegistroNaLista(
        RegistroTempo Registro,
        string TarefaTitulo,
        Guid? ProjetoId,
        string ProjetoNome,
        string ProjetoCodigo);

    /// <summary>
    /// One line of who is timing what: name, avatar initials and task title.
    /// </summary>
    public sealed record QuemTrabalha(string Nome, string Iniciais, string Tarefa);

    /// <summary>
    /// LerRegistro reads these eleven columns by position. Callers append their WHERE clause after
    /// a newline.
    /// </summary>
    private const string SelecaoTempo = """
        SELECT  r.id, r.tarefa_id, r.usuario_id, r.inicio, r.fim, r.descricao, r.criado_em,
                COALESCE(t.titulo, ''), t.projeto_id,
                COALESCE(p.nome, ''), COALESCE(p.codigo, '')
        FROM registro_tempo r
        LEFT JOIN tarefa  t ON t.id = r.tarefa_id
        LEFT JOIN projeto p ON p.id = t.projeto_id
        """;

    // Lê uma linha já nas colunas de SelecaoTempo.
    private static RegistroNaLista LerRegistro(SqliteDataReader r)
    {
        // A NULL or empty usuario_id becomes Guid.Empty. An unreadable start or creation time
        // falls back to the current time through LerDataHora.
        var registro = new RegistroTempo
        {
            Id = Guid.Parse(r.GetString(0)),
            TarefaId = Guid.Parse(r.GetString(1)),
            UsuarioId = r.IsDBNull(2) || r.GetString(2).Length == 0 ? Guid.Empty : Guid.Parse(r.GetString(2)),
            Inicio = LerDataHora(r, 3),
            Fim = LerDataHoraOuNulo(r, 4),
            Descricao = r.GetString(5),
            CriadoEm = LerDataHora(r, 6),
        };
        return new RegistroNaLista(
            registro,
            TarefaTitulo: r.GetString(7),
            ProjetoId: r.IsDBNull(8) ? null : Guid.Parse(r.GetString(8)),
            ProjetoNome: r.GetString(9),
            ProjetoCodigo: r.GetString(10));
    }

    // A consulta pega um dia a mais de cada lado, porque a hora é guardada com fuso;
    // o corte exato é feito depois, pela data local do início.
    public List<RegistroNaLista> ListarTempo(DateOnly de, DateOnly ate, Guid? projetoId = null,
                                             Guid? tarefaId = null, Guid? usuarioId = null)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // inicio is compared as a string. Because it is stored in round-trip format, a yyyy-MM-dd
        // bound compares against its date prefix.
        cmd.CommandText = SelecaoTempo + "\n" + """
            WHERE r.inicio >= $de AND r.inicio < $ate
              AND ($projeto IS NULL OR t.projeto_id = $projeto)
              AND ($tarefa  IS NULL OR r.tarefa_id  = $tarefa)
              AND ($usuario IS NULL OR r.usuario_id = $usuario);
            """;
        // Example: with de = D and ate = E, SQL asks for D−1 ≤ inicio < E+2, which covers every
        // entry whose local date could fall within D…E. The Where below keeps only the entries
        // whose local start date lies between D and E inclusive.
        cmd.Parameters.AddWithValue("$de", de.AddDays(-1).ToString(Iso));
        cmd.Parameters.AddWithValue("$ate", ate.AddDays(2).ToString(Iso));
        // A null filter is sent as NULL, and its "IS NULL OR" clause then lets every row through.
        cmd.Parameters.AddWithValue("$projeto", projetoId is { } pj ? pj.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$tarefa", tarefaId is { } tf ? tf.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$usuario", usuarioId is { } us ? us.ToString() : DBNull.Value);

        var lista = new List<RegistroNaLista>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(LerRegistro(r));
        }
        // Newest start first, with Id breaking ties so that equal starts keep a stable order.
        return lista
            .Where(x => DateOnly.FromDateTime(x.Registro.Inicio) >= de
                     && DateOnly.FromDateTime(x.Registro.Inicio) <= ate)
            .OrderByDescending(x => x.Registro.Inicio)
            .ThenBy(x => x.Registro.Id)
            .ToList();
    }

    // O cronômetro aberto mais recente do usuário, se houver.
    public RegistroNaLista? ObterTempoAberto(Guid usuarioId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // A user can have more than one open row, for example after AtualizarTempo sets fim to
        // NULL. The ordering below picks the newest start.
        cmd.CommandText = SelecaoTempo + "\nWHERE r.fim IS NULL AND r.usuario_id = $usuario;";
        cmd.Parameters.AddWithValue("$usuario", usuarioId.ToString());

        var lista = new List<RegistroNaLista>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(LerRegistro(r));
        }
        // Null when the user has no open timer.
        return lista.OrderByDescending(x => x.Registro.Inicio).FirstOrDefault();
    }

    // Quem está com cronômetro aberto agora. O nome só vem se membro tiver a coluna
    // usuario_id; sem ela, aparece um nome genérico.
    public List<QuemTrabalha> ListarTrabalhando()
    {
        using var con = _banco.Abrir();

        var temUsuario = false;
        using (var info = con.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(membro);";
            using var colunas = info.ExecuteReader();
            while (colunas.Read())
            {
                if (string.Equals(colunas.GetString(1), "usuario_id", StringComparison.OrdinalIgnoreCase))
                {
                    temUsuario = true;
                }
            }
        }

        using var cmd = con.CreateCommand();
        // DISTINCT only merges identical rows, so a user with open timers on two differently
        // titled tasks appears twice.
        cmd.CommandText = temUsuario
            ? """
              SELECT DISTINCT r.usuario_id,
                     COALESCE(m.nome, ''), COALESCE(m.iniciais, ''), COALESCE(t.titulo, '')
              FROM registro_tempo r
              LEFT JOIN membro m ON m.usuario_id = r.usuario_id
              LEFT JOIN tarefa t ON t.id = r.tarefa_id
              WHERE r.fim IS NULL;
              """
            : """
              SELECT DISTINCT r.usuario_id, '', '', COALESCE(t.titulo, '')
              FROM registro_tempo r
              LEFT JOIN tarefa t ON t.id = r.tarefa_id
              WHERE r.fim IS NULL;
              """;

        var lista = new List<QuemTrabalha>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var nome = r.GetString(1);
            if (nome.Length == 0)
            {
                // With no matching member, or no usuario_id column, the name is empty and is
                // replaced by a generic label.
                nome = "Alguém do escritório";
            }
            var iniciais = r.GetString(2);
            if (iniciais.Length == 0)
            {
                // Empty initials are derived from the name, so the generic label gives "AE".
                iniciais = Iniciar(nome);
            }
            lista.Add(new QuemTrabalha(nome, iniciais, r.GetString(3)));
        }
        return lista;
    }

    /// <summary>
    /// Same rule as Iniciais in the member code: "?" for no words, the first two letters of a
    /// single word, otherwise the first letters of the first and last words.
    /// </summary>
    private static string Iniciar(string nome)
    {
        var partes = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return partes.Length switch
        {
            0 => "?",
            1 => partes[0].Substring(0, Math.Min(2, partes[0].Length)).ToUpperInvariant(),
            _ => $"{partes[0][0]}{partes[^1][0]}".ToUpperInvariant(),
        };
    }

    // Abre um cronômetro novo; o que o usuário tiver aberto fecha no mesmo instante.
    public Guid IniciarTempo(Guid tarefaId, Guid usuarioId, string descricao = "")
    {
        // One timestamp both closes the old timers and starts the new one, so there is no gap or
        // overlap between them.
        var agora = DateTime.Now;
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var tx = con.BeginTransaction();

        using (var fechar = con.CreateCommand())
        {
            fechar.Transaction = tx;
            // Every open timer of this user is closed, not only the newest.
            fechar.CommandText = "UPDATE registro_tempo SET fim = $agora WHERE fim IS NULL AND usuario_id = $usuario;";
            fechar.Parameters.AddWithValue("$agora", agora.ToString("o"));
            fechar.Parameters.AddWithValue("$usuario", usuarioId.ToString());
            fechar.ExecuteNonQuery();
        }

        using (var inserir = con.CreateCommand())
        {
            inserir.Transaction = tx;
            inserir.CommandText = """
                INSERT INTO registro_tempo (id, tarefa_id, usuario_id, inicio, fim, descricao, criado_em)
                VALUES ($id, $tarefa, $usuario, $inicio, NULL, $descricao, $criado);
                """;
            inserir.Parameters.AddWithValue("$id", id.ToString());
            inserir.Parameters.AddWithValue("$tarefa", tarefaId.ToString());
            inserir.Parameters.AddWithValue("$usuario", usuarioId.ToString());
            inserir.Parameters.AddWithValue("$inicio", agora.ToString("o"));
            inserir.Parameters.AddWithValue("$descricao", descricao);
            inserir.Parameters.AddWithValue("$criado", agora.ToString("o"));
            inserir.ExecuteNonQuery();
        }

        // If either command throws, Commit is skipped and disposing tx discards both, so the old
        // timer stays open.
        tx.Commit();
        return id;
    }

    // Fecha um cronômetro aberto. Registro inexistente, já fechado, com início ilegível
    // ou com fim antes do início fica como está.
    public void PararTempo(Guid id, DateTime? fim = null)
    {
        var quando = fim ?? DateTime.Now;
        using var con = _banco.Abrir();

        using (var ler = con.CreateCommand())
        {
            ler.CommandText = "SELECT inicio, fim FROM registro_tempo WHERE id = $id;";
            ler.Parameters.AddWithValue("$id", id.ToString());
            using var r = ler.ExecuteReader();
            // Returns without writing when the row is missing, already has fim, has an inicio that
            // doesn't parse, or when quando is earlier than inicio. fim defaults to now.
            if (!r.Read() || !r.IsDBNull(1)
                || !DateTime.TryParse(r.GetString(0), out var inicio)
                || quando < inicio)
            {
                return;
            }
        }

        // The reader is disposed when its block ends, before this UPDATE runs. The fim IS NULL
        // condition keeps an entry closed in between from being overwritten.
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE registro_tempo SET fim = $fim WHERE id = $id AND fim IS NULL;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$fim", quando.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    // Lançamento manual, já com início e fim.
    public Guid LancarTempo(Guid tarefaId, Guid usuarioId, DateTime inicio, DateTime fim, string descricao = "")
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Written as given. Unlike IniciarTempo, this leaves the user's open timers alone.
        cmd.CommandText = """
            INSERT INTO registro_tempo (id, tarefa_id, usuario_id, inicio, fim, descricao, criado_em)
            VALUES ($id, $tarefa, $usuario, $inicio, $fim, $descricao, $criado);
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$tarefa", tarefaId.ToString());
        cmd.Parameters.AddWithValue("$usuario", usuarioId.ToString());
        cmd.Parameters.AddWithValue("$inicio", inicio.ToString("o"));
        cmd.Parameters.AddWithValue("$fim", fim.ToString("o"));
        cmd.Parameters.AddWithValue("$descricao", descricao);
        cmd.Parameters.AddWithValue("$criado", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    public void AtualizarTempo(Guid id, Guid tarefaId, DateTime inicio, DateTime? fim, string descricao)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // A null fim reopens the entry as a running timer. usuario_id and criado_em are not
        // changed.
        cmd.CommandText = """
            UPDATE registro_tempo
               SET tarefa_id = $tarefa, inicio = $inicio, fim = $fim, descricao = $descricao
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$tarefa", tarefaId.ToString());
        cmd.Parameters.AddWithValue("$inicio", inicio.ToString("o"));
        cmd.Parameters.AddWithValue("$fim", fim is { } f ? f.ToString("o") : DBNull.Value);
        cmd.Parameters.AddWithValue("$descricao", descricao);
        cmd.ExecuteNonQuery();
    }

    public void ExcluirTempo(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM registro_tempo WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }
}
