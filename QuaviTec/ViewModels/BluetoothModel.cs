/*
 * Holds one Bluetooth device's display values as bindable properties; each setter goes through
 * SetProperty, which stores the new value and raises PropertyChanged only when it differs from the
 * stored one.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Plugin.BLE.Abstractions.Contracts;

namespace QuaviTec.ViewModels
{
    /// <summary>
    /// One row of the Bluetooth device list; the row's button passes device to ButtonCommand.
    /// </summary>
    public class BluetoothModel : ObservableObject
    {
        /// <summary>
        /// These fields are written only through the setters below, so every change is announced to
        /// bindings.
        /// </summary>
        private IDevice _device;
        private string _name;
        private string _rssi;
        private string _image;
        private bool _isEnableButton;
        private ICommand _buttonCommand;

        public IDevice device { get => _device; set => SetProperty(ref _device, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string Rssi { get => _rssi; set => SetProperty(ref _rssi, value); }
        public string Image { get => _image; set => SetProperty(ref _image, value); }
        public bool IsEnableButton { get => _isEnableButton; set => SetProperty(ref _isEnableButton, value); }
        /// <summary>
        /// The command is itself a notifying property, so a bound button picks up a command
        /// assigned after the row was created.
        /// </summary>
        public ICommand ButtonCommand { get => _buttonCommand; set => SetProperty(ref _buttonCommand, value); }
    }
}
