using System.Text;
using Microsoft.Maui.Controls;
using SyvaRel;
using SyvaRel.ViewModels;
using Xunit;

/// <summary>
/// Builds a configuration string of two closed subsystem blocks, stores it in the static
/// `AppShell.ConfigurationVaribleString`, and lets `PokazaniyaFunctions` parse it into a picker and
/// a subsystem list. The row builders are then checked against those parsed subsystems: which
/// channels appear, how a value of -100 is shown, and how a unit text is prefixed. `Parsed` must
/// run before each `Show…` call, because those calls read the parsed subsystem list.
/// </summary>
public unsafe class PokazaniyaFunctionsTests
{
    // Two subsystems: "Отопление" with t1, P1, Go1, Q1 and "ГВС" with t3, Gm3, Q3; then bytes that no
    // 255 closes, which make no subsystem.
    static byte[] ConfigurationString()
    {
        var bytes = new List<byte>();
        // Each block is an 18-byte name padded with zeros, then its configuration bytes, then 255.
        // "Отопление" is nine Cyrillic letters of two UTF-8 bytes each, so it fills all 18 name
        // bytes.
        void Block(string name, params byte[] config)
        {
            var nameBytes = new byte[18];
            Encoding.UTF8.GetBytes(name).CopyTo(nameBytes, 0);
            bytes.AddRange(nameBytes);
            bytes.AddRange(config);
            bytes.Add(255);
        }
        Block("Отопление", 0x00, 0x10, 0x20, 0x40);
        Block("ГВС", 0x02, 0x32, 0x42);
        // These twenty zero bytes end without a 255, so the parser must not turn them into a third
        // subsystem.
        bytes.AddRange(new byte[20]);
        return bytes.ToArray();
    }

    static PokazaniyaFunctions Parsed(Picker picker)
    {
        // This is a static field shared by all tests, which is one reason the assembly disables
        // parallel runs.
        AppShell.ConfigurationVaribleString = ConfigurationString();
        var functions = new PokazaniyaFunctions();
        functions.PriparePokazViewFromConfigurationString(picker);
        return functions;
    }

    [Fact]
    public void ConfigurationStringGivesOneEntryPerClosedBlock()
    {
        var picker = new Picker();
        var functions = Parsed(picker);

        Assert.Equal(new[] { "Отопление", "ГВС" }, picker.Items);
        Assert.Equal(0, picker.SelectedIndex);
        // The first block has four configuration bytes plus its closing 255, which gives a length
        // of 5.
        Assert.Equal(5, functions.PodSystemsList[0].configLen);
        // The stored configuration keeps the closing 255 as its fourth byte.
        Assert.Equal(new byte[] { 0x02, 0x32, 0x42, 255 }, functions.PodSystemsList[1].config[..4]);
    }

    [Fact]
    public void RowsShowTheSubsystemsValuesInGroupsWithNsLast()
    {
        var functions = Parsed(new Picker());
        var table = new Structures.PokazaniyaTable();
        table.date_time = new Structures.datetime { Day = 2, Month = 3, Year = 25, Hour = 10, Minute = 15 };
        // Index 2 is channel 3, which belongs to the selected second subsystem. Index 0 is set to
        // 70, but it belongs to the first subsystem, so it must not appear.
        table.Temperatura[2] = 55.5f;
        table.Temperatura[0] = 70f;
        // A value of -100 is shown as the text "НС" in place of a number.
        table.Massovui_rasxod[2] = -100;
        table.Energi[2] = 0.25f;
        // This field is indexed by subsystem, so index 1 gives the last row, "Код НС: 4".
        table.NS[1] = 4;
        var rows = new List<PokazaniyaListViewModel>();

        functions.ShowPokazaniyaTable(rows, 1, table, ", ", functions.TekyshieTemperatura, functions.TekyshieDavlenie,
            functions.TekyshieObemnui_rasxod, functions.TekyshieMassovui_rasxod, functions.TekyshieEnergi,
            functions.TekyshieObemnui_rasxod_ed, functions.TekyshieMassovui_rasxod_ed, functions.TekyshieEnergi_ed);

        Assert.Equal(new[] { "Показания на", "t3", "Gm3", "Q3", "Код НС: 4" }, rows.Select(r => r.Name));
        Assert.Equal(new[] { "Дата", "Температура", "Массовый расход", "Тепловая энергия", "Нештатные ситуации" }, rows.Select(r => r.GroupName));
        Assert.Equal("02.03.2025 10:15:00", rows[0].Value);
        Assert.Equal(55.5f.ToString(), rows[1].Value);
        Assert.Equal("НС", rows[2].Value);
        // The separator passed in (", ") comes before the unit text.
        Assert.Equal(", т/ч", rows[2].ValueED);
    }

    [Fact]
    public void RecordMarkedWithoutDataOrUnknownSubsystemGivesNoRows()
    {
        var functions = Parsed(new Picker());
        // The list starts with one row and ends empty, so the method clears its target list before
        // filling it.
        var rows = new List<PokazaniyaListViewModel> { new PokazaniyaListViewModel() };
        var table = new Structures.PokazaniyaTable();
        table.date_time.Day = 1;

        functions.ShowPokazaniyaTable(rows, 0, table, "", functions.ChasovueTemperatura, functions.ChasovueDavlenie,
            functions.ChasovueObemnui_rasxod, functions.ChasovueMassovui_rasxod, functions.ChasovueEnergi,
            functions.ChasovueObemnui_rasxod_ed, functions.ChasovueMassovui_rasxod_ed, functions.ChasovueEnergi_ed);
        Assert.Empty(rows);

        // Index 2 names no subsystem, because only two were parsed.
        functions.ShowSummarnueTable(rows, 2, new Structures.SummarnueTable(), "");
        Assert.Empty(rows);
    }

    [Fact]
    public void AccumulatedRowsTakeTheFlowAndEnergyBytes()
    {
        var functions = Parsed(new Picker());
        var table = new Structures.SummarnueTable();
        table.date_time.Month = 1;
        table.Volume[0] = 1234.5;
        table.Energi[0] = 12;
        var rows = new List<PokazaniyaListViewModel>();

        // Subsystem 0 is selected, so `Volume[0]` and `Energi[0]` become rows V1 and Q1.
        functions.ShowSummarnueTable(rows, 0, table, " ");

        Assert.Equal(new[] { "Показания на", "V1", "Q1" }, rows.Select(r => r.Name));
        Assert.Equal(1234.5.ToString(), rows[1].Value);
        Assert.Equal(" Гкал", rows[2].ValueED);
    }
}
