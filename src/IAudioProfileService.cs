/*
 * Gives each of the three links (audio source, A2DP sink and hands-free) a status, an event raised
 * when it changes, and a call to connect and to disconnect it.
 */
using Win7UI.Infrastructure;

namespace Prism.Modules.Audio
{
    /// <summary>
    /// What the shell's views use the audio service through.
    /// </summary>
    public interface IAudioProfileService
    {
        event ProfilePropertyChanged OnAudioSrcStatusChanged;
        event ProfilePropertyChanged OnA2dpSnkStatusChanged;
        event ProfilePropertyChanged OnHFStatusChanged;

        DeviceConnectionStatus AudioSrcStatus { get; }
        DeviceConnectionStatus A2dpSnkStatus { get; }
        DeviceConnectionStatus HFStatus { get; }

        /// <summary>
        /// The tests call this once, before any connect or disconnect, and read three status
        /// queries from it.
        /// </summary>
        void InitializeService();
        void ConnectAudioSrc();
        void DisconnectAudioSrc();
        void ConnectA2dpSnk();
        void DisconnectA2dpSnk();
        void ConnectHF();
        void DisconnectHF();
    }
}
