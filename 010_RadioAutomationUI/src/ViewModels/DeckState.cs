using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RadioAutomation.Audio.Interfaces;
using RadioAutomation.Scheduler;
using System.Runtime.CompilerServices;
using NScheduler = RadioAutomation.Scheduler;
using RadioAutomation.Audio.Models;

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
    Saindo
}
