using System.Runtime.InteropServices;

using CommApiInterop.Win32;

namespace Prism.Modules.Audio
{
    public static class AudioUtil
    {
        // Link ids.
        public const int AUDIO_SRC = 1;
        public const int AUDIO_SINK = 2;
        public const int AUDIO_HF_TERMINAL = 3;

        // Link states; each stays below 16, as the handler keys need.
        public const int AUDIO_DISCONNECTED = 0;
        public const int AUDIO_CONNECTED = 1;
        public const int AUDIO_CONNECTING = 2;

        // Operations.
        public const int AUDIO_GETSTATUS = 0;
        public const int AUDIO_CONNECT = 1;
        public const int AUDIO_DISCONNECT = 2;

        public const int AUDIO_FLAG_UI = 1;
    }

    /// <summary>
    /// A command sent to the tray service.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioCmd
    {
        public int flag;
        public int operation;
        public int audioId;
        public BLUETOOTH_ADDRESS addr;
    }

    /// <summary>
    /// A link's state as the tray service reports it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioEvent
    {
        public int flag;
        public int audioId;
        public int status;
        public BLUETOOTH_ADDRESS addr;
    }
}
