/*
 * Six DTMF-triggered actions; each later name is an alias sharing an earlier member's numeric
 * value.
 */
namespace RadioAutomation.Core.Models;

/// <summary>O que uma sequência DTMF dispara.</summary>
public enum DtmfAction
{
    BlocoComercial,
    StartSatellite,
    StopSatellite,
    SkipNext,
    PlayFolder,
    PlayCart,
    CommercialBlock = BlocoComercial,
    LocalBlock = BlocoComercial,
    SatelliteOn = StartSatellite,
    SatelliteOff = StopSatellite,
    NextTrack = SkipNext,
    FireCart = PlayCart,
}
