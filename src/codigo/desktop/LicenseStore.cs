using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop {
	public sealed class LicenseStore {
		public static LicenseStore Current => throw new NotImplementedException();
		public LicenseState Check( IReadOnlyList<LicenseKey> keys, string machine, DateTime nowUtc ) => throw new NotImplementedException();
		public LicenseState Activate( byte[] file, IReadOnlyList<LicenseKey> keys, string machine, DateTime nowUtc ) => throw new NotImplementedException();
		public void RecordServerTime( DateTime utc ) => throw new NotImplementedException();
		public LicenseSessionInfo ReadSession() => throw new NotImplementedException();
		public void SaveSession( LicenseSessionInfo session ) => throw new NotImplementedException();
		public void DeleteSession() => throw new NotImplementedException();
		public byte[]? ReadToken() => throw new NotImplementedException();
		public void SaveToken( byte[] token ) => throw new NotImplementedException();
		public void DeleteToken() => throw new NotImplementedException();
		public void Delete() => throw new NotImplementedException();
	}
}
