namespace RadioAutomation.Scheduler;

// Ligação com a API de controle do estúdio.
//   Api   = URL base da API (ex.: "http://127.0.0.1:5190");
//   Key   = chave enviada nas requisições.
public sealed record StudioLink(string Api, string Key);
