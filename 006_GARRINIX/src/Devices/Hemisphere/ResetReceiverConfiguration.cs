/*
 * Lets the user choose a soft or hard reset of a Hemisphere receiver, then brings the receiver
 * back to a fixed set of defaults. Both reset paths send a JRESET command and then run
 * ConfigureDefaults. That method reads the active JSHOW configuration once and resets the baud
 * rate of each port other than the connected one. It then enables NMEA sentences on every port,
 * applies correction, age, precision and engine-specific settings, and ends with JSAVE. The cached
 * configuration is expired at several points so that later reads return fresh data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
  public class ResetReceiverConfiguration: ReceiverConfiguration
  {
    public ResetReceiverConfiguration()
      : base(ConfigurationType.ResetReceiverConfiguration)
    {
      DisplayName = Resources.ReceiverReset;
      Description = Resources.FactoryResetDescription;
      // The three buttons call the soft reset, hard reset and cancel handlers below. The
      // confirmation caption and warning text are set on the parameter as a whole.
      Parameters.Add(new ButtonConfigurationParameter(Resources.ResetReceiver, ButtonConfigurationParameter.New(OnSoftReset, Resources.SoftReset),
        ButtonConfigurationParameter.New(OnHardReset, Resources.ReceiverReset),
        ButtonConfigurationParameter.New(OnCancel, Resources.Cancel))
      {
        ConfirmMessageCaption = Resources.ReceiverReset,
        ConfirmMessageText = Resources.FactoryResetWarning
      });
    }

    /// <summary>
    /// Does nothing when config or its response is null. Otherwise it moves PORTA to 115200 and
    /// PORTB to 19200, and UpdateBaudRate skips whichever of them is the port this connection uses.
    /// </summary>
    public static async Task ConfigureDefaultBaudrate(IGnssReceiver receiver, JshowCommand config)
    {
      if (config is not null && config.Response is not null)
      {
        //The port will not expire from the JSHOW -- We have to ensure the port matches to the active port we are communicating with and change the other port(s).
        string? portName = config.GetThisPortName();
        BaudRate faceBaudrate = BaudRate.B115200;
        await UpdateBaudRate(receiver, config, portName, "PORTA", faceBaudrate).ConfigureAwait(false);

        BaudRate controllerBaudrate = BaudRate.B19200;
        await UpdateBaudRate(receiver, config, portName, "PORTB", controllerBaudrate).ConfigureAwait(false);
      }
    }

    public static async Task ConfigureDefaults(HemisphereReceiver receiver)
    {
      // Expiring first makes GetValidActiveConfiguration below read the post-reset state rather
      // than a cached one.
      receiver.ExpireActiveConfiguration();
      receiver.Logger.Info("Setting receiver to defaults");
      receiver.LastCorrectionMatchTimeStamp = null;

      // The extra constellation outputs are enabled when there is no subscription, no activation
      // code, or a subscription that includes MultiConstellation.
      if (receiver.ActiveSubscription is null || string.IsNullOrEmpty(receiver.ActiveSubscription.ActivationsAndSubscriptionsCode) ||
          receiver.ActiveSubscription.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiConstellation))
      {
        JNmeaGgaGlonassCommand jnmeaGgaGlonassCommand = new(true);
        await receiver.SendCommandWithSilentFailure(jnmeaGgaGlonassCommand).ConfigureAwait(false);

        // One JASC GSV command is sent per talker per port, so with four ports this sends 4 × 4 =
        // 16 commands.
        string[] talkers = ["GL", "GB", "GA", "GQ"];
        foreach (string talker in talkers)
        {
          foreach (Port port in PortEnumExtensions.PortList)
          {
            JascCommand jascCommand = new(talker, "GSV");
            jascCommand.ForPort(port);
            await receiver.SendCommandWithSilentFailure(jascCommand).ConfigureAwait(false);
          }
        }
      }

      // This single snapshot is reused by the baud, age and mode/mask steps below. It therefore
      // reflects the state before the sentence changes that follow.
      JshowCommand? config = await receiver.GetValidActiveConfiguration().ConfigureAwait(false);

      await ConfigureDefaultBaudrate(receiver, config).ConfigureAwait( false);

      List<HemisphereNmeaSentences> messagesToEnable =
      [
        HemisphereNmeaSentences.D1,
        HemisphereNmeaSentences.Gga,
        HemisphereNmeaSentences.Gsa,
        HemisphereNmeaSentences.Gsv,
        HemisphereNmeaSentences.Rmc,
        HemisphereNmeaSentences.Gst,
        HemisphereNmeaSentences.Gns
      ];

      foreach (HemisphereNmeaSentences nmeaSentence in messagesToEnable)
      {
        foreach (Port port in PortEnumExtensions.PortList)
        {
          // D1 is only sent on DF5r engines, at rate One. The continue skips both generic branches
          // for D1 on every engine.
          if (nmeaSentence == HemisphereNmeaSentences.D1)
          {
            if (receiver.InfoCommand.GpsEngine == GpsEngine.DF5r)
            {
              JascD1Command jascD1Command = new(ReceiverUpdateRates.One);
              jascD1Command.ForPort(port);
              await receiver.SendCommandWithSilentFailure(jascD1Command).ConfigureAwait(false);
            }

            continue;
          }

          // Sentences other than GSV are enabled with the GN talker, and sentences other than GNS
          // through the sentence-based JascCommand. Per port, GGA, GSA, RMC and GST therefore send
          // two commands each, while GSV and GNS send one each.
          if (nmeaSentence != HemisphereNmeaSentences.Gsv)
          {
            JascCommand jascCommand = new("GN", nmeaSentence.ToString().ToUpperInvariant());
            jascCommand.ForPort(port);
            await receiver.SendCommandWithSilentFailure(jascCommand).ConfigureAwait(false);
          }
          if (nmeaSentence != HemisphereNmeaSentences.Gns)
          {
            JascCommand jascCommand = new(nmeaSentence);
            jascCommand.ForPort(port);
            await receiver.SendCommandWithSilentFailure(jascCommand).ConfigureAwait(false);
          }
        }
      }

      // SBAS is switched to Auto only when it is not None, so a receiver with SBAS off stays off.
      if (receiver.SbasCorrectionMode != SBAS.None)
        await receiver.ConfigureSbasCorrectionMode(SBAS.Auto).ConfigureAwait(false);

      JDiffXCommand jDiffXCommand = new(JDiffXCommandTypes.INCLUDE, JDiffXCommand.AutoSources);
      // The command is marked to fail silently in addition to being sent through the
      // silent-failure call.
      jDiffXCommand.FailSilently = true;
      await receiver.SendCommandWithSilentFailure(jDiffXCommand).ConfigureAwait(false);

      await SetDefaultJAge(receiver, config).ConfigureAwait(false);
      await SetDefaultJNmeaPrecision(receiver).ConfigureAwait(false);

      if (receiver.InfoCommand.GpsEngine == GpsEngine.DF5r)
      {
        await SetJphoenix(receiver).ConfigureAwait(false);

        if (receiver.GeodeModel == "GNS3M")
        {
          await receiver.EnsureProperAtlasLimitConfigured(receiver.ActiveSubscription);
        }
      }

      // Expires the cache and reads again so the stored configuration reflects the changes above.
      // The returned value is not used here.
      receiver.ExpireActiveConfiguration();
      await receiver.GetValidActiveConfiguration().ConfigureAwait(false);

      await EnvironmentConfiguration.ConfigureEnvironment(receiver, ReceiverEnvironment.Fast).ConfigureAwait(false);

      await receiver.SendCommandWithSilentFailure(new PELNERO.ConfigCommand("BAT", BatteryReportRate.TenSecond.AsHzString())).ConfigureAwait(false);

      // The cast requires the receiver to hand back a NmeaTalkerConfiguration for this type. The !
      // only suppresses the nullable warning.
      NmeaTalkerConfiguration talkerConfig = (NmeaTalkerConfiguration)receiver.GetConfiguration(ConfigurationType.ReceiverTalkerConfiguration)!;
      await talkerConfig.Refresh(receiver).ConfigureAwait(false);
      await talkerConfig.ConfigureJSignal(receiver).ConfigureAwait(false);

      receiver.Logger.Info("Saving receiver defaults after reset");

      // Mode and mask are compared against the snapshot taken before the reset defaults were
      // applied.
      await SetDefaultJModeAndJMask(receiver, config!).ConfigureAwait(false);
      
      // Expires the cache again before JSAVE, because the mode and mask step may have changed
      // settings.
      receiver.ExpireActiveConfiguration();
      await receiver.SendCommandWithSilentFailure(HemisphereCommands.JSave).ConfigureAwait(false);
    }

    private static async Task SetDefaultJAge(HemisphereReceiver receiver, JshowCommand jshowCommand)
    {
      // 45 * 60 gives 2700, which is the value sent with $JAGE.
      int defaultDeadTime = 45 * 60;

      // If the command or its response is null, the comparison yields not-equal, so JAGE is sent
      // anyway.
      if (jshowCommand?.Response?.GetAge() != defaultDeadTime)
      {
        await receiver.SendCommandWithSilentFailure(new ReceiverCommand("JAGE", $"$JAGE,{defaultDeadTime}", "$>\r\n")).ConfigureAwait(false);
      }
      else
      {
        receiver.Logger.Debug($"JAGE is already default of {defaultDeadTime}");
      }
    }

    private static async Task SetJphoenix(HemisphereReceiver receiver)
    {
      JPhoenixCommand jPhoenixCommand = new("RTKFIXMODE,SUREFIX");
      await receiver.SendCommandWithSilentFailure(jPhoenixCommand);
    }

    private static async Task SetDefaultJModeAndJMask(HemisphereReceiver receiver, JshowCommand jshowCommand)
    {
      // Mixed and NullNmea are always requested. L1Only is added only for the GNS3S model.
      List<JMode> modesToEnable = [JMode.Mixed, JMode.NullNmea];

      if (receiver.GeodeModel == "GNS3S")
      {
        modesToEnable.Add(JMode.L1Only);
      }

      IList<JMode> activeModes = await jshowCommand.GetEnabledModes(receiver).ConfigureAwait(false);
      // The mask is null when there is no response, and that null is passed on to
      // UpdateEnvironment as is.
      int? environmentMask = jshowCommand.Response?.GetMask();
      await EnvironmentConfiguration.UpdateEnvironment(activeModes, modesToEnable, environmentMask, 10, receiver).ConfigureAwait(false);
    }

    private static async Task SetDefaultJNmeaPrecision(HemisphereReceiver receiver)
    {
      NmeaPrecisionCommand nmeaPrecisionCommand = new NmeaPrecisionCommand(8);
      await receiver.SendCommandWithSilentFailure(nmeaPrecisionCommand);
    }

    /// <summary>
    /// Leaves the port this connection is using untouched, as the log message in the else branch
    /// states. Any other target port is rewritten only when its reported rate differs.
    /// </summary>
    private static async Task UpdateBaudRate(IGnssReceiver receiver, JshowCommand config, string? portName, string targetPortName, BaudRate targetBaudRate)
    {
      if (portName != targetPortName)
      {
        var baudConfigurations = config.Response[JshowCommand.JshowType.Baud];
        // Takes the first baud entry whose last field is the target port name or "OTHER", and
        // reads its first field as the rate.
        string? bluetoothBaudrate = baudConfigurations.Where(baudConfiguration => baudConfiguration.Data.Last() == targetPortName || baudConfiguration.Data.Last() == "OTHER").Select(baudConfiguration => baudConfiguration.Data[0]).FirstOrDefault();
        // BaudRate.B19200 becomes the text "19200" for comparison with the reported rate.
        string defaultBaudrate = targetBaudRate.ToString().Replace("B", string.Empty);
        // A missing entry gives null, which never equals the default, so the command is sent in
        // that case too.
        if (bluetoothBaudrate?.Trim() != defaultBaudrate)
        {
          JBaudCommand jBaudCommand = new();
          jBaudCommand.AtRate(targetBaudRate).ForPort(targetPortName);
          // The format arguments are reordered so the message reads port, then current rate, then
          // default.
          receiver.Logger.WarnFormatted("{1} baud rate is set to {0}.  Setting back to default of {2}", bluetoothBaudrate, targetPortName, defaultBaudrate);
          await receiver.SendCommandWithSilentFailure(jBaudCommand).ConfigureAwait(false);
        }
      }
      else
      {
        receiver.Logger.InfoFormatted("Current port {0} cannot change baud rate while it is currently connected", portName);
      }
    }

    /// <summary>
    /// Refresh and Save do nothing, because all work happens through the button handlers.
    /// </summary>
    public override Task Refresh(IGnssReceiver receiver)
    {
      return Task.CompletedTask;
    }

    public override Task Save(IGnssReceiver receiver)
    {
      return Task.CompletedTask;
    }

    private Task OnCancel(IGnssReceiver receiver)
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Receivers that are not HemisphereReceiver are ignored. The configuration is read before the
    /// reset so the connected port name is still known afterwards.
    /// </summary>
    private async Task OnHardReset(IGnssReceiver receiver)
    {
      if (receiver is not HemisphereReceiver hemisphere)
        return;

      JshowCommand? config = await hemisphere.GetValidActiveConfiguration();

      await receiver.SendCommandWithSilentFailure(HemisphereCommands.JReset.AsHardReset());

      // After a hard reset over PORTU, a dropped or disabled connection is restored before
      // defaults are applied. The handler disables the receiver, waits 50 ms, then enables the
      // data provider before the receiver.
      if (config?.GetThisPortName() == "PORTU")
      {
        if (!hemisphere.IsConnected || !hemisphere.IsEnabled)
        {
          await hemisphere.Disable().ConfigureAwait(false);

          await Task.Delay(50).ConfigureAwait(false);

          await hemisphere.DataProvider.Enable().ConfigureAwait(false);
          await hemisphere.Enable().ConfigureAwait(false);
        }
      }

      await ConfigureDefaults(hemisphere).ConfigureAwait(false);
    }

    /// <summary>
    /// Public and static so that code outside the button handler can run a soft reset followed by
    /// the same defaults sequence.
    /// </summary>
    public static async Task SoftReset(HemisphereReceiver receiver)
    {
      await receiver.SendCommandWithSilentFailure(HemisphereCommands.JReset).ConfigureAwait(false);
      await ConfigureDefaults(receiver).ConfigureAwait(false);
    }

    /// <summary>
    /// Receivers that are not HemisphereReceiver are ignored without error.
    /// </summary>
    private async Task OnSoftReset(IGnssReceiver receiver)
    {
      if (receiver is HemisphereReceiver hemisphereReceiver)
        await SoftReset(hemisphereReceiver).ConfigureAwait(false);
    }
  }
}
