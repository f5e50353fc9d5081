/*
 * Asks for Bluetooth permission on Android only and reports whether it ended up granted; other
 * platforms return true without any check.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace QuaviTec
{
    public static class PermissionsService
    {
        public static async Task<bool> RequestBluetoothPermissions()
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                PermissionStatus status_Bluetooth = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
                if (status_Bluetooth != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.Bluetooth>();
                }
                // The status is read again after the request, so the result reflects what the user
                // actually allowed.
                status_Bluetooth = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
                if (status_Bluetooth == PermissionStatus.Granted)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }

}
