/*
 * Holds one PreviewPlayer per auxiliary slot (AuxPlayerSlot.Count of them), plus a parallel array
 * of slot settings that share the same indexes. Configure copies new settings into both arrays,
 * and Toggle then uses the stored file path to start or stop the player at an index. Each player's
 * StateChanged is forwarded as this object's single StateChanged, so listeners learn that some
 * player changed but not which one.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Audio;

/// <summary>
/// Os quatro players auxiliares (efeitos/vinhetas). Cada um usa a sua própria device de saída e
/// tem o seu próprio volume. <see cref="StateChanged"/> repassa a mudança de estado de qualquer
/// um deles.
/// </summary>
public sealed class AuxiliaryPlayers : IDisposable
{
    public event EventHandler? StateChanged;

    private readonly PreviewPlayer[] _players = Enumerable.Range(0, AuxPlayerSlot.Count).Select(_ => new PreviewPlayer()).ToArray();
    /// <summary>
    /// Default slots have an empty path and volume 100, so Toggle before any Configure returns the
    /// "no file" message.
    /// </summary>
    private AuxPlayerSlot[] _slots = Enumerable.Range(0, AuxPlayerSlot.Count).Select(_ => new AuxPlayerSlot("", null, 100)).ToArray();

    public AuxiliaryPlayers()
    {
        foreach (var player in _players)
        {
            player.StateChanged += (_, _) => StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IReadOnlyList<AuxPlayerSlot> Slots => _slots;

    public bool IsPlaying(int index) => Valid(index) && _players[index].IsPlaying;

    public void Configure(IReadOnlyList<AuxPlayerSlot> slots)
    {
        // Entries past Count are ignored, and a shorter list leaves the remaining slots as they
        // were.
        for (var i = 0; i < AuxPlayerSlot.Count && i < slots.Count; i++)
        {
            var slot = slots[i];
            // SetDevice is called only for slots whose device id actually differs from the stored
            // one.
            if (_slots[i].DeviceId != slot.DeviceId)
            {
                _players[i].SetDevice(slot.DeviceId);
            }
            // Slot volume is a percentage clamped to 0–100 and scaled to 0–1, e.g. 150 becomes 1.0
            // and 40 becomes 0.4.
            _players[i].Volume = Math.Clamp(slot.Volume, 0, 100) / 100f;
            _slots[i] = slot;
        }
    }

    /// <returns>null se deu certo, texto de aviso se não (arquivo ausente etc.).</returns>
    public string? Toggle(int index)
    {
        // An out-of-range index returns null, the same result as success.
        if (!Valid(index))
        {
            return null;
        }

        var player = _players[index];
        if (player.IsPlaying)
        {
            player.Stop();
            return null;
        }

        var path = _slots[index].FilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return $"O player {index + 1} está sem arquivo. Escolha um em Ferramentas › Players auxiliares.";
        }

        if (!File.Exists(path))
        {
            return $"O arquivo do player {index + 1} não foi encontrado: {path}";
        }

        try
        {
            player.Play(path, Path.GetFileNameWithoutExtension(path));
            return null;
        }
        catch (Exception error)
        {
            return $"Não foi possível tocar o player {index + 1}: {error.Message}";
        }
    }

    public void Stop(int index)
    {
        if (Valid(index))
        {
            _players[index].Stop();
        }
    }

    private static bool Valid(int index) => index is >= 0 and < AuxPlayerSlot.Count;

    public void Dispose()
    {
        foreach (var player in _players)
        {
            player.Dispose();
        }
    }
}
