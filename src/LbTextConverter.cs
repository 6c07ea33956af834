/*
 * Turns a DeviceConnectionStatus into a localized label for one-way WPF bindings, looking up the
 * four label strings through CommData once for each converter instance.
 */
using System;
using System.Windows.Data;
using System.Globalization;

using ExtensionToolkit;

using Win7UI.Infrastructure;

namespace Prism.Modules.Audio
{
    [ValueConversion(typeof(DeviceConnectionStatus), typeof(string))]
    public class LbTextConverter : IValueConverter
    {
        /// <summary>
        /// Resource ids resolved in Initialize; Convert returns the strings looked up from them,
        /// not the ids.
        /// </summary>
        private static readonly String CONNECT_RESOURCE_ID = "STATUS_CONNECTED";
        private static readonly String DISCONNECT_RESOURCE_ID = "STATUS_DISCONNECTED";
        private static readonly String CONNECTING_RESOURCE_ID = "STATUS_CONNECTING";
        private static readonly String DISCONNECTING_RESOURCE_ID = "STATUS_DISCONNECTING";

        private String connected;
        private String disconnected;
        private String connecting;
        private String disconnecting;

        /// <summary>
        /// The strings are fetched at construction, so an existing instance does not see a later
        /// change in the resource lookup.
        /// </summary>
        public LbTextConverter()
        {
            Initialize();
        }

        private void Initialize()
        {
            connected = CommData.GetStringFromResource(CONNECT_RESOURCE_ID);
            disconnected = CommData.GetStringFromResource(DISCONNECT_RESOURCE_ID);
            connecting = CommData.GetStringFromResource(CONNECTING_RESOURCE_ID);
            disconnecting = CommData.GetStringFromResource(DISCONNECTING_RESOURCE_ID);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxes directly, so null or a value that is not a DeviceConnectionStatus throws at
            // this cast before reaching the switch.
            DeviceConnectionStatus status = (DeviceConnectionStatus)value;
            switch (status)
            {
                case DeviceConnectionStatus.DEVCIE_STATE_CONNECTED:
                    {
                        return connected;
                    }
                case DeviceConnectionStatus.DEVCIE_STATE_CONNECTING:
                    {
                        return connecting;
                    }
                case DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT:
                    {
                        return disconnected;
                    }
                case DeviceConnectionStatus.DEVCIE_STATE_DISCONNECTING:
                    {
                        return disconnecting;
                    }
                // Any enum number outside the four named states lands here and throws
                // ArgumentException rather than returning a fallback string.
                default:
                    {
                        throw new ArgumentException("BtnTextConverter");
                    }
            }
        }

        /// <summary>
        /// Only Convert is usable; a TwoWay binding through this converter throws when it pushes a
        /// value back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
