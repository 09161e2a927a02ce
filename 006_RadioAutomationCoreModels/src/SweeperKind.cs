/*
 * Lists four sweeper kinds; Time, Weather and WeatherHumidity are aliases sharing the first three
 * values.
 */
namespace RadioAutomation.Core.Models;

public enum SweeperKind
{
    Hora,
    Temperatura,
    Umidade,
    Outros,
    Time = Hora,
    Weather = Temperatura,
    WeatherHumidity = Umidade,
}
