/*
 * Builds a device-based registration number and checks licence unlock codes against it using the
 * CryptoSharp encrypt and decrypt pair.
 */
using System;
using System.Security.Cryptography;
using LorroMex.Licensing;
using LorroMex.Logging;
using Galsanex.Wpf.Licensing;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex
{
	public class RegistrationProvider : IRegistrationProvider
	{
		private readonly IMachineIdProvider _idProvider;

		public ILogger Logger { get; }

		public RegistrationProvider(IMachineIdProvider idProvider, ILogger logger)
		{
			this.Logger = logger;
			_idProvider = idProvider;
		}

		public string GetRegistrationNumber()
		{
			string deviceId;
			try
			{
				deviceId = GetMachineId();
			}
			catch (Exception e)
			{
				this.Logger.Error("Could not determine machine ID", e);
				// Fallback used when the id provider throws.
				deviceId = Environment.MachineName + Environment.UserName;
			}

			// Dashes are removed and the first 12 characters kept, so an id shorter than 12
			// characters after that throws ArgumentOutOfRangeException here.
			return StringResources.ProductID + deviceId.Replace("-", "").Substring(0, 12);
		}

		public string GetMachineId() => _idProvider.GetMachineId();

		public string GetMachineName() => _idProvider.GetDeviceName();

		public bool IsUnlockCodeValid(ILicense license)
		{
			try
			{
				if (license.RegistrationNumber == null || license.UnlockCode == null)
					return false;
				// The encrypted registration number is split at 40 characters. The unlock code
				// must equal the remainder, and the first 40 characters plus the given code must
				// decrypt back to the registration number. Any exception, such as from a
				// ciphertext shorter than 40 characters, returns false.
				var cryptoSharp = new CryptoSharp();
				var s = cryptoSharp.Encrypt(license.RegistrationNumber);
				var cipherText = s.Substring(0, 40) + license.UnlockCode;
				var testRegNumber = cryptoSharp.Decrypt(cipherText);
				return license.UnlockCode == s.Substring(40) && testRegNumber == license.RegistrationNumber;
			}
			catch
			{
				return false;
			}
		}
	}
}
