using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Fenvaza.Desktop {
	/// <summary>O protocolo é JSON e o .NET 4.8 não traz nada para isso.
	/// System.Web.Script.Serialization vem com o próprio .NET e não puxa nenhuma
	/// biblioteca para o executável do utilizador.
	///
	/// Mensagens pequenas leem-se na thread em que chegam. Acima de um limiar o parse vai
	/// para uma thread de pool.</summary>
	internal static class Json {
		/// <summary>
		/// 1,048,576 characters. A message of that length or longer is parsed on the thread pool.
		/// </summary>
		public const int LargeMessageChars = 1024 * 1024;
		/// <summary>
		/// Each call builds a new serializer, so no instance is shared between threads.
		/// MaxJsonLength is lifted so that message size is not capped here.
		/// </summary>
		private static JavaScriptSerializer Create() {
			return new JavaScriptSerializer {
				MaxJsonLength = int.MaxValue,
				RecursionLimit = 256,
			};
		}

		public static Dictionary<string, object> ParseObject( string json ) {
			// A null result becomes an empty dictionary, so callers never get null.
			return Create().Deserialize<Dictionary<string, object>>( json ) ?? new();
		}

		public static Task<Dictionary<string, object>> ParseObjectAsync( string json ) {
			if( json.Length < LargeMessageChars ) {
				// Below the threshold the parse runs here and the task comes back already
				// complete.
				return Task.FromResult( ParseObject( json ) );
			}
			return Task.Run( () => ParseObject( json ) );
		}

		public static string Serialize( object value ) {
			return Create().Serialize( value );
		}

		// ---- acesso por chave ----

		public static string? GetString( this Dictionary<string, object> d, string key ) {
			// A value that is present but not a string, a number say, gives null just like a
			// missing key.
			return d.TryGetValue( key, out var v ) ? v as string : null;
		}
		// ---- acesso numérico tolerante ----
		// Um valor que falta, é nulo ou não se converte no tipo pedido devolve o fallback.
		public static int GetInt( this Dictionary<string, object> d, string key, int fallback = 0 ) {
			return Number( d, key, v => Convert.ToInt32( v, CultureInfo.InvariantCulture ), fallback );
		}
		public static double GetDouble( this Dictionary<string, object> d, string key, double fallback ) {
			return Number( d, key, v => Convert.ToDouble( v, CultureInfo.InvariantCulture ), fallback );
		}
		private static T Number<T>( Dictionary<string, object> d, string key,
			Func<object, T> convert, T fallback ) {
			if( !d.TryGetValue( key, out object? v ) || v == null ) {
				return fallback;
			}
			try {
				// Convert also takes strings and rounds fractions: "12" gives 12 and 12.7 gives 13
				// for GetInt. A number outside Int32 range gives the fallback.
				return convert( v );
			} catch( Exception ex ) when( ex is FormatException
				or InvalidCastException or OverflowException ) {
				return fallback;
			}
		}
		public static bool GetBool( this Dictionary<string, object> d, string key ) {
			// Only a real JSON true counts. The string "true" gives false.
			return d.TryGetValue( key, out object? v ) && v is bool b && b;
		}
	}
}
