namespace NortaVio.Galnevo
{
	using System.Security.Cryptography;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Security;
	using NortaVio.Galnevo;

	/// <summary>
	/// Abstract base type for GOST 3411 hash algorithm implementations.
	/// </summary>
	[ System.Runtime.InteropServices.ComVisible( true ) ]
	public abstract class Gost3411 : HashAlgorithm{
		
		/// <summary>Initializes a new instance of the <see cref="Gost3411"/> class.</summary>
		protected Gost3411() {
			this.HashSizeValue = 256;
		} // Gost3411

		/// <summary>Creates the default implementation of <see cref="Gost3411"/>.</summary>
		/// <returns>
		/// A new <see cref="Gost3411"/> instance.
		/// </returns>
		public static new Gost3411 Create() {
			return Gost3411.Create( typeof(Gost3411).FullName );
		} // Create

		/// <summary>Creates the specified implementation of <see cref="Gost3411"/>.</summary>
		/// <param name="hashName">Name of the hash.</param>
		/// <returns>
		/// A new <see cref="Gost3411"/> instance.
		/// </returns>
		public static new Gost3411 Create( string hashName ) {
			return (Gost3411)CryptoConfig.CreateFromName( hashName );
		} // Create
	}
}
