using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using CommApiInterop;
using Microsoft.Practices.Composite.Events;
using Prism.Modules.Audio;
using Win7UI.Infrastructure;

/// <summary>
/// Does the shell's part: puts the device address from the first argument (six hex bytes separated
/// by colons) into ApplicationInfo, starts the audio service, and plays the Bluetooth tray on the
/// dispatcher while the hands-free link is connected and disconnected.
/// </summary>
public static class Program
{
    private static readonly Guid AudioCombineGuid = new Guid("0E2E0181-E7D9-4F65-8F7F-B6DB6BA3068A");
    private static readonly CountdownEvent statusQueries = new CountdownEvent(3);

    public static void Main(string[] args)
    {
        ApplicationInfo.Instance.Address.addr = args[0].Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
        CommApi.BtTrayDispatcher.CommandInvoked += PlayTray;

        EventAggregator eventAggregator = new EventAggregator();
        AudioProfileService service = new AudioProfileService(eventAggregator);
        service.OnAudioSrcStatusChanged += () => Console.WriteLine("audio source: " + service.AudioSrcStatus);
        service.OnA2dpSnkStatusChanged += () => Console.WriteLine("A2DP sink: " + service.A2dpSnkStatus);
        service.OnHFStatusChanged += () => Console.WriteLine("hands-free: " + service.HFStatus);
        eventAggregator.GetEvent<ViewRequestedEvent>().Subscribe(payload => Console.WriteLine("view requested: " + payload));
        service.InitializeService();
        statusQueries.Wait();

        service.ConnectHF();
        service.DisconnectHF();
    }

    /// <summary>
    /// Answers each command as the tray would, with an event for the same link and device.
    /// </summary>
    private static void PlayTray(Guid serviceId, String command, byte[] data)
    {
        GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        AudioCmd cmd = (AudioCmd)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(AudioCmd));
        pinned.Free();
        switch (cmd.operation)
        {
            case AudioUtil.AUDIO_GETSTATUS:
                Answer(cmd, AudioUtil.AUDIO_DISCONNECTED);
                statusQueries.Signal();
                break;
            case AudioUtil.AUDIO_CONNECT:
                Answer(cmd, AudioUtil.AUDIO_CONNECTING);
                Answer(cmd, AudioUtil.AUDIO_CONNECTED);
                break;
            case AudioUtil.AUDIO_DISCONNECT:
                Answer(cmd, AudioUtil.AUDIO_DISCONNECTED);
                break;
        }
    }

    private static void Answer(AudioCmd cmd, int status)
    {
        AudioEvent evt = new AudioEvent { flag = cmd.flag, audioId = cmd.audioId, status = status, addr = cmd.addr };
        IntPtr param = Marshal.AllocHGlobal(Marshal.SizeOf(evt));
        Marshal.StructureToPtr(evt, param, false);
        CommApi.BtTrayDispatcher.Notify(AudioCombineGuid, 1, param, CommApi.GetSizeOf<AudioEvent>());
        Marshal.FreeHGlobal(param);
    }
}
