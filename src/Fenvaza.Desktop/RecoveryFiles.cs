using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Fenvaza.Desktop {
	/// <summary>Os ficheiros de recuperação. Cada um leva o nome que tinha, mais a data e a
	/// hora da escrita e «.tix».</summary>
	public static class RecoveryFiles {
		public const int MaxNameLength = 80;
		public const string FolderName = UserFolders.Recovered;

		/// <summary>A pasta de recuperados.</summary>
		public static string Folder {
			get => UserFolders.Of( FolderName );
		}

		/// <summary>As pastas de antes: a <c>Recuperados</c> e a <c>Recovered</c> em
		/// Documentos\Fenvaza, ou só a <c>Recuperados</c> da pasta de dados escolhida.</summary>
		public static IEnumerable<string> LegacyFolders() {
			// With a custom data folder only its Recuperados is migrated; there is no Recovered
			// there.
			string? custom = DesktopSettings.CustomDataFolder;
			if( custom != null ) {
				yield return Path.Combine( custom, "Recuperados" );
				yield break;
			}
			string shared = Path.Combine(
				Environment.GetFolderPath( Environment.SpecialFolder.Personal ), "Fenvaza" );
			yield return Path.Combine( shared, "Recuperados" );
			yield return Path.Combine( shared, FolderName );
		}

		/// <summary>Passa os ficheiros das pastas antigas e apaga-as quando ficam vazias — mas
		/// só as vazias.</summary>
		public static void MigrateLegacyFolders( string folder, IEnumerable<string> legacy ) {
			foreach( string old in legacy ) {
				// Skips a legacy path that resolves to the target itself.
				if( string.Equals( Path.GetFullPath( old ), Path.GetFullPath( folder ),
					StringComparison.OrdinalIgnoreCase ) ) {
					continue;
				}
				try {
					if( !Directory.Exists( old ) ) {
						continue;
					}
					// When the target is absent, the whole folder is renamed in one move;
					// Directory.Move needs the parent to exist first. On IOException, for example
					// across volumes, it falls back to moving file by file.
					if( !Directory.Exists( folder ) ) {
						try {
							Directory.CreateDirectory( Path.GetDirectoryName( folder )! );
							Directory.Move( old, folder );
							// The parent, such as Documents\Fenvaza, is removed only if the move
							// left it empty.
							RemoveIfEmpty( Path.GetDirectoryName( old ) );
							continue;
						} catch( IOException ) {
							Directory.CreateDirectory( folder );
						}
					}
					foreach( string file in Directory.GetFiles( old ) ) {
						string destination = Path.Combine( folder, Path.GetFileName( file ) );
						// A file that already exists in the target is never overwritten. The old
						// one stays behind, so that legacy folder is not empty and is kept.
						if( !File.Exists( destination ) ) {
							File.Move( file, destination );
						}
					}
					RemoveIfEmpty( old );
					RemoveIfEmpty( Path.GetDirectoryName( old ) );
				} catch( Exception ex ) when( ex is IOException
					or UnauthorizedAccessException ) {
					Log.Error( "licenca", "Não foi possível passar a pasta " + old + " para " +
						folder + ": " + ex.Message );
				}
			}
		}

		private static void RemoveIfEmpty( string? folder ) {
			if( folder != null && Directory.Exists( folder ) &&
				!Directory.EnumerateFileSystemEntries( folder ).Any() ) {
				Directory.Delete( folder );
			}
		}

		/// <summary>O nome do ficheiro a gravar: o que se deu, sem o que o sistema de ficheiros
		/// recusa, com a data e a hora locais.</summary>
		public static string FileName( string? name, DateTime local, Func<string, bool> exists ) {
			string trimmed = ( name ?? "" ).Trim();
			// The extension is stripped so that ".tix" does not end up before the stamp.
			if( trimmed.EndsWith( ".tix", StringComparison.OrdinalIgnoreCase ) ) {
				trimmed = trimmed.Substring( 0, trimmed.Length - 4 );
			}
			var invalid = new HashSet<char>( Path.GetInvalidFileNameChars() );
			// Characters the file system refuses become '_'. Trailing dots are removed because
			// Windows drops them from names.
			string clean = new string( trimmed.Select( c => invalid.Contains( c ) ? '_' : c ).ToArray() ).Trim().TrimEnd( '.' );
			if( clean.Length > MaxNameLength ) {
				clean = clean.Substring( 0, MaxNameLength ).Trim();
			}
			if( clean.Length == 0 ) {
				// An empty or all-invalid name falls back to "Fenvaza".
				clean = "Fenvaza";
			}
			// Hours are written like "09h05", since a colon is not allowed in a file name.
			string stamp = clean + " " + local.ToString( "yyyy-MM-dd HH'h'mm", CultureInfo.InvariantCulture );
			string target = stamp + ".tix";
			// Nunca substitui um ficheiro que já exista.
			for( int copy = 2; exists( target ); copy++ ) {
				// The first duplicate gets "(2)", then "(3)" and so on.
				target = string.Format( CultureInfo.InvariantCulture, "{0} ({1}).tix", stamp, copy );
			}
			return target;
		}

		/// <summary>Grava o documento na pasta de recuperados e devolve o caminho, ou lança uma
		/// exceção com o que o utilizador lê.</summary>
		public static string Save( string folder, string? name, string content, DateTime local ) {
			// The size is checked before the folder is created or anything is written.
			if( Encoding.UTF8.GetByteCount( content ) > DocumentFiles.MaxFileBytes ) {
				throw new InvalidOperationException( Texts.DocumentTooBig );
			}
			Directory.CreateDirectory( folder );
			string target = Path.Combine( folder,
				FileName( name, local, f => File.Exists( Path.Combine( folder, f ) ) ) );
			// UTF-8 without a byte order mark.
			DocumentFiles.WriteAtomic( target, new UTF8Encoding( false ).GetBytes( content ) );
			return target;
		}
	}
}
