namespace Fenvaza.Desktop {
	/// <summary>O estado de uma licença. None é o default: não há licença.</summary>
	public enum LicenseStatus { None, Valid, Expired, OtherMachine, ClockBehind, NeedsUpdate, Invalid }
}
