using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RadioAutomation.Scheduler;
using System.Runtime.CompilerServices;
using NScheduler = RadioAutomation.Scheduler;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Deck display states: Vazio, Pronto (cue sent), NoAr (playing), Pausa, Parado (stopped), Saindo (fading out)
/// </summary>
public enum DeckState
{
    /// <summary>
    /// The declaration order sets the underlying integer values, so reordering changes any stored
    /// or compared numeric state.
    /// </summary>
    Vazio,
    NoAr,
    Pausa,
    Parado,
    Pronto,
    Saindo,
    /// <summary>On the air and stopped at its start, waiting to run.</summary>
    Marchando,
    NoArSilence,
    Tocando = NoAr,
    Cue = Marchando
}
