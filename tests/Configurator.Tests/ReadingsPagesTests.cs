using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The info, current readings and accumulated readings pages with the device stand-in holding two
/// subsystems: "Котельная" on channels 1-2 and "ГВС" on channel 3.
/// </summary>
public class ReadingsPagesTests
{
    /// <summary>
    /// The channel counts 2 and 1 give channels 1-2 and channel 3. Each -100 (the second pressure
    /// and the second mass total) must be shown as "НС". The archive runs from 06:00 on the 18th to
    /// 07:00 on the 20th, which is 49 hours, so there are 50 hourly records counting both ends.
    /// </summary>
    const string TwoSubsystems = """
        {
          "serialNumber": 345678,
          "clock": "2024-11-20T08:30:00",
          "archiveFrom": "2024-11-18T06:00:00",
          "archiveTo": "2024-11-20T07:00:00",
          "subsystems": [
            { "name": "Котельная", "channels": 2, "massaFormula": [0, 0], "qFormula": [0, 0] },
            { "name": "ГВС", "channels": 1, "massaFormula": [0], "qFormula": [1] }
          ],
          "temperature": [90, 60, 40],
          "pressure": [0.6, -100, 0.45],
          "volumeFlow": [10, 9.5, 2],
          "massFlow": [9.8, 9.4, 1.9],
          "energy": [0.9, 0.4, 0.08],
          "volumeTotal": [1000, 900, 200],
          "massTotal": [990, -100, 198],
          "energyTotal": [100, 50, 20]
        }
        """;

    /// <summary>The screen drawn after the given command.</summary>
    static string Screen(string screens, string command)
    {
        int start = screens.IndexOf("> " + command + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, "no screen after " + command);
        int end = screens.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? screens[start..] : screens[start..end];
    }

    /// <summary>The value and unit of the list row named name ("value | unit"), or null.</summary>
    static string Row(string screen, string name)
    {
        // Only the first matching row is returned. `Regex.Escape` keeps a name with special
        // characters from being read as a pattern.
        Match m = Regex.Match(screen, @"#\d+ " + Regex.Escape(name) + @" \| (.*)");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Asserts the row shows a value within the fraction of expected, in the unit.</summary>
    static void AssertValue(string screen, string name, double expected, double fraction, string unit)
    {
        string row = Row(screen, name);
        Assert.True(row != null, name + " not shown");
        string[] parts = row.Split(" | ");
        Assert.Equal(unit, parts[1]);
        // The value is parsed with the current culture. For example, t1 with 90 and 0.03 must lie
        // between 87.3 and 92.7.
        Assert.InRange(double.Parse(parts[0]), expected * (1 - fraction), expected * (1 + fraction));
    }

    static DateTime ShownAt(string screen)
    {
        // The invariant culture makes the parse match the dotted day.month.year form on any
        // machine.
        return DateTime.ParseExact(Row(screen, "Показания на"), "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    [Fact]
    public void InfoPageShowsTheDevicesSubsystemsAndArchive()
    {
        string screens = DeviceLinkTests.RunWithDevice(TwoSubsystems, "click Отключиться от устройства");
        string info = Screen(screens, "show");

        Assert.Contains("group: Идентификация", info);
        Assert.Contains("Серийный номер: | 345678", info);
        Assert.Contains("group: Подсистемы учета", info);
        Assert.Contains("Котельная | Каналы: 1 - 2", info);
        Assert.Contains("ГВС | Каналы: 3", info);
        Assert.Contains("Часовой архив: | 18.11.2024 06:00 - 20.11.2024 07:00", info);
        Assert.Contains("Количество часовых записей: | 50", info);
    }

    [Fact]
    public void CurrentReadingsShowThePickedSubsystemAndRefresh()
    {
        string screens = DeviceLinkTests.RunWithDevice(TwoSubsystems,
            "tab Текущие показания", "pick PodSystemPicker ГВС", "wait 2", "click Обновить", "wait 1",
            "click Отключиться от устройства");
        string first = Screen(screens, "tab Текущие показания");
        string second = Screen(screens, "pick PodSystemPicker ГВС");
        string refreshed = Screen(screens, "wait 1");

        Assert.Contains("picker PodSystemPicker: [Котельная] | ГВС", first);
        // The device clock starts at 08:30, and a run of a few seconds keeps the minute within
        // 08:3x.
        Assert.StartsWith("20.11.2024 08:3", Row(first, "Показания на"));
        // The stand-in moves current values by up to 2 % with its clock.
        AssertValue(first, "t1", 90, 0.03, "°C");
        AssertValue(first, "P1", 0.6, 0.03, "МПа");
        Assert.Equal("НС | МПа", Row(first, "P2"));
        AssertValue(first, "Go2", 9.5, 0.03, "м³/ч");
        AssertValue(first, "Gm1", 9.8, 0.03, "т/ч");
        AssertValue(first, "Q2", 0.4, 0.03, "Гкал/ч");
        Assert.Null(Row(first, "t3"));

        AssertValue(second, "t3", 40, 0.03, "°C");
        AssertValue(second, "Q3", 0.08, 0.03, "Гкал/ч");
        Assert.Null(Row(second, "t1"));

        // The refreshed screen must carry a later reading time than the screen before it.
        Assert.True(ShownAt(refreshed) > ShownAt(second), "Обновить did not bring new values");
        AssertValue(refreshed, "Go3", 2, 0.03, "м³/ч");
    }

    [Fact]
    public void AccumulatedReadingsShowThePickedSubsystemAndRefresh()
    {
        string screens = DeviceLinkTests.RunWithDevice(TwoSubsystems,
            "tab Накопленные показания", "pick PodSystemPicker ГВС", "wait 2", "click Обновить", "wait 1",
            "click Отключиться от устройства");
        string first = Screen(screens, "tab Накопленные показания");
        string second = Screen(screens, "pick PodSystemPicker ГВС");
        string refreshed = Screen(screens, "wait 1");

        Assert.Contains("picker PodSystemPicker: [Котельная] | ГВС", first);
        // Totals grow with the stand-in's clock by the rates: a few seconds add little.
        AssertValue(first, "V1", 1000, 0.001, "м³");
        AssertValue(first, "M1", 990, 0.001, "т");
        // The second mass total is -100, so its row shows "НС" with the unit t.
        Assert.Equal("НС | т", Row(first, "M2"));
        AssertValue(first, "Q2", 50, 0.001, "Гкал");
        Assert.Null(Row(first, "V3"));

        AssertValue(second, "V3", 200, 0.001, "м³");
        AssertValue(second, "M3", 198, 0.001, "т");
        Assert.Null(Row(second, "V1"));

        Assert.True(ShownAt(refreshed) > ShownAt(second), "Обновить did not bring new values");
        // The refreshed screen still belongs to the second subsystem, so channel 3's energy total
        // is checked there.
        AssertValue(refreshed, "Q3", 20, 0.001, "Гкал");
    }
}
