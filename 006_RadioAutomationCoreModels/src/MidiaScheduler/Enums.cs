namespace RadioAutomation.Core.Models.MidiaScheduler;

public enum MsProgramKind { Programa, Programete }

/// <summary>
/// Values are implicit, numbered from zero in declaration order, so default(MsRecurrence) is
/// UmaVez; inserting or reordering members changes every later number.
/// </summary>
public enum MsRecurrence { UmaVez, TodoDia, DiasDaSemana, TodoMes }

public enum MsSlotRole { Bloco, Abertura, SaidaBloco, VoltaBloco, Encerramento, Audio }

public enum MsProgrammeteSource { ArquivoFixo, MaisRecenteDaPasta, AleatorioSemRepetir }

/// <summary>Origens possíveis de um step gerado pelos segmentos (ordem = display da lista).</summary>
public enum MsStepKind { Musica, Comercial, Chamada, HoraCerta, Vinheta }

/// <summary>Pasta de biblioteca de onde a música será sorteada.</summary>
public enum MsSourceKind { Musicas, Comerciais, Chamadas, Vinhetas, Emergencia }

public enum MsUiMode { Simples, Profissional, Classico }

/// <summary>
/// Escuro is zero and is therefore the theme any unset MsTheme field holds.
/// </summary>
public enum MsTheme { Escuro, Claro, AltoContraste }
