using System.Runtime.InteropServices;

namespace SyvaRel
{
    /// <summary>
    /// The device's tables, byte for byte as they travel in the packets (Converts.StructuraToByte
    /// and ByteToStructura copy them whole): packed, blittable, little-endian. Arrays indexed by
    /// channel hold 8 entries, channel 1 first; arrays of readings follow the label arrays of
    /// PokazaniyaFunctions, so index i of Temperatura is the value named TekyshieTemperatura[i].
    /// The launcher reads IdentificationTable through QuaviTec.Structures, which derives from this.
    /// </summary>
    public unsafe class Structures
    {
        /// <summary>Year counts from 2000 (24 is 2024).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct datetime
        {
            public byte Second;
            public byte Minute;
            public byte Hour;
            public byte Day;
            public byte Month;
            public byte Year;
        }

        /// <summary>Command 2: the firmware version, e.g. "v3.1.7", zero-terminated.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IdentificationTable
        {
            public fixed sbyte VersionESP32[10];
        }

        /// <summary>Command 27: read in the info chain; the pages use none of its fields.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct measuringConfigTable
        {
        }

        /// <summary>Command 24: the interfaces fitted in the device (1 fitted).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct interfaceConfigTable
        {
            public byte LoRa_Switch;
        }

        /// <summary>
        /// Command 4 reads it; 14 and 20 write it. Holds the computer options, the cold-water
        /// parameters (switch: 0 not used, 1 from a channel, 2 set by hand) and the sensor settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LoadTable
        {
            public uint Serial_number;
            public byte work_function;
            /// <summary>Measuring period in seconds: 5, 10, 30, 60, 120, 300 or 600.</summary>
            public ushort time_integrirov;
            public byte ActionsOnSwitchOffPitanie;
            public datetime StartHeatdate;
            public datetime EndHeatdate;

            public byte CountPodSystemsYchetaTY;
            public byte CountUsedNumberChenal;
            public byte CountUsedQperemen;
            public byte CountUsedDeltaMassaPeremen;

            public byte switch_TemperaturaColdWater;
            public byte NumChenal_TemperaturaColdWater;
            public float tx_summer;
            public float tx_winter;
            public byte switch_DavlenieColdWater;
            public byte NumChenal_DavlenieColdWater;
            public float Px_summer;
            public float Px_winter;
            public byte switch_RasxodColdWater;
            public byte NumChenal_RasxodColdWater;

            public fixed byte switch_temperatura[8];
            public fixed byte type_datchikov_temperatur[8];
            public fixed byte ro_datchikov_temperatur[8];
            public fixed float temperatura_value[8];
            public fixed float temperatura_MinValue[8];
            public fixed float temperatura_MaxValue[8];

            public fixed byte switch_davlenie[8];
            public fixed float davlenie_P_max[8];
            public fixed float davlenie_Io[8];
            public fixed float davlenie_Imax[8];
            public fixed float davlenie_value[8];
            public fixed float davlenie_value_ON_NS[8];

            public fixed byte switch_volume[8];
            public fixed float rasxod_Bimpulsa[8];
            public fixed float rasxod_MinValue[8];
            public fixed float rasxod_PerValue[8];
            public fixed float rasxod_MaxValue[8];
        }

        /// <summary>
        /// Command 9 reads it, 22 writes it. Strings are ANSI, zero-padded to the buffer's length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NotSecurityOptionsTable
        {
            public fixed sbyte INF_IP[28];
            public fixed sbyte INF_port[6];
            public fixed sbyte INF_Login[12];
            public fixed sbyte INF_Password[12];
            public byte switch_GSM_modul;
            public byte GSM_wait;
            public byte GSM_timeconnect;
            /// <summary>0 off, 1 client, 2 access point.</summary>
            public byte switch_WiFi_modul;
            public byte WiFi_powermode;
            public byte WiFi_timeconnect;
            public fixed sbyte WiFi_ssid[28];
            public fixed sbyte WiFi_Password[12];
            public byte switch_Bluetooth_modul;
            public byte switch_LoRa_modul;
        }

        /// <summary>
        /// One heat-accounting subsystem (command 5 reads one by index in Option1, 15 adds one).
        /// Its channels are FirstUsedNumberChenal .. FirstUsedNumberChenal + CountChenals - 1
        /// (0-based). The formulas are the indexes chosen in AddNewPodsystemPage's rows, 255 where
        /// a row is not used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PodSystemaYchetaTY
        {
            /// <summary>UTF-8, zero-padded.</summary>
            public fixed byte Name[18];
            public fixed byte CountChenals[1];
            public fixed byte FirstUsedNumberChenal[1];
            /// <summary>0 without, 1 with the ambient temperature.</summary>
            public byte UseTemperatOkrSredu;
            public fixed byte MassaFormula[4];
            public fixed byte QFormula[4];
        }

        /// <summary>Command 6: the archive's state.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct StatusTable
        {
            public datetime StartMagazinZapDateTime;
            public datetime StartChasovueMagazinZapDateTime;
            public datetime EndChasovueMagazinZapDateTime;
            public uint CountChasovueArxivZap;
            public datetime StartSytochnueMagazinZapDateTime;
            public datetime EndSytochnueMagazinZapDateTime;
            public uint CountSytochnueArxivZap;
            public datetime StartMesyachnueMagazinZapDateTime;
            public datetime EndMesyachnueMagazinZapDateTime;
            public uint CountMesyachnueArxivZap;
            public datetime StartSummarnueMagazinZapDateTime;
            public uint CountSummarnueArxivZap;
        }

        /// <summary>
        /// Command 30 (current values) and the hourly, daily and monthly archive records (50, 52,
        /// 54). A value the device cannot give is -100 (PokazaniyaFunctions.NSValue). NS holds the
        /// codes of the abnormal situations, one per subsystem, 0 for none.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PokazaniyaTable
        {
            public datetime date_time;
            public fixed float Temperatura[14];
            public fixed float Davlenie[13];
            public fixed float Obemnui_rasxod[13];
            public fixed float Massovui_rasxod[13];
            public fixed float Energi[12];
            public fixed byte NS[8];
        }

        /// <summary>Command 32 (accumulated values) and the summary archive records (56).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SummarnueTable
        {
            public datetime date_time;
            public fixed double Volume[13];
            public fixed double Massa[13];
            public fixed double Energi[12];
        }

        /// <summary>Command 90: the GSM modem's state (flags 1 yes, 0 no).</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct GSMStatus
        {
            public byte GSM_NowMode;
            public byte GSM_ATOK;
            public byte AT_CSMINS;
            public byte AT_CREG;
            public byte IsConnectedToServer;
            public byte AT_CBC;
            public byte AT_CSQ;
            public float AT_BALANCE;
        }

        /// <summary>Command 110: the Wi-Fi module's state.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WIFIStatus
        {
            public fixed byte SwitchModule[1];
            public fixed byte IsConnectedToSSID[1];
            public fixed byte IsConnectedToServer[1];
            public fixed byte Status[1];
            public sbyte RSSI;
            public fixed sbyte IP[16];
        }
    }
}
