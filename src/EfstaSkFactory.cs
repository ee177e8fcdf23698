using System;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaSk.Helpers;

namespace Brarovo.Front.Api.EfstaSk
{
	/// <summary>
	/// Creates the fiscal cash register for the host and keeps the last created instance in a
	/// static property for the rest of the plugin.
	/// </summary>
	public sealed class EfstaSkFactory : ICashRegisterFactory, IDeviceFactory
	{
		public const string CodeName = "EFSTA [SK]";

		internal static EfstaSkCashRegister Register { get; private set; }

		internal string FactoryCode
		{
			get
			{
				return CodeName;
			}
		}

		internal string Description
		{
			get
			{
				return CodeName;
			}
		}

		string IDeviceFactory.FactoryCode
		{
			get
			{
				return CodeName;
			}
		}

		string IDeviceFactory.Description
		{
			get
			{
				return CodeName;
			}
		}

		public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
		{
			if (settings == null)
			{
				ArgumentNullException ex = new ArgumentNullException("settings");
				throw ex;
			}
			Log.Info("EfstaSkFactory.Create");
			// Each call replaces the static Register, so only the most recently created device is
			// reachable through it.
			EfstaSkFactory.Register = new EfstaSkCashRegister(deviceId, settings);
			return EfstaSkFactory.Register;
		}

		public DeviceSettings DefaultDeviceSettings { get; } = SettingsHelpers.CreateDefault();
	}
}
