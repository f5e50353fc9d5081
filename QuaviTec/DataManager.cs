/*
 * Runs the first stage of the exchange with the device and then passes later packets to a
 * dynamically loaded module. OnConnect stores the chosen interface and sends command 1.
 * ConnectedSendData sends through that stored interface, so OnConnect must run before anything is
 * sent. While App.ModuleClass is null, DataReceiveManager handles the handshake: commands 0 and 1
 * lead to a request for command 2. Command 2 fills the identification table and loads the module
 * that matches the version.
 */
namespace QuaviTec;

public class DataManager
{
    public enum connectInterface { None, Bluetooth, ComPort, TcpIpClient, TcpIpServer }
    public delegate void DataSendHandler(byte[] Data, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4);
    connectInterface ConnectInterface;

    Converts CONVERTS = new Converts();
    public async Task<int> DataReceiveManager(App.SendDataEventHandler SendData, UInt16 Command, byte Option1, byte Option2,
                                             byte Option3, byte Option4, byte[] DataReceive)
    {//Обработка данных и команд, полученных от тепловычислителя
        // In this stage only commands 0, 1 and 2 are handled. Any other command falls through to
        // return 0.
        if (App.ModuleClass == null)//первая стадия - захватили устройство
        {
            switch (Command)
            {
                case 0:
                case 1:
                    return await SendData(null, 2, 0, 0, 0, 0);

                case 2:
                    {
                        // Only min(DataReceive length, structure size) bytes are copied. A shorter
                        // packet leaves the remaining fields as they were.
                        App.IdentificationTable = (QuaviTec.Structures.IdentificationTable)
                            CONVERTS.ByteToStructura(DataReceive, App.IdentificationTable);//получили табл. конфигурации 

                        //Ищем модуль, соответсвтующий версии ПО основного устройства
                        //загрузка dll модуля в память (на первом этапе вызывается без содержимого элемента управления ContentPage)
                        string version = GetVersionPO();
                        // On failure the connection window shows a message that the version is not
                        // supported and 0 is returned. On success 1 is returned.
                        if (!await App.app.LoadModule(version, SendData))
                        {
                            App.connectionContent.SetMessage("Версия ПО тепловычислителя (" + version +
                                      ") не поддерживается данным конфигуратором. Обновите конфигуратор");
                            App.connectionContent.SetWindowSize(350, 140);
                            App.connectionContent.SetButtonText("OK");

                            return 0;
                        }
                        return 1;
                    }
            }
        }
        else//дальнейшие стадии посылок идут в модуль
        {
            // Reflection looks up a method named ReceiveData on the module's runtime type and
            // passes the six values in this order. Its return value is ignored, and the method
            // returns 0.
            App.ModuleClass.GetType().GetMethod("ReceiveData").Invoke(App.ModuleClass, new object[] { Command, Option1, Option2, Option3, Option4, DataReceive });
        }
        return 0;
    }




    public DataManager()
    {
    }

    public async Task<int> OnConnect(connectInterface ConnectInterface_in)
    {
        ConnectInterface = ConnectInterface_in;
        return await ConnectedSendData(null, 1, 0, 0, 0, 0);
    }

    public async Task<int> ConnectedSendData(byte[] Data, UInt16 Command, byte Option1, byte Option2, byte Option3, byte Option4)
    {
        int result = 0;

        // Interfaces with no case here send nothing and return 0.
        switch (ConnectInterface)
        {
            case connectInterface.Bluetooth:
                result = await App.BLEClass.SendData(Data, Command, Option1, Option2, Option3, Option4);
                break;
            case connectInterface.ComPort:
                result = await App.ComPort.SendData(Data, Command, Option1, Option2, Option3, Option4);
                break;
            case connectInterface.TcpIpClient:
                result = await App.tcpIPclientPage.SendData(Data, Command, Option1, Option2, Option3, Option4);
                break;
            case DataManager.connectInterface.TcpIpServer:
                result = await App.TCPIPserver.SendData(Data, Command, Option1, Option2, Option3, Option4);
                break;
        }

        return result;
    }


    public unsafe string GetVersionPO()
    {
        var ID = App.IdentificationTable;

        // The read stops at the first '\r' or zero byte. If neither appears within 10 bytes, the
        // result is "".
        string version = CONVERTS.GetStringFromFixedBytes(ID.VersionESP32, 10);
        int lastDot = version.LastIndexOf('.');
        // The last dot and everything after it are dropped, so "1.2.3" becomes "1.2". A string
        // with no dot is returned whole.
        return lastDot < 0 ? version : version.Substring(0, lastDot);
    }

}
