using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Verao.Data.Servidor;

/// <summary>
/// O espelho local das tabelas que o servidor guarda.
///
/// O desenho inteiro depende de o schema ser A CÓPIA do que o servidor tem.
/// Reescrever cada repositório contra a API exigiria tocar centenas de
/// métodos e reintroduziria, a cada um, a mesma família de bugs (leitura
/// sempre 0, pesquisa escapando, datas sem fração). Com o espelho, os
/// repositórios da classe <c>Banco</c> continuam falando SQL sobre o mesmo
/// schema e apenas seus métodos de abertura mudam — a troca custa duas classes
/// a menos e, principalmente, não custa a lógica de tempo, cronograma e
/// caminho crítico que já está testada.
///
/// As colunas aqui espelham <c>Servidor/sql/v1.sql</c>, que por sua vez espelha
/// o que o SQLite legado já tinha. Nada aqui é coluna nova.
/// </summary>
public static class EsquemaEspelho
{
    /// <summary>
    /// Tabelas que o cliente guarda. O estado que só existe aqui — sessão, fila
    /// de envio, marco do sincronismo — não entra: mesclar teria o efeito de
    /// deslogar o usuário quando o espelho baixasse do servidor.
    /// </summary>
    public static readonly string[] Tabelas =
    {
        "membro", "contato", "projeto", "coluna", "tarefa", "checklist_item",
        "registro_tempo", "dia_sem_trabalho", "config",
        "modelo", "modelo_tarefa", "modelo_item",
    };

    /// <summary>
    /// Creates the mirror tables, the upload queue, the flag table and the sync marker, then adds
    /// later columns and rebuilds the triggers. Every step tolerates an existing database, so this
    /// can run on every open.
    /// </summary>
    public static void Criar(SqliteConnection con)
    {
        // The script only uses "create ... if not exists" and "insert or ignore", so running it
        // again over a populated mirror changes no rows.
        using var c = con.CreateCommand();
        c.CommandText = Espelho;
        c.ExecuteNonQuery();

        // Coluna que nasceu depois. "alter table ... add column" falha quando a
        // coluna já existe, então basta tentar e seguir.
        foreach (var tabela in Tabelas)
        {
            using var add = con.CreateCommand();
            add.CommandText =
                $"alter table {tabela} add column atualizado_em text not null default '';";
            // Any SqliteException is swallowed here, not only the one for a duplicate column, so a
            // real failure on this statement also goes unnoticed.
            try { add.ExecuteNonQuery(); } catch (SqliteException) { }
        }

        // A etapa nasceu depois: divide o projeto em fases.
        using var addMeta = con.CreateCommand();
        // The base script already declares etapa on tarefa, so this only does anything on files
        // created before that column was added to the script.
        addMeta.CommandText = "alter table tarefa add column etapa text not null default '';";
        try { addMeta.ExecuteNonQuery(); } catch (SqliteException) { }

        // The triggers are created after the added columns. They also need the pendente and
        // sinalizador tables, which the script above has already created.
        CriarGatilhos(con);
    }

    /// <summary>
    /// Os gatilhos são o que faz o aplicativo poder trabalhar sozinho dentro de
    /// casa: qualquer escrita numa tabela daqui marca a linha para subir, sem
    /// que nenhum repositório precise saber que o sincronismo existe.
    ///
    /// Ficam de fora os gatilhos de <c>atualizado_em</c>: eles pertencem ao
    /// schema do servidor (o fuso é o do Postgres) e, rodando aqui, trariam o
    /// relógio da máquina de quem edita para dentro do dado.
    ///
    /// <para>
    /// Em lote — baixar o servidor, subir a fila — os gatilhos
    /// marcariam os dados recém-chegados como se fossem edições do usuário.
    /// Por isso o download liga o <c>sinalizador</c> antes de gravar
    /// (<see cref="Baixando" />).
    /// </para>
    /// </summary>
    static void CriarGatilhos(SqliteConnection con)
    {
        // Each table's triggers are dropped and recreated, so a change to the trigger text reaches
        // databases that already exist.
        foreach (var t in Tabelas)
        {
            using var c = con.CreateCommand();
            // The upsert on (tabela, linha_id) keeps at most one queued entry per row, and the
            // latest write wins. An insert then a delete leaves 'apagar'. A delete then a
            // re-insert with the same id leaves 'gravar'.
            c.CommandText = $@"
drop trigger if exists {t}_inserido;
drop trigger if exists {t}_alterado;
drop trigger if exists {t}_removido;

create trigger {t}_inserido after insert on {t}
when (select valor from sinalizador where chave = 'baixando') = 0
begin
    insert into pendente (tabela, linha_id, operacao)
    values ('{t}', new.id, 'gravar')
    on conflict(tabela, linha_id) do update set operacao = 'gravar';
end;

create trigger {t}_alterado after update on {t}
when (select valor from sinalizador where chave = 'baixando') = 0
begin
    insert into pendente (tabela, linha_id, operacao)
    values ('{t}', new.id, 'gravar')
    on conflict(tabela, linha_id) do update set operacao = 'gravar';
end;

create trigger {t}_removido after delete on {t}
when (select valor from sinalizador where chave = 'baixando') = 0
begin
    insert into pendente (tabela, linha_id, operacao)
    values ('{t}', old.id, 'apagar')
    on conflict(tabela, linha_id) do update set operacao = 'apagar';
end;";
            // The triggers record only the id (new.id or old.id), never the row itself. Whatever
            // uploads the queue must read the current row at that time, and a deleted row can only
            // be sent as its id.
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Liga ou desliga o registro dos gatilhos. Usado pelo sincronismo em volta
    /// do download: o que chega do servidor é espelho, não edição local.
    /// </summary>
    public static void Baixando(SqliteConnection con, bool ligado)
    {
        // This setting lives in a table, so it persists across connections and restarts. If it is
        // left at 1 after a failed download, every local edit goes unqueued until it is set back
        // to 0.
        using var c = con.CreateCommand();
        c.CommandText = "update sinalizador set valor = $v where chave = 'baixando';";
        // The triggers compare with = 0, so only the stored value 0 lets them record changes. Any
        // other value silences them.
        c.Parameters.AddWithValue("$v", ligado ? 1 : 0);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Every column has a default, so rows from the server that lack a field still insert without
    /// violating not null. Ids use collate nocase, so ids differing only in letter case clash on
    /// the primary key.
    /// </summary>
    const string Espelho = @"
create table if not exists membro (
    id text collate nocase primary key, nome text not null default '', cargo text not null default '',
    iniciais text not null default '', email text not null default '',
    telefone text not null default '', documento text not null default '',
    cep text not null default '', logradouro text not null default '',
    numero text not null default '', complemento text not null default '',
    bairro text not null default '', cidade text not null default '',
    uf text not null default '', observacoes text not null default '',
    ativo integer not null default 1, criado_em text not null default '',
    usuario_id text collate nocase
);

create table if not exists contato (
    id text collate nocase primary key, nome text not null default '', tipo integer not null default 0,
    papel integer not null default 0, documento text not null default '',
    email text not null default '', telefone text not null default '',
    cep text not null default '', logradouro text not null default '',
    numero text not null default '', complemento text not null default '',
    bairro text not null default '', cidade text not null default '',
    uf text not null default '', observacoes text not null default '',
    criado_em text not null default ''
);

create table if not exists projeto (
    id text collate nocase primary key, nome text not null default '', codigo text not null default '',
    cliente text not null default '', contato_id text collate nocase,
    situacao integer not null default 0, inicio text, entrega text,
    criado_em text not null default ''
);

create table if not exists coluna (
    id text collate nocase primary key, nome text not null default '',
    ordem integer not null default 0, conclui integer not null default 0
);

create table if not exists tarefa (
    id text collate nocase primary key, titulo text not null default '',
    descricao text not null default '', projeto_id text collate nocase, membro_id text collate nocase,
    coluna_id text collate nocase not null default '', prioridade integer not null default 1,
    etapa text not null default '',
    prazo text, inicio text, duracao_dias integer not null default 1,
    depende_de text, folga_dias integer not null default 0,
    ordem integer not null default 0, criada_em text not null default '',
    concluida_em text
);

create table if not exists checklist_item (
    id text collate nocase primary key, tarefa_id text collate nocase not null default '',
    texto text not null default '', feito integer not null default 0,
    ordem integer not null default 0
);

-- Horas trabalhadas. ""fim"" nulo é o cronômetro ainda correndo, e
-- sobrevive ao fechamento do aplicativo de propósito.
create table if not exists registro_tempo (
    id text collate nocase primary key,
    tarefa_id text collate nocase not null default '',
    usuario_id text collate nocase not null default '',
    inicio text not null default '', fim text,
    descricao text not null default '', criado_em text not null default ''
);

create table if not exists dia_sem_trabalho (
    id text collate nocase primary key, data text not null unique,
    motivo text not null default ''
);

create table if not exists config (
    id text collate nocase primary key, chave text not null unique, valor text not null default ''
);

create table if not exists modelo (
    id text collate nocase primary key, nome text not null default '',
    descricao text not null default '', criado_em text not null default ''
);

create table if not exists modelo_tarefa (
    id text collate nocase primary key,
    modelo_id text collate nocase not null default '',
    etapa text not null default '', titulo text not null default '',
    descricao text not null default '', prioridade integer not null default 1,
    duracao_dias integer not null default 1, folga_dias integer not null default 0,
    depende_de text collate nocase, ordem integer not null default 0
);

create table if not exists modelo_item (
    id text collate nocase primary key,
    modelo_tarefa_id text collate nocase not null default '',
    texto text not null default '', ordem integer not null default 0
);

create index if not exists ix_modelo_tarefa on modelo_tarefa(modelo_id, ordem);
create index if not exists ix_modelo_item on modelo_item(modelo_tarefa_id, ordem);
create index if not exists ix_tarefa_coluna on tarefa(coluna_id, ordem);
create index if not exists ix_checklist_tarefa on checklist_item(tarefa_id, ordem);
create index if not exists ix_dia_data on dia_sem_trabalho(data);
create index if not exists ix_tempo_tarefa on registro_tempo(tarefa_id, inicio);
create index if not exists ix_tempo_usuario on registro_tempo(usuario_id, inicio);

-- O servidor tem um índice único de ""um cronômetro aberto por
-- pessoa"" e aqui, de propósito, não existe o equivalente. Três
-- razões, para ninguém acrescentá-lo achando que corrige algo:
--
-- Ele não pegaria o caso que preocupa — duas máquinas na mesma
-- conta —, porque a segunda só erra enquanto ainda não recebeu a
-- linha da primeira, e o que não chegou não colide com nada.
--
-- Ele seria mais rígido que o servidor. Lá, quem perde a conta
-- fica com ""usuario_id"" nulo, e nulos não se comparam entre si:
-- vários abertos convivem. Aqui a coluna é texto e o nulo vira
-- vazio, que é igual a vazio — linhas legítimas seriam recusadas
-- na descida e o sincronismo pararia.
--
-- E ele roda na abertura, sem proteção: um espelho que já tivesse
-- duas linhas abertas impediria o aplicativo de abrir.

-- Fila do que ainda não subiu. ""operacao"" é 'gravar' ou 'apagar'.
create table if not exists pendente (
    tabela    text not null,
    linha_id  text not null,
    operacao  text not null,
    marcado_em text not null default (datetime('now')),
    primary key (tabela, linha_id)
);

-- Quando o próprio download está escrevendo, os gatilhos ficam
-- calados: o que veio do servidor não precisa voltar para ele.
create table if not exists sinalizador (
    chave text primary key,
    valor integer not null
);

insert or ignore into sinalizador (chave, valor) values ('baixando', 0);

-- Até onde este espelho já leu o servidor. Fica fora de ""config""
-- de propósito: config sobe para o servidor, e este marco é de
-- cada máquina.
create table if not exists marca (
    chave text primary key,
    valor text not null
);";
}
