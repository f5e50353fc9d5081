using SyvaRel.ViewModels;

namespace SyvaRel;
public class PokazaniyaFunctions
{
    /// <summary>
    /// One subsystem block: its name, a 256-byte buffer and the count of bytes actually filled in
    /// it.
    /// </summary>
    public struct PodSytemStruct
    {
        public string Name;
        public byte[] config;
        public int configLen;
    }

    public List<PodSytemStruct> PodSystemsList =  new List<PodSytemStruct>();

    /// <summary>
    /// Splits AppShell.ConfigurationVaribleString into blocks of an 18-byte name followed by config
    /// bytes up to and including a 255 byte. Each block is added to PodSystemsList and its name to
    /// picker in the same order, so a picker index also indexes the list.
    /// </summary>
    public void  PriparePokazViewFromConfigurationString(Picker picker ) 
    {
        System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
        PodSytemStruct block = new PodSytemStruct();
        picker.Items.Clear();
        PodSystemsList.Clear();
        // Less than one full name cannot form a block, so the picker and list stay empty.
        if (AppShell.ConfigurationVaribleString.Length < 18) return;
        int mode = 0;
        for (int i = 0; i < AppShell.ConfigurationVaribleString.Length; i++) //цикл по всем байтам конфигурации
        {
            // A nonzero mode means a name has been read and bytes are going into
            // block.config.
            if (mode == 0)
            {
                // Fewer than 18 bytes left cannot hold another name, so the tail is ignored.
                if (AppShell.ConfigurationVaribleString.Length - i < 18) break;
                String name = "";
                name = utf8.GetString(AppShell.ConfigurationVaribleString, i, 18);
                System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("\0");
                // Removes the zero padding of the fixed-width name, e.g. "T1" plus 16 zero bytes
                // becomes "T1".
                name = rgx.Replace(name, "");                
                block = new PodSytemStruct();
                block.Name = name;
                block.config = new byte[256];
                block.configLen = 0;
                // With the loop's own i++, this moves i past all 18 name bytes.
                i += 17;
                mode = 17;
            }
            else
            {
                // A block longer than 256 bytes stops the whole parse, and that block is never
                // added.
                if (block.configLen >= block.config.Length) break;
                block.config[block.configLen++] = AppShell.ConfigurationVaribleString[i];
            }
            // Checked after both branches, so a 255 is stored as the last config byte of the block
            // it ends. Just after a name, i points at the name's 18th byte, so a 255 there closes
            // the block at once with configLen 0.
            if (AppShell.ConfigurationVaribleString[i] == 255)
            {
                mode = 0;
                // Only blocks closed by a 255 are kept, so bytes after the last 255 produce no
                // entry.
                PodSystemsList.Add(block);
                picker.Items.Add(block.Name);

            }

        }
        // Selects the first block only when at least one was found.
        if (picker.Items.Count != 0)
        {
            picker.SelectedIndex = 0;
        }
    }
    public string RazdelitelForShowPokaz = "";
    public string RazdelitelForSaveArxiv = ", ";
    /// <summary>
    /// The current, hourly, daily and monthly label arrays keep the same order, so one index names
    /// the same channel in each period.
    /// </summary>
    public string[] TekyshieTemperatura = { "t1", "t2", "t3", "t4", "t5", "t6", "t7", "t8", "tx", "dt1", "dt2", "dt3", "dt4", "tokr" };
    public string[] TekyshieDavlenie = { "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "Px", "dP1", "dP2", "dP3", "dP4" };
    public string[] TekyshieObemnui_rasxod = { "Go1", "Go2", "Go3", "Go4", "Go5", "Go6", "Go7", "Go8", "Gox", "dGo1", "dGo2", "dGo3", "dGo4" };
    public string TekyshieObemnui_rasxod_ed = "м³/ч";
    public string[] TekyshieMassovui_rasxod = { "Gm1", "Gm2", "Gm3", "Gm4", "Gm5", "Gm6", "Gm7", "Gm8", "Gmx", "dGm1", "dGm2", "dGm3", "dGm4" };
    public string TekyshieMassovui_rasxod_ed = "т/ч";
    public string[] TekyshieEnergi = { "Q1", "Q2", "Q3", "Q4", "Q5", "Q6", "Q7", "Q8", "Qa", "Qb", "Qc", "Qd" };
    public string TekyshieEnergi_ed = "Гкал/ч";
    //Часовье

    public string[] ChasovueTemperatura = { "t1ч", "t2ч", "t3ч", "t4ч", "t5ч", "t6ч", "t7ч", "t8ч", "txч", "dt1ч", "dt2ч", "dt3ч", "dt4ч", "tokrч" };
    public string[] ChasovueDavlenie = { "P1ч", "P2ч", "P3ч", "P4ч", "P5ч", "P6ч", "P7ч", "P8ч", "Pxч", "dP1ч", "dP2ч", "dP3ч", "dP4ч" };
    public string[] ChasovueObemnui_rasxod = { "Go1ч", "Go2ч", "Go3ч", "Go4ч", "Go5ч", "Go6ч", "Go7ч", "Go8ч", "Goxч", "dGo1ч", "dGo2ч", "dGo3ч", "dGo4ч" };
    /// <summary>
    /// Hourly, daily and monthly values are totals, so their units drop the "/ч" used for current
    /// rates.
    /// </summary>
    public string ChasovueObemnui_rasxod_ed = "м³";
    public string[] ChasovueMassovui_rasxod = { "Gm1ч", "Gm2ч", "Gm3ч", "Gm4ч", "Gm5ч", "Gm6ч", "Gm7ч", "Gm8ч", "Gmxч", "dGm1ч", "dGm2ч", "dGm3ч", "dGm4ч" };
    public string ChasovueMassovui_rasxod_ed = "т";
    public string[] ChasovueEnergi = { "Q1ч", "Q2ч", "Q3ч", "Q4ч", "Q5ч", "Q6ч", "Q7ч", "Q8ч", "Qaч", "Qbч", "Qcч", "Qdч" };
    public string ChasovueEnergi_ed = "Гкал";
    //Суточные
    public string[] SytochnueTemperatura = { "t1с", "t2с", "t3с", "t4с", "t5с", "t6с", "t7с", "t8с", "txс", "dt1с", "dt2с", "dt3с", "dt4с", "tokrс" };
    public string[] SytochnueDavlenie = { "P1с", "P2с", "P3с", "P4с", "P5с", "P6с", "P7с", "P8с", "Pxс", "dP1с", "dP2с", "dP3с", "dP4с" };
    public string[] SytochnueObemnui_rasxod = { "Go1с", "Go2с", "Go3с", "Go4с", "Go5с", "Go6с", "Go7с", "Go8с", "Goxс", "dGo1с", "dGo2с", "dGo3с", "dGo4с" };
    public string SytochnueObemnui_rasxod_ed = "м³";
    public string[] SytochnueMassovui_rasxod = { "Gm1с", "Gm2с", "Gm3с", "Gm4с", "Gm5с", "Gm6с", "Gm7с", "Gm8с", "Gmxс", "dGm1с", "dGm2с", "dGm3с", "dGm4с" };
    public string SytochnueMassovui_rasxod_ed = "т";
    public string[] SytochnueEnergi = { "Q1с", "Q2с", "Q3с", "Q4с", "Q5с", "Q6с", "Q7с", "Q8с", "Qaс", "Qbс", "Qcс", "Qdс" };
    public string SytochnueEnergi_ed = "Гкал";
    //Месячные
    public string[] MesyachnueTemperatura = { "t1м", "t2м", "t3м", "t4м", "t5м", "t6м", "t7м", "t8м", "txм", "dt1м", "dt2м", "dt3м", "dt4м", "tokrм" };
    public string[] MesyachnueDavlenie = { "P1м", "P2м", "P3м", "P4м", "P5м", "P6м", "P7м", "P8м", "Pxм", "dP1м", "dP2м", "dP3м", "dP4м" };
    public string[] MesyachnueObemnui_rasxod = { "Go1м", "Go2м", "Go3м", "Go4м", "Go5м", "Go6м", "Go7м", "Go8м", "Goxм", "dGo1м", "dGo2м", "dGo3м", "dGo4м" };
    public string MesyachnueObemnui_rasxod_ed = "м³";
    public string[] MesyachnueMassovui_rasxod = { "Gm1м", "Gm2м", "Gm3м", "Gm4м", "Gm5м", "Gm6м", "Gm7м", "Gm8м", "Gmxм", "dGm1м", "dGm2м", "dGm3м", "dGm4м" };
    public string MesyachnueMassovui_rasxod_ed = "т";
    public string[] MesyachnueEnergi = { "Q1м", "Q2м", "Q3м", "Q4м", "Q5м", "Q6м", "Q7м", "Q8м", "Qaм", "Qbм", "Qcм", "Qdм" };
    public string MesyachnueEnergi_ed = "Гкал";
    //Накопленн
    public string[] NacoplenVolumeName = { "V1", "V2", "V3", "V4", "V5", "V6", "V7", "V8", "Vx", "dV1", "dV2", "dV3", "dV4" };
    public string[] NacoplenMassaName = { "M1", "M2", "M3", "M4", "M5", "M6", "M7", "M8", "Mx", "dM1", "dM2", "dM3", "dM4" };
    public string[] NacoplenEnergiName = { "Q1", "Q2", "Q3", "Q4", "Q5", "Q6", "Q7", "Q8", "Qa", "Qb", "Qc", "Qd" };
    // АЦП - измерение сопротивления
    public string[] ADSMeasurementResistanceName = { "R1", "R2", "R3", "R4", "R5", "R6", "R7", "R8", "Rокр" };
    public string[] ADSMeasurementCurrentName = { "I1", "I2", "I3", "I4", "I5", "I6", "I7", "I8" };
    public string[] ADSMeasurementFrequencyName = { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8" };
    private const int NSValue = -100;

    // Configuration string encoding of a subsystem's block (PodSystemsList[i].config, configLen
    // bytes): each byte b other than 255 names one value the subsystem shows:
    //   group = b >> 4, index = b & 0x0F;
    //   group 0 temperature (Temperatura[index], named by the temperature labels[index]),
    //   group 1 pressure (Davlenie[index]),
    //   group 2 volume flow (Obemnui_rasxod[index]; summary table: accumulated volume Volume[index],
    //           named by NacoplenVolumeName),
    //   group 3 mass flow (Massovui_rasxod[index]; summary table: Massa[index], NacoplenMassaName),
    //   group 4 energy (Energi[index]; summary table: Energi[index], NacoplenEnergiName);
    //   255 ends the subsystem's block.
    // Bytes of groups a table does not have are skipped by that table. Rows come as a "Показания
    // на" row with the record's date first, then the groups in the order above, each in label
    // order, then "Нештатные ситуации" (the subsystem's NS code) last. A value equal to NSValue
    // shows as "НС". ValueED is the divider followed by the unit.

    /// <summary>Whether the subsystem's block holds the byte for the given group and index.</summary>
    bool PodSystemShows(PodSytemStruct podSystem, int group, int index)
    {
        for (int i = 0; i < podSystem.configLen && podSystem.config[i] != 255; i++)
        {
            if (podSystem.config[i] == (byte)((group << 4) | index)) return true;
        }
        return false;
    }

    /// <summary>Record date as "dd.MM.yyyy HH:mm:ss", which DateTime.Parse reads under ru-RU.</summary>
    string DateText(Structures.datetime dt)
    {
        return dt.Day.ToString("00") + "." + dt.Month.ToString("00") + "." + (2000 + dt.Year).ToString() + " " +
               dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00") + ":" + dt.Second.ToString("00");
    }

    /// <summary>
    /// Fills rows (cleared first) with the values of subsystem PodSystemNum from a current or
    /// hourly/daily/monthly table. No rows for an invalid subsystem index or a record marked
    /// "no data" (date_time.Month == 0).
    /// </summary>
    public unsafe void ShowPokazaniyaTable(IList<PokazaniyaListViewModel> rows, int PodSystemNum, Structures.PokazaniyaTable table, string Razdelitel,
        string[] Temperatura, string[] Davlenie, string[] Obemnui_rasxod, string[] Massovui_rasxod, string[] Energi,
        string Obemnui_rasxod_ed, string Massovui_rasxod_ed, string Energi_ed)
    {
        rows.Clear();
        if (PodSystemNum < 0 || PodSystemNum >= PodSystemsList.Count || table.date_time.Month == 0) return;
        PodSytemStruct podSystem = PodSystemsList[PodSystemNum];
        rows.Add(new PokazaniyaListViewModel { GroupName = "Дата", Name = "Показания на", Value = DateText(table.date_time), ValueED = "" });
        string[][] names = { Temperatura, Davlenie, Obemnui_rasxod, Massovui_rasxod, Energi };
        string[] groupNames = { "Температура", "Давление", "Объемный расход", "Массовый расход", "Тепловая энергия" };
        string[] units = { "°C", "МПа", Obemnui_rasxod_ed, Massovui_rasxod_ed, Energi_ed };
        for (int group = 0; group < names.Length; group++)
        {
            for (int index = 0; index < names[group].Length; index++)
            {
                if (!PodSystemShows(podSystem, group, index)) continue;
                float value = group switch
                {
                    0 => table.Temperatura[index],
                    1 => table.Davlenie[index],
                    2 => table.Obemnui_rasxod[index],
                    3 => table.Massovui_rasxod[index],
                    _ => table.Energi[index],
                };
                rows.Add(new PokazaniyaListViewModel { GroupName = groupNames[group], Name = names[group][index], Value = value == NSValue ? "НС" : value.ToString(), ValueED = Razdelitel + units[group] });
            }
        }
        // The code is in the name too: the archive CSV collects only the names of this group.
        byte ns = table.NS[PodSystemNum];
        string nsText = ns == 0 ? "нет" : ns.ToString();
        rows.Add(new PokazaniyaListViewModel { GroupName = "Нештатные ситуации", Name = "Код НС: " + nsText, Value = nsText, ValueED = "" });
    }

    /// <summary>
    /// Fills rows (cleared first) with the accumulated values of subsystem PodSystemNum: volumes,
    /// masses and energies named by the subsystem's volume-flow, mass-flow and energy bytes.
    /// </summary>
    public unsafe void ShowSummarnueTable(IList<PokazaniyaListViewModel> rows, int PodSystemNum, Structures.SummarnueTable table, string Razdelitel)
    {
        rows.Clear();
        if (PodSystemNum < 0 || PodSystemNum >= PodSystemsList.Count) return;
        PodSytemStruct podSystem = PodSystemsList[PodSystemNum];
        rows.Add(new PokazaniyaListViewModel { GroupName = "Дата", Name = "Показания на", Value = DateText(table.date_time), ValueED = "" });
        string[][] names = { NacoplenVolumeName, NacoplenMassaName, NacoplenEnergiName };
        string[] groupNames = { "Объемный расход", "Массовый расход", "Тепловая энергия" };
        string[] units = { "м³", "т", "Гкал" };
        for (int group = 0; group < names.Length; group++)
        {
            for (int index = 0; index < names[group].Length; index++)
            {
                if (!PodSystemShows(podSystem, group + 2, index)) continue;
                double value = group switch
                {
                    0 => table.Volume[index],
                    1 => table.Massa[index],
                    _ => table.Energi[index],
                };
                rows.Add(new PokazaniyaListViewModel { GroupName = groupNames[group], Name = names[group][index], Value = value == NSValue ? "НС" : value.ToString(), ValueED = Razdelitel + units[group] });
            }
        }
    }
}
