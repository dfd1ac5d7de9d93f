/*
 * Checks signed license files and turns the outcome into the state the editor shows. ParseKeys
 * loads RSA public keys from JSON. Verify decodes a file whose base64 payload is signed by one of
 * those keys, checks the signature and then the fields, dates and per-key limits, and returns
 * LicenseData or throws LicenseException. Check runs Verify, then compares machine, clock and
 * expiry to pick a LicenseStatus, turning exceptions into Invalid or NeedsUpdate. ToEditor
 * flattens that state and optional session details into a dictionary with English keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenvaza.Desktop {
	/// <summary>Uma chave pública de quem assina as licenças.</summary>
	public sealed class LicenseKey {
		public LicenseKey( int id, string publicKeyXml ) {
			Id = id;
			PublicKeyXml = publicKeyXml;
		}

		public int Id { get; }
		public string PublicKeyXml { get; }
		/// <summary>As chaves manuais ficam à parte na verificação: uma licença do servidor não
		/// é válida assinada por uma delas, nem o contrário.</summary>
		public bool Manual => Id >= Licenses.FirstManualKey;
	}

	/// <summary>O que diz uma licença já verificada: quem é, em que máquina pode correr, e
	/// até quando.</summary>
	public sealed class LicenseData {
		/// <summary>
		/// Key is the id of the key that signed it; Verify requires Machine to be 64 lowercase hex
		/// characters and leaves Seats and LicenseEndUtc null when absent.
		/// </summary>
		public int Format { get; init; }
		public int Key { get; init; }
		public string Id { get; init; } = "";
		public string Type { get; init; } = "";
		public string Plan { get; init; } = "";
		public string Company { get; init; } = "";
		public string Email { get; init; } = "";
		public string Machine { get; init; } = "";
		public int? Seats { get; init; }
		public DateTime IssuedUtc { get; init; }
		public DateTime ValidUntilUtc { get; init; }
		public DateTime? LicenseEndUtc { get; init; }
		/// <summary>Ativação manual.</summary>
		public bool Manual { get; init; }
	}

	/// <summary>
	/// Check sets Data for every status reached after a successful Verify and leaves it null for
	/// None, Invalid and NeedsUpdate; Detail carries the failure message.
	/// </summary>
	public sealed class LicenseState {
		public LicenseState( LicenseStatus status, LicenseData? data = null, string? detail = null ) {
			Status = status;
			Data = data;
			Detail = detail;
		}

		public LicenseStatus Status { get; }
		public LicenseData? Data { get; }
		public string? Detail { get; }
	}

	internal sealed class LicenseException : Exception {
		public LicenseException( string message, bool needsUpdate = false ) : base( message ) {
			NeedsUpdate = needsUpdate;
		}
		/// <summary>
		/// Check reports LicenseStatus.NeedsUpdate instead of Invalid when this is true.
		/// </summary>
		public bool NeedsUpdate { get; }
	}

	/// <summary>Verificação das licenças: um JSON com os dados em base64 e a assinatura RSA
	/// (SHA-256, PKCS#1) de uma das chaves conhecidas.</summary>
	public static class Licenses {
		/// <summary>
		/// Verify accepts only this exact format: a higher one asks for an update, a lower one is
		/// refused as old.
		/// </summary>
		public const int Format = 2;
		/// <summary>
		/// Key ids 1 to 100 belong to the server and 101 to 200 are manual keys; ParseKeys drops
		/// any other id.
		/// </summary>
		public const int FirstManualKey = 101;
		public const int LastManualKey = 200;
		public const int MaxFileBytes = 65536;
		public const int MinKeyBits = 3072;
		/// <summary>
		/// The client clock may be up to 48 hours behind the latest time seen before Check reports
		/// ClockBehind.
		/// </summary>
		public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours( 48 );
		public static readonly TimeSpan MaxTrial = TimeSpan.FromDays( 31 );
		public static readonly TimeSpan MaxPaid = TimeSpan.FromDays( 92 );
		public static readonly TimeSpan MaxManual = TimeSpan.FromDays( 366 );
		public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds( 5 );
		public static readonly TimeSpan CheckInterval = TimeSpan.FromHours( 1 );
		public const string KeysResource = "chaves-licencas.json";

		private static readonly Regex MachineHex =
			new Regex( "^[0-9a-f]{64}$", RegexOptions.CultureInvariant );

		/// <summary>
		/// Both forms need the literal Z; the second allows up to seven fractional second digits.
		/// </summary>
		private static readonly string[] DateFormats = new[] {
			"yyyy-MM-ddTHH:mm:ssZ",
			"yyyy-MM-ddTHH:mm:ss.FFFFFFFZ",
		};

		/// <summary>
		/// Reads and parses the embedded resource on every access, so each call builds a new list.
		/// </summary>
		public static IReadOnlyList<LicenseKey> Keys => ParseKeys( Embedded.ReadText( KeysResource ) );

		/// <summary>
		/// Never throws for bad input: blank or unparsable JSON, or a missing chaves array, give an
		/// empty list, and bad entries are skipped one by one.
		/// </summary>
		public static IReadOnlyList<LicenseKey> ParseKeys( string json ) {
			var list = new List<LicenseKey>();
			if( string.IsNullOrWhiteSpace( json ) ) {
				return list;
			}
			Dictionary<string, object> data;
			try {
				data = Json.ParseObject( json );
			} catch( Exception ex ) when( ex is ArgumentException
				or InvalidOperationException ) {
				return list;
			}
			if( !data.TryGetValue( "chaves", out object? all ) ||
				all is not System.Collections.IEnumerable entries || all is string ) {
				return list;
			}
			foreach( object? entry in entries ) {
				if( entry is not Dictionary<string, object> k ||
					!k.TryGetValue( "chave", out object? idValue ) || idValue is not int id ||
					id is < 1 or > LastManualKey || list.Any( x => x.Id == id ) ) {
					continue;
				}
				string? xml = Json.GetString( k, "publica" );
				if( xml == null ) {
					continue;
				}
				try {
					using var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
					// XML that fails to load throws CryptographicException and the entry is
					// skipped.
					rsa.FromXmlString( xml );
					// Só chaves públicas, e com bits suficientes.
					if( rsa.KeySize >= MinKeyBits && rsa.PublicOnly ) {
						list.Add( new LicenseKey( id, xml ) );
					}
				} catch( CryptographicException ) {
				}
			}
			return list;
		}

		/// <summary>Verifica um ficheiro de licença: devolve os dados ou lança LicenseException.
		/// Um formato mais novo ou uma chave desconhecida devolvem o erro com NeedsUpdate a
		/// verdadeiro.</summary>
		public static LicenseData Verify( byte[] file, IReadOnlyList<LicenseKey> keys ) {
			// The size is checked before any decoding, so an empty file or one over 64 KiB never
			// reaches the parser.
			if( file.Length == 0 || file.Length > MaxFileBytes ) {
				throw new LicenseException( "tamanho inválido" );
			}
			// The second argument makes invalid UTF-8 throw DecoderFallbackException, an
			// ArgumentException, which the catch below turns into an unreadable-file error.
			var utf8 = new UTF8Encoding( false, true );
			byte[] payload;
			byte[] signature;
			Dictionary<string, object> data;
			try {
				var outer = Json.ParseObject( utf8.GetString( file ).TrimStart( '\uFEFF' ) );
				// The signature covers these raw decoded payload bytes, not a re-serialized form
				// of the inner JSON.
				payload = Convert.FromBase64String(
					Json.GetString( outer, "dados" ) ?? throw new FormatException() );
				signature = Convert.FromBase64String(
					Json.GetString( outer, "assinatura" ) ?? throw new FormatException() );
				data = Json.ParseObject( utf8.GetString( payload ) );
			} catch( Exception ex ) when( ex is ArgumentException or InvalidOperationException
				or FormatException ) {
				throw new LicenseException( "comprovativo ilegível" );
			}
			int format = Integer( data, "formato" ) ??
				throw new LicenseException( "sem formato" );
			// Checked before the signature, so a newer format reports NeedsUpdate without its
			// signature being checked.
			if( format > Format ) {
				throw new LicenseException( $"formato {format} (esta versão conhece o {Format})",
					needsUpdate: true );
			}
			int keyId = Integer( data, "chave" ) ??
				throw new LicenseException( "sem chave" );
			// An unknown id inside 1 to 200 asks for an update; any other unknown id is plainly
			// invalid.
			LicenseKey key = keys.FirstOrDefault( k => k.Id == keyId ) ?? throw new LicenseException(
				$"chave {keyId} desconhecida",
				needsUpdate: keyId is >= 1 and <= LastManualKey );
			try {
				using var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
				rsa.FromXmlString( key.PublicKeyXml );
				// A false result and a CryptographicException both end as LicenseException; the
				// one thrown inside the try is not a CryptographicException and passes the catch
				// unchanged.
				if( !rsa.VerifyData( payload, signature, HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1 ) ) {
					throw new LicenseException( "assinatura errada" );
				}
			} catch( CryptographicException ex ) {
				throw new LicenseException( "assinatura inválida (" + ex.Message + ")" );
			}
			if( format < Format ) {
				throw new LicenseException( $"formato {format} antigo" );
			}
			// Text fields default to empty and Seats to null; both dates are required,
			// fimDaLicenca may be missing or null but must parse if given, and manual must be a
			// JSON boolean.
			var license = new LicenseData {
				Format = format,
				Key = keyId,
				Id = Json.GetString( data, "id" ) ?? "",
				Type = Json.GetString( data, "tipo" ) ?? "",
				Plan = Json.GetString( data, "plano" ) ?? "",
				Company = Json.GetString( data, "empresa" ) ?? "",
				Email = Json.GetString( data, "email" ) ?? "",
				Machine = Json.GetString( data, "maquina" ) ?? "",
				Seats = Integer( data, "postos" ),
				IssuedUtc = Date( data, "emitidoEm" ) ?? throw new LicenseException( "emitidoEm inválido" ),
				ValidUntilUtc = Date( data, "validoAte" ) ?? throw new LicenseException( "validoAte inválido" ),
				LicenseEndUtc = data.TryGetValue( "fimDaLicenca", out object? endValue ) && endValue != null
					? Date( data, "fimDaLicenca" ) ?? throw new LicenseException( "fimDaLicenca inválido" )
					: null,
				Manual = data.TryGetValue( "manual", out object? m ) && m is bool b ? b :
					throw new LicenseException( "manual inválido" ),
			};
			if( license.Type is not ("teste" or "paga") ) {
				throw new LicenseException( "tipo inválido" );
			}
			if( license.Plan.Length == 0 ) {
				throw new LicenseException( "sem plano" );
			}
			if( !MachineHex.IsMatch( license.Machine ) ) {
				throw new LicenseException( "máquina inválida" );
			}
			// An expiry equal to the issue time is refused too, so the validity window always has
			// positive length.
			if( license.ValidUntilUtc <= license.IssuedUtc ) {
				throw new LicenseException( "validoAte antes de emitidoEm" );
			}
			if( license.LicenseEndUtc is DateTime end && license.ValidUntilUtc > end ) {
				throw new LicenseException( "validoAte depois do fim da licença" );
			}
			// Example: issued at T and valid until T plus 32 days gives 32 days, too long for a
			// trial from a server key but within the 92 allowed for a paid one.
			TimeSpan length = license.ValidUntilUtc - license.IssuedUtc;
			// Manual keys sign only manual paid licenses of up to 366 days; server keys sign only
			// non-manual ones.
			if( key.Manual ) {
				if( !license.Manual ||	license.Type != "paga" ) {
					throw new LicenseException( "a chave manual só assina ativações manuais pagas" );
				}
				if( length > MaxManual ) {
					throw new LicenseException( "mais de 366 dias" );
				}
			} else {
				if( license.Manual ) {
					throw new LicenseException( "a chave do servidor não assina ativações manuais" );
				}
				if( length > (license.Type == "teste" ? MaxTrial : MaxPaid) ) {
					throw new LicenseException(
						license.Type == "teste" ? "teste com mais de 31 dias" : "mais de 92 dias" );
				}
			}
			return license;
		}

		/// <summary>O estado — válida, expirada, de outra máquina, ou o relógio atrasado — a
		/// partir do ficheiro e do relógio UTC do cliente.</summary>
		public static LicenseState Check( byte[]? file, IReadOnlyList<LicenseKey> keys,
			string machine, DateTime nowUtc, DateTime? latestSeenUtc ) {
			if( file == null ) {
				return new LicenseState( LicenseStatus.None );
			}
			try {
				LicenseData data = Verify( file, keys );
				// Machine, then clock, then expiry: the first check that fails decides the status,
				// and each still carries the verified data.
				if( !string.Equals( data.Machine, machine, StringComparison.Ordinal ) ) {
					return new LicenseState( LicenseStatus.OtherMachine, data,
						"de outra máquina" );
				}
				// The reference is the later of the latest time seen and the issue time; with
				// issue time T and nothing seen, a now of T minus 49 hours is ClockBehind and T
				// minus 47 hours passes.
				DateTime latest = latestSeenUtc is DateTime l && l > data.IssuedUtc ? l : data.IssuedUtc;
				if( nowUtc < latest - ClockTolerance ) {
					return new LicenseState( LicenseStatus.ClockBehind, data,
						"relógio atrasado (agora " + Iso( nowUtc ) +
						", já se viu " + Iso( latest ) + ")" );
				}
				// ValidUntilUtc is exclusive: a now equal to it already counts as expired.
				if( nowUtc >= data.ValidUntilUtc ) {
					return new LicenseState( LicenseStatus.Expired, data,
						"acabou em " + Iso( data.ValidUntilUtc ) );
				}
				return new LicenseState( LicenseStatus.Valid, data );
			} catch( LicenseException ex ) {
				return new LicenseState( ex.NeedsUpdate ? LicenseStatus.NeedsUpdate
					: LicenseStatus.Invalid, detail: ex.Message );
			}
		}

		/// <summary>O que o editor mostra: em inglês, que é a língua dos campos.</summary>
		public static Dictionary<string, object?> ToEditor( LicenseState state, string machine,
			string pcName, LicenseSessionInfo? session = null, bool signedIn = false ) {
			Dictionary<string, object?> editor = ToEditorState( state, machine, pcName );
			editor["signedIn"] = signedIn;
			// account is null when the session has no email; without a session every session field
			// is null and signInAgain is false.
			editor["account"] = session?.Email == null ? null : new Dictionary<string, object?> {
				["email"] = session.Email,
				["company"] = session.Company,
			};
			editor["serverState"] = session?.ServerState;
			editor["renewedAt"] = session?.RenewedUtc is DateTime r ? Iso( r ) : null;
			editor["signInAgain"] = session?.SignInAgain ?? false;
			return editor;
		}

		private static Dictionary<string, object?> ToEditorState( LicenseState state,
			string machine, string pcName ) {
			var editor = new Dictionary<string, object?> {
				["status"] = state.Status switch {
					LicenseStatus.Valid => "valid",
					LicenseStatus.Expired => "expired",
					LicenseStatus.OtherMachine => "otherMachine",
					LicenseStatus.ClockBehind => "clockBehind",
					LicenseStatus.NeedsUpdate => "needsUpdate",
					LicenseStatus.Invalid => "invalid",
					_ => "none",
				},
				["pcName"] = pcName,
				["machine"] = machine,
			};
			// License fields are added only when the state holds data, so for None, Invalid and
			// NeedsUpdate the editor gets just status, pcName and machine.
			if( state.Data is LicenseData d ) {
				editor["type"] = d.Type;
				editor["plan"] = d.Plan;
				editor["company"] = d.Company;
				editor["email"] = d.Email;
				editor["seats"] = d.Seats;
				editor["validUntil"] = Iso( d.ValidUntilUtc );
				editor["licenseEnd"] = d.LicenseEndUtc is DateTime e ? Iso( e ) : null;
				editor["manual"] = d.Manual;
			}
			return editor;
		}

		public static string Iso( DateTime utc ) {
			// Formats the value as given without converting it, so callers pass UTC; fractions of
			// a second are dropped.
			return utc.ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture );
		}

		public static DateTime? ParseDate( string? text ) {
			// Returns null for null text or text matching neither format; the parsed value is
			// treated as UTC and marked so.
			return text != null && DateTime.TryParseExact( text, DateFormats,
				CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal |
				DateTimeStyles.AssumeUniversal, out DateTime date )
				? DateTime.SpecifyKind( date, DateTimeKind.Utc ) : (DateTime?)null;
		}

		private static DateTime? Date( Dictionary<string, object> data, string key ) {
			return ParseDate( Json.GetString( data, key ) );
		}

		private static int? Integer( Dictionary<string, object> data, string key ) {
			// Only values the deserializer produced as int count; a numeric string or a fraction
			// gives null.
			return data.TryGetValue( key, out object? v ) && v is int i ? i : (int?)null;
		}
	}
}
