using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Verao.Data.Servidor;

public sealed partial class Espelho
{
    /// <summary>
    /// Colunas de cada tabela que vai e volta do servidor, com o tipo de
    /// cada uma.
    /// </summary>
    private static readonly Dictionary<string, Coluna[]> Mapa = new()
    {
        ["membro"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("nome", Tipo.Texto),
            new Coluna("cargo", Tipo.Texto), new Coluna("iniciais", Tipo.Texto),
            new Coluna("email", Tipo.Texto), new Coluna("telefone", Tipo.Texto),
            new Coluna("documento", Tipo.Texto), new Coluna("cep", Tipo.Texto),
            new Coluna("logradouro", Tipo.Texto), new Coluna("numero", Tipo.Texto),
            new Coluna("complemento", Tipo.Texto), new Coluna("bairro", Tipo.Texto),
            new Coluna("cidade", Tipo.Texto), new Coluna("uf", Tipo.Texto),
            new Coluna("observacoes", Tipo.Texto), new Coluna("ativo", Tipo.Booleano),
            new Coluna("usuario_id", Tipo.Identificador),
            new Coluna("criado_em", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["contato"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("nome", Tipo.Texto),
            new Coluna("tipo", Tipo.Numero), new Coluna("papel", Tipo.Numero),
            new Coluna("documento", Tipo.Texto), new Coluna("email", Tipo.Texto),
            new Coluna("telefone", Tipo.Texto), new Coluna("cep", Tipo.Texto),
            new Coluna("logradouro", Tipo.Texto), new Coluna("numero", Tipo.Texto),
            new Coluna("complemento", Tipo.Texto), new Coluna("bairro", Tipo.Texto),
            new Coluna("cidade", Tipo.Texto), new Coluna("uf", Tipo.Texto),
            new Coluna("observacoes", Tipo.Texto),
            new Coluna("criado_em", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["projeto"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("nome", Tipo.Texto),
            new Coluna("codigo", Tipo.Texto), new Coluna("cliente", Tipo.Texto),
            new Coluna("contato_id", Tipo.Identificador), new Coluna("situacao", Tipo.Numero),
            new Coluna("inicio", Tipo.Texto), new Coluna("entrega", Tipo.Texto),
            new Coluna("criado_em", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["coluna"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("nome", Tipo.Texto),
            new Coluna("ordem", Tipo.Numero), new Coluna("conclui", Tipo.Booleano),
            new Coluna("atualizado_em", Tipo.Texto),
        },
        ["tarefa"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("titulo", Tipo.Texto),
            new Coluna("descricao", Tipo.Texto), new Coluna("projeto_id", Tipo.Identificador),
            new Coluna("membro_id", Tipo.Identificador), new Coluna("coluna_id", Tipo.Identificador),
            new Coluna("prioridade", Tipo.Numero), new Coluna("etapa", Tipo.Texto),
            new Coluna("prazo", Tipo.Texto), new Coluna("inicio", Tipo.Texto),
            new Coluna("duracao_dias", Tipo.Numero), new Coluna("depende_de", Tipo.Identificador),
            new Coluna("folga_dias", Tipo.Numero), new Coluna("ordem", Tipo.Numero),
            new Coluna("concluida_em", Tipo.Texto), new Coluna("criada_em", Tipo.Texto),
            new Coluna("atualizado_em", Tipo.Texto),
        },
        ["checklist_item"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("tarefa_id", Tipo.Identificador),
            new Coluna("texto", Tipo.Texto), new Coluna("feito", Tipo.Booleano),
            new Coluna("ordem", Tipo.Numero), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["registro_tempo"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("tarefa_id", Tipo.Identificador),
            new Coluna("usuario_id", Tipo.Identificador),
            new Coluna("inicio", Tipo.Texto), new Coluna("fim", Tipo.Texto),
            new Coluna("descricao", Tipo.Texto),
            new Coluna("criado_em", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["dia_sem_trabalho"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("data", Tipo.Texto),
            new Coluna("motivo", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["config"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("chave", Tipo.Texto),
            new Coluna("valor", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["modelo"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("nome", Tipo.Texto),
            new Coluna("descricao", Tipo.Texto),
            new Coluna("criado_em", Tipo.Texto), new Coluna("atualizado_em", Tipo.Texto),
        },
        ["modelo_tarefa"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("modelo_id", Tipo.Identificador),
            new Coluna("etapa", Tipo.Texto), new Coluna("titulo", Tipo.Texto),
            new Coluna("descricao", Tipo.Texto), new Coluna("prioridade", Tipo.Numero),
            new Coluna("duracao_dias", Tipo.Numero), new Coluna("folga_dias", Tipo.Numero),
            new Coluna("depende_de", Tipo.Identificador), new Coluna("ordem", Tipo.Numero),
            new Coluna("atualizado_em", Tipo.Texto),
        },
        ["modelo_item"] = new[]
        {
            new Coluna("id", Tipo.Identificador), new Coluna("modelo_tarefa_id", Tipo.Identificador),
            new Coluna("texto", Tipo.Texto), new Coluna("ordem", Tipo.Numero),
            new Coluna("atualizado_em", Tipo.Texto),
        },
    };

    /// <summary>Ordem das tabelas: quem é referenciado vem antes de quem referencia.</summary>
    private static readonly string[] Ordem =
    {
        "coluna", "membro", "contato", "projeto", "tarefa", "checklist_item", "registro_tempo",
        "dia_sem_trabalho", "config", "modelo", "modelo_tarefa", "modelo_item",
    };

    /// <summary>
    /// Links a column name to how it is converted on the way up and down.
    /// </summary>
    private sealed record Coluna(string Nome, Tipo Tipo);

    /// <summary>
    /// Booleano is stored as 0/1 locally. Identificador is uppercased on download, and sent as null
    /// when empty.
    /// </summary>
    private enum Tipo { Texto, Numero, Booleano, Identificador }

    /// <summary>
    /// Manda para o servidor cada linha que está em `pendente`, na ordem
    /// em que foi marcada, e some com cada uma só depois de confirmada.
    ///
    /// As gravações vão pela ordem das tabelas (gera trabalho antes de
    /// depender dele) e as remoções pela inversa (depende antes do que
    /// depende).
    /// </summary>
    public async Task<int> EnviarPendentesAsync(CancellationToken ct = default)
    {
        // Without a company, nothing is sent and the failures from the previous round are kept.
        if (co.EmpresaId is not { } empresa)
        {
            return 0;
        }

        // Failures are recorded per round, so the list reflects only this attempt.
        _falhas.Clear();

        // Read once; entries queued while this runs wait for the next round.
        List<ItemFila> fila = LerFila();
        if (fila.Count == 0)
        {
            return 0;
        }

        int enviados = 0;

        // Primeiro o que nasceu ou mudou, na ordem das tabelas...
        foreach (string tabela in Ordem)
        {
            // Entries are compared against the literal operation names "gravar" and "apagar". Any
            // other operation name is never sent and stays queued.
            foreach (ItemFila item in fila.Where(i => i.Tabela == tabela && i.Operacao == "gravar"))
            {
                if (await SubirGravacaoAsync(tabela, item.LinhaId, empresa, ct))
                {
                    // Leaves the queue only after the server has accepted it. A refused row stays
                    // queued and is retried next round.
                    TirarDaFila(item);
                    enviados += 1;
                }
            }
        }

        // ...depois o que foi apagado, na ordem inversa.
        foreach (string tabela in Ordem.Reverse())
        {
            // Reverse order: children are removed on the server before the parents they reference.
            foreach (ItemFila item in fila.Where(i => i.Tabela == tabela && i.Operacao == "apagar"))
            {
                if (await SubirRemocaoAsync(tabela, item.LinhaId, ct))
                {
                    TirarDaFila(item);
                    enviados += 1;
                }
            }
        }

        return enviados;
    }

    private List<ItemFila> LerFila()
    {
        using SqliteConnection cn = this.cn.Abrir();
        using SqliteCommand cmd = cn.CreateCommand();
        // Ordered by marcado_em, so within each table the rows go up in the order they were
        // marked.
        cmd.CommandText = "select tabela, linha_id, operacao from pendente order by marcado_em;";

        List<ItemFila> fila = new List<ItemFila>();
        using SqliteDataReader dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            fila.Add(new ItemFila(dr.GetString(0), dr.GetString(1), dr.GetString(2)));
        }
        return fila;
    }

    private void TirarDaFila(ItemFila item)
    {
        using SqliteConnection cn = this.cn.Abrir();
        using SqliteCommand cmd = cn.CreateCommand();
        // Removes the row's entry only while it still holds the operation that was sent, so a delete
        // queued meanwhile over a sent write (or a write over a sent delete) stays for the next round.
        cmd.CommandText = "delete from pendente where tabela = $t and linha_id = $i and operacao = $o;";
        cmd.Parameters.AddWithValue("$t", item.Tabela);
        cmd.Parameters.AddWithValue("$i", item.LinhaId);
        cmd.Parameters.AddWithValue("$o", item.Operacao);
        cmd.ExecuteNonQuery();
    }

    private async Task<bool> SubirGravacaoAsync(string tabela, string id, Guid empresa, CancellationToken ct)
    {
        JsonObject? linha = LerLinha(tabela, id);
        if (linha is null)
        {
            // Returning true takes the write out of the queue, since there is nothing left to send;
            // the delete that the row's removal queued stays.
            return true; // a linha sumiu por baixo da fila — nada a subir
        }

        // The row as read, to tell after the send whether it changed on its way up.
        string lida = linha.ToJsonString();

        // The company id is added to the body here; it is not one of the columns read from Mapa.
        linha["empresa_id"] = empresa.ToString();

        // O relógio do servidor é o que vale: o que a gente imaginou do
        // nosso não serve de nada na hora de decidir quem chegou por último.
        linha.Remove("atualizado_em");

        // Sent as a POST upsert on id, so resending a row already on the server replaces it
        // instead of failing.
        try
        {
            // on_conflict=id: a mesma linha só é reescrita.
            await co.EnviarAsync<JsonArray>(
                HttpMethod.Post,
                "/" + tabela + "?on_conflict=id",
                linha,
                ct,
                true);

            // A row edited or deleted while it went up keeps its entry, so the newer state goes up
            // next round.
            return LerLinha(tabela, id)?.ToJsonString() == lida;
        }
        catch (ErroServidor erro) when (erro.SemConexao)
        {
            // A connection failure ends the whole round: the exception reaches AtualizarAsync
            // before any download, so its mark stays where it was.
            throw; // faltou conexão: para aqui e tenta de novo daqui a pouco
        }
        catch (ErroServidor erro)
        {
            // O servidor recusou esta linha: anotamos o motivo e seguimos
            // com o resto; uma linha com erro não pode travar a fila inteira.
            _falhas.Add(tabela + ": " + erro.Message);
            // False keeps the entry queued, and the loop moves on to the next row.
            return false;
        }
    }

    private async Task<bool> SubirRemocaoAsync(string tabela, string id, CancellationToken ct)
    {
        try
        {
            // Deletes by id. The id goes into the URL exactly as queued, and no body is sent.
            await co.EnviarAsync<JsonArray>(
                HttpMethod.Delete,
                "/" + tabela + "?id=eq." + id,
                null,
                ct,
                false);

            return true;
        }
        catch (ErroServidor erro) when (erro.SemConexao)
        {
            // Same rule as for writes: no connection stops the round, and entries already removed
            // stay removed.
            throw;
        }
        catch (ErroServidor erro)
        {
            _falhas.Add(tabela + ": " + erro.Message);
            return false;
        }
    }

    /// <summary>
    /// Monta, de uma linha do SQLite, o corpo do jeito que o PostgREST
    /// espera: número e texto como estão, booleano como true/false,
    /// e em branco como está.
    /// </summary>
    private JsonObject? LerLinha(string tabela, string id)
    {
        // Uses the same column list as Inserir, so the fields that go up and come down match.
        Coluna[] colunas = Mapa[tabela];

        using SqliteConnection cn = this.cn.Abrir();

        // Os nomes vêm de uma lista escrita no código, nunca de fora,
        // então montá-los é seguro.
        using SqliteCommand cmd = cn.CreateCommand();
        cmd.CommandText = "select " + string.Join(", ", colunas.Select(c => c.Nome))
            + " from " + tabela + " where id = $id;";
        cmd.Parameters.AddWithValue("$id", id);

        using SqliteDataReader dr = cmd.ExecuteReader();
        // Null tells SubirGravacaoAsync the row no longer exists locally.
        if (!dr.Read())
        {
            return null;
        }

        JsonObject linha = new JsonObject();
        for (int i = 0; i < colunas.Length; i++)
        {
            Coluna coluna = colunas[i];

            if (dr.IsDBNull(i))
            {
                // Stored NULLs go up as JSON null, which clears the column on the server too.
                linha[coluna.Nome] = null;
                continue;
            }

            linha[coluna.Nome] = coluna.Tipo switch
            {
                Tipo.Booleano => dr.GetInt32(i) == 1,
                Tipo.Numero => dr.GetInt32(i),

                // Identificador vazio vai como nulo.
                Tipo.Identificador => string.IsNullOrEmpty(dr.GetString(i))
                    ? null
                    : dr.GetString(i),

                _ => dr.GetString(i),
            };
        }

        return linha;
    }

    /// <summary>
    /// Operacao holds "gravar" or "apagar", as read from the pendente table.
    /// </summary>
    private sealed record ItemFila(string Tabela, string LinhaId, string Operacao);
}
