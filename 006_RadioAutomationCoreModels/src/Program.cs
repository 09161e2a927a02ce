using System;
using System.Collections.Generic;
using System.Linq;

namespace RadioAutomation.Core.Models;

/// <summary>
/// Programa da grade semanal: um Relógio de Horas tocando nos horários e dias
/// indicados.
/// </summary>
public class RadioProgram
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ClockId { get; set; }
    public string? ClockName { get; set; }

    /// <summary>Início do programa (inclusivo), 0–23.</summary>
    public int StartHour { get; set; }

    /// <summary>Fim do programa (exclusivo), 1–24. Ex.: 10–14 toca das 10:00 às 13:59.</summary>
    public int EndHour { get; set; } = 24;

    // Default: a semana toda.
    public HashSet<DayOfWeek> Weekdays { get; set; } = Enum.GetValues<DayOfWeek>().ToHashSet();

    public string ColorHex { get; set; } = "#2E7D32";
    public bool Enabled { get; set; } = true;

    /// <summary>True se cobre a hora/dia informados.</summary>
    public bool CoversHour(DayOfWeek day, int hour) =>
        Enabled && Weekdays.Contains(day) && hour >= StartHour && hour < EndHour;

    /// <summary>"Seg a Sex", "Todos os dias"... para exibir na interface.</summary>
    public string WeekdaysLabel
    {
        get
        {
            if (Weekdays.Count == 7) return "Todos os dias";

            // Monday to Friday need the five-day check below: a count of 5 alone could be any five
            // days.
            DayOfWeek[] businessDays =
            [
                DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                DayOfWeek.Thursday, DayOfWeek.Friday,
            ];
            // The count check keeps a set that also holds weekend days from being labelled Mon to
            // Fri.
            if (Weekdays.Count == 5 && businessDays.All(Weekdays.Contains)) return "Seg a Sex";
            if (Weekdays.Count == 2 && Weekdays.Contains(DayOfWeek.Saturday)
                && Weekdays.Contains(DayOfWeek.Sunday)) return "Sáb e Dom";

            // Indexed by the DayOfWeek integer value, so the order must start at Sunday (0) to
            // match the enum.
            string[] names = ["Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb"];
            return string.Join(", ", Weekdays.OrderBy(d => (int)d).Select(d => names[(int)d]));
        }
    }

    /// <summary>
    /// Shows EndHour as given, so a program to midnight reads "10:00 – 24:00".
    /// </summary>
    public string HoursLabel => $"{StartHour:00}:00 – {EndHour:00}:00";
}
