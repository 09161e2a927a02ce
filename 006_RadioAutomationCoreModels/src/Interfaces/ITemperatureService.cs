/*
 * Fetches current temperature and humidity as nullable ints and resolves each value to a nullable
 * file path. It also looks up a city's name and coordinates; the fetches and the lookup accept an
 * optional cancellation token.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ITemperatureService
{
    Task<int?> GetCurrentTemperatureAsync(CancellationToken cancellationToken = default);
    Task<int?> GetCurrentHumidityAsync(CancellationToken cancellationToken = default);
    Task<string?> ResolveTemperatureFileAsync(int celsius);
    Task<string?> ResolveHumidityFileAsync(int percent);
    Task<(string Name, double Latitude, double Longitude)?> FindCityAsync(string name, CancellationToken cancellationToken = default);
}
