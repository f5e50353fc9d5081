/*
 * Runs the configurator from scripted command lines against a device with known built-in data,
 * then checks the screen dumps of the service page, the GSM and Wi-Fi terminals and the shell's
 * header and footer. Each test passes one command list to DeviceLinkTests.RunWithDevice and gets
 * back one text holding every screen, each one beginning with its echoed "> command" line. Screen
 * picks a screen by the n-th echo of a command, so each assertion depends on where its command
 * sits in the list: adding a "wait 1" or "wait 2" earlier renumbers every later one.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The service page, the GSM and Wi-Fi terminals and the shell's chrome, with the device stand-in
/// holding its built-in data (clock 02.03.2025 10:15, archive and accumulated values).
/// </summary>
public class ServiceTerminalsTests
{
    /// <summary>The screen drawn after the given command (its first, or its n-th, occurrence).</summary>
    static string Screen(string screens, string command, int n = 1)
    {
        // Starting at -1 makes the first search begin at index 0. Each later search begins one
        // past the previous hit, so n = 2 skips the first echo and stops at the second.
        int start = -1;
        for (int i = 0; i < n; i++)
        {
            start = screens.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
            Assert.True(start >= 0, "no screen after " + command);
        }
        // The screen runs up to the next echoed command, or to the end of the text for the last
        // one. The returned slice keeps its own echo line.
        int end = screens.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? screens[start..] : screens[start..end];
    }

    /// <summary>
    /// Returns the first capture group of the first match. If the pattern does not match, this is
    /// an empty string.
    /// </summary>
    static string Line(string screen, string pattern) => Regex.Match(screen, pattern).Groups[1].Value;

    [Fact]
    public void ServicePageClearsArchiveResetsAccumulatedAndSetsClock()
    {
        string screens = DeviceLinkTests.RunWithDevice(null,
            "tab Архив", "wait 2",
            "tab Сервисные функции",
            "click Очистить архив", "answer Нет", "wait 1",
            "click Очистить архив", "answer Да", "wait 1", "answer OK",
            "click Сбросить накопленные значения", "answer Да", "wait 1", "answer OK",
            "click Установить время компьютера в устройство", "wait 1", "answer OK",
            "tab Накопленные показания", "wait 1",
            "tab Архив", "pick RazrezPicker Суточные", "pick RazrezPicker Часовые", "wait 1",
            "click Отключиться от устройства");

        // The first "wait 1" comes after the declined clearing, so no confirmation alert may
        // appear there.
        Assert.DoesNotContain("-- Alert", Screen(screens, "wait 1"));
        Assert.Contains("-- Alert \"Готово\": Архив успешно очищен", Screen(screens, "wait 1", 2));
        Assert.Contains("-- Alert \"Готово\": Накопленные показания успешно очищены", Screen(screens, "wait 1", 3));

        string set = Screen(screens, "wait 1", 4);
        // Read from the test machine's clock, which the set-time button copies into the device.
        // The footer and the device-time label must both show this date.
        string today = DateTime.Now.ToString("dd.MM.yyyy");
        Assert.Contains("-- Alert \"Готово\": Дата и время успешно установлено", set);
        Assert.Contains("footer label: " + today, set);
        Assert.Contains("Время в устройстве: " + today, set);

        // The device's own clock moved: its accumulated values are stamped with today, and start
        // again from zero (V1 was 15234.5 m³ and grows 12.5 m³ an hour).
        string nacoplen = Screen(screens, "wait 1", 5);
        Assert.Contains("Показания на | " + today, nacoplen);
        // Parses the value on the first V1 row with the invariant culture, so its period decimal
        // mark reads the same on every machine. At 12.5 m³ an hour, the 0.1 ceiling allows about
        // 29 seconds of growth.
        Assert.InRange(double.Parse(Line(nacoplen, @"#\d+ V1 \| ([^ ]+) "), CultureInfo.InvariantCulture), 0, 0.1);

        // The archive shows 15 rows before it is cleared. The sixth "wait 1" comes after the view
        // is switched away and back, which reloads it, and it then finds 0 rows.
        Assert.Contains("list ArxivListView: 15 rows", Screen(screens, "wait 2"));
        Assert.Contains("list ArxivListView: 0 rows", Screen(screens, "wait 1", 6));
    }

    [Fact]
    public void GsmTerminalFollowsTheModemAndRefusesShortNumbers()
    {
        string screens = DeviceLinkTests.RunWithDevice(null,
            "tab GSM терминал", "wait 2",
            "click Подключиться к серверу", "wait 2",
            "click Отключиться от сервера", "wait 2",
            "set SendSMStextBox 900123456", "click Отправить SMS", "answer OK",
            "set SendSMStextBox 90012345a7", "click Отправить SMS", "answer OK",
            "set SendSMStextBox 9001234567", "click Отправить SMS", "wait 2",
            "click Очистить лог",
            "click Отключиться от устройства");

        string off = Screen(screens, "wait 2");
        Assert.Contains("Статус: GSM модем отключен", off);
        Assert.Contains("Баланс: не определен", off);
        // A newline right after the button text means no " disabled" suffix follows, so connect
        // starts enabled while disconnect does not.
        Assert.Contains("(Подключиться к серверу)\n", off);
        Assert.Contains("(Отключиться от сервера) disabled", off);

        // The connect button is already disabled on the screen right after the click.
        Assert.Contains("(Подключиться к серверу) disabled", Screen(screens, "click Подключиться к серверу"));
        string on = Screen(screens, "wait 2", 2);
        Assert.Contains("Статус: передача по TCP/IP", on);
        Assert.Contains("checkbox GSM_state_Server_connect: [x]", on);
        Assert.Contains("Баланс: 150", on);
        Assert.Contains("CONNECT OK", on);
        Assert.Contains("(Отключиться от сервера)\n", on);

        string stopped = Screen(screens, "wait 2", 3);
        Assert.Contains("Статус: GSM модем отключен", stopped);
        Assert.Contains("CLOSE OK", stopped);

        // The nine-digit number is refused for its length, and the ten-character one with a letter
        // for not being all digits.
        Assert.Contains("-- Alert \"Ошибка\": Номер телефона должен состоять из 10 цифр", Screen(screens, "click Отправить SMS"));
        Assert.Contains("-- Alert \"Ошибка\": Номер телефона должен состоять из цифр!", Screen(screens, "click Отправить SMS", 2));
        string sms = Screen(screens, "wait 2", 4);
        // The valid ten digits are sent with a +7 prefix. Exactly one send command appears, so
        // neither refused number reached the modem.
        Assert.Contains("AT+CMGS=\"+79001234567\"", sms);
        Assert.Single(Regex.Matches(sms, "AT\\+CMGS"));

        Assert.Contains("label Terminal_text: \n", Screen(screens, "click Очистить лог"));
    }

    [Fact]
    public void WifiTerminalConnectsDisconnectsAndLogsLines()
    {
        string screens = DeviceLinkTests.RunWithDevice(null,
            "tab Wi-Fi терминал", "wait 2",
            "click Подключиться к серверу", "wait 2",
            "click Отключиться от сервера", "wait 2",
            "click Очистить лог",
            "click Отключиться от устройства");

        string off = Screen(screens, "wait 2");
        Assert.Contains("label: Статус: отключен", off);
        Assert.Contains("IP адрес: не определен", off);
        Assert.Contains("button: (Подключиться к серверу)\n", off);

        string on = Screen(screens, "wait 2", 2);
        Assert.Contains("label: Статус: соединен с WiFi-сетью", on);
        Assert.Contains("IP адрес: 192.168.0.57", on);
        Assert.Contains("Уровень сигнала: -58 dB", on);
        Assert.Contains("list LogCollectionView: 3 rows", on);
        Assert.Contains("#1 Connecting to HeatNet", on);
        Assert.Contains("button: (Отключиться от сервера)\n", on);

        string stopped = Screen(screens, "wait 2", 3);
        Assert.Contains("label: Статус: отключен", stopped);
        // Disconnecting appends a fourth log row after the three from connecting instead of
        // restarting the count.
        Assert.Contains("#4 Disconnected", stopped);

        Assert.Contains("list LogCollectionView: 0 rows", Screen(screens, "click Очистить лог"));
    }

    [Fact]
    public void ShellShowsVersionAndRunningDeviceClock()
    {
        string screens = DeviceLinkTests.RunWithDevice(null,
            "wait 2",
            "click О программе", "click Закрыть",
            "tab GSM терминал", "click image settime2.png",
            "click Отключиться от устройства");

        string version = "v" + typeof(SyvaRel.AppShell).Assembly.GetName().Version.ToString(3);
        string first = Screen(screens, "show");
        Assert.Contains("header label VersionModuleLabel: " + version, first);
        Assert.Contains("footer label: 02.03.2025", first);
        TimeSpan shown = TimeSpan.Parse(Line(first, "ShellTimeLabel: (.*)"));
        TimeSpan later = TimeSpan.Parse(Line(Screen(screens, "wait 2"), "ShellTimeLabel: (.*)"));
        Assert.InRange(shown, new TimeSpan(10, 15, 0), new TimeSpan(10, 16, 0));
        // The two readings come from the first screen and the screen after the two-second wait. A
        // gap of one to three seconds shows the clock keeps running.
        Assert.InRange((later - shown).TotalSeconds, 1, 3);

        string about = Screen(screens, "click О программе");
        Assert.Contains("-- Popup AboutProgramPage --", about);
        Assert.Contains("Версия " + version, about);
        Assert.DoesNotContain("-- Popup", Screen(screens, "click Закрыть"));

        // Clicking the clock image on the GSM tab opens the service page.
        Assert.Contains("Page \"Сервисные функции\"", Screen(screens, "click image settime2.png"));
        Assert.Contains("== Window \"Аксиома-03: Конфигуратор\"", Screen(screens, "click Отключиться от устройства"));
    }
}
