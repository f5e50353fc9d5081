using System.Runtime.InteropServices;
using System.Text;

namespace QuaviTec;

public class Converts
{

    /// <summary>
    /// Copies a marshalable struct into a new byte array of exactly its unmanaged size; the caller
    /// gets a copy and the struct itself is not changed.
    /// </summary>
    public byte[] StructuraToByte(object structura)//преобразуем структуру в байты
    {
        int size = Marshal.SizeOf(structura);//определяем размер стурктуры

        byte[] arr = new byte[size];//создаем нужного размера массив байт

        IntPtr ptr = Marshal.AllocHGlobal(size);//аллоцируем глобальную память

        Marshal.StructureToPtr(structura, ptr, false);//память новая, старого содержимого в ней нет

        Marshal.Copy(ptr, arr, 0, size);//копируем в массив байт

        Marshal.FreeHGlobal(ptr);//освобождаем выделенную под структуру память

        return arr;
    }

    /// <summary>
    /// Overwrites the struct's bytes in place from data. When data is shorter than the struct, only
    /// the leading bytes change and the rest keep their old values; extra input bytes are ignored.
    /// The struct must be blittable to be pinned.
    /// </summary>
    unsafe public object ByteToStructura(byte[] data, object structura)//записываем данные в структуру
    {
        int count = Math.Min(data.Length, Marshal.SizeOf(structura));//не выходим за размер структуры

        GCHandle handle = GCHandle.Alloc(structura, GCHandleType.Pinned);
        IntPtr p = handle.AddrOfPinnedObject();

        for (int i = 0; i < count; i++)
        {
            ((byte*)p)[i] = data[i];
        }

        handle.Free();

        return structura;
    }

    public byte[] GetBytesFromASCIIString(string Str)
    {
        // The result is one byte longer than the string to hold a trailing zero terminator; each
        // char is cut to its low byte.
        byte[] res = new byte[Str.Length + 1];
        for (int i = 0; i < Str.Length; i++)
            res[i] = (byte)Str[i];
        res[Str.Length] = 0;
        return res;
    }

    public string GetStringFromBytes(byte[] buffer, int Start, int End)
    {
        string str = "";

        // End is the end index, not a count: bytes Start through End-1 are read, so Start=2, End=5
        // gives three chars.
        for (int i = Start; i < End; i++)
            str += (char)(buffer[i]);

        return str;
    }

    unsafe public void GetFixedBytesFromAnsiString(string str, sbyte* data, int MaxLenData)
    {
        int i = 0;
        // At most MaxLenData chars are written, so a longer str is cut; the rest of the buffer is
        // zero filled only when it is shorter.
        for (; i < str.Length && i < MaxLenData; i++) data[i] = (sbyte)str[i];
        for (; i < MaxLenData; i++) data[i] = 0;
    }

    unsafe public string GetStringFromFixedBytes(sbyte* buffer, int bufferMAXLen)
    {
        string str = "";

        bool FoundEnd = false;
        for (int i = 0; i < bufferMAXLen; i++)
        {
            // A carriage return or zero byte ends the string. If neither turns up within
            // bufferMAXLen, the text is dropped and an empty string is returned.
            if (buffer[i] == '\r' || buffer[i] == '\0' || buffer[i] == 0x00)
            {
                FoundEnd = true;
                break;
            }
            else
                str += (char)(buffer[i]);
        }

        if (FoundEnd)
            return str;
        else
            return "";
    }

    unsafe public string GetUniStringFromFixedBytes(byte* buffer, int bufferMAXLen)
    {
        //Получить строку в кодировке UTF8 из фиксированных 
        UTF8Encoding utf8 = new UTF8Encoding();

        byte[] arr = new byte[bufferMAXLen];

        for (int i = 0; i < bufferMAXLen; i++)
            arr[i] = buffer[i];

        // Every byte is decoded; the zero padding after the text is trimmed from the result.
        return utf8.GetString(arr).TrimEnd('\0');

    }

    unsafe public void GetUniFixedBytesFromString(string str, byte* data, int StartDataIndex, int MaxLenData)
    {//Трансформирования строки в массив байт в кодировке UTF8

        byte[] arr = (new UTF8Encoding()).GetBytes(str);
        int i = 0;
        // The buffer is written from StartDataIndex; MaxLenData counts bytes from there, so
        // padding fills StartDataIndex..StartDataIndex+MaxLenData-1; bytes past that are not written.
        for (; i < arr.Length && i < MaxLenData; i++) data[i + StartDataIndex] = arr[i];
        for (; i < MaxLenData; i++) data[i + StartDataIndex] = 0;
    }



}
