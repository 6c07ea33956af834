using System;
using System.Collections.Generic;
using System.Resources;

using Microsoft.Practices.Composite.Events;

namespace Win7UI.Infrastructure
{
    public enum DeviceConnectionStatus
    {
        DEVCIE_STATE_CONNECTED,
        DEVCIE_STATE_CONNECTING,
        DEVCIE_STATE_DISCONNECT,
        DEVCIE_STATE_DISCONNECTING
    }

    public delegate void ProfilePropertyChanged();

    public delegate void BaseEventHandler(IntPtr param, uint paramSize);

    /// <summary>
    /// Keeps the handlers that a profile service registers for the events it receives.
    /// </summary>
    public class BaseProfileService
    {
        private readonly Dictionary<int, BaseEventHandler> handlers = new Dictionary<int, BaseEventHandler>();

        protected void RegisterEventHandler(int key, BaseEventHandler handler)
        {
            handlers[key] = handler;
        }

        /// <summary>
        /// Gives null for a key that was never registered.
        /// </summary>
        protected BaseEventHandler GetEventHandler(int key)
        {
            BaseEventHandler handler;
            handlers.TryGetValue(key, out handler);
            return handler;
        }
    }

    /// <summary>
    /// One per program; the program puts the device address here at startup.
    /// </summary>
    public class ApplicationInfo
    {
        public static readonly ApplicationInfo Instance = new ApplicationInfo();

        public DeviceAddress Address = new DeviceAddress();
    }

    public class DeviceAddress
    {
        /// <summary>
        /// The address's six bytes.
        /// </summary>
        public byte[] addr = new byte[6];
    }

    public class ViewRequestedEvent : CompositeEvent<String>
    {
    }

    public static class CommData
    {
        private static readonly ResourceManager resources = new ResourceManager("Prism.Modules.Audio.Strings", typeof(CommData).Assembly);

        public static String GetStringFromResource(String id)
        {
            return resources.GetString(id);
        }
    }
}
