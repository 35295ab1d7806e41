using System;
using System.Reactive.Linq;

namespace ManicTime.Client.Licensing
{
	/// <summary>
	/// The license in force. No license key exists in this program, so the current license is the
	/// one without all features and it never changes.
	/// </summary>
	public class License
	{
		private readonly bool _supportsAllFeatures;

		private License(bool supportsAllFeatures)
		{
			_supportsAllFeatures = supportsAllFeatures;
		}

		public static License Current { get; } = new License(false);

		public static IObservable<LicenseChanged> Changed { get; } = Observable.Never<LicenseChanged>();

		public bool SupportsAllFeatures() => _supportsAllFeatures;
	}

	public class LicenseChanged
	{
		public LicenseChanged(License licenseBeforeChange, License licenseAfterChange)
		{
			LicenseBeforeChange = licenseBeforeChange;
			LicenseAfterChange = licenseAfterChange;
		}

		public License LicenseBeforeChange { get; }

		public License LicenseAfterChange { get; }
	}
}
