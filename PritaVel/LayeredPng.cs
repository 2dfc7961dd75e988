/*
 * Converts text between managed strings and zero-terminated ANSI byte pointers for native calls;
 * the class holds no state and its Dispose does no work.
 */
using System;
using System.Runtime.InteropServices;

namespace PritaVel
{
	#region LayeredPng --- public

	public unsafe class LayeredPng : IDisposable
	{
		#region Constructor
		public LayeredPng()
		{
		}

		private void DisposeSub()
		{
		}
		#endregion

		#region Method

		/*
				LayeredPngLib.dll と直接やり取りするための関数
			*/
		protected static string AnsiToUnicodeString( sbyte* szAnsi )
		{
			string	strUnicode;

			// A null pointer becomes an empty string, while UnicodeStringToAnsi turns null into a
			// null pointer, so null does not round-trip.
			if( szAnsi == null )
			{
				strUnicode	= string.Empty;
			}
			else
			{
				strUnicode	= Marshal.PtrToStringAnsi( (IntPtr)szAnsi );
			}

			return strUnicode;
		}

		/*
			LayeredPngLib.dll と直接やり取りするための関数
		 */
		protected static sbyte* UnicodeStringToAnsi( string strUnicode )
		{
			IntPtr	szAnsi;

			if( strUnicode == null )
			{
				szAnsi = IntPtr.Zero;
			}
			else
			{
				// Allocates unmanaged memory that the caller frees with Marshal.FreeHGlobal.
				szAnsi = Marshal.StringToHGlobalAnsi( strUnicode );
			}

			return (sbyte*)(szAnsi.ToPointer());
		}

		#endregion

		#region IDisposable members

		protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)]bool disposing )
		{
			if( disposing )
			{
				// Free any other managed objects here. 
				DisposeSub();
			}
			else
			{
				GC.SuppressFinalize( this );
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		#endregion
	}

	#endregion
}
