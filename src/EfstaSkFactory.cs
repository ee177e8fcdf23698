/*
 * Gives the host the cash register device for this plugin. It reports one fixed code as both
 * factory code and description, builds a new EfstaSkCashRegister on each Create call, and keeps
 * the newest one in a static property for code elsewhere in the assembly.
 */
using System;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaSk.Helpers;

namespace Brarovo.Front.Api.EfstaSk
{
	public sealed class EfstaSkFactory : ICashRegisterFactory, IDeviceFactory
	{
		public const string CodeName = "EFSTA [SK]";

		/// <summary>
		/// Each Create call overwrites this, so it holds only the most recently created register.
		/// It is null until the first call.
		/// </summary>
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
				throw new ArgumentNullException(nameof(settings));
			}
			Log.Info("EfstaSkFactory.Create");
			Register = new EfstaSkCashRegister(deviceId, settings);
			return Register;
		}

		public DeviceSettings DefaultDeviceSettings { get; } = SettingsHelpers.CreateDefault();
	}
}
