/*
 * Builds a fixed set of subsystems (core, supervisor, receiver, decoder, two fibre modules, IDU)
 * on the hardware manager's serial ports, then drives them from a periodic tick. The supervisor is
 * created and initialised first, because its receiver and decoder type parameters choose which
 * device classes and transports are built. Once every subsystem exists, their parameters are
 * gathered into owner-tagged config and status lists. Supervisor parameters are then wired as
 * masters of receiver parameters, and post-edit actions link related devices. Each
 * DoPeriodicUpdate call may start probes of absent subsystems, then reads status from present
 * ones, initialises newly seen ones, polls the supervisor, writes changed parameters and
 * re-evaluates alarms, in that order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using CfpLibrary.Alarms;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hardware;
using CfpLibrary.Parameters;
using CfpLibrary.SubSystems;
using RJCP.IO.Ports;
using Serilog;

namespace CfpLibrary.Hosting;

public class EpsilonSystem : ICfpApplication, IDisposable
{
    private readonly IHardwareManager _hardware;
    /// <summary>
    /// The order of addition is the order used for parameter collation, for the per-tick iteration
    /// and for disposal.
    /// </summary>
    private readonly List<ISubSystem> _subSystems = new();
    private readonly AlarmCollection _alarms = new();
    /// <summary>
    /// True until the first tick's status read has completed; that tick then sets up the Ethernet
    /// switches, and later ticks do not.
    /// </summary>
    private bool _firstRead = true;
    /// <summary>
    /// Holds the subsystems the tick has already passed to Initialise; HashSet.Add returning false
    /// is what stops a repeat.
    /// </summary>
    private readonly HashSet<ISubSystem> _initialised = new();
    /// <summary>
    /// The first recovery probe is allowed 5 seconds after construction; DoRecoveryChecks then
    /// moves it on 10 seconds at a time.
    /// </summary>
    private DateTime _nextRecoveryCheckAt = DateTime.UtcNow.AddSeconds(5);
    /// <summary>
    /// Owner-tagged entries for every subsystem's config and status parameters, filled once by
    /// CollateParameters.
    /// </summary>
    private readonly List<OwnedParameter> _configParameters = new();
    private readonly List<OwnedParameter> _statusParameters = new();

    public string ContentRootPath { get; }

    public EpsilonSystem(IHardwareManager hardware, string contentRootPath)
    {
        _hardware = hardware;
        ContentRootPath = contentRootPath;

        // Construction order matters: the supervisor must exist before AddReceiver and the decoder
        // choice read its type parameters, and the last three calls need every subsystem in place.
        AddCoreDevice(hardware);
        AddEpsilonSupervisor();
        // The IDU's port is opened here and handed to the IDU once the other subsystems are added;
        // the receiver opens Port1 for itself.
        var iduSerialPort = hardware.GetSerialPort(SerialPortId.Port5, 115200, 8, Parity.None, StopBits.One, SerialPortMode.RS232);
        AddReceiver(hardware);
        SerialPortStream decoderPort;
        // A supDecoderType of 1 selects the B150 decoder at 115200 baud over the mash transport;
        // any other value, e.g. 0, selects the B110 at 9600 baud over the plain transport.
        if (SupervisorDevice.GetParameter("supDecoderType").IntValue == 1)
        {
            decoderPort = hardware.GetSerialPort(SerialPortId.Port2, 115200, 8, Parity.None, StopBits.One, SerialPortMode.RS232);
            AddDecoder150(decoderPort);
        }
        else
        {
            decoderPort = hardware.GetSerialPort(SerialPortId.Port2, 9600, 8, Parity.None, StopBits.One, SerialPortMode.RS232);
            AddDecoder110(decoderPort);
        }
        // With 2, both fibre modules get serial transports; 1 would leave FIBRE2 on a
        // NullTransport, and 0 would do that for both.
        var fibreModules = 2;
        AddFibreModules(fibreModules, SerialPortId.Port4, SerialPortId.Port6);
        AddIdu(iduSerialPort);
        // Runs once, so a subsystem added after this point would have no entries in
        // ConfigParameters or StatusParameters.
        CollateParameters();
        WireUpSlaveParameters();
        AddPostEditActions();
    }

    private void AddPostEditActions()
    {
        // The receiver's frequency edit action is handed the IDU, and each fibre module's
        // transmit-frequency action is handed the other module. All four properties must already
        // be set, which is why this runs last.
        ReceiverDevice.FrequencyParameter.PostEditAction = new RxFrequencyPostEditAction(Idu);
        FibreModule1.TransmitFrequencyParameter.PostEditAction = new CameraControlFrequencyPostEditAction(FibreModule2);
        FibreModule2.TransmitFrequencyParameter.PostEditAction = new CameraControlFrequencyPostEditAction(FibreModule1);
    }

    private void AddEpsilonSupervisor()
    {
        // Unlike the other subsystems, the supervisor is initialised at once rather than on the
        // first tick; the constructor reads its parameters straight afterwards.
        SupervisorDevice = new EpsilonSupervisor(ContentRootPath);
        _subSystems.Add(SupervisorDevice);
        SupervisorDevice.Initialise(this);
    }

    private void AddFibreModules(int portCount, SerialPortId fibre1PortId, SerialPortId fibre2PortId)
    {
        // portCount decides fitting: FIBRE1 needs at least 1 and FIBRE2 at least 2. Each module
        // gets its own fixed address and web port.
        FibreModule1 = BuildFibreModule(ParameterPage.Fibre1, "FIBRE1", portCount > 0, fibre1PortId,
            new IPAddress(new byte[] { 10, 87, 68, 4 }), 5004);
        FibreModule2 = BuildFibreModule(ParameterPage.Fibre2, "FIBRE2", portCount > 1, fibre2PortId,
            new IPAddress(new byte[] { 10, 87, 68, 6 }), 5006);
    }

    private RFOverFibreModule BuildFibreModule(ParameterPage page, string name, bool moduleFitted, SerialPortId serialPortId, IPAddress ipAddress, int webPort)
    {
        ITransport transport;
        // Only a fitted module opens its serial port; an unfitted one gets a NullTransport, and
        // AlarmIfMissing follows moduleFitted.
        if (moduleFitted)
        {
            var serialPort = _hardware.GetSerialPort(serialPortId, 115200, 8, Parity.None, StopBits.One, SerialPortMode.RS232);
            transport = BuildTransport(name, serialPort);
        }
        else
        {
            transport = new NullTransport(name);
        }

        var result = new RFOverFibreModule(name, page, transport, ipAddress) { WebInterfacePort = webPort, AlarmIfMissing = moduleFitted };
        _subSystems.Add(result);
        return result;
    }

    /// <summary>
    /// MemberNotNull tells nullable analysis that CoreDevice is set once this method returns.
    /// </summary>
    [MemberNotNull(nameof(CoreDevice))]
    private void AddCoreDevice(IHardwareManager hardware)
    {
        CoreDevice = new CoreSubSystem(hardware);
        _subSystems.Add(CoreDevice);
    }

    private void AddIdu(SerialPortStream iduPort)
    {
        var t = BuildTransport("IDU", iduPort);
        t.EnableTrace = false;
        Idu = new IduSubSystem(t, new IPAddress(new byte[] { 10, 87, 68, 5 })) { WebInterfacePort = 5005 };
        _subSystems.Add(Idu);
    }

    [MemberNotNull(nameof(ReceiverDevice))]
    private void AddReceiver(IHardwareManager hardware)
    {
        // The serial port is requested before the type is checked, so it is opened even when the
        // type value is then rejected.
        var ipAddress = new IPAddress(new byte[] { 10, 87, 68, 1 });
        var serialPort = hardware.GetSerialPort(SerialPortId.Port1, 115200, 8, Parity.None,
            StopBits.One, SerialPortMode.RS232);

        var receiverType = SupervisorDevice.GetParameter("supReceiverType").IntValue;
        // A value of 0 builds a ProRx named B330 on the plain transport. A value of 1 builds a
        // ReceiverD380 named B380 on the mash transport, served over https. Any other value
        // throws, which aborts construction of the whole system.
        switch (receiverType)
        {
            case 0:
            {
                var transport = BuildTransport("B330", serialPort);
                transport.EnableTrace = false;
                ReceiverDevice = new ProRx(transport, ipAddress) {WebInterfacePort = 5001};
            }
                break;
            case 1:
            {
                var transport = BuildMashTransport("B380", serialPort);
                transport.EnableTrace = false;
                ReceiverDevice = new ReceiverD380(transport, ipAddress) { WebInterfacePort = 5001, WebProtocol = "https" };
            }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        _subSystems.Add(ReceiverDevice);
    }

    [MemberNotNull(nameof(DecoderDevice))]
    private void AddDecoder110(SerialPortStream decoderPort)
    {
        var t = BuildTransport("B110", decoderPort);
        t.EnableTrace = false;
        DecoderDevice = new DorrivioDecoder110(t, new IPAddress(new byte[] { 10, 87, 68, 2 })) { WebInterfacePort = 5002 };
        _subSystems.Add(DecoderDevice);
    }
    [MemberNotNull(nameof(DecoderDevice))]
    private void AddDecoder150(SerialPortStream decoderPort)
    {
        // The B150 uses the mash transport and https, and its own TraceOn is switched off as well
        // as the transport trace.
        var t = BuildMashTransport("B150", decoderPort);
        t.EnableTrace = false;
        var decoder = new DorrivioDecoder150(t, new IPAddress(new byte[] { 10, 87, 68, 2 })) { WebInterfacePort = 5002, WebProtocol = "https"};
        decoder.TraceOn = false;
        DecoderDevice = decoder;
        _subSystems.Add(DecoderDevice);
    }

    private void CollateParameters()
    {
        foreach (var subSystem in _subSystems)
        {
            // Each parameter is paired with its subsystem's OwnerTag, so the flat lists still
            // record which subsystem it belongs to.
            _configParameters.AddRange(subSystem.ConfigParameters.Select(p =>  new OwnedParameter { Parameter = p, Owner = subSystem.OwnerTag }));
            _statusParameters.AddRange(subSystem.StatusParameters.Select(p => new OwnedParameter { Parameter = p, Owner = subSystem.OwnerTag }));
        }
    }

    /// <summary>
    /// Each supervisor parameter drives four receiver parameters. The LO frequency and LO side
    /// groups are wired separately.
    /// </summary>
    private void WireUpSlaveParameters()
    {
        var loFrequency1 = SupervisorDevice.GetParameter("suplo1");
        loFrequency1.AddSlave(ReceiverDevice.GetParameter("dlfa"));
        loFrequency1.AddSlave(ReceiverDevice.GetParameter("dlfb"));
        loFrequency1.AddSlave(ReceiverDevice.GetParameter("dlfg"));
        loFrequency1.AddSlave(ReceiverDevice.GetParameter("dlfh"));
        var loFrequency2 = SupervisorDevice.GetParameter("suplo2");
        loFrequency2.AddSlave(ReceiverDevice.GetParameter("dlfc"));
        loFrequency2.AddSlave(ReceiverDevice.GetParameter("dlfd"));
        loFrequency2.AddSlave(ReceiverDevice.GetParameter("dlfe"));
        loFrequency2.AddSlave(ReceiverDevice.GetParameter("dlff"));
        // The side masters use the same receiver letter groups as the frequency masters: a, b, g,
        // h for group 1 and c, d, e, f for group 2.
        var loSide1 = SupervisorDevice.GetParameter("supside1");
        loSide1.AddSlave(ReceiverDevice.GetParameter("dlsa"));
        loSide1.AddSlave(ReceiverDevice.GetParameter("dlsb"));
        loSide1.AddSlave(ReceiverDevice.GetParameter("dlsg"));
        loSide1.AddSlave(ReceiverDevice.GetParameter("dlsh"));
        var loSide2 = SupervisorDevice.GetParameter("supside2");
        loSide2.AddSlave(ReceiverDevice.GetParameter("dlsc"));
        loSide2.AddSlave(ReceiverDevice.GetParameter("dlsd"));
        loSide2.AddSlave(ReceiverDevice.GetParameter("dlse"));
        loSide2.AddSlave(ReceiverDevice.GetParameter("dlsf"));
    }

    public IduSubSystem Idu { get; private set; }
    public RFOverFibreModule FibreModule1 { get; private set; }
    public RFOverFibreModule FibreModule2 { get; private set; }
    public EpsilonSupervisor SupervisorDevice { get; private set; }
    public CoreSubSystem CoreDevice { get; private set; }
    public DorrivioReceiver ReceiverDevice { get; private set; }
    public DorrivioDecoder DecoderDevice { get; private set; }
    public bool AlarmIsActive => _alarms.ActiveAlarms.Any();
    public IEnumerable<Alarm> ActiveAlarms => _alarms.ActiveAlarms;
    public void RegisterAlarm(Alarm alarm)
    {
        _alarms.RegisterAlarm(alarm);
    }

    private ITransport BuildTransport(string name, SerialPortStream port)
    {
        // Real serial I/O happens only on Linux with a non-null port; otherwise an emulator with
        // the same name stands in.
        if (HardwareManager.IsLinux && port != null)
        {
            return new DorrivioSerialTransport(name, port);
        }

        return new Emulation.TransportEmulator(name);
    }

    private ITransport BuildMashTransport(string name, SerialPortStream port)
    {
        if (HardwareManager.IsLinux && port != null)
        {
            return new DorrivioMashSerialTransport(name, port);
        }

        return new Emulation.TransportEmulator(name);
    }

    private async Task UpdateStatusParameters()
    {
        await ForEachPresentSubsystem(async ss =>
        {
            // Errors are caught per subsystem, so one subsystem's timeout or failure is logged but
            // does not stop the others or fault the tick.
            try
            {
                await ss.UpdateStatusParametersAsync();
            }
            catch (TimeoutException)
            {
                Log.Warning("Timeout during UpdateStatusParameters - ({SubSystem} subsystem)", ss.Name);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UpdateStatusParameters error ({SubSystem} subsystem)", ss.Name);
            }
        });
    }

    /// <summary>
    /// Stop all ongoing activity
    /// </summary>
    public void Dispose()
    {
        // Subsystems are disposed in the order they were added, core first and IDU last.
        foreach (var subSystem in _subSystems)
        {
            subSystem.Dispose();
        }
    }

    public async Task DoPeriodicUpdate()
    {
        Log.Information("DoPrdUpd");


        ////////////////////////////////////////
        // Data is read into our database first
        ////////////////////////////////////////
        DoRecoveryChecks();
        // Probes started just before run in the background and are not awaited here; this read
        // covers only subsystems present at this moment.
        await UpdateStatusParameters();
        
        // Subsystems are initialised only once, after their first status read while present, so
        // one that the recovery probes find later is initialised on the tick after.
        await ForEachPresentSubsystem(ss =>
        {
            // The lambda completes synchronously, so Initialise calls run one after another on the
            // tick's own flow.
            if (_initialised.Add(ss))
            {
                ss.Initialise(this);
            }
            return Task.CompletedTask;
        });
        if (_firstRead)
        {
            _firstRead = false;
            // Peripheral5 maps to port 1 of the second switch in Ethernet.FindPort; per
            // ExposeAndTagPorts, it is exposed to external and isolated from every other port.
            _hardware.Ethernet.ExposeAndTagPorts(EthernetPortId.Peripheral5);
        }

        SupervisorDevice.Poll(this);

        ////////////////////////////////////////
        // Then we send out our changes
        ////////////////////////////////////////
        await SaveModifiedParameters();
        
        ////////////////////////////////////////
        // Then trawl for alarms
        ////////////////////////////////////////
        _alarms.UpdateAlarms(this);
    }
    /// <summary>
    /// Returns the first config parameter flagged with RaiseOwnershipQuery, or the default when
    /// none is flagged; status parameters are not searched.
    /// </summary>
    public OwnedParameter CheckForParameterQueries() =>
        _configParameters.FirstOrDefault(p => p.Parameter.RaiseOwnershipQuery);
    
    private void DoRecoveryChecks()
    {
        // Example: with construction at t=0 and ticks about 1 s apart, nothing happens until a
        // tick lands after t=5 s. That tick sets the next check 10 s later and, if any subsystem
        // is absent, starts probes.
        if (DateTime.UtcNow > _nextRecoveryCheckAt)
        {
            _nextRecoveryCheckAt = DateTime.UtcNow.AddSeconds(10);
            // Any missing subsystems that we're about to probe do so without holding the system level lock, hence we do this in parallel
            if (_subSystems.Any(ss => !ss.IsPresent))
            {
                // Each absent subsystem gets its own Task.Run probe. The task from
                // ForEachAbsentSubsystem is discarded, so DoRecoveryChecks returns without
                // waiting.
                ForEachAbsentSubsystem(ss => Task.Run(() => CheckForMissingSubSystem(ss)));
            }
        }
    }

    private async Task CheckForMissingSubSystem(ISubSystem subSystem)
    {
        try
        {
            Log.Information("Probing for subsystem {SubSystem}", subSystem.Name);
            // A probe is just a status read on the absent subsystem. Any exception is swallowed,
            // so a failed probe logs only the line above and waits for a later recovery check.
            await subSystem.UpdateStatusParametersAsync();
        }
        catch (Exception)
        {
            // Lose / mask the error, just stay quiet.
        }
    }

    private Task ForEachPresentSubsystem(Func<ISubSystem, Task> action)
    {
        // IsPresent is tested when Task.WhenAll enumerates the query, and every selected action
        // starts before any is awaited, so subsystems are handled concurrently. If an action
        // throws, the returned task faults after all actions have finished.
        return Task.WhenAll(_subSystems.Where(ss => ss.IsPresent).Select(action));
    }
    private Task ForEachAbsentSubsystem(Func<ISubSystem, Task> action)
    {
        return Task.WhenAll(_subSystems.Where(ss => !ss.IsPresent).Select(action));
    }

    private async Task SaveModifiedParameters()
    {
        try
        {
            // Config writes and then global writes run in sequence within a subsystem but
            // concurrently across subsystems. Only TimeoutException is caught here; other
            // exceptions leave DoPeriodicUpdate before alarms are updated and reach the catch in
            // BackgroundUpdateTimer.
            await ForEachPresentSubsystem(async ss =>
            {
                await ss.WriteConfigParametersAsync();
                await ss.WriteGlobalParametersAsync();
            });
        }
        catch (TimeoutException)
        {
            Log.Warning("Timeout during SaveModifiedValues");
        }
    }

    public IReadOnlyList<OwnedParameter> ConfigParameters => _configParameters;
    public IReadOnlyList<OwnedParameter> StatusParameters => _statusParameters;
    public IEnumerable<ISubSystem> SubSystems => _subSystems;
}
