/*
 * Holds the settings for reaching an NTRIP caster (address, port, username, password and whether
 * to send GGA) as configuration parameters, checks them, and stores and reloads them through a
 * setting store. Each parameter's validator feeds IsValid, and OnPersistData writes to the store
 * only when IsValid holds. OnRefresh reads the store back into the parameters and then raises
 * IsValidChanged. Save does not write to the receiver; it checks that the caster address resolves
 * to a four-byte address and throws ConfigurationWarningException if it does not. MountPoints must
 * be set before MountPointParameter or DownloadMountPointsButton is read, because both dereference
 * it.
 */
using LorroMex.IO;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GARRINIX.Ntrip
{
    public class NtripConfiguration : ReceiverConfiguration, IPersistableConfiguration
    {
        private readonly ISocketProvider _socketProvider;

        public event EventHandler? IsValidChanged;

        public const int NtripConfigurationKey = int.MinValue + 1;
        public const string CasterIpSetting = "ntrip_caster";
        public const string PortSetting = "ntrip_port";
        public const string UsernameSetting = "ntrip_username";
        public const string PasswordSetting = "ntrip_password";
        public const string SendGgaSetting = "ntrip_gga";

        public NtripConfiguration(ISocketProvider socketProvider)
            : base(NtripConfigurationKey)
        {
            _socketProvider = socketProvider;

            DisplayName = Resources.NTRIPConfiguration;
            // The order of these Add calls fixes the indexes used by CasterParameter through
            // SendGgaParameter; reordering them breaks those casts.
            Parameters.Add(new StringConfigurationParameter(Resources.CasterAddress, ValidateCasterAddress, true) { InputScope = InputScope.NumbersAndPunctuation });
            // The port is checked only with int.TryParse, so any value that passes here can also
            // be read by Port's int.Parse.
            Parameters.Add(new StringConfigurationParameter(Resources.Port, ValidateIntValue, false) { InputScope = InputScope.NumberPad });
            Parameters.Add(new StringConfigurationParameter(Resources.UsernameCap, null, true) { Value = string.Empty });
            Parameters.Add(new StringConfigurationParameter(Resources.PasswordCap, null, true) { Value = string.Empty, InputScope = InputScope.Password });
            // GGA sending starts checked, and OnRefresh also treats a missing stored value as
            // checked.
            Parameters.Add(new CheckboxConfigurationParameter(Resources.SendGGAToCaster, false) { IsChecked = true });
        }

        private bool ValidateCasterAddress(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            arg = arg.Trim();

            // A valid IP or URL must contain a '.'
            if (!arg.Contains("."))
            {
                return false;
            }

            // '.' cannot be first or last character or 2 from last e.g. .cr
            var period = arg.IndexOf('.');
            // Only the first dot is checked. For "abc.d" (length 5), the dot is at index 3, which
            // equals 5 - 2, so the address is rejected.
            if (period == 0 || period == (arg.Length - 1) || (period == arg.Length - 2))
            {
                return false;
            }

            if (arg.StartsWith("http") && !arg.StartsWith("http://") && !arg.StartsWith("https://"))
            {
                return false;
            }

            // The scheme is removed so that the numeric test and the Uri check see only the host
            // part.
            arg = RemoveUriScheme(arg);

            if (Regex.IsMatch(arg.Replace(".", ""), "^[0-9]*$"))
            {
                if (!Regex.IsMatch(arg, "^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$"))
                {
                    // Is not an IP
                    return false;
                }
            }

            if (!Uri.IsWellFormedUriString(arg, UriKind.RelativeOrAbsolute))
            {
                return false;
            }

            return true;
        }

        private static string RemoveUriScheme(string? uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return uri;
            }

            if (!uri.StartsWith("http"))
            {
                return uri;
            }

            if (!uri.Contains("//"))
            {
                return uri;
            }

            return uri.Remove(0, uri.Split('/')[0].Length + 2);
        }

        public StringConfigurationParameter CasterParameter => (StringConfigurationParameter)Parameters[0];
        public StringConfigurationParameter PortParameter => (StringConfigurationParameter)Parameters[1];
        public StringConfigurationParameter UsernameParameter => (StringConfigurationParameter)Parameters[2];
        public StringConfigurationParameter PasswordParameter => (StringConfigurationParameter)Parameters[3];
        public CheckboxConfigurationParameter SendGgaParameter => (CheckboxConfigurationParameter)Parameters[4];

        /// <summary>
        /// The mount point configuration that goes with this one (it sets itself here when created).
        /// </summary>
        internal NtripMountPointsConfig MountPoints { get; set; }

        public ComboBoxConfigurationParameter MountPointParameter => MountPoints.MountPointComboBox;

        public ButtonConfigurationParameter DownloadMountPointsButton => MountPoints.DownloadMountPointsButton;

        /// <summary>
        /// Every parameter's validator runs again on each read, and the loop stops at the first one
        /// that fails.
        /// </summary>
        public bool IsValid
        {
            get
            {
                foreach (var parameter in Parameters)
                {
                    if (!parameter.Validate())
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public byte[] HostAddress
        {
            get
            {
                // A null caster value stays null through trimming and scheme removal, so
                // GetHostAddress throws.
                var address = RemoveUriScheme(CasterParameter.Value?.Trim());
                return GetHostAddress(address);
            }
        }

        /// <summary>
        /// If any character is not a digit or a dot, the address is treated as a host name and
        /// resolved through the socket provider. Otherwise each dot-separated part is parsed as a
        /// byte, and byte.Parse throws on an empty part or on a value above 255.
        /// </summary>
        private byte[] GetHostAddress(string? casterAddress)
        {
            if (casterAddress == null)
            {
                throw new InvalidOperationException("Caster Address must be set to determine IP");
            }

            // Make sure we only actually try to resolve if a hostname (could be an
            // IP already)
            foreach (var character in casterAddress)
            {
                if (!char.IsNumber(character) && character != '.')
                {
                    return _socketProvider.GetHostAddress(casterAddress);
                }
            }

            return casterAddress.Split('.').Select(byte.Parse).ToArray();
        }

        /// <summary>
        /// int.Parse throws if the value is null or not an integer, so IsValid should hold before
        /// this is read.
        /// </summary>
        public int Port => int.Parse(PortParameter.Value!);

        /// <summary>
        /// Nothing is written unless every parameter validates, so an invalid edit never overwrites
        /// the stored settings.
        /// </summary>
        public void OnPersistData(ISettingStore settingStorage)
        {
            if (IsValid)
            {
                settingStorage.Save(CasterIpSetting, CasterParameter.Value!);
                settingStorage.Save(PortSetting, PortParameter.Value!);
                settingStorage.Save(UsernameSetting, UsernameParameter.Value!);
                settingStorage.Save(PasswordSetting, PasswordParameter.Value!);
                settingStorage.Save(SendGgaSetting, SendGgaParameter.IsChecked);
            }
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            CasterParameter.Value = settingStore.Get(CasterIpSetting);
            PortParameter.Value = settingStore.Get(PortSetting);
            // A missing username or password becomes an empty string, while a missing caster or
            // port stays null and fails validation.
            UsernameParameter.Value = settingStore.Get(UsernameSetting) ?? string.Empty;
            PasswordParameter.Value = settingStore.Get(PasswordSetting) ?? string.Empty;

            var gga = settingStore.Get(SendGgaSetting);

            // Only a stored value of exactly "true" checks the box; any other stored text unchecks
            // it, and a missing value defaults to checked.
            SendGgaParameter.IsChecked = gga?.Equals("true") ?? true;

            RaiseIsValidChanged();
        }

        public static bool ValidateNotEmpty(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return false;
            }

            return true;
        }

        public static bool ValidateIntValue(string arg)
        {
            if (!int.TryParse(arg, out int _))
            {
                return false;
            }

            return true;
        }

        public static bool ValidateIPAddress(string? arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            if (!arg.Contains("."))
            {
                return false;
            }

            string[] components = arg.Trim().Split('.');

            if (components.Length != 4)
            {
                return false;
            }

            foreach (string octet in components)
            {
                if (!byte.TryParse(octet, out _))
                {
                    // The octet was not a parseable number.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The receiver is not read here; listeners are only told to re-evaluate IsValid.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            RaiseIsValidChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any exception from resolving or parsing the address is rewrapped with its message. A
        /// null result, or any result that is not four bytes long, is rejected the same way.
        /// </summary>
        public override Task Save(IGnssReceiver receiver)
        {
            byte[] hostAddress;
            try
            {
                hostAddress = HostAddress;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw new ConfigurationWarningException($"Caster Address does not resolve to an IP address. This may be due to a poor internet connection or invalid caster address: {e.Message}", "Invalid Caster Address");
            }

            if (hostAddress is null || hostAddress.Length != 4)
            {
                throw new ConfigurationWarningException($"Caster Address does not resolve to an IP address. This may be due to a poor internet connection or invalid caster address.", "Invalid Caster Address");
            }

            RaiseIsValidChanged();
            return Task.CompletedTask;
        }

        protected virtual void RaiseIsValidChanged()
        {
            IsValidChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
