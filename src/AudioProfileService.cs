/*
 * Keeps the connection state of the audio source, A2dp sink and HF profiles for the one device
 * address held in ApplicationInfo, and sends connect, disconnect and status-query commands for
 * each profile. InitializeService must run first. On a worker thread it subscribes for
 * notifications, resets the three states, fills in the address, registers nine handlers keyed by
 * profile and state, and then queries all three profiles. Commands go out through SendCmd.
 * Notifications that pass OnCommApiNotify's filters reach the keyed handler, which updates a
 * status property whose setter raises the matching change event only on a real change.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Practices.Composite.Events;

using Win7UI.Infrastructure;
using CommApiInterop;
using CommApiInterop.Win32;
using ExtensionToolkit;

namespace Prism.Modules.Audio
{
    public class AudioProfileService : BaseProfileService,IAudioProfileService,ICommApiObserver
    {
        #region Static Data
        /// <summary>
        /// Notifications are accepted only when they carry this service id, while commands are sent
        /// under AUDIO_BTTRAY_Guid, so the two ids are not interchangeable.
        /// </summary>
        private static Guid AUDIO_COMBINE_Guid = new Guid("0E2E0181-E7D9-4F65-8F7F-B6DB6BA3068A");
        private static Guid AUDIO_BTTRAY_Guid = new Guid("9FA24ACB-2576-4788-8221-46F24E7603A7");
        /// <summary>
        /// This command name is passed with every Invoke call; the profile and the operation travel
        /// inside the marshaled AudioCmd, not in this string.
        /// </summary>
        private static String AudioCommand = "PROCESS_AUDIO_COMMAND";
        #endregion
        /// <summary>
        /// Holds the token returned by the dispatcher subscription made in InitializeService.
        /// </summary>
        private IDisposable action;
        /// <summary>
        /// Copied into every outgoing AudioCmd and compared byte by byte against each incoming
        /// event; its rgBytes stay null until the worker thread has run InitializeService.
        /// </summary>
        private BLUETOOTH_ADDRESS addr;

        /// <summary>
        /// Backing delegates for the three public events; the custom add/remove accessors keep them
        /// private so only the Fire methods invoke them, and a null field means there are no
        /// subscribers.
        /// </summary>
        private ProfilePropertyChanged audioSrcStatusChanged;
        private ProfilePropertyChanged a2dpSnkStatusChanged;
        private ProfilePropertyChanged hfStatusChanged;

        /// <summary>
        /// Current state for each profile, written directly once during initialization and
        /// afterwards only through the private property setters.
        /// </summary>
        private DeviceConnectionStatus audioSrcStatus;
        private DeviceConnectionStatus a2dpSnkStatus;
        private DeviceConnectionStatus hfStatus;

        #region Public Properties
        public event ProfilePropertyChanged OnAudioSrcStatusChanged
        {
            add { audioSrcStatusChanged += value; }
            remove { audioSrcStatusChanged -= value; }
        }

        public event ProfilePropertyChanged OnA2dpSnkStatusChanged
        {
            add { a2dpSnkStatusChanged += value; }
            remove { a2dpSnkStatusChanged -= value; }
        }

        public event ProfilePropertyChanged OnHFStatusChanged
        {
            add { hfStatusChanged += value; }
            remove { hfStatusChanged -= value; }
        }

        #endregion

        /// <summary>
        /// Used by the connected and disconnected handlers to publish the endConnecting view
        /// request.
        /// </summary>
        public readonly IEventAggregator m_eventAgg;

        public AudioProfileService(IEventAggregator eventAggregator)
        {
            m_eventAgg = eventAggregator;
        }

        /// <summary>
        /// Only queues the setup, so when this method returns the address and the handler table may
        /// not be ready yet.
        /// </summary>
        public void InitializeService()
        {
            AsyncWorker.QueueAsyncWorker(delegate(object obj)
            {

                // Subscribing happens before the fields are set, so a notification arriving this
                // early meets an address that is not yet filled in or a handler table that is still
                // empty, and it is dropped.
                action = CommApi.BtTrayDispatcher.Subscribe(this);

                // Setting the fields rather than the properties means this reset raises no change
                // events.
                audioSrcStatus = DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT;
                a2dpSnkStatus = DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT;
                hfStatus = DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT;

                addr = new BLUETOOTH_ADDRESS();
                // Converts the application's stored address into the raw byte form that commands
                // carry and that OnCommApiNotify compares against.
                addr.rgBytes = CommApi.ToRaw8BloothAddress(ApplicationInfo.Instance.Address.addr);

                Initialize();
            }, null);
        }

        private void Initialize()
        {
            Logging.Info("Invoke AudioProfileService::Initialize().");
            // Each key puts the profile id above the low four bits and the state in them; for
            // example, profile id 2 with state 1 gives 0x21. OnCommApiNotify builds the same key
            // from each event, so keys stay distinct only while state values are below 16.
            base.RegisterEventHandler(AudioUtil.AUDIO_SRC << 4 | AudioUtil.AUDIO_CONNECTED, this.OnAudioSrcConnected);
            base.RegisterEventHandler(AudioUtil.AUDIO_SRC << 4 | AudioUtil.AUDIO_DISCONNECTED, this.OnAudioSrcDisconnected);
            base.RegisterEventHandler(AudioUtil.AUDIO_SRC << 4 | AudioUtil.AUDIO_CONNECTING, this.OnAudioSrcConnecting);

            base.RegisterEventHandler(AudioUtil.AUDIO_SINK << 4 | AudioUtil.AUDIO_CONNECTED, this.OnA2dpSnkConnected);
            base.RegisterEventHandler(AudioUtil.AUDIO_SINK << 4 | AudioUtil.AUDIO_DISCONNECTED, this.OnA2dpSnkDisconnected);
            base.RegisterEventHandler(AudioUtil.AUDIO_SINK << 4 | AudioUtil.AUDIO_CONNECTING, this.OnA2dpSnkConnecting);

            base.RegisterEventHandler(AudioUtil.AUDIO_HF_TERMINAL << 4 | AudioUtil.AUDIO_CONNECTED, this.OnHFConnected);
            base.RegisterEventHandler(AudioUtil.AUDIO_HF_TERMINAL << 4 | AudioUtil.AUDIO_DISCONNECTED, this.OnHFDisconnected);
            base.RegisterEventHandler(AudioUtil.AUDIO_HF_TERMINAL << 4 | AudioUtil.AUDIO_CONNECTING, this.OnHFConnecting);
            // The queries are sent only after all nine handlers exist, so a notification that
            // follows a query finds its handler in the table.
            InitializeStatus();
        }

        private void InitializeStatus()
        {
            Logging.Info("Invoke AudioProfileService::InitializeStatus().");
            // 1. Audio SRC.
            AudioCmd srcCmd = new AudioCmd();
            // The three queries differ only in audioId; like every command here, each carries
            // AUDIO_FLAG_UI, the same flag OnCommApiNotify requires on incoming events.
            srcCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            srcCmd.operation = AudioUtil.AUDIO_GETSTATUS;
            srcCmd.audioId = AudioUtil.AUDIO_SRC;
            srcCmd.addr = addr;
            SendCmd(srcCmd);

            // 2. a2dp sink
            AudioCmd snkCmd = new AudioCmd();
            snkCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            snkCmd.operation = AudioUtil.AUDIO_GETSTATUS;
            snkCmd.audioId = AudioUtil.AUDIO_SINK;
            snkCmd.addr = addr;
            SendCmd(snkCmd);

            // 3. HF
            AudioCmd hfCmd = new AudioCmd();
            hfCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            hfCmd.operation = AudioUtil.AUDIO_GETSTATUS;
            hfCmd.audioId = AudioUtil.AUDIO_HF_TERMINAL;
            hfCmd.addr = addr;
            SendCmd(hfCmd);
        }
        #region Public Function
        /// <summary>
        /// Read-only to callers; the private setter fires OnAudioSrcStatusChanged only when the
        /// value differs, so a repeated notification of the same state raises nothing.
        /// </summary>
        public DeviceConnectionStatus AudioSrcStatus
        {
            get { return audioSrcStatus; }
            private set
            {
                if (value != audioSrcStatus)
                {
                    audioSrcStatus = value;
                    FireAudioSrcStatusChanged();
                }
            }
        }

        /// <summary>
        /// Follows the same change-only rule and raises OnA2dpSnkStatusChanged.
        /// </summary>
        public DeviceConnectionStatus A2dpSnkStatus
        {
            get { return a2dpSnkStatus; }
            private set
            {
                if (value != a2dpSnkStatus)
                {
                    a2dpSnkStatus = value;
                    FireA2dpSnkStatusChanged();
                }
            }
        }

        /// <summary>
        /// Follows the same change-only rule and raises OnHFStatusChanged.
        /// </summary>
        public DeviceConnectionStatus HFStatus
        {
            get { return hfStatus; }
            private set
            {
                if (value != hfStatus)
                {
                    hfStatus = value;
                    FireHFStatusChanged();
                }
            }
        }

        /// <summary>
        /// Copies the struct into unmanaged memory sized to its marshaled length and hands the
        /// pointer and byte count to the tray dispatcher under AUDIO_BTTRAY_Guid and the
        /// PROCESS_AUDIO_COMMAND name.
        /// </summary>
        private void SendCmd(AudioCmd cmd)
        {
            Logging.Info("Invoke AudioProfileService::SendCmd().");
            uint sizeCmd = (uint)Marshal.SizeOf(cmd);
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(cmd));
            Marshal.StructureToPtr(cmd, p, true);
            CommApi.BtTrayDispatcher.Invoke(AUDIO_BTTRAY_Guid, AudioCommand, p, sizeCmd);
        }

        /// <summary>
        /// Only sends the request; AudioSrcStatus changes later, when a Connecting or Connected
        /// notification for this address is dispatched.
        /// </summary>
        public void ConnectAudioSrc()
        {
            AudioCmd srcCmd = new AudioCmd();
            srcCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            srcCmd.operation = AudioUtil.AUDIO_CONNECT;
            srcCmd.audioId = AudioUtil.AUDIO_SRC;
            srcCmd.addr = addr;
            SendCmd(srcCmd);
        }

        /// <summary>
        /// As with connecting, the state moves only when a Disconnected notification is dispatched.
        /// </summary>
        public void DisconnectAudioSrc()
        {
            AudioCmd srcCmd = new AudioCmd();
            srcCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            srcCmd.operation = AudioUtil.AUDIO_DISCONNECT;
            srcCmd.audioId = AudioUtil.AUDIO_SRC;
            srcCmd.addr = addr;
            SendCmd(srcCmd);
        }

        /// <summary>
        /// Follows the ConnectAudioSrc pattern with AUDIO_SINK; only notifications update
        /// A2dpSnkStatus.
        /// </summary>
        public void ConnectA2dpSnk()
        {
            AudioCmd snkCmd = new AudioCmd();
            snkCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            snkCmd.operation = AudioUtil.AUDIO_CONNECT;
            snkCmd.audioId = AudioUtil.AUDIO_SINK;
            snkCmd.addr = addr;
            SendCmd(snkCmd);
        }

        public void DisconnectA2dpSnk()
        {
            AudioCmd snkCmd = new AudioCmd();
            snkCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            snkCmd.operation = AudioUtil.AUDIO_DISCONNECT;
            snkCmd.audioId = AudioUtil.AUDIO_SINK;
            snkCmd.addr = addr;
            SendCmd(snkCmd);
        }

        /// <summary>
        /// Follows the same pattern for HF; HFStatus changes only through later notifications.
        /// </summary>
        public void ConnectHF()
        {
            AudioCmd hfCmd = new AudioCmd();
            hfCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            hfCmd.operation = AudioUtil.AUDIO_CONNECT;
            hfCmd.audioId = AudioUtil.AUDIO_HF_TERMINAL;
            hfCmd.addr = addr;
            SendCmd(hfCmd);
        }

        public void DisconnectHF()
        {
            AudioCmd hfCmd = new AudioCmd();
            hfCmd.flag = AudioUtil.AUDIO_FLAG_UI;
            hfCmd.operation = AudioUtil.AUDIO_DISCONNECT;
            hfCmd.audioId = AudioUtil.AUDIO_HF_TERMINAL;
            hfCmd.addr = addr;
            SendCmd(hfCmd);
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// The event passes no value, so subscribers must read AudioSrcStatus to learn the new
        /// state.
        /// </summary>
        private void FireAudioSrcStatusChanged()
        {
            if (audioSrcStatusChanged != null)
            {
                audioSrcStatusChanged();
            }
        }

        private void FireA2dpSnkStatusChanged()
        {
            if (a2dpSnkStatusChanged != null)
            {
                a2dpSnkStatusChanged();
            }
        }

        private void FireHFStatusChanged()
        {
            Logging.Info("Invoke AudioProfileService::FireHFStatusChanged().");
            if (hfStatusChanged != null)
            {
                hfStatusChanged();
            }
        }
        #endregion

        #region Notify
        /// <summary>
        /// Three checks run before the pointer is read: the service id must match, paramSize must
        /// equal the marshaled AudioEvent size so PtrToStructure reads a buffer of the expected
        /// length, and the event type must be 0x01.
        /// </summary>
        public void OnCommApiNotify(Guid serviceId, uint eventType, IntPtr param, uint paramSize)
        {
            if (serviceId != AUDIO_COMBINE_Guid || paramSize != CommApi.GetSizeOf<AudioEvent>() || eventType != 0x01)
            {
                return;
            }

            AudioEvent evt = (AudioEvent)Marshal.PtrToStructure(param, typeof(AudioEvent));
            // Events raised for other paired devices, or not tagged with the UI flag, or arriving
            // before the address is set, are ignored, so each service instance only tracks its own
            // device's address.
            if (evt.flag != AudioUtil.AUDIO_FLAG_UI || addr.rgBytes == null || !evt.addr.rgBytes.SequenceEqual(addr.rgBytes))
            {
                return;
            }

            // Builds the key as Initialize does. A combination that was never registered, such as
            // any state other than the three registered ones, finds no handler, and the event is
            // dropped. The handler gets the raw param and size, not the decoded evt.
            BaseEventHandler handler = base.GetEventHandler((evt.audioId << 4) | evt.status);
            if (handler != null)
            {
                handler(param, paramSize);
            }
        }

        private void OnAudioSrcConnected(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnAudioSrcConnected().");
            AudioSrcStatus = DeviceConnectionStatus.DEVCIE_STATE_CONNECTED;
            // The publish runs whether or not the setter saw a change, so a repeated Connected
            // event still publishes endConnecting; the Connecting handlers publish nothing.
            m_eventAgg.GetEvent<ViewRequestedEvent>().Publish("endConnecting");
        }

        private void OnAudioSrcDisconnected(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnAudioSrcDisconnected().");
            AudioSrcStatus = DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT;
            m_eventAgg.GetEvent<ViewRequestedEvent>().Publish("endConnecting");
        }

        private void OnAudioSrcConnecting(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnAudioSrcConnecting().");
            AudioSrcStatus = DeviceConnectionStatus.DEVCIE_STATE_CONNECTING;
        }

        private void OnA2dpSnkConnected(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnA2dpSnkConnected().");
            A2dpSnkStatus = DeviceConnectionStatus.DEVCIE_STATE_CONNECTED;
            m_eventAgg.GetEvent<ViewRequestedEvent>().Publish("endConnecting");

        }

        private void OnA2dpSnkDisconnected(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnA2dpSnkDisconnected().");
            A2dpSnkStatus = DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT;
            m_eventAgg.GetEvent<ViewRequestedEvent>().Publish("endConnecting");
        }

        private void OnA2dpSnkConnecting(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnA2dpSnkConnecting().");
            A2dpSnkStatus = DeviceConnectionStatus.DEVCIE_STATE_CONNECTING;
        }


        private void OnHFConnected(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnHFConnected().");
            HFStatus = DeviceConnectionStatus.DEVCIE_STATE_CONNECTED;
            m_eventAgg.GetEvent<ViewRequestedEvent>().Publish("endConnecting");
        }

        private void OnHFDisconnected(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnHFDisconnected().");
            HFStatus = DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT;
            m_eventAgg.GetEvent<ViewRequestedEvent>().Publish("endConnecting");
        }

        private void OnHFConnecting(IntPtr param, uint paramSize)
        {
            Logging.Info("Invoke AudioProfileService::OnHFConnecting().");
            // None of the handlers sets DEVCIE_STATE_DISCONNECTING, so none of the three statuses
            // here ever reaches that value.
            HFStatus = DeviceConnectionStatus.DEVCIE_STATE_CONNECTING;
        }

        #endregion
    }
}
