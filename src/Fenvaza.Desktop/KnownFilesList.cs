/*
 * Keeps a list of known file paths, newest first and capped at a maximum, and a list of hidden
 * paths that Prune limits to known ones. Recent files are the known ones that
 * DocumentFiles.Visible leaves visible. Every public member locks one object, readers get copied
 * lists, and paths compare ordinally ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Desktop {
	/// <summary>A lista de ficheiros conhecidos, e a de «esquecidos», que nela continuam. Os
	/// recentes são os conhecidos que não estão esquecidos.</summary>
	internal sealed class KnownFilesList {
		private readonly int _max;
		private readonly object _sync = new();
		private readonly List<string> _known = new();
		private readonly List<string> _hidden = new();

		public KnownFilesList( int max ) {
			_max = max;
		}

		public void Fill( IEnumerable<string> known, IEnumerable<string> hidden ) {
			lock( _sync ) {
				_known.Clear();
				_known.AddRange( known );
				_hidden.Clear();
				_hidden.AddRange( hidden );
			}
		}

		public List<string> Known() {
			lock( _sync ) {
				return _known.ToList();
			}
		}

		public List<string> Recent() {
			lock( _sync ) {
				return DocumentFiles.Visible( _known, _hidden );
			}
		}

		public bool Contains( string fullPath ) {
			lock( _sync ) {
				return Has( _known, fullPath );
			}
		}

		// Trazido para a frente. Um ficheiro esquecido que volta à lista deixa de estar esquecido.
		public void Remember( string fullPath ) {
			lock( _sync ) {
				// Every case variant of the path is dropped before it goes first, so it appears
				// once: with max 3 and [a, b, c], remembering d gives [d, a, b].
				_known.RemoveAll( p => Same( p, fullPath ) );
				_known.Insert( 0, fullPath );
				if( _known.Count > _max ) {
					_known.RemoveRange( _max, _known.Count - _max );
				}
				_hidden.RemoveAll( p => Same( p, fullPath ) );
				Prune();
			}
		}

		public void Hide( string fullPath ) {
			lock( _sync ) {
				if( !Has( _hidden, fullPath ) ) {
					_hidden.Add( fullPath );
				}
				// Hiding a path that is not known has no lasting effect, since Prune keeps only
				// hidden paths still in the known list.
				Prune();
			}
		}

		public (List<string> Known, List<string> Hidden) Snapshot() {
			lock( _sync ) {
				return (_known.ToList(), _hidden.ToList());
			}
		}

		private void Prune() {
			_hidden.RemoveAll( h => !Has( _known, h ) );
		}

		private static bool Has( List<string> list, string path ) {
			return list.Any( p => Same( p, path ) );
		}

		private static bool Same( string a, string b ) {
			return string.Equals( a, b, StringComparison.OrdinalIgnoreCase );
		}
	}
}
