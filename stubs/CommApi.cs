// Stand-in for the Bluetooth stack's interop library. Its dispatcher links the program to the
// Bluetooth tray service, a device's host that is not rebuilt here: Invoke hands each command to
// whoever plays the tray (a test, the example), and Notify hands the tray's events to the observers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CommApiInterop
{
    public interface ICommApiObserver
    {
        void OnCommApiNotify(Guid serviceId, uint eventType, IntPtr param, uint paramSize);
    }

    public static class CommApi
    {
        public static readonly CommApiDispatcher BtTrayDispatcher = new CommApiDispatcher();

        /// <summary>
        /// The six address bytes followed by two zero bytes.
        /// </summary>
        public static byte[] ToRaw8BloothAddress(byte[] addr)
        {
            byte[] raw = new byte[8];
            Array.Copy(addr, raw, 6);
            return raw;
        }

        public static uint GetSizeOf<T>()
        {
            return (uint)Marshal.SizeOf(typeof(T));
        }
    }

    public class CommApiDispatcher
    {
        private readonly List<ICommApiObserver> observers = new List<ICommApiObserver>();

        /// <summary>
        /// Raised for every command sent to the tray, with a copy of the command's bytes.
        /// </summary>
        public event Action<Guid, String, byte[]> CommandInvoked;

        public IDisposable Subscribe(ICommApiObserver observer)
        {
            lock (observers)
            {
                observers.Add(observer);
            }
            return new Subscription(this, observer);
        }

        public void Invoke(Guid serviceId, String command, IntPtr param, uint paramSize)
        {
            byte[] data = new byte[paramSize];
            Marshal.Copy(param, data, 0, data.Length);
            Action<Guid, String, byte[]> handler = CommandInvoked;
            if (handler != null)
            {
                handler(serviceId, command, data);
            }
        }

        public void Notify(Guid serviceId, uint eventType, IntPtr param, uint paramSize)
        {
            ICommApiObserver[] current;
            lock (observers)
            {
                current = observers.ToArray();
            }
            foreach (ICommApiObserver observer in current)
            {
                observer.OnCommApiNotify(serviceId, eventType, param, paramSize);
            }
        }

        private class Subscription : IDisposable
        {
            private readonly CommApiDispatcher dispatcher;
            private readonly ICommApiObserver observer;

            public Subscription(CommApiDispatcher dispatcher, ICommApiObserver observer)
            {
                this.dispatcher = dispatcher;
                this.observer = observer;
            }

            public void Dispose()
            {
                lock (dispatcher.observers)
                {
                    dispatcher.observers.Remove(observer);
                }
            }
        }
    }
}

namespace CommApiInterop.Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BLUETOOTH_ADDRESS
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] rgBytes;
    }
}
