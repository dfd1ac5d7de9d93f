using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenvaza.Desktop {
	/// <summary>O bloqueio por licença: sem licença válida, os pedidos guardados passam a ser
	/// recusados ao fim de um aviso. Uma licença que volta a ser válida repõe tudo.</summary>
	public sealed class LicenseLock {
		public const string LockedCode = "licenseLocked";
		/// <summary>Os pedidos que o bloqueio recusa.</summary>
		public static readonly IReadOnlyCollection<string> GuardedRequests =
			new HashSet<string>( StringComparer.Ordinal ) {
				"print", "printRaw", "renderPdf", "renderRaster", "saveFile",
			};

		public static readonly TimeSpan DefaultWarning = TimeSpan.FromMinutes( 10 );

		private string? _reason;
		private DateTime? _deadline;
		// A primeira verificação não conta com aviso: o bloqueio vale logo.
		private bool _checked;
		private readonly object _sync = new();

		public LicenseLock( bool enabled, TimeSpan warning ) {
			Enabled = enabled;
			Warning = warning;
		}

		public bool Enabled { get; }
		public TimeSpan Warning { get; }

		/// <summary>Ativado pela configuração embutida ou, em modo de teste, pela linha de
		/// comandos. Em modo de teste o aviso pode ser de 1 a 3600 segundos.</summary>
		public static LicenseLock Configured( IList<string> args, string embeddedJson,
			bool testMode ) {
			bool enabled = false;
			if( !string.IsNullOrWhiteSpace( embeddedJson ) ) {
				try {
					// Unparseable embedded configuration leaves the lock disabled.
					enabled = Json.GetBool( Json.ParseObject( embeddedJson ), "bloquearLicencas" );
				} catch( Exception ex ) when( ex is ArgumentException
					or InvalidOperationException ) {
				}
			}
			TimeSpan warning = DefaultWarning;
			if( testMode ) {
				enabled |= CliOptions.Has( args, "--lock-licenses" );
				// NumberStyles.None rejects signs, spaces and decimals. Values outside 1..3600 are
				// ignored. If the option is repeated, the last acceptable value wins.
				for( int i = 0; i + 1 < args.Count; i++ ) {
					if( CliOptions.Is( args[i], "--lock-warning" ) &&
						int.TryParse( args[i + 1], NumberStyles.None,
							CultureInfo.InvariantCulture, out int seconds ) &&
						seconds >= 1 && seconds <= 3600 ) {
						warning = TimeSpan.FromSeconds( seconds );
					}
				}
			}
			return new LicenseLock( enabled, warning );
		}

		public static string? Reason( LicenseState state, LicenseSessionInfo? session ) {
			return state.Status switch {
				LicenseStatus.Valid => session?.ServerState == "retirada"
					&& state.Data?.Manual != true ? "withdrawn" : null,
				LicenseStatus.Expired => "expired",
				LicenseStatus.OtherMachine => "otherMachine",
				LicenseStatus.ClockBehind => "clockBehind",
				LicenseStatus.NeedsUpdate => "needsUpdate",
				LicenseStatus.Invalid => "invalid",
				_ => "none",
			};
		}

		private static DateTime WholeSecond( DateTime time, bool up ) {
			// A second is 10,000,000 ticks, so adding 9,999,999 rounds up to the next whole second
			// unless the time is already exact. The result is always marked UTC.
			return new DateTime( (time.Ticks + (up ? 9_999_999 : 0)) / 10_000_000 * 10_000_000,
				DateTimeKind.Utc );
		}

		/// <summary>Devolve se o motivo do bloqueio mudou desde a última verificação. O prazo
		/// fica em segundo inteiro; na primeira verificação é já o momento atual.</summary>
		public bool Update( string? reason, DateTime now ) {
			lock( _sync ) {
				// This is true only on the very first call, even when that call has no reason or
				// the lock is disabled. After that, every newly appearing reason gets the full
				// warning.
				bool first = !_checked;
				_checked = true;
				if( !Enabled ) {
					return false;
				}
				if( reason == null ) {
					bool changed = _reason != null;
					_reason = null;
					_deadline = null;
					return changed;
				}
				if( _reason == null ) {
					// A deadline is set only when a reason first appears. A later change of reason
					// keeps the running deadline. The very first check rounds now down, so the
					// lock applies at once. Later checks round now + Warning up, so 12:00:00.3
					// with a 10-minute warning gives 12:10:01.
					_deadline = first ? WholeSecond( now, false ) : WholeSecond( now + Warning, true );
				}
				bool reasonChanged = _reason != reason;
				_reason = reason;
				return reasonChanged;
			}
		}

		public bool IsLocked( DateTime now ) {
			lock( _sync ) {
				// Without a deadline this is never locked. Once a deadline is set, the lock starts
				// exactly at it.
				return _deadline is DateTime d && now >= d;
			}
		}

		public Dictionary<string, object?>? ToEditor( DateTime now ) {
			lock( _sync ) {
				if( _reason == null || _deadline is not DateTime d ) {
					return null;
				}
				return new Dictionary<string, object?>() {
					["reason"] = _reason,
					["deadline"] = Licenses.Iso( d ),
					["locked"] = now >= d,
				};
			}
		}
	}
}
