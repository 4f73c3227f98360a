// STAND-IN: este projeto faz as vezes do servidor do escritório (contas, banco REST e canal em
// tempo real), que não pode ser tido aqui. Guarda tudo em memória e atende só as chamadas que
// o programa faz (Sessao, Espelho, TempoReal, Tranca, ConfiguracoesViewModel).
//
//   dotnet run --project stubs/Servidor -- --urls http://127.0.0.1:54321 --chave CHAVE [--validade 3600]
//
// --chave é a chave pública que o programa manda (servidor.json); --validade, em segundos,
// quanto vale um token de acesso. O código de recuperação de senha sai no log (no lugar do e-mail).

Verao.Servidor.ServidorDoEscritorio.Montar(args).Run();
