// Stands for the heat computer (firmware v3.1) that the configurator talks to: it keeps the device's
// tables in memory, starting from a small JSON data file, and answers each command of the
// launcher and the module the way the module's DataManager reads it (Structures gives the bytes).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaviTec;
using SyvaRel;
using static SyvaRel.Structures;

namespace Device;

/// <summary>
/// The starting values of the device, as the data file gives them (camelCase keys). Arrays of
/// readings are indexed as in PokazaniyaTable and SummarnueTable (t1 first); entries the file
/// leaves out are -100 (not available) for readings and 0 for accumulated values.
/// </summary>
public class DeviceData
{
    public uint SerialNumber { get; set; }
    public string Version { get; set; }
    public DateTime Clock { get; set; }
    /// <summary>First and last hourly record; daily, monthly and summary records cover the same span.</summary>
    public DateTime ArchiveFrom { get; set; }
    public DateTime ArchiveTo { get; set; }
    /// <summary>
    /// An archive date whose hourly, daily and monthly records read back with an impossible month
    /// (13), as from a damaged cell; none if not given.
    /// </summary>
    public DateTime? DamagedRecord { get; set; }
    public bool WriteProtection { get; set; }
    public List<SubsystemData> Subsystems { get; set; }
    public float[] Temperature { get; set; }
    public float[] Pressure { get; set; }
    public float[] VolumeFlow { get; set; }
    public float[] MassFlow { get; set; }
    public float[] Energy { get; set; }
    public double[] VolumeTotal { get; set; }
    public double[] MassTotal { get; set; }
    public double[] EnergyTotal { get; set; }

    /// <summary>
    /// The built-in device.json, with each top-level key of the given file (if any) put in its place.
    /// </summary>
    public static DeviceData Load(string path)
    {
        using var stream = typeof(DeviceData).Assembly.GetManifestResourceStream("device.json");
        JsonObject data = JsonNode.Parse(stream).AsObject();
        if (path != null)
        {
            foreach (var property in JsonNode.Parse(File.ReadAllText(path)).AsObject())
            {
                data[property.Key] = property.Value?.DeepClone();
            }
        }
        return data.Deserialize<DeviceData>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }
}

/// <summary>
/// One subsystem: channels follow those of the subsystems before it. The formulas are the row
/// indexes of AddNewPodsystemPage; rows not given are 255 (not used).
/// </summary>
public class SubsystemData
{
    public string Name { get; set; }
    public int Channels { get; set; }
    public byte UseTemperatOkrSredu { get; set; }
    public int[] MassaFormula { get; set; }
    public int[] QFormula { get; set; }
}

public unsafe class HeatComputer
{
    const float NS = -100;
    // Status codes in Option1 of a write's answer, as the module's DataManager reads them.
    const byte Done = 1;

    readonly Converts CONVERTS = new Converts();

    DateTime ClockBase;
    DateTime ClockSetAt;
    readonly bool WriteProtection;
    readonly string Version;
    readonly DateTime? DamagedRecord;

    LoadTable Load;
    NotSecurityOptionsTable Options;
    readonly List<PodSystemaYchetaTY> Subsystems = new List<PodSystemaYchetaTY>();

    // Current readings (rates for flows and energy) and the accumulated values at AccumulatedAt.
    readonly float[] Temperature, Pressure, VolumeFlow, MassFlow, Energy;
    double[] VolumeTotal, MassTotal, EnergyTotal;
    DateTime AccumulatedAt;

    readonly List<PokazaniyaTable> Hourly = new List<PokazaniyaTable>();
    readonly List<PokazaniyaTable> Daily = new List<PokazaniyaTable>();
    readonly List<PokazaniyaTable> Monthly = new List<PokazaniyaTable>();
    readonly List<SummarnueTable> Summary = new List<SummarnueTable>();

    GSMStatus Gsm;
    WIFIStatus Wifi;
    readonly LogRing GsmLog = new LogRing();
    readonly LogRing WifiLog = new LogRing();

    public HeatComputer(DeviceData data)
    {
        ClockBase = data.Clock;
        ClockSetAt = DateTime.Now;
        WriteProtection = data.WriteProtection;
        Version = data.Version;
        DamagedRecord = data.DamagedRecord;

        Temperature = Fill(data.Temperature, 14, NS);
        Pressure = Fill(data.Pressure, 13, NS);
        VolumeFlow = Fill(data.VolumeFlow, 13, NS);
        MassFlow = Fill(data.MassFlow, 13, NS);
        Energy = Fill(data.Energy, 12, NS);
        VolumeTotal = Fill(data.VolumeTotal, 13, 0d);
        MassTotal = Fill(data.MassTotal, 13, 0d);
        EnergyTotal = Fill(data.EnergyTotal, 12, 0d);
        AccumulatedAt = data.Clock;

        foreach (var s in data.Subsystems)
        {
            var sub = new PodSystemaYchetaTY();
            byte[] name = Encoding.UTF8.GetBytes(s.Name);
            for (int i = 0; i < 18; i++) sub.Name[i] = i < name.Length ? name[i] : (byte)0;
            sub.CountChenals[0] = (byte)s.Channels;
            sub.FirstUsedNumberChenal[0] = (byte)Subsystems.Sum(x => x.CountChenals[0]);
            sub.UseTemperatOkrSredu = s.UseTemperatOkrSredu;
            for (int i = 0; i < 4; i++)
            {
                sub.MassaFormula[i] = s.MassaFormula != null && i < s.MassaFormula.Length ? (byte)s.MassaFormula[i] : (byte)255;
                sub.QFormula[i] = s.QFormula != null && i < s.QFormula.Length ? (byte)s.QFormula[i] : (byte)255;
            }
            Subsystems.Add(sub);
        }

        Load.Serial_number = data.SerialNumber;
        Load.work_function = 0;
        Load.time_integrirov = 60;
        Load.ActionsOnSwitchOffPitanie = 0;
        Load.StartHeatdate = new datetime { Day = 15, Month = 10, Year = 14 };
        Load.EndHeatdate = new datetime { Day = 15, Month = 5, Year = 14 };
        Load.switch_TemperaturaColdWater = 2;
        Load.tx_summer = 15;
        Load.tx_winter = 5;
        Load.switch_DavlenieColdWater = 2;
        Load.Px_summer = 0.3f;
        Load.Px_winter = 0.3f;
        Load.switch_RasxodColdWater = 0;
        for (int k = 0; k < 8; k++)
        {
            // Every channel is measured by its sensor (mode 0), so a subsystem added later finds it so.
            Load.switch_temperatura[k] = 0;
            Load.temperatura_value[k] = Temperature[k] == NS ? 0 : Temperature[k];
            Load.temperatura_MinValue[k] = 0;
            Load.temperatura_MaxValue[k] = 150;
            Load.switch_davlenie[k] = 0;
            Load.davlenie_P_max[k] = 1.6f;
            Load.davlenie_Io[k] = 4;
            Load.davlenie_Imax[k] = 20;
            Load.davlenie_value[k] = Pressure[k] == NS ? 0 : Pressure[k];
            Load.davlenie_value_ON_NS[k] = Load.davlenie_value[k];
            Load.switch_volume[k] = 0;
            Load.rasxod_Bimpulsa[k] = 0.01f;
            Load.rasxod_MinValue[k] = 0.1f;
            Load.rasxod_PerValue[k] = 1;
            Load.rasxod_MaxValue[k] = 30;
        }
        UpdateCounts();

        fixed (sbyte* p = Options.INF_IP) CONVERTS.GetFixedBytesFromAnsiString("192.168.1.10", p, 28);
        fixed (sbyte* p = Options.INF_port) CONVERTS.GetFixedBytesFromAnsiString("5000", p, 6);
        fixed (sbyte* p = Options.INF_Login) CONVERTS.GetFixedBytesFromAnsiString("device", p, 12);
        fixed (sbyte* p = Options.INF_Password) CONVERTS.GetFixedBytesFromAnsiString("12345", p, 12);
        Options.GSM_wait = 30;
        Options.GSM_timeconnect = 10;
        Options.WiFi_timeconnect = 10;
        fixed (sbyte* p = Options.WiFi_ssid) CONVERTS.GetFixedBytesFromAnsiString("HeatNet", p, 28);
        fixed (sbyte* p = Options.WiFi_Password) CONVERTS.GetFixedBytesFromAnsiString("12345678", p, 12);
        Options.switch_Bluetooth_modul = 1;

        Gsm.AT_CBC = 87;
        Gsm.AT_CSQ = 64;
        Gsm.AT_BALANCE = 150.5f;
        Wifi.Status[0] = 3;

        BuildArchives(data.ArchiveFrom, data.ArchiveTo);
    }

    /// <summary>
    /// Answers one packet: Option1 and Option2 of the answer and its data (sent under the same
    /// command), or null for a command the device does not know. Note says what was answered.
    /// </summary>
    public (byte Option1, byte Option2, byte[] Data)? Answer(Protocol.DataPacketStruct packet, out string note)
    {
        byte[] data = packet.Data ?? new byte[0];
        note = "";
        switch (packet.Command)
        {
            case 1:
                return (0, 0, new byte[0]);
            case 2:
                {
                    var id = new IdentificationTable();
                    CONVERTS.GetFixedBytesFromAnsiString(Version.Length > 9 ? Version[..9] : Version, id.VersionESP32, 10);
                    note = "version " + Version;
                    return (0, 0, CONVERTS.StructuraToByte(id));
                }
            case 27:
                return (0, 0, CONVERTS.StructuraToByte(new measuringConfigTable()));
            case 24:
                return (0, 0, CONVERTS.StructuraToByte(new interfaceConfigTable()));
            case 26:
                note = "clock " + Text(Clock());
                return (0, 0, CONVERTS.StructuraToByte(ToDevice(Clock())));
            case 4:
                return (0, 0, CONVERTS.StructuraToByte(Load));
            case 9:
                return (0, 0, CONVERTS.StructuraToByte(Options));
            case 5:
                if (packet.Option1 >= Subsystems.Count)
                {
                    note = "no subsystem " + packet.Option1;
                    return (packet.Option1, 0, new byte[0]);
                }
                note = "subsystem " + packet.Option1 + " " + SubsystemText(Subsystems[packet.Option1]);
                return (packet.Option1, 0, CONVERTS.StructuraToByte(Subsystems[packet.Option1]));
            case 7:
                {
                    byte[] config = ConfigurationString();
                    note = "configuration " + BitConverter.ToString(config);
                    return (0, 0, config);
                }
            case 30:
                {
                    DateTime now = Clock();
                    note = "current values at " + Text(now);
                    return (0, 0, CONVERTS.StructuraToByte(Record(now, 1, 0.02 * Math.Sin(2 * Math.PI * now.Second / 60))));
                }
            case 32:
                note = "accumulated values at " + Text(Clock());
                return (0, 0, CONVERTS.StructuraToByte(Accumulated(Clock())));
            case 6:
                note = "archives: " + Hourly.Count + " hourly, " + Daily.Count + " daily, " + Monthly.Count + " monthly, " + Summary.Count + " summary";
                return (0, 0, CONVERTS.StructuraToByte(Status()));

            case 50:
            case 52:
            case 54:
                {
                    var list = packet.Command == 50 ? Hourly : packet.Command == 52 ? Daily : Monthly;
                    int i = Find(list.Select(r => FromDevice(r.date_time)).ToList(), data, packet.Option1, packet.Command);
                    note = i < 0 ? "no record" : "record " + Text(FromDevice(list[i].date_time));
                    if (i < 0) return (0, 0, new byte[0]);
                    PokazaniyaTable record = list[i];
                    if (FromDevice(record.date_time) == DamagedRecord) record.date_time.Month = 13;
                    return (1, 0, CONVERTS.StructuraToByte(record));
                }
            case 56:
                {
                    int i = Find(Summary.Select(r => FromDevice(r.date_time)).ToList(), data, packet.Option1);
                    note = i < 0 ? "no record" : "record " + Text(FromDevice(Summary[i].date_time));
                    if (i < 0) return (0, 0, new byte[0]);
                    return (1, 0, CONVERTS.StructuraToByte(Summary[i]));
                }

            case 14:
            case 20:
                if (WriteProtection)
                {
                    note = "write protection";
                    return (packet.Command == 14 ? (byte)2 : (byte)0, 0, CONVERTS.StructuraToByte(Load));
                }
                Load = (LoadTable)CONVERTS.ByteToStructura(data, Load);
                UpdateCounts();
                note = "load table written";
                return (Done, 0, CONVERTS.StructuraToByte(Load));
            case 22:
                Options = (NotSecurityOptionsTable)CONVERTS.ByteToStructura(data, Options);
                note = "options written";
                return (Done, 0, CONVERTS.StructuraToByte(Options));
            case 15:
                {
                    if (WriteProtection)
                    {
                        note = "write protection";
                        return (2, 0, new byte[0]);
                    }
                    var sub = (PodSystemaYchetaTY)CONVERTS.ByteToStructura(data, new PodSystemaYchetaTY());
                    if (data.Length < sizeof(PodSystemaYchetaTY) || Subsystems.Count >= 8 || sub.CountChenals[0] < 1 || sub.CountChenals[0] > 3
                        || Load.CountUsedNumberChenal + sub.CountChenals[0] > 8)
                    {
                        note = "subsystem refused";
                        return (0, 0, new byte[0]);
                    }
                    sub.FirstUsedNumberChenal[0] = Load.CountUsedNumberChenal;
                    Subsystems.Add(sub);
                    UpdateCounts();
                    note = "subsystem added " + SubsystemText(sub);
                    return (Done, 0, new byte[0]);
                }
            case 16:
                if (WriteProtection)
                {
                    note = "write protection";
                    return (2, 0, new byte[0]);
                }
                if (Subsystems.Count == 0)
                {
                    note = "no subsystem to delete";
                    return (0, 0, new byte[0]);
                }
                note = "subsystem deleted " + SubsystemText(Subsystems[^1]);
                Subsystems.RemoveAt(Subsystems.Count - 1);
                UpdateCounts();
                return (Done, 0, new byte[0]);

            case 41:
                if (WriteProtection)
                {
                    note = "write protection";
                    return (0, 0, new byte[0]);
                }
                Hourly.Clear();
                Daily.Clear();
                Monthly.Clear();
                Summary.Clear();
                note = "archives emptied";
                return (Done, 0, new byte[0]);
            case 42:
                if (WriteProtection)
                {
                    note = "write protection";
                    return (0, 0, new byte[0]);
                }
                VolumeTotal = new double[13];
                MassTotal = new double[13];
                EnergyTotal = new double[12];
                AccumulatedAt = Clock();
                note = "accumulated values zeroed";
                return (Done, 0, new byte[0]);
            case 25:
                {
                    if (WriteProtection)
                    {
                        note = "write protection";
                        return (0, 0, new byte[0]);
                    }
                    DateTime set = FromDevice((datetime)CONVERTS.ByteToStructura(data, new datetime()));
                    if (set == DateTime.MinValue)
                    {
                        note = "bad date";
                        return (2, 0, new byte[0]);
                    }
                    // Setting the clock adds no consumption: the accumulated values move with it.
                    AccumulatedAt += set - Clock();
                    ClockBase = set;
                    ClockSetAt = DateTime.Now;
                    note = "clock set to " + Text(set);
                    return (Done, 0, CONVERTS.StructuraToByte(ToDevice(set)));
                }

            case 90:
                {
                    if (Gsm.GSM_NowMode != 3) Gsm.GSM_NowMode = Options.switch_GSM_modul != 0 ? (byte)4 : (byte)0;
                    Gsm.GSM_ATOK = Gsm.AT_CSMINS = Gsm.AT_CREG = Gsm.GSM_NowMode != 0 ? (byte)1 : (byte)0;
                    note = "GSM mode " + Gsm.GSM_NowMode;
                    // A modem that is off reports no voltage, signal or balance.
                    GSMStatus answer = Gsm;
                    if (Gsm.GSM_NowMode == 0)
                    {
                        answer.AT_CBC = answer.AT_CSQ = 0;
                        answer.AT_BALANCE = 0;
                    }
                    return (0, 0, CONVERTS.StructuraToByte(answer));
                }
            case 91:
                {
                    var (log, position) = GsmLog.Take();
                    note = "GSM log " + log.Length + " bytes";
                    return (0, position, log);
                }
            case 92:
                Gsm.GSM_NowMode = 3;
                Gsm.IsConnectedToServer = 1;
                GsmLog.Write("AT+CIPSTART=\"TCP\",\"" + OptionText(0) + "\"," + OptionText(1) + "\r\nCONNECT OK\r\n");
                note = "GSM connected to server";
                return (Done, 0, new byte[0]);
            case 93:
                Gsm.GSM_NowMode = 0;
                Gsm.IsConnectedToServer = 0;
                GsmLog.Write("AT+CIPCLOSE\r\nCLOSE OK\r\n");
                note = "GSM disconnected";
                return (Done, 0, new byte[0]);
            case 94:
                {
                    string number = CONVERTS.GetStringFromBytes(data, 0, data.Length).TrimEnd('\0');
                    GsmLog.Write("AT+CMGS=\"" + number + "\"\r\n+CMGS: 1\r\nOK\r\n");
                    note = "SMS to " + number;
                    return (Done, 0, new byte[0]);
                }
            case 110:
                note = "Wi-Fi status " + Wifi.Status[0];
                return (0, 0, CONVERTS.StructuraToByte(Wifi));
            case 111:
                {
                    var (log, position) = WifiLog.Take();
                    note = "Wi-Fi log " + log.Length + " bytes";
                    return (0, position, log);
                }
            case 112:
                {
                    string ssid = OptionText(2);
                    Wifi.SwitchModule[0] = Wifi.IsConnectedToSSID[0] = Wifi.IsConnectedToServer[0] = 1;
                    Wifi.Status[0] = 4;
                    Wifi.RSSI = -58;
                    fixed (sbyte* p = Wifi.IP) CONVERTS.GetFixedBytesFromAnsiString("192.168.0.57", p, 16);
                    WifiLog.Write("Connecting to " + ssid + "\r\nGot IP 192.168.0.57\r\nConnected to server " + OptionText(0) + ":" + OptionText(1) + "\r\n");
                    note = "Wi-Fi connected";
                    return (Done, 0, new byte[0]);
                }
            case 113:
                Wifi = new WIFIStatus();
                Wifi.Status[0] = 3;
                WifiLog.Write("Disconnected\r\n");
                note = "Wi-Fi disconnected";
                return (Done, 0, new byte[0]);
        }
        return null;
    }

    public DateTime Clock()
    {
        DateTime now = ClockBase + (DateTime.Now - ClockSetAt);
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
    }

    /// <summary>Keeps the load table's subsystem counts in step with the subsystems held.</summary>
    void UpdateCounts()
    {
        Load.CountPodSystemsYchetaTY = (byte)Subsystems.Count;
        Load.CountUsedNumberChenal = (byte)Subsystems.Sum(s => s.CountChenals[0]);
        Load.CountUsedQperemen = (byte)Subsystems.Count(s => HasCombinedQ(s));
        Load.CountUsedDeltaMassaPeremen = (byte)Subsystems.Count(s => HasDeltaMassa(s));
    }

    // With 2 or 3 channels the row after the channels' own rows is the combined Q (Qa, Qb, ...)
    // and the mass difference (dGm1, dGm2, ...).
    static bool HasCombinedQ(PodSystemaYchetaTY s) => s.CountChenals[0] >= 2 && s.QFormula[s.CountChenals[0]] != 255;
    static bool HasDeltaMassa(PodSystemaYchetaTY s) => s.CountChenals[0] >= 2 && s.MassaFormula[s.CountChenals[0]] != 255;

    /// <summary>
    /// Per subsystem: the 18-byte name, then one byte per value shown (group in the high four bits:
    /// 0 temperature, 1 pressure, 2 volume flow, 3 mass flow, 4 energy; index in the low four), then 255.
    /// </summary>
    byte[] ConfigurationString()
    {
        var config = new List<byte>();
        int q = 0, m = 0;
        foreach (var s in Subsystems)
        {
            for (int i = 0; i < 18; i++) config.Add(s.Name[i]);
            for (int k = s.FirstUsedNumberChenal[0]; k < s.FirstUsedNumberChenal[0] + s.CountChenals[0]; k++)
            {
                config.AddRange(new[] { (byte)k, (byte)(0x10 | k), (byte)(0x20 | k), (byte)(0x30 | k), (byte)(0x40 | k) });
            }
            if (HasCombinedQ(s)) config.Add((byte)(0x40 | (8 + q++)));
            if (HasDeltaMassa(s)) config.Add((byte)(0x30 | (9 + m++)));
            if (s.UseTemperatOkrSredu == 1) config.Add(13);
            config.Add(255);
        }
        return config.ToArray();
    }

    /// <summary>
    /// Readings at time t: temperatures and pressures as given, moved by the fraction k; flows and
    /// energy are the rates times hours (1 for the current values, the period's hours for archive
    /// records). -100 stays -100.
    /// </summary>
    PokazaniyaTable Record(DateTime t, double hours, double k)
    {
        var r = new PokazaniyaTable { date_time = ToDevice(t) };
        for (int i = 0; i < 14; i++) r.Temperatura[i] = Vary(Temperature[i], k, 1);
        for (int i = 0; i < 13; i++)
        {
            r.Davlenie[i] = Vary(Pressure[i], k, 1);
            r.Obemnui_rasxod[i] = Vary(VolumeFlow[i], k, hours);
            r.Massovui_rasxod[i] = Vary(MassFlow[i], k, hours);
        }
        for (int i = 0; i < 12; i++) r.Energi[i] = Vary(Energy[i], k, hours);
        return r;
    }

    static float Vary(float value, double k, double hours) => value == NS ? NS : (float)(value * (1 + k) * hours);

    /// <summary>
    /// Accumulated values at time t: those held plus the rates over the hours since; a value held
    /// as -100 (not available) stays -100.
    /// </summary>
    SummarnueTable Accumulated(DateTime t)
    {
        double hours = (t - AccumulatedAt).TotalHours;
        var r = new SummarnueTable { date_time = ToDevice(t) };
        for (int i = 0; i < 13; i++)
        {
            r.Volume[i] = Total(VolumeTotal[i], VolumeFlow[i], hours);
            r.Massa[i] = Total(MassTotal[i], MassFlow[i], hours);
        }
        for (int i = 0; i < 12; i++) r.Energi[i] = Total(EnergyTotal[i], Energy[i], hours);
        return r;
    }

    static double Total(double held, float rate, double hours) => held == NS ? NS : Math.Max(0, held + Rate(rate) * hours);

    static double Rate(float value) => value == NS ? 0 : value;

    /// <summary>
    /// Hourly records from..to (each stamped at the start of its hour), daily records stamped at
    /// midnight and monthly ones on the 1st for each day and month the span touches, their flows
    /// and energy over the part of the period inside the span; a summary record (the accumulated
    /// values) at each daily stamp.
    /// </summary>
    void BuildArchives(DateTime from, DateTime to)
    {
        from = new DateTime(from.Year, from.Month, from.Day, from.Hour, 0, 0);
        to = new DateTime(to.Year, to.Month, to.Day, to.Hour, 0, 0);
        DateTime end = to.AddHours(1);
        double Inside(DateTime a, DateTime b) => Math.Max(0, ((b < end ? b : end) - (a > from ? a : from)).TotalHours);

        for (DateTime t = from; t <= to; t = t.AddHours(1))
            Hourly.Add(Record(t, 1, 0.05 * Math.Sin(2 * Math.PI * t.Hour / 24)));
        for (DateTime d = from.Date; d <= to; d = d.AddDays(1))
        {
            Daily.Add(Record(d, Inside(d, d.AddDays(1)), 0.03 * Math.Sin(2 * Math.PI * d.DayOfYear / 7)));
            Summary.Add(Accumulated(d));
        }
        for (DateTime mo = new DateTime(from.Year, from.Month, 1); mo <= to; mo = mo.AddMonths(1))
            Monthly.Add(Record(mo, Inside(mo, mo.AddMonths(1)), 0));
    }

    StatusTable Status()
    {
        var s = new StatusTable();
        if (Hourly.Count > 0)
        {
            s.StartMagazinZapDateTime = Hourly[0].date_time;
            s.StartChasovueMagazinZapDateTime = Hourly[0].date_time;
            s.EndChasovueMagazinZapDateTime = Hourly[^1].date_time;
        }
        if (Daily.Count > 0)
        {
            s.StartSytochnueMagazinZapDateTime = Daily[0].date_time;
            s.EndSytochnueMagazinZapDateTime = Daily[^1].date_time;
        }
        if (Monthly.Count > 0)
        {
            s.StartMesyachnueMagazinZapDateTime = Monthly[0].date_time;
            s.EndMesyachnueMagazinZapDateTime = Monthly[^1].date_time;
        }
        if (Summary.Count > 0) s.StartSummarnueMagazinZapDateTime = Summary[0].date_time;
        s.CountChasovueArxivZap = (uint)Hourly.Count;
        s.CountSytochnueArxivZap = (uint)Daily.Count;
        s.CountMesyachnueArxivZap = (uint)Monthly.Count;
        s.CountSummarnueArxivZap = (uint)Summary.Count;
        return s;
    }

    /// <summary>
    /// The record asked for by an archive request (its data a datetime): 1 the first at or after
    /// that date (for a daily or monthly request, the one whose day or month holds it, else the
    /// first after it), 2 the first after it, 3 the one at it; -1 when there is none.
    /// </summary>
    int Find(List<DateTime> dates, byte[] data, byte mode, ushort command = 0)
    {
        DateTime at = FromDevice((datetime)CONVERTS.ByteToStructura(data, new datetime()));
        // A daily (52) or monthly (54) record stands for its whole day or month.
        DateTime period = command == 52 ? at.Date : command == 54 ? new DateTime(at.Year, at.Month, 1) : at;
        switch (mode)
        {
            case 1: return dates.FindIndex(d => d >= period);
            case 2: return dates.FindIndex(d => d > at);
            case 3: return dates.FindIndex(d => d == at);
        }
        return -1;
    }

    static datetime ToDevice(DateTime t) => new datetime
    {
        Second = (byte)t.Second, Minute = (byte)t.Minute, Hour = (byte)t.Hour,
        Day = (byte)t.Day, Month = (byte)t.Month, Year = (byte)(t.Year - 2000)
    };

    /// <summary>A device date as DateTime; DateTime.MinValue when its fields form no valid date.</summary>
    static DateTime FromDevice(datetime d)
    {
        try
        {
            return new DateTime(2000 + d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    static string Text(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss");

    string SubsystemText(PodSystemaYchetaTY s)
    {
        int first = s.FirstUsedNumberChenal[0] + 1;
        return "\"" + CONVERTS.GetUniStringFromFixedBytes(s.Name, 18) + "\" channels " + first + "-" + (first + s.CountChenals[0] - 1);
    }

    /// <summary>The server address (0), its port (1) or the Wi-Fi network name (2) from the options.</summary>
    string OptionText(int which)
    {
        NotSecurityOptionsTable o = Options;
        return which == 0 ? CONVERTS.GetStringFromFixedBytes(o.INF_IP, 28)
             : which == 1 ? CONVERTS.GetStringFromFixedBytes(o.INF_port, 6)
             : CONVERTS.GetStringFromFixedBytes(o.WiFi_ssid, 28);
    }

    public string Describe()
    {
        var s = Status();
        return "serial " + Load.Serial_number + ", " + Version + ", clock " + Text(Clock()) + "\n" +
               string.Join("\n", Subsystems.Select((x, i) => "subsystem " + i + " " + SubsystemText(x))) + "\n" +
               "archives: " + s.CountChasovueArxivZap + " hourly, " + s.CountSytochnueArxivZap + " daily, " +
               s.CountMesyachnueArxivZap + " monthly, " + s.CountSummarnueArxivZap + " summary" +
               (Hourly.Count > 0 ? " (" + Text(FromDevice(Hourly[0].date_time)) + " - " + Text(FromDevice(Hourly[^1].date_time)) + ")" : "") +
               (WriteProtection ? "\nwrite protection on" : "");
    }

    static T[] Fill<T>(T[] given, int length, T missing)
    {
        var values = new T[length];
        for (int i = 0; i < length; i++) values[i] = given != null && i < given.Length ? given[i] : missing;
        return values;
    }

    /// <summary>
    /// A modem's terminal log: a 256-byte ring. Take answers what was written since the last take,
    /// oldest text at the write position (Option2), and starts the ring again.
    /// </summary>
    class LogRing
    {
        readonly byte[] Ring = new byte[256];
        int Position;
        bool Wrapped;

        public void Write(string text)
        {
            foreach (char c in text)
            {
                Ring[Position++] = (byte)c;
                if (Position == Ring.Length)
                {
                    Position = 0;
                    Wrapped = true;
                }
            }
        }

        public (byte[] Data, byte Position) Take()
        {
            var answer = (Wrapped ? Ring.ToArray() : Ring[..Position], (byte)Position);
            Position = 0;
            Wrapped = false;
            return answer;
        }
    }
}
