/*
 * Writes a small HTML card with the current temperature and humidity to disk, and a timer rewrites
 * it on a schedule while the feature is enabled. StartAsync reads the settings, writes the file
 * once, and then starts the timer. Each write reads the temperature service and the output path
 * again and builds the page from them. Failures are kept in LastError instead of being thrown.
 */
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Audio;

/// <summary>
/// Gera um arquivo HTML local com a temperatura e a umidade atuais, para uso como fonte de navegador
/// em software de vídeo.
///
/// O arquivo é regravado periodicamente, no intervalo configurado, com os dados mais recentes.
/// </summary>
public sealed class WeatherHtmlWriter : IDisposable
{
    public const string EnabledKey = "weather_html.enabled";
    public const string FilePathKey = "weather_html.file_path";
    public const string IntervalKey = "weather_html.interval_minutes";

    private readonly ISettingsStore _settings;
    private readonly ITemperatureService _temperature;
    private Timer? _timer;
    private bool _disposed;

    /// <summary>Mensagem da última falha ao gravar o HTML; nulo se a última gravação deu certo.</summary>
    public string? LastError { get; private set; }

    public static string DefaultFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RadioAutomation", "weather.html");

    public WeatherHtmlWriter(ISettingsStore settings, ITemperatureService temperature)
    {
        _settings = settings;
        _temperature = temperature;
    }

    public async Task StartAsync()
    {
        var enabled = await _settings.GetAsync(EnabledKey);
        // Only the exact stored value "1" turns the feature on; a missing value leaves it off.
        if (enabled != "1")
        {
            return;
        }

        var intervalMinutes = 5;
        var intervalStr = await _settings.GetAsync(IntervalKey);
        // Example: "0" or text that is not a number keeps the default of 5, and "90" is capped to
        // 60.
        if (int.TryParse(intervalStr, out var parsed) && parsed >= 1)
        {
            intervalMinutes = Math.Min(parsed, 60);
        }

        // Execução imediata, depois no intervalo configurado.
        await WriteAsync();

        var period = TimeSpan.FromMinutes(intervalMinutes);
        // The first timer tick is one period after the immediate write. The task it starts is
        // discarded, which is acceptable because WriteAsync catches every exception.
        _timer = new Timer(
            _ => _ = WriteAsync(),
            state: null,
            dueTime: period,
            period: period);
    }

    public void Stop()
    {
        _timer?.Dispose();
    }

    /// <summary>Busca temperatura e escreve o HTML atualizado em disco.</summary>
    private async Task WriteAsync()
    {
        try
        {
            var temp     = await _temperature.GetCurrentTemperatureAsync();
            var humidity = await _temperature.GetCurrentHumidityAsync();
            var html = BuildHtml(temp, humidity);

            // The path is read again on every write, so a changed setting takes effect on the next
            // write without a restart.
            var filePath = (await _settings.GetAsync(FilePathKey))?.Trim();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                filePath = DefaultFilePath;
            }

            // Garante que o diretório existe antes de escrever.
            var dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so no folder is created and the file goes to
            // the current working directory.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            await File.WriteAllTextAsync(filePath, html, System.Text.Encoding.UTF8);
            LastError = null;
        }
        catch (Exception ex)
        {
            // The error is stored and not thrown, so a failed write leaves the timer running for
            // the next tick.
            LastError = ex.Message;
        }
    }

    private static string BuildHtml(int? tempC, int? humidityPct)
    {
        // Example: 27 and 60 give "27°C" and "60% UR". A missing temperature shows "--°C", and a
        // missing humidity drops the whole humidity div.
        var tempStr = tempC.HasValue ? $"{tempC}°C" : "--°C";
        var humidityStr = humidityPct.HasValue ? $"{humidityPct}% UR" : "";
        var humiditySection = string.IsNullOrEmpty(humidityStr)
            ? ""
            : $"<div class=\"humidity\">{humidityStr}</div>";

        var now = DateTime.Now.ToString("HH:mm");

        // The double-dollar raw string keeps the single CSS braces literal, while {{name}} inserts
        // values. The page's own 300-second refresh is separate from the write interval.
        return $$"""
<!DOCTYPE html>
<html lang="pt-BR">
<head>
  <meta charset="utf-8">
  <meta http-equiv="refresh" content="300">
  <title>Clima</title>
  <style>
    * { margin:0; padding:0; box-sizing:border-box; }
    body {
      background: transparent;
      font-family: 'Segoe UI', Arial, sans-serif;
      display: flex;
      align-items: center;
      justify-content: center;
      height: 100vh;
    }
    .card {
      background: rgba(0,0,0,0.65);
      backdrop-filter: blur(8px);
      border-radius: 16px;
      padding: 20px 32px;
      text-align: center;
      color: #fff;
      min-width: 160px;
    }
    .temp {
      font-size: 3.6rem;
      font-weight: 700;
      letter-spacing: -1px;
      line-height: 1;
    }
    .humidity {
      font-size: 1.1rem;
      margin-top: 6px;
      opacity: 0.8;
    }
    .updated {
      font-size: 0.72rem;
      margin-top: 10px;
      opacity: 0.5;
    }
  </style>
</head>
<body>
  <div class="card">
    <div class="temp">{{tempStr}}</div>
    {{humiditySection}}
    <div class="updated">atualizado às {{now}}</div>
  </div>
</body>
</html>
""".ReplaceLineEndings("\n");
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer?.Dispose();
    }
}
