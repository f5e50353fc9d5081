using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The archive view, the archive load and the charts, run as a user would against the device
/// stand-in with an archive of three days (27.02.2025 00:00 to 01.03.2025 23:00).
/// </summary>
public class ArchivePagesTests
{
    const string ThreeDays = "{ \"archiveFrom\": \"2025-02-27T00:00:00\", \"archiveTo\": \"2025-03-01T23:00:00\" }";

    /// <summary>The screen drawn after the next command "command" from position from on (then moved past it).</summary>
    static string After(string screens, ref int from, string command)
    {
        // The pattern includes the newline before "> " and the one after the command, so the whole
        // echo must match; "wait 1" never matches "wait 2".
        int start = screens.IndexOf("\n> " + command + "\n", from, StringComparison.Ordinal);
        Assert.True(start >= 0, "no command " + command);
        // The screen ends where the next command's echo begins, or at the end of the transcript
        // for the last command.
        int end = screens.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        // Moving from just one character past the match stops this echo from being found again, so
        // repeated commands are taken in order: the first call for "wait 1" returns the first such
        // screen, the second call the next one.
        from = start + 1;
        return end < 0 ? screens[start..] : screens[start..end];
    }

    [Fact]
    public void ArchiveViewStepsThroughHoursAndDaysAndShowsEachRecord()
    {
        // Each assert below reads the screen printed after a command, so the After calls must keep
        // the order of this command list.
        string screens = DeviceLinkTests.RunWithDevice(ThreeDays,
            "tab Архив", "tab Просмотр архива", "wait 1",
            "set OnTimePicker 00:00", "wait 1",
            "click HourMinusButton", "wait 1",
            "click HourPlusButton", "wait 1",
            "click DayMinusButton", "wait 1",
            "click DayMinusButton", "wait 1",
            "pick RazrezPicker Суточные", "wait 1",
            "click DayMinusButton", "wait 1",
            "click Отключиться от устройства");
        int at = 0;

        string newest = After(screens, ref at, "tab Просмотр архива");
        Assert.Contains("label PeriodLabel: Период с 00ч 27.02.2025 по 23ч 01.03.2025", newest);
        // The first wait shows the newest record, 23:00 of the last day; setting the time picker
        // to 00:00 then shows midnight of that same day.
        Assert.Contains("Показания на | 01.03.2025 23:00:00", After(screens, ref at, "wait 1"));
        string midnight = After(screens, ref at, "wait 1");
        Assert.Contains("Показания на | 01.03.2025 00:00:00", midnight);
        Assert.Contains("t1ч | 85.3 | °C", midnight);
        Assert.Contains("Go1ч | 12.5 | м³", midnight);
        Assert.Contains("Qaч | 0.363 | Гкал", midnight);
        // The abnormal situations come last.
        Assert.EndsWith("group: Нештатные ситуации\n    #15 Код НС: нет | нет", midnight.TrimEnd());

        // An hour step over midnight moves the date too, both ways.
        After(screens, ref at, "click HourMinusButton");
        // One hour back from 00:00 01.03 lands on 23:00 28.02, and the date picker follows.
        string back = After(screens, ref at, "wait 1");
        Assert.Contains("date OnDatePicker: 28.02.2025", back);
        Assert.Contains("Показания на | 28.02.2025 23:00:00", back);
        After(screens, ref at, "click HourPlusButton");
        Assert.Contains("Показания на | 01.03.2025 00:00:00", After(screens, ref at, "wait 1"));
        After(screens, ref at, "click DayMinusButton");
        Assert.Contains("Показания на | 28.02.2025 00:00:00", After(screens, ref at, "wait 1"));
        After(screens, ref at, "click DayMinusButton");
        Assert.Contains("Показания на | 27.02.2025 00:00:00", After(screens, ref at, "wait 1"));

        // After switching to daily records the view shows 01.03.2025 00:00, and the parameter
        // names end in "с" instead of "ч".
        After(screens, ref at, "pick RazrezPicker Суточные");
        string daily = After(screens, ref at, "wait 1");
        Assert.Contains("Показания на | 01.03.2025 00:00:00", daily);
        Assert.Contains("Go1с | ", daily);
        After(screens, ref at, "click DayMinusButton");
        Assert.Contains("Показания на | 28.02.2025 00:00:00", After(screens, ref at, "wait 1"));
    }

    [Fact]
    public void ArchiveLoadWritesCsvPerSubsystemAndKindAndZipsThemInDownloads()
    {
        // HOME points at a new temporary directory containing Downloads, where the shared zip must
        // land; the old value is restored in finally even if the run throws.
        string home = Directory.CreateTempSubdirectory("v7-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Downloads"));
        string oldHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        string screens;
        try
        {
            // The hourly record of 01.03.2025 12:00 reads back with month 13.
            screens = DeviceLinkTests.RunWithDevice(ThreeDays[..^1] + ", \"damagedRecord\": \"2025-03-01T12:00:00\" }",
                "tab Архив", "tab Загрузка архива", "wait 1",
                "check Sytochnue_CheckBox on",
                "set EndPeriodDate_Picker 27.02.2025", "set EndPeriodTime_Picker 00:00",
                "set EndPeriodDate_Picker 28.02.2025", "set EndPeriodTime_Picker 05:00", "set StartPeriodTime_Picker 22:00",
                "check Chasovue_CheckBox on", "check Mesyachnue_CheckBox on", "check Summarnue_CheckBox on",
                "click LoadArxivButton", "wait 2", "answer OK", "wait 1",
                "set EndPeriodDate_Picker 01.03.2025", "set EndPeriodTime_Picker 23:00", "click LoadArxivButton", "wait 3", "answer OK",
                "click Отключиться от устройства");
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
        }
        int at = 0;

        // 72 = 3 days × 24 hourly records.
        Assert.Contains("Количество часовых записей: | 72", After(screens, ref at, "wait 1"));
        // With the end set to 27.02.2025 00:00 the load button is disabled; moving the end to
        // 28.02 05:00 and the start time to 22:00 enables it again.
        Assert.Contains("button LoadArxivButton: (Загрузить архив) disabled", After(screens, ref at, "set EndPeriodTime_Picker 00:00"));
        Assert.DoesNotContain("LoadArxivButton: (Загрузить архив) disabled", After(screens, ref at, "set EndPeriodTime_Picker 05:00"));
        Assert.Contains("-- Alert \"Загрузка архива успешно завершена\"", After(screens, ref at, "wait 2"));

        // The archive is shared once the alert is answered, before the next command's screen or during it.
        After(screens, ref at, "answer OK");
        // The share line is searched from the answer's echo onward without going through After, so
        // at stays put and the "wait 3" screen can still be found below; group 1 is the file name,
        // group 2 the full path.
        Match share = Regex.Match(screens[at..], @"\[share\] (ArxivFolder_#210457_\d{14}\.zip): (.+\.zip) \(");
        Assert.True(share.Success, screens);
        Assert.Equal(Path.Combine(home, "Downloads", share.Groups[1].Value), share.Groups[2].Value);
        using var zip = ZipFile.OpenRead(share.Groups[2].Value);
        string Csv(string name)
        {
            using var reader = new StreamReader(zip.GetEntry(name + " архив с 27.02.2025 22ч по 28.02.2025 5ч.csv").Open());
            return reader.ReadToEnd();
        }
        // Eight entries: one each of hourly, daily, monthly and summary for both subsystems,
        // Отопление and ГВС.
        Assert.Equal(8, zip.Entries.Count);

        // Splitting on both \r and \n, with empty pieces dropped, gives one element per CSV line.
        string[] hourly = Csv("Отопление. Часовой").TrimEnd().Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Номер;Показания на;t1ч, °C;t2ч, °C;tokrч, °C;P1ч, МПа;P2ч, МПа;Go1ч, м³;Go2ч, м³;Gm1ч, т;Gm2ч, т;dGm1ч, т;Q1ч, Гкал;Q2ч, Гкал;Qaч, Гкал;Нештатные ситуации", hourly[0]);
        // One header line plus eight hours: 22:00 and 23:00 of 27.02, then 00:00 to 05:00 of
        // 28.02, so row 3 is midnight.
        Assert.Equal(1 + 8, hourly.Length);
        Assert.StartsWith("1;27.02.2025 22:00:00;", hourly[1]);
        // The last field is quoted because its text contains the ";" separator.
        Assert.Equal("3;28.02.2025 00:00:00;85.3;55.5;-5.3;0.62;0.45;12.5;12.3;12.1;12.05;0.05;1.032;0.669;0.363;\"Код НС: нет; \"", hourly[3]);
        Assert.StartsWith("8;28.02.2025 05:00:00;", hourly[8]);

        string[] daily = Csv("ГВС. Суточный").TrimEnd().Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "Номер;Показания на;t3с, °C;P3с, МПа;Go3с, м³;Gm3с, т;Q3с, Гкал;Нештатные ситуации" }, daily[..1]);
        // A daily or monthly record stands for its whole day or month: the period's start hour finds it.
        Assert.Equal(new[] { "1;27.02.2025 00:00:00", "2;28.02.2025 00:00:00" }, daily[1..].Select(l => string.Join(";", l.Split(';')[..2])));
        // The monthly files start with the February record, dated 01.02.2025 00:00.
        Assert.StartsWith("1;01.02.2025 00:00:00;85.3;55.5;-5.3;0.62;0.45;", Csv("Отопление. Месячный").Split('\n')[1]);
        Assert.StartsWith("1;01.02.2025 00:00:00;60.1;0.5;", Csv("ГВС. Месячный").Split('\n')[1]);

        string[] summary = Csv("Отопление. Суммарный (интегральный)").TrimEnd().Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Номер;Показания на;V1, м³;V2, м³;M1, т;M2, т;dM1, т;Q1, Гкал;Q2, Гкал;Qa, Гкал", summary[0]);
        // One header line plus a single summary record.
        Assert.Equal(2, summary.Length);

        // A record with an impossible date ends the load with the database error, its popup closed.
        string damaged = After(screens, ref at, "wait 3");
        // The second load ends at 01.03 23:00, so its range takes in the damaged 12:00 record.
        Assert.Contains("-- Alert \"Ошибка\": Ошибка в базе данных. Часовые данные не корректны", damaged);
        Assert.DoesNotContain("-- Popup", damaged);
    }

    [Fact]
    public void ChartsHoldOneSeriesPerTickedParameterWithOnePointPerRecord()
    {
        string screens = DeviceLinkTests.RunWithDevice(ThreeDays,
            "tab Графики", "wait 1",
            "check Mesyachnue_CheckBox on",
            "set StartPeriodDate_Picker 28.02.2025", "set EndPeriodDate_Picker 28.02.2025", "set EndPeriodTime_Picker 05:00",
            "click LoadArxivButton", "wait 2",
            "check Chasovue_CheckBox on", "click LoadArxivButton", "wait 2",
            "check TemperatureChartCheckBox off", "check t1ч on", "check P1ч on",
            "pick PodSystemPicker ГВС", "check t3ч on", "check P3ч on",
            "click Отключиться от устройства");
        int at = 0;

        // Before the monthly radio is ticked, its label already shows the February record's range,
        // 01.02 to 01.03.
        Assert.Contains("radio Mesyachnue_CheckBox: ( ) Месячный (c 01.02.2025 00:00 по 01.03.2025 00:00)", After(screens, ref at, "wait 1"));
        // The monthly record of February holds the period.
        string monthly = After(screens, ref at, "wait 2");
        Assert.Contains("label TypeLoadArxivLabel: Архив: месячный", monthly);
        // The monthly load gives three series, each holding one point for the February record.
        Assert.Contains("CartesianChart MeasureChart: 3 series\n    series t1м: 01.02.2025 00:00 85.3\n", monthly);
        string hourly = After(screens, ref at, "wait 2");
        Assert.Contains("label TypeLoadArxivLabel: Архив: часовой", hourly);
        Assert.DoesNotContain("NoDataLabel", hourly);

        // One series per ticked parameter, one point per hourly record, in order.
        string two = After(screens, ref at, "check P1ч on");
        Assert.Contains("CartesianChart MeasureChart: 2 series\n    series t1ч: 28.02.2025 00:00 85.3 | 28.02.2025 01:00 86.404 |", two);
        // Six t1ч points, 00:00 to 05:00 of 28.02, joined by " | ", then the P1ч series on the
        // next line.
        Assert.Matches(@"series t1ч: (28\.02\.2025 0[0-5]:00 [\d.]+( \| |\n)){6}    series P1ч: 28\.02\.2025 00:00 0\.62 \|", two);
        string hotWater = After(screens, ref at, "check P3ч on");
        // After ГВС is picked, its ticked parameters replace the heating series.
        Assert.Contains("CartesianChart MeasureChart: 2 series\n    series t3ч: 28.02.2025 00:00 60.1 |", hotWater);
        Assert.Contains("series P3ч: 28.02.2025 00:00 0.5 |", hotWater);
        Assert.DoesNotContain("series t1ч", hotWater);
    }
}
