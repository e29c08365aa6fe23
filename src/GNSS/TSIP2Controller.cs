/*
 * Drives a TSIP2 receiver through a startup sequence and then polls it, using a one-second timer
 * to send requests and a packet handler to react to replies. Configure sets the first step, and
 * Start arms the timer and subscribes to packets. The state then moves from the health request to
 * firmware info to sending the configuration, and each step is retried once per tick until the
 * expected reply arrives. A step that gets no reply ends the sequence with a failed
 * ConfigurationComplete and stops the controller. Once both configuration reports match, the
 * controller enters normal operation, polls tracking status and raises band, antenna and barometer
 * events.
 */
using System;
using System.Threading;

namespace Brimeto.LORVAREL.GNSS
{
    public class TSIP2Controller
    {
        /// <summary>
        /// Per-step attempt limit: sends go out on ticks 1 to 10, and the 11th tick fails the step
        /// about 11 seconds after it began.
        /// </summary>
        private const int PacketRetryCount = 10;

        private Timer m_Timer;

        private TSIP2Handler m_TSIP2Handler;

        /// <summary>
        /// Read and written by both the timer callback and the packet handler. It starts Disabled,
        /// and in that state the timer does nothing.
        /// </summary>
        private State m_State;

        /// <summary>
        /// One counter per retried step, reset only by Start.
        /// </summary>
        private int m_HealthRequestCount;
        private int m_FWInfoRequestCount;
        private int m_SendConfigurationCount;
        private int m_SynchMeasurementSend;

        /// <summary>
        /// Each is set when its matching report arrives and stays true until Start. Both must be
        /// true, in either order, to finish configuration.
        /// </summary>
        private bool m_OperatingParametersMatch;
        private bool m_SynchMeasurementParametersMatch;

        public event EventHandler<ConfigurationCompleteEventArgs> ConfigurationComplete;

        public event EventHandler<EventArgs> AntennaChange;

        public event EventHandler<BandInfoEventArgs> BandInfoAvailable;

        public event EventHandler<BarometerEventArgs> BarometerReading;

        /// <summary>
        /// AntennaChange fires only when the value changes and the controller is in Normal, so the
        /// value first learned during the health step raises nothing.
        /// </summary>
        public bool ExternalAntenna
        {
            get
            {
                return m_ExternalAntenna;
            }
            private set
            {
                if (m_ExternalAntenna != value)
                {
                    m_ExternalAntenna = value;
                    if (m_State == State.Normal && AntennaChange != null)
                    {
                        AntennaChange(this, new EventArgs());
                    }
                }
            }
        }
        public int GPSL1Acquired { get; private set; }
        public int GPSL2Acquired { get; private set; }

        public int GlonassL1Acquired { get; private set; }
        public int GlonassL2Acquired { get; private set; }

        public TSIP2Controller(TSIP2Handler tsip2Handler)
        {
            m_State = State.Disabled;

            m_TSIP2Handler = tsip2Handler;
        }

        /// <summary>
        /// Also unsubscribes from packets, so replies that arrive after this are ignored.
        /// FireConfigurationComplete calls it on failure.
        /// </summary>
        public void Stop()
        {
            if (m_Timer != null)
            {
                // Parks the timer without disposing it; Start disposes it when it replaces it.
                m_Timer.Change(Timeout.Infinite, 1000);
            }
            m_TSIP2Handler.TSIP2PacketAvailable -= TSIP2Handler_TSIP2PacketAvailable;
        }

        /// <summary>
        /// Counters and match flags are cleared here rather than in Configure. Without a prior
        /// Configure the state stays Disabled and ticks send nothing. Each call adds one more
        /// packet subscription, so pair every Start with a Stop.
        /// </summary>
        public void Start()
        {
            m_HealthRequestCount = 0;
            m_FWInfoRequestCount = 0;
            m_SendConfigurationCount = 0;
            m_OperatingParametersMatch = false;
            m_SynchMeasurementParametersMatch = false;
            m_SynchMeasurementSend = 0;

            if (m_Timer != null)
            {
                m_Timer.Dispose();
            }
            // The first tick fires one second after Start, then every second.
            m_Timer = new Timer(TimerCallback, this, 1000, 1000);
            m_TSIP2Handler.TSIP2PacketAvailable += TSIP2Handler_TSIP2PacketAvailable;
        }

        /// <summary>
        /// Runs on a thread pool thread, so subscribers run apart from the timer and packet
        /// threads.
        /// </summary>
        private void ConfigurationCompleteThread(object obj)
        {
            ConfigurationCompleteEventArgs ccea = obj as ConfigurationCompleteEventArgs;
            if (ConfigurationComplete != null)
            {
                ConfigurationComplete(this, ccea);
            }
        }

        /// <summary>
        /// On failure the state goes to Disabled and the controller stops before the event is
        /// queued. On success the caller has already set Normal.
        /// </summary>
        private void FireConfigurationComplete(bool success)
        {
            if (success == false)
            {
                m_State = State.Disabled;
                Stop();
            }

            ConfigurationCompleteEventArgs c = new ConfigurationCompleteEventArgs(success);
            ThreadPool.QueueUserWorkItem(new WaitCallback(ConfigurationCompleteThread), c);
        }

        /// <summary>
        /// Each tick resends the current step's request or, once its counter reaches
        /// PacketRetryCount, fails the sequence. In Normal it polls tracking status with no limit.
        /// </summary>
        private void TimerCallback(Object obj)
        {
            if (m_State == State.RequestedFWInfo)
            {
                if (m_FWInfoRequestCount >= PacketRetryCount)
                {
                    FireConfigurationComplete(false);
                }
                else
                {
                    ReceiverFWInfoRequest rfwir = new ReceiverFWInfoRequest();
                    m_TSIP2Handler.Send(rfwir);

                    m_FWInfoRequestCount++;
                }
            }
            else if (m_State == State.RequestedRxHealth)
            {
                if (m_HealthRequestCount >= PacketRetryCount)
                {
                    FireConfigurationComplete(false);
                }
                else
                {
                    HealthRequest hr = new HealthRequest();
                    m_TSIP2Handler.Send(hr);

                    m_HealthRequestCount++;
                }
            }
            else if (m_State == State.SendConfiguration)
            {
                if (m_SendConfigurationCount >= PacketRetryCount)
                {
                    FireConfigurationComplete(false);
                }
                else
                {
                    // The whole configuration set is resent every tick, using the same elevation
                    // mask and the 20, 6 and 0 values that the report check expects.
                    SynchMeasurementParametersCommand smpc = new SynchMeasurementParametersCommand(SynchMeasurementParametersCommand.Enable.EnableRaw, m_MeasurementFrequency);
                    m_TSIP2Handler.Send(smpc);

                    OperatingParametersCommand factoryOperatingParametersCommand = new OperatingParametersCommand(
                        OperatingParametersCommand.DynamicsCode.Land,
                        m_ElevationMask,
                        20,
                        6,
                        0);


                    m_TSIP2Handler.Send(factoryOperatingParametersCommand);

                    FeatureConfigCommand fcc = new FeatureConfigCommand(FeatureConfigCommand.FlagSetting.NoChange, FeatureConfigCommand.FlagSetting.NoChange,
                        FeatureConfigCommand.FlagSetting.Enabled, FeatureConfigCommand.FlagSetting.NoChange);
                    m_TSIP2Handler.Send(fcc);

                    SVTrackingConfiguration svTrackingConfiguration = new SVTrackingConfiguration();
                    m_TSIP2Handler.Send(svTrackingConfiguration);

                    m_SendConfigurationCount++;
                }
            }
            else if (m_State == State.Normal)
            {
                AdvSVTrackingStatusRequest asvtsr = new AdvSVTrackingStatusRequest();
                m_TSIP2Handler.Send(asvtsr);

                m_SynchMeasurementSend++;
            }
        }

        private void TSIP2Handler_TSIP2PacketAvailable(object sender, TSIP2PacketEventArgs e)
        {
            if (m_State == State.RequestedFWInfo)
            {
                if (e.Packet is ReceiverFWInfoReport)
                {
                    ReceiverFWInfoReport rfwir = e.Packet as ReceiverFWInfoReport;

                    // Sets the global flag that fixes the receiver time width in TSIP2 decoding:
                    // version 0.13 or 1.0 gives true, and 0.12 gives false.
                    Defines.IsPostReceiverTimeProtocolChanges = rfwir.STIMVersionMajor > 0 || rfwir.STIMVersionMinor > 12;

                    m_State = State.SendConfiguration;
                }
            }
            else if (m_State == State.RequestedRxHealth)
            {
                if (e.Packet is MachineIdStatusReport)
                {
                    MachineIdStatusReport mid = e.Packet as MachineIdStatusReport;
                    // The machine id report confirms health; any other packet here is ignored and
                    // the timer keeps retrying.
                    ExternalAntenna = mid.SecondaryAntenna;

                    m_State = State.RequestedFWInfo;
                }
            }
            else if (m_State == State.SendConfiguration)
            {
                if (e.Packet is OperatingParametersReport)
                {
                    OperatingParametersReport opr = e.Packet as OperatingParametersReport;
                    // The reported elevation mask is rounded to the nearest integer before
                    // comparing, so 9.6 matches a configured 10. The other masks must equal the
                    // sent constants exactly.
                    if ((opr.Dynamics == OperatingParametersCommand.DynamicsCode.Land) &&
                        ((int)(opr.ElevationMask + 0.5) == m_ElevationMask) &&
                        (opr.SNRMask == 20f) &&
                        (opr.PDOPMask == 6f) &&
                        (opr.PDOPSwitch == 0f))
                    {
                        m_OperatingParametersMatch = true;
                    }
                }
                else if (e.Packet is SynchMeasurementParametersReport)
                {
                    SynchMeasurementParametersReport simpr = e.Packet as SynchMeasurementParametersReport;

                    if ((simpr.Enable == SynchMeasurementParametersCommand.Enable.EnableRaw) && (simpr.Interval == m_MeasurementFrequency))
                    {
                        m_SynchMeasurementParametersMatch = true;
                    }
                }

                // Checked after every packet in this step, so the second matching report,
                // whichever type it is, completes configuration.
                if (m_OperatingParametersMatch == true && m_SynchMeasurementParametersMatch == true)
                {
                    m_State = State.Normal;
                    FireConfigurationComplete(true);
                }
            }
            else if (m_State == State.Normal)
            {
                // Only GPS and GLONASS LG1 and LG2 band reports update the counters, but every
                // band report is forwarded to BandInfoAvailable.
                if (e.Packet is AdvSVTrackingBandReport)
                {
                    AdvSVTrackingBandReport asvtbr = e.Packet as AdvSVTrackingBandReport;

                    if (asvtbr.System == GNSS.System.GPS && asvtbr.Band == AdvSVTrackingBandReport.TrackingBand.LG1)
                    {
                        GPSL1Acquired = asvtbr.AcquiredCount;
                    }
                    else if (asvtbr.System == GNSS.System.GPS && asvtbr.Band == AdvSVTrackingBandReport.TrackingBand.LG2)
                    {
                        GPSL2Acquired = asvtbr.AcquiredCount;
                    }
                    else if (asvtbr.System == GNSS.System.GLONASS && asvtbr.Band == AdvSVTrackingBandReport.TrackingBand.LG1)
                    {
                        GlonassL1Acquired = asvtbr.AcquiredCount;
                    }
                    else if (asvtbr.System == GNSS.System.GLONASS && asvtbr.Band == AdvSVTrackingBandReport.TrackingBand.LG2)
                    {
                        GlonassL2Acquired = asvtbr.AcquiredCount;
                    }

                    if (BandInfoAvailable != null)
                    {
                        BandInfoAvailable(this, new BandInfoEventArgs(asvtbr));
                    }
                }
                else if (e.Packet is MachineIdStatusReport)
                {
                    MachineIdStatusReport mid = e.Packet as MachineIdStatusReport;
                    ExternalAntenna = mid.SecondaryAntenna;
                }
                else if (e.Packet is BarometerReport)
                {
                    if (BarometerReading != null)
                    {
                        BarometerReading(this, new BarometerEventArgs(e.Packet as BarometerReport));
                    }
                }
            }
        }

        /// <summary>
        /// Set by Configure and used both to build the configuration commands and to check the
        /// reports that confirm them.
        /// </summary>
        byte m_MeasurementFrequency;
        int m_ElevationMask;
        bool m_ExternalAntenna;

        /// <summary>
        /// Takes effect on the next timer tick. The elevation mask is an integer and is compared
        /// against the rounded value the receiver reports.
        /// </summary>
        public void Configure(byte measurementFrequency, int elevationMask)
        {
            m_MeasurementFrequency = measurementFrequency;
            m_ElevationMask = elevationMask;
            m_State = State.RequestedRxHealth;
        }

        public void ClearBatteryBackedMemory()
        {
            ClearBatteryBackedMemoryCommand cbbmc = new ClearBatteryBackedMemoryCommand();
            m_TSIP2Handler.Send(cbbmc);
        }

        /// <summary>
        /// Sends debug code 0x22 with bytes 0x00 and the satellite id. ResetForceTracking uses the
        /// same code with 0xFF, 0x00.
        /// </summary>
        public void ForceTrackGPSSV(byte id)
        {
            byte[] Data = { 0x00, id };
            DebugCommand dc = new DebugCommand(0x22, Data);
            m_TSIP2Handler.Send(dc);
        }

        /// <summary>
        /// The payload order is channel, system code, satellite id, then the GLONASS FDMA byte,
        /// sent under debug code 0x23.
        /// </summary>
        public void ForceTrackGNSSSV(byte channel, byte id, byte glonassFDMA, DebugCommand.GNSSForceTrackSystem system)
        {
            byte[] Data = { channel, (byte)system, id, glonassFDMA };
            DebugCommand dc = new DebugCommand(0x23, Data);
            m_TSIP2Handler.Send(dc);
        }

        public void ResetForceTracking()
        {
            byte[] Data = { 0xFF, 0x00 };
            DebugCommand dc = new DebugCommand(0x22, Data);
            m_TSIP2Handler.Send(dc);
        }

        /// <summary>
        /// Configure moves Disabled to RequestedRxHealth, then the sequence runs through
        /// RequestedFWInfo, SendConfiguration and Normal, and any failed step returns to Disabled.
        /// The declaration order is not the order of the sequence.
        /// </summary>
        private enum State
        {
            Disabled,
            RequestedFWInfo,
            RequestedRxHealth,
            SendConfiguration,
            Normal,
        };
    }
}
