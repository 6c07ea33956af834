/*
 * Each test builds its own service on the shared static dispatcher and plays the tray: OnCommand
 * decodes each tray command into a queue, and Notify sends an event back. The constructor drains
 * the three status queries so every test starts with an empty queue. The tests check the commands
 * the service sends, the link states and change events that tray events cause, the views
 * requested, and which events are dropped. Dispose unhooks OnCommand because the dispatcher
 * outlives each test instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using CommApiInterop;
using Microsoft.Practices.Composite.Events;
using Prism.Modules.Audio;
using Win7UI.Infrastructure;
using Xunit;

/// <summary>
/// The service joined as the shell joins it, with the test playing the tray on the dispatcher.
/// </summary>
public class AudioProfileServiceTests : IDisposable
{
    /// <summary>
    /// Commands go to the tray under this id; an event sent under it is dropped.
    /// </summary>
    private static readonly Guid TrayGuid = new Guid("9FA24ACB-2576-4788-8221-46F24E7603A7");
    /// <summary>
    /// Events come back under this id, the same one the example answers with.
    /// </summary>
    private static readonly Guid CombineGuid = new Guid("0E2E0181-E7D9-4F65-8F7F-B6DB6BA3068A");
    private static readonly byte[] Address = { 1, 2, 3, 4, 5, 6 };
    /// <summary>
    /// Address padded with two zero bytes, as ToRaw8BloothAddress gives it; commands carry it, and
    /// events must carry it to match.
    /// </summary>
    private static readonly byte[] RawAddress = { 1, 2, 3, 4, 5, 6, 0, 0 };

    /// <summary>
    /// A blocking queue lets NextCommand wait, with a timeout, for a command instead of failing at
    /// once.
    /// </summary>
    private readonly BlockingCollection<AudioCmd> commands = new BlockingCollection<AudioCmd>();
    private readonly List<string> views = new List<string>();
    /// <summary>
    /// Counts change events per link id from zero, so a test can prove that only one link changed.
    /// </summary>
    private readonly Dictionary<int, int> changes = new Dictionary<int, int> { { AudioUtil.AUDIO_SRC, 0 }, { AudioUtil.AUDIO_SINK, 0 }, { AudioUtil.AUDIO_HF_TERMINAL, 0 } };
    private readonly AudioProfileService service;
    /// <summary>
    /// Holds the three queries InitializeService sends, taken out of the queue so later NextCommand
    /// calls return the test's own commands.
    /// </summary>
    private readonly AudioCmd[] statusQueries;

    public AudioProfileServiceTests()
    {
        // Hooked and addressed before InitializeService runs, so its status queries are caught and
        // carry Address.
        CommApi.BtTrayDispatcher.CommandInvoked += OnCommand;
        ApplicationInfo.Instance.Address.addr = Address;
        EventAggregator aggregator = new EventAggregator();
        aggregator.GetEvent<ViewRequestedEvent>().Subscribe(views.Add);
        service = new AudioProfileService(aggregator);
        service.OnAudioSrcStatusChanged += () => changes[AudioUtil.AUDIO_SRC]++;
        service.OnA2dpSnkStatusChanged += () => changes[AudioUtil.AUDIO_SINK]++;
        service.OnHFStatusChanged += () => changes[AudioUtil.AUDIO_HF_TERMINAL]++;
        service.InitializeService();
        statusQueries = new[] { NextCommand(), NextCommand(), NextCommand() };
    }

    public void Dispose()
    {
        // Without this, the handlers of earlier test instances would keep decoding commands after
        // their tests end.
        CommApi.BtTrayDispatcher.CommandInvoked -= OnCommand;
    }

    private void OnCommand(Guid serviceId, string command, byte[] data)
    {
        // Only the tray's audio command is decoded; anything else sent on the dispatcher is
        // ignored.
        if (serviceId == TrayGuid && command == "PROCESS_AUDIO_COMMAND")
        {
            // Pinned so the array stays in place while PtrToStructure reads from its address, then
            // freed.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            commands.Add((AudioCmd)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(AudioCmd)));
            pinned.Free();
        }
    }

    private AudioCmd NextCommand()
    {
        AudioCmd cmd;
        Assert.True(commands.TryTake(out cmd, 5000), "no command reached the tray");
        return cmd;
    }

    /// <summary>
    /// Defaults build an event the service accepts, so each drop test changes one argument;
    /// sizeLess makes the reported size that many bytes short.
    /// </summary>
    private static void Notify(int audioId, int status, Guid serviceId, uint eventType = 1, int flag = AudioUtil.AUDIO_FLAG_UI, byte[] addr = null, uint sizeLess = 0)
    {
        AudioEvent evt = new AudioEvent { flag = flag, audioId = audioId, status = status };
        // Eight bytes, to fill the fixed-size address array.
        evt.addr.rgBytes = addr ?? RawAddress;
        IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(evt));
        Marshal.StructureToPtr(evt, p, false);
        CommApi.BtTrayDispatcher.Notify(serviceId, eventType, p, CommApi.GetSizeOf<AudioEvent>() - sizeLess);
        // Freed at once, since Notify has called every observer by the time it returns.
        Marshal.FreeHGlobal(p);
    }

    /// <summary>
    /// Index 0 is the source, 1 the sink, 2 hands-free, as the theory's data uses.
    /// </summary>
    private DeviceConnectionStatus[] Statuses()
    {
        return new[] { service.AudioSrcStatus, service.A2dpSnkStatus, service.HFStatus };
    }

    [Fact]
    public void InitializeService_QueriesEachLinkAndStartsDisconnected()
    {
        Assert.Equal(new[] { AudioUtil.AUDIO_SRC, AudioUtil.AUDIO_SINK, AudioUtil.AUDIO_HF_TERMINAL }, statusQueries.Select(c => c.audioId));
        foreach (AudioCmd cmd in statusQueries)
        {
            Assert.Equal(AudioUtil.AUDIO_GETSTATUS, cmd.operation);
            Assert.Equal(AudioUtil.AUDIO_FLAG_UI, cmd.flag);
            Assert.Equal(RawAddress, cmd.addr.rgBytes);
        }
        // No status reply is sent, so each link keeps its starting state.
        Assert.All(Statuses(), s => Assert.Equal(DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT, s));
    }

    [Fact]
    public void ConnectAndDisconnect_SendOperationForTheirLink()
    {
        // Each entry holds the call, the operation it should send and the link it should name.
        var calls = new Tuple<Action, int, int>[]
        {
            Tuple.Create<Action, int, int>(service.ConnectAudioSrc, AudioUtil.AUDIO_CONNECT, AudioUtil.AUDIO_SRC),
            Tuple.Create<Action, int, int>(service.DisconnectAudioSrc, AudioUtil.AUDIO_DISCONNECT, AudioUtil.AUDIO_SRC),
            Tuple.Create<Action, int, int>(service.ConnectA2dpSnk, AudioUtil.AUDIO_CONNECT, AudioUtil.AUDIO_SINK),
            Tuple.Create<Action, int, int>(service.DisconnectA2dpSnk, AudioUtil.AUDIO_DISCONNECT, AudioUtil.AUDIO_SINK),
            Tuple.Create<Action, int, int>(service.ConnectHF, AudioUtil.AUDIO_CONNECT, AudioUtil.AUDIO_HF_TERMINAL),
            Tuple.Create<Action, int, int>(service.DisconnectHF, AudioUtil.AUDIO_DISCONNECT, AudioUtil.AUDIO_HF_TERMINAL),
        };
        foreach (var call in calls)
        {
            call.Item1();
            AudioCmd cmd = NextCommand();
            Assert.Equal(call.Item2, cmd.operation);
            Assert.Equal(call.Item3, cmd.audioId);
            Assert.Equal(RawAddress, cmd.addr.rgBytes);
        }
    }

    [Theory]
    [InlineData(AudioUtil.AUDIO_SRC, 0)]
    [InlineData(AudioUtil.AUDIO_SINK, 1)]
    [InlineData(AudioUtil.AUDIO_HF_TERMINAL, 2)]
    public void TrayEvents_ChangeOnlyTheirLink(int audioId, int index)
    {
        Notify(audioId, AudioUtil.AUDIO_CONNECTING, CombineGuid);
        // Repeating the same state counts no second change: changes stays at 1, and connecting
        // requests no view.
        Notify(audioId, AudioUtil.AUDIO_CONNECTING, CombineGuid);
        Assert.Equal(DeviceConnectionStatus.DEVCIE_STATE_CONNECTING, Statuses()[index]);
        Assert.Equal(1, changes[audioId]);
        Assert.Empty(views);

        // Reaching connected ends the connecting phase and requests the "endConnecting" view.
        Notify(audioId, AudioUtil.AUDIO_CONNECTED, CombineGuid);
        Assert.Equal(DeviceConnectionStatus.DEVCIE_STATE_CONNECTED, Statuses()[index]);
        Assert.Equal(new[] { "endConnecting" }, views);

        // Disconnecting requests it again; connecting, connected and disconnected give three
        // changes, and a sum of 3 shows that no other link changed.
        Notify(audioId, AudioUtil.AUDIO_DISCONNECTED, CombineGuid);
        Assert.Equal(DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT, Statuses()[index]);
        Assert.Equal(new[] { "endConnecting", "endConnecting" }, views);
        Assert.Equal(3, changes[audioId]);
        Assert.Equal(3, changes.Values.Sum());
    }

    [Fact]
    public void TrayEvents_ForAnotherServiceTypeSizeFlagAddressOrState_ChangeNothing()
    {
        // A second service subscribed as InitializeService does first, before its address is set,
        // drops every event too.
        using (CommApi.BtTrayDispatcher.Subscribe(new AudioProfileService(new EventAggregator())))
        {
            // Sent under the tray's id, not the combined one.
            Notify(AudioUtil.AUDIO_HF_TERMINAL, AudioUtil.AUDIO_CONNECTED, TrayGuid);
            // Event type 2 instead of 1.
            Notify(AudioUtil.AUDIO_HF_TERMINAL, AudioUtil.AUDIO_CONNECTED, CombineGuid, eventType: 2);
            // Reported size one byte short of the event.
            Notify(AudioUtil.AUDIO_HF_TERMINAL, AudioUtil.AUDIO_CONNECTED, CombineGuid, sizeLess: 1);
            // Flag 0 instead of the UI flag.
            Notify(AudioUtil.AUDIO_HF_TERMINAL, AudioUtil.AUDIO_CONNECTED, CombineGuid, flag: 0);
            // Last address byte differs from Address.
            Notify(AudioUtil.AUDIO_HF_TERMINAL, AudioUtil.AUDIO_CONNECTED, CombineGuid, addr: new byte[] { 1, 2, 3, 4, 5, 7, 0, 0 });
            // Status 9 is none of the defined link states.
            Notify(AudioUtil.AUDIO_HF_TERMINAL, 9, CombineGuid);
        }
        // None of the six events moved hands-free, raised a change or requested a view.
        Assert.Equal(DeviceConnectionStatus.DEVCIE_STATE_DISCONNECT, service.HFStatus);
        Assert.Equal(0, changes.Values.Sum());
        Assert.Empty(views);
    }

    [Fact]
    public void GetStringFromResource_GivesEachStatusText()
    {
        // Read from the Prism.Modules.Audio.Strings resources in CommData's assembly.
        Assert.Equal("Connected", CommData.GetStringFromResource("STATUS_CONNECTED"));
        Assert.Equal("Disconnected", CommData.GetStringFromResource("STATUS_DISCONNECTED"));
        Assert.Equal("Connecting", CommData.GetStringFromResource("STATUS_CONNECTING"));
        Assert.Equal("Disconnecting", CommData.GetStringFromResource("STATUS_DISCONNECTING"));
    }
}
