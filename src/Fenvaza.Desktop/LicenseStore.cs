using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Fenvaza.Desktop {
	/// <summary>A licença guardada neste PC, na pasta de dados do utilizador: o comprovativo, a
	/// hora mais recente que o servidor disse, a sessão e o token do PC. O token fica protegido
	/// com o DPAPI do utilizador, nunca em claro.</summary>
	public sealed class LicenseStore {
		/// <summary>
		/// The four file names are fixed and all sit in Folder. If one is renamed, a file saved
		/// under the old name is simply no longer found.
		/// </summary>
		private const string ProofFile = "licenca.json";
		private const string ServerTimeFile = "licenca-hora.json";
		private const string SessionFile = "licenca-sessao.json";
		private const string TokenFile = "licenca-token.dat";
		/// <summary>Entropia da proteção DPAPI do token.</summary>
		private static readonly byte[] Entropy = Encoding.UTF8.GetBytes( "Fenvaza.licenca.token.1" );
		/// <summary>
		/// Folder is taken from DesktopSettings.UserFolder on the first use of Current. A change to
		/// that folder after the first use does not reach this instance.
		/// </summary>
		private static readonly Lazy<LicenseStore> Shared =
			new Lazy<LicenseStore>( () => new LicenseStore( DesktopSettings.UserFolder ) );

		/// <summary>
		/// One lock covers all four files. A read in this process never sees another thread's write
		/// to the same store half done.
		/// </summary>
		private readonly object _sync = new();

		/// <summary>A de todo o programa, criada ao primeiro uso: o --data-dir já foi aplicado.</summary>
		public static LicenseStore Current => Shared.Value;

		/// <param name="folder">A pasta dos ficheiros (os testes dão uma temporária).</param>
		public LicenseStore( string folder ) {
			Folder = folder;
		}

		public string Folder { get; }

		/// <summary>O estado do comprovativo guardado (ou de nenhum). Um ficheiro que não se lê dá
		/// um estado, nunca uma exceção.</summary>
		public LicenseState Check( IReadOnlyList<LicenseKey> keys, string machine, DateTime nowUtc ) {
			// Only the file read and the server time are taken under the lock. Licenses.Check then
			// works on those copies outside it.
			byte[]? file;
			DateTime? latest;
			lock( _sync ) {
				try {
					file = ReadProof();
				} catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException
					or SecurityException ) {
					// Check turns a read failure into Invalid with the system message instead of
					// throwing. A missing file is not a failure: it reaches Licenses.Check as
					// null.
					return new LicenseState( LicenseStatus.Invalid, detail: "comprovativo ilegível (" + ex.Message + ")" );
				}
				// Null when the time file is missing or unreadable. Licenses.Check then gets no
				// server time to hold the clock against.
				latest = ServerTime();
			}
			return Licenses.Check( file, keys, machine, nowUtc, latest );
		}

		/// <summary>Verifica o ficheiro como Check; só um comprovativo válido substitui o guardado.
		/// O estado volta sempre.</summary>
		public LicenseState Activate( byte[] file, IReadOnlyList<LicenseKey> keys, string machine, DateTime nowUtc ) {
			lock( _sync ) {
				// This is the same check Check runs, against the same saved server time. A file
				// that Check would reject is never stored here.
				LicenseState state = Licenses.Check( file, keys, machine, nowUtc, ServerTime() );
				if( state.Status == LicenseStatus.Valid ) {
					// Only a Valid result overwrites the stored proof. Any other status leaves the
					// previous file untouched.
					Write( ProofFile, file );
				}
				return state;
			}
		}

		/// <summary>Guarda a hora mais recente do servidor; nunca a baixa (é o valor contra o relógio
		/// atrasado de Licenses.Check).</summary>
		public void RecordServerTime( DateTime utc ) {
			lock( _sync ) {
				// The saved time only ever moves forward. Example: with 10:00 saved, 09:00 or
				// 10:00 writes nothing, while 11:00 replaces it.
				if( ServerTime() is DateTime latest && latest >= utc ) {
					return;
				}
				// The key horaServidor must match the one ServerTime reads.
				WriteJson( ServerTimeFile, new Dictionary<string, object?> { ["horaServidor"] = Licenses.Iso( utc ) } );
			}
		}

		/// <summary>Nunca nulo: sem ficheiro, ou com ele estragado, uma sessão vazia.</summary>
		public LicenseSessionInfo ReadSession() {
			lock( _sync ) {
				// Null means the file is missing or could not be parsed. Both cases give the empty
				// session.
				Dictionary<string, object>? data = ReadJson( SessionFile );
				if( data == null ) {
					return new LicenseSessionInfo();
				}
				// Each key is read on its own. A missing key leaves only that member null, or
				// false for the flag.
				return new LicenseSessionInfo {
					Email = Json.GetString( data, "email" ),
					Company = Json.GetString( data, "empresa" ),
					ServerState = Json.GetString( data, "estadoServidor" ),
					RenewedUtc = Licenses.ParseDate( Json.GetString( data, "renovadaEm" ) ),
					AttemptUtc = Licenses.ParseDate( Json.GetString( data, "tentativaEm" ) ),
					SignInAgain = Json.GetBool( data, "entrarOutraVez" ),
				};
			}
		}

		public void SaveSession( LicenseSessionInfo session ) {
			lock( _sync ) {
				// These keys must match the ones ReadSession reads. Absent dates are written as
				// JSON null, not left out.
				WriteJson( SessionFile, new Dictionary<string, object?> {
					["email"] = session.Email,
					["empresa"] = session.Company,
					["estadoServidor"] = session.ServerState,
					["renovadaEm"] = session.RenewedUtc is DateTime r ? Licenses.Iso( r ) : null,
					["tentativaEm"] = session.AttemptUtc is DateTime a ? Licenses.Iso( a ) : null,
					["entrarOutraVez"] = session.SignInAgain,
				} );
			}
		}

		public void DeleteSession() {
			lock( _sync ) {
				Remove( SessionFile );
			}
		}

		/// <summary>O token do PC, ou null se não há, ou se não se abre com esta conta neste PC.</summary>
		public byte[]? ReadToken() {
			lock( _sync ) {
				try {
					string path = PathOf( TokenFile );
					// CurrentUser scope: only the same Windows account can unprotect this. Any
					// other account, or a damaged file, throws CryptographicException, which
					// becomes null like a missing file.
					return File.Exists( path )
						? ProtectedData.Unprotect( File.ReadAllBytes( path ), Entropy, DataProtectionScope.CurrentUser )
						: null;
				} catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException
					or SecurityException or CryptographicException ) {
					return null;
				}
			}
		}

		public void SaveToken( byte[] token ) {
			lock( _sync ) {
				// Only the protected bytes are written; the token itself never reaches the disk.
				Write( TokenFile, ProtectedData.Protect( token, Entropy, DataProtectionScope.CurrentUser ) );
			}
		}

		public void DeleteToken() {
			lock( _sync ) {
				Remove( TokenFile );
			}
		}

		/// <summary>Apaga o comprovativo guardado.</summary>
		public void Delete() {
			lock( _sync ) {
				Remove( ProofFile );
			}
		}

		private string PathOf( string name ) => Path.Combine( Folder, name );

		/// <summary>
		/// No catch here: Check catches the read errors so it can report them as a status.
		/// </summary>
		private byte[]? ReadProof() {
			string path = PathOf( ProofFile );
			return File.Exists( path ) ? File.ReadAllBytes( path ) : null;
		}

		private void Remove( string name ) {
			string path = PathOf( name );
			// Removing a file that is not there does nothing.
			if( File.Exists( path ) ) {
				File.Delete( path );
			}
		}

		/// <summary>A hora mais recente do servidor, ou null se não há ou não se lê.</summary>
		internal DateTime? ServerTime() {
			Dictionary<string, object>? data = ReadJson( ServerTimeFile );
			return data == null ? null : Licenses.ParseDate( Json.GetString( data, "horaServidor" ) );
		}

		private Dictionary<string, object>? ReadJson( string name ) {
			try {
				string path = PathOf( name );
				// Parse errors (ArgumentException, InvalidOperationException) give null, the same
				// as a missing file.
				return File.Exists( path ) ? Json.ParseObject( File.ReadAllText( path, Encoding.UTF8 ) ) : null;
			} catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException
				or SecurityException or ArgumentException or InvalidOperationException ) {
				return null;
			}
		}

		private void WriteJson( string name, Dictionary<string, object?> data ) {
			// UTF-8 without a byte order mark.
			Write( name, new UTF8Encoding( false ).GetBytes( Json.Serialize( data ) ) );
		}

		private void Write( string name, byte[] content ) {
			// The folder is created on every write, so the first write succeeds even when the user
			// data folder does not exist yet.
			Directory.CreateDirectory( Folder );
			DocumentFiles.WriteAtomic( PathOf( name ), content );
		}
	}
}
