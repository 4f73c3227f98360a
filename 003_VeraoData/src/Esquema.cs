using System;
using Microsoft.Data.Sqlite;

namespace Verao.Data;

/// <summary>
/// Schema do banco e leitura/migração de versão.
///
/// VERSIONAMENTO: o banco carrega o número da sua versão em `PRAGMA user_version` (inteiro
/// gravado no próprio arquivo). Cada migração é uma função chamada por ordem, que roda
/// SÓ se a versão atual for menor que a dela. Nunca alteramos uma migração já lançada —
/// uma instalação existente vai sempre por esse caminho.
/// </summary>
public static class Esquema
{
    /// <summary>
    /// Raise this together with a new VersaoN call below; user_version stores this number after a
    /// successful upgrade.
    /// </summary>
    private const int VersaoAtual = 10;

    public static void Garantir(Banco banco)
    {
        using var con = banco.Abrir();
        // A new file reports 0, so every migration runs, from Versao1 to Versao10.
        int versao = LerVersao(con);
        if (versao >= VersaoAtual) return;

        // All pending migrations and the version write share one transaction; if any step throws,
        // nothing is committed and user_version stays unchanged.
        using var tx = con.BeginTransaction();
        if (versao < 1) Versao1(con, tx);
        if (versao < 2) Versao2(con, tx);
        if (versao < 3) Versao3(con, tx);
        if (versao < 4) Versao4(con, tx);
        if (versao < 5) Versao5(con, tx);
        if (versao < 6) Versao6(con, tx);
        if (versao < 7) Versao7(con, tx);
        if (versao < 8) Versao8(con, tx);
        if (versao < 9) Versao9(con, tx);
        // Versao10 is the latest step, so it is guarded by VersaoAtual; a new version needs its
        // own explicit call here.
        if (versao < VersaoAtual) Versao10(con, tx);
        GravarVersao(con, tx, VersaoAtual);
        tx.Commit();
    }

    // ---------------------------------------------------------------- migrações

    private static void Versao1(SqliteConnection con, SqliteTransaction tx)
    {
        Executar(con, tx, @"
CREATE TABLE projeto (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nome      TEXT    NOT NULL,
    codigo    TEXT    NOT NULL DEFAULT '',
    cliente   TEXT    NOT NULL DEFAULT '',
    ativo     INTEGER NOT NULL DEFAULT 1,
    criado_em TEXT    NOT NULL
);

CREATE TABLE membro (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    nome     TEXT    NOT NULL,
    iniciais TEXT    NOT NULL DEFAULT '',
    email    TEXT    NOT NULL DEFAULT '',
    ativo    INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE coluna (
    id      INTEGER PRIMARY KEY AUTOINCREMENT,
    nome    TEXT    NOT NULL,
    ordem   INTEGER NOT NULL,
    conclui INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE tarefa (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    titulo       TEXT    NOT NULL,
    descricao    TEXT    NOT NULL DEFAULT '',
    projeto_id   INTEGER REFERENCES projeto(id) ON DELETE SET NULL,
    membro_id    INTEGER REFERENCES membro(id)  ON DELETE SET NULL,
    coluna_id    INTEGER NOT NULL REFERENCES coluna(id),
    prioridade   INTEGER NOT NULL DEFAULT 1,
    prazo        TEXT,
    ordem        INTEGER NOT NULL DEFAULT 0,
    criada_em    TEXT    NOT NULL,
    concluida_em TEXT
);

CREATE INDEX ix_tarefa_coluna  ON tarefa(coluna_id, ordem);
CREATE INDEX ix_tarefa_projeto ON tarefa(projeto_id);

CREATE TABLE checklist_item (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    tarefa_id INTEGER NOT NULL REFERENCES tarefa(id) ON DELETE CASCADE,
    texto     TEXT    NOT NULL,
    feito     INTEGER NOT NULL DEFAULT 0,
    ordem     INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_checklist_tarefa ON checklist_item(tarefa_id, ordem);");

        // Colunas do Kanban (ordem: A fazer -> Em andamento -> Em atraso -> Concluído).
        Executar(con, tx, @"
INSERT INTO coluna (nome, ordem, conclui) VALUES
    ('A fazer',      0, 0),
    ('Em andamento', 1, 0),
    ('Em atraso',    2, 0),
    ('Concluído',    3, 1);");
    }

    // A coluna "Em atraso" sai: suas tarefas vão para "Em andamento" (ou, se ela não
    // existir, para a coluna não concluída de menor ordem), depois das que já estão lá.
    // Sem a coluna "Em atraso" ou sem coluna de destino, nada é alterado.
    private static void Versao2(SqliteConnection con, SqliteTransaction tx)
    {
        // Matching is by column name, so a user-renamed "Em atraso" column is left untouched.
        int? idAtraso = EscalarInt(con, tx,
            "SELECT id FROM coluna WHERE nome = 'Em atraso' LIMIT 1;");
        if (idAtraso == null) return;
        int? idDestino = EscalarInt(con, tx,
            "SELECT id FROM coluna WHERE nome = 'Em andamento' LIMIT 1;")
            ?? EscalarInt(con, tx,
                $"SELECT id FROM coluna WHERE conclui = 0 AND id <> {idAtraso} ORDER BY ordem LIMIT 1;");
        if (idDestino == null) return;

        // Moved tasks are shifted past the destination's highest order: with destination orders
        // 0..4, a moved task at order 2 becomes 7. With an empty destination the shift is 0.
        Executar(con, tx, $@"
UPDATE tarefa
   SET coluna_id = {idDestino},
       ordem     = ordem + COALESCE((SELECT MAX(ordem) + 1 FROM tarefa WHERE coluna_id = {idDestino}), 0)
 WHERE coluna_id = {idAtraso};

DELETE FROM coluna WHERE id = {idAtraso};");

        // Renumera as ordens das colunas para um inteiro sequencial por posição.
        Executar(con, tx, @"
UPDATE coluna
   SET ordem = (SELECT COUNT(*) FROM coluna c2 WHERE c2.ordem < coluna.ordem);");
    }

    private static void Versao3(SqliteConnection con, SqliteTransaction tx)
    {
        // Tabela única de configurações, chave-valor
        Executar(con, tx, @"
CREATE TABLE config (
    chave TEXT PRIMARY KEY,
    valor TEXT NOT NULL
);

INSERT INTO config (chave, valor) VALUES
    ('escritorio.nome',   'Escritório Exemplo'),
    ('usuario.nome',      'Fulano de Tal'),
    ('tarefas.subtitulo', 'Quadro Kanban das atividades do escritório.');");
    }

    private static void Versao4(SqliteConnection con, SqliteTransaction tx)
    {
        // Situação do projeto vira um estado de 4 níveis (em andamento, pausado, adiado, concluído)
        // com datas de início e entrega. O booleano `ativo` antigo vira o nível correspondente
        // antes de a coluna sair — sem isso, projetos desativados voltavam a aparecer.
        Executar(con, tx, @"
ALTER TABLE projeto ADD COLUMN situacao INTEGER NOT NULL DEFAULT 0;
ALTER TABLE projeto ADD COLUMN inicio  TEXT;
ALTER TABLE projeto ADD COLUMN entrega TEXT;

UPDATE projeto SET situacao = CASE WHEN ativo = 1 THEN 0 ELSE 3 END;

ALTER TABLE projeto DROP COLUMN ativo;");
    }

    private static void Versao5(SqliteConnection con, SqliteTransaction tx)
    {
        // Contatos do app: clientes, fornecedores ou os dois (tipo).
        Executar(con, tx, @"
CREATE TABLE contato (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    nome        TEXT    NOT NULL,
    tipo        INTEGER NOT NULL DEFAULT 0,
    papel       INTEGER NOT NULL DEFAULT 0,
    documento   TEXT    NOT NULL DEFAULT '',
    email       TEXT    NOT NULL DEFAULT '',
    telefone    TEXT    NOT NULL DEFAULT '',
    cep         TEXT    NOT NULL DEFAULT '',
    logradouro  TEXT    NOT NULL DEFAULT '',
    numero      TEXT    NOT NULL DEFAULT '',
    complemento TEXT    NOT NULL DEFAULT '',
    bairro      TEXT    NOT NULL DEFAULT '',
    cidade      TEXT    NOT NULL DEFAULT '',
    uf          TEXT    NOT NULL DEFAULT '',
    observacoes TEXT    NOT NULL DEFAULT '',
    criado_em   TEXT    NOT NULL
);

CREATE INDEX ix_contato_nome ON contato(nome);
CREATE INDEX ix_contato_doc  ON contato(documento);");
    }

    private static void Versao6(SqliteConnection con, SqliteTransaction tx)
    {
        // Projeto passa a apontar para um contato (cliente). A coluna `cliente` (texto) fica
        // como legado. Migração: casa o nome do cliente com um contato de mesmo nome.
        Executar(con, tx, @"
ALTER TABLE projeto ADD COLUMN contato_id INTEGER
    REFERENCES contato(id) ON DELETE SET NULL;

UPDATE projeto
   SET contato_id = (SELECT c.id FROM contato c
                      WHERE c.nome = projeto.cliente LIMIT 1)
 WHERE cliente <> '';");
    }

    private static void Versao7(SqliteConnection con, SqliteTransaction tx)
    {
        // Membro ganha cadastro quase igual ao do contato (só não tem tipo).
        // criado_em default '' nas linhas antigas — a lista ordena por ele.
        Executar(con, tx, @"
ALTER TABLE membro ADD COLUMN cargo       TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN telefone    TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN documento   TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN cep         TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN logradouro  TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN numero      TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN complemento TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN bairro      TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN cidade      TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN uf          TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN observacoes TEXT NOT NULL DEFAULT '';
ALTER TABLE membro ADD COLUMN criado_em   TEXT NOT NULL DEFAULT '';");

        // Membros já cadastrados ganham a data de hoje.
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Only rows given the '' default by the ALTER above are stamped, so the step is harmless
        // on members that already have a date.
        cmd.CommandText = "UPDATE membro SET criado_em = $agora WHERE criado_em = '';";
        // Stored as round-trip "o" text in local time, like other dates stored as TEXT.
        cmd.Parameters.AddWithValue("$agora", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    private static void Versao8(SqliteConnection con, SqliteTransaction tx)
    {
        // Gantt referencial: tarefa ganha janela no tempo e dependência.
        //   inicio       — dia de início (texto, como os outros prazos);
        //   duracao_dias — nº de dias que a janela ocupa (padrão 1);
        //   depende_de   — auto-referência: esta tarefa não começa antes de a outra terminar.
        // set null: apagar a tarefa da dependência solta a outra (não cascateia a cadeia).
        Executar(con, tx, @"
ALTER TABLE tarefa ADD COLUMN inicio       TEXT;
ALTER TABLE tarefa ADD COLUMN duracao_dias INTEGER NOT NULL DEFAULT 1;
ALTER TABLE tarefa ADD COLUMN depende_de   INTEGER
    REFERENCES tarefa(id) ON DELETE SET NULL;

CREATE INDEX ix_tarefa_depende ON tarefa(depende_de);");
    }

    private static void Versao9(SqliteConnection con, SqliteTransaction tx)
    {
        // Dias sem trabalho do escritório (feriado, recesso).
        Executar(con, tx, @"
CREATE TABLE dia_sem_trabalho (
    data   TEXT PRIMARY KEY,
    motivo TEXT NOT NULL DEFAULT ''
);");
    }

    private static void Versao10(SqliteConnection con, SqliteTransaction tx)
    {
        // folga_dias: margem da tarefa, em dias.
        Executar(con, tx, @"
ALTER TABLE tarefa ADD COLUMN folga_dias INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Returns null when the query yields no row or a NULL value, which Versao2 uses to mean
    /// "column not found".
    /// </summary>
    private static int? EscalarInt(SqliteConnection con, SqliteTransaction tx, string sql)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        object v = cmd.ExecuteScalar();
        return v == null || v is System.DBNull ? null : Convert.ToInt32(v);
    }

    // ---------------------------------------------------------------- utilitários

    private static int LerVersao(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void GravarVersao(SqliteConnection con, SqliteTransaction tx, int versao)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"PRAGMA user_version = {versao};";
        cmd.ExecuteNonQuery();
    }

    private static void Executar(SqliteConnection con, SqliteTransaction tx, string sql)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
