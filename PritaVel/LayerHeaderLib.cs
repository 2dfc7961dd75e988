using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PritaVel
{
	#region LayerType --- public

	public enum LayerType
	{
		AlphaDIB,
		FigureData
	}

	#endregion

	#region LayerHeader --- public

	public partial class LayerHeader
	{
		#region Constructor

		public LayerHeader( int nLayerNo )
		{
			LayerNo		= nLayerNo;
		}

		#endregion

		#region Method

		/// <summary>
		/// A new native header of this layer; the caller deletes it with PngNative.Delete.
		/// </summary>
		public unsafe tagLayerHeader* GetLibHeder()
		{
			tagLayerHeader*	pLayerHeader	= PngNative.New<tagLayerHeader>();

			pLayerHeader->nLayerNo		= m_LayerNo;
			pLayerHeader->bVisible		= m_bIsVisible;
			pLayerHeader->bLocked		= m_bIsLocked;
			pLayerHeader->bIsDirty		= m_bIsDirty;
			pLayerHeader->enLayerType	= m_TypeOfLayer;

			// ANSI text, cut to leave the buffer's last byte as its terminator.
			byte[]	arName	= Encoding.Default.GetBytes( m_LayerName ?? string.Empty );
			Marshal.Copy( arName, 0, (IntPtr)pLayerHeader->szLayerName, Math.Min( arName.Length, 255 ) );

			return	pLayerHeader;
		}

		#endregion
	}

	#endregion
}
