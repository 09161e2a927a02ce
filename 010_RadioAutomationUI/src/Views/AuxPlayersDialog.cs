using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RadioAutomation.Audio;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.Views;

/// <summary>Ferramentas › Players auxiliares: arquivo, saída e volume de cada um dos quatro, com tocar/parar.</summary>
public static class AuxPlayersDialog
{
    public static async Task EditAsync(Window? owner, AuxiliaryPlayers players, IAudioEngine engine, ISettingsStore store)
    {
        // An empty DeviceId stands for the Windows default; the slot keeps null for it.
        var devices = new List<AudioOutputDeviceInfo> { new() { FriendlyName = "(padrão do Windows)" } };
        devices.AddRange(engine.GetAvailableOutputDevices());
        var before = players.Slots.ToList();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640, Margin = new Thickness(0, 4, 0, 14) };
        var slots = new List<Func<AuxPlayerSlot>>();
        var panel = new StackPanel { Margin = new Thickness(18) };

        for (var i = 0; i < AuxPlayerSlot.Count; i++)
        {
            var index = i;
            var file = new TextBox { Text = before[i].FilePath, Width = 260, VerticalAlignment = VerticalAlignment.Center };
            var browse = new Button { Content = "…", Width = 30, Margin = new Thickness(4, 0, 8, 0) };
            browse.Click += (_, _) =>
            {
                var dialog = new OpenFileDialog { Filter = "Arquivos de áudio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos os arquivos|*.*" };
                if (dialog.ShowDialog(Window.GetWindow(browse)) == true) file.Text = dialog.FileName;
            };
            var device = new ComboBox
            {
                ItemsSource = devices,
                DisplayMemberPath = nameof(AudioOutputDeviceInfo.FriendlyName),
                SelectedItem = devices.FirstOrDefault(d => d.DeviceId == (before[i].DeviceId ?? string.Empty)) ?? devices[0],
                Width = 200,
            };
            var volume = new Slider { Minimum = 0, Maximum = 100, Value = before[i].Volume, Width = 100, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            slots.Add(() => new AuxPlayerSlot(file.Text.Trim(),
                device.SelectedItem is AudioOutputDeviceInfo { DeviceId.Length: > 0 } d ? d.DeviceId : null,
                (int)Math.Round(volume.Value)));
            var toggle = new Button { Content = "Tocar / parar", Padding = new Thickness(10, 2, 10, 2) };
            // Plays what the row shows: the rows are applied first, then the player is toggled.
            toggle.Click += (_, _) =>
            {
                players.Configure(slots.Select(s => s()).ToList());
                status.Text = players.Toggle(index) ?? string.Empty;
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new TextBlock { Text = $"Player {i + 1}", Width = 70, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(file);
            row.Children.Add(browse);
            row.Children.Add(device);
            row.Children.Add(volume);
            row.Children.Add(toggle);
            panel.Children.Add(row);
        }
        panel.Children.Add(status);
        panel.Children.Add(InputDialog.Buttons(out var ok, "Salvar"));

        var window = InputDialog.Shell(owner, "Players auxiliares", panel);
        ok.Click += (_, _) => window.DialogResult = true;
        if (window.ShowDialog() != true)
        {
            // Cancelar: the players go back to the slots they had when the window opened.
            players.Configure(before);
            return;
        }
        var saved = slots.Select(s => s()).ToList();
        players.Configure(saved);
        await store.SetAsync(AuxPlayerSlots.SettingKey, AuxPlayerSlots.Serialize(saved));
    }
}
