/*
 * Turns scheduler enum values into Portuguese display labels for WPF bindings. The static Label
 * method holds the whole mapping, so bindings and direct calls share it, and the converter works
 * one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using RadioAutomation.Core.Enums;

namespace RadioAutomation.UI.Converters;

/// <summary>
/// Maps enum values to user-facing Portuguese labels.
/// Usage: Text="{Binding ItemType, Converter={StaticResource EnumLabel}}"
/// </summary>
public class EnumLabelConverter : IValueConverter
{
    /// <summary>
    /// Cases match on type and value. Null gives an empty string, and anything else unlisted falls
    /// back to its ToString text, so an int 5 shows "5".
    /// </summary>
    public static string Label(object? value) => value switch
    {
        SchedulerItemType.Audio   => "Música / arquivo",
        SchedulerItemType.Program => "Programa",
        SchedulerItemType.Vinheta => "Vinheta",
        SchedulerItemType.Comercial => "Comercial",
        SchedulerItemType.Playlist  => "Playlist",
        SchedulerItemType.Block     => "Bloco",
        SchedulerItemType.Streaming => "Streaming",
        SchedulerItemType.Command   => "Comando",

        SchedulerRecurrenceType.Once      => "Uma vez",
        SchedulerRecurrenceType.Daily     => "Todo dia",
        SchedulerRecurrenceType.Weekdays  => "Dias da semana",
        SchedulerRecurrenceType.Weekly    => "Toda semana",
        SchedulerRecurrenceType.Monthly   => "Todo mês",
        SchedulerRecurrenceType.SpecificDate => "Data específica",

        SchedulerOccurrenceStatus.Pending       => "Aguardando",
        SchedulerOccurrenceStatus.InPlaylist    => "Na playlist",
        SchedulerOccurrenceStatus.Played        => "Tocou",
        SchedulerOccurrenceStatus.MissedSkipped => "Pulado",
        SchedulerOccurrenceStatus.MissedFailed  => "Falhou",

        null => "",
        _    => value.ToString() ?? ""
    };

    /// <summary>
    /// Ignores targetType, parameter and culture, so the label never varies with the binding's
    /// culture.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Label(value);

    /// <summary>
    /// Returning Binding.DoNothing leaves the source property unchanged, so edits to a bound label
    /// never write back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
