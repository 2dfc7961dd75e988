/*
 * Holds one layer's number, visibility, lock and dirty flags, layer type and name as independent
 * settable values. The constructor writes each argument through its property, and the properties
 * only read and write matching private fields. Bool parameters and accessors carry one-byte
 * MarshalAs attributes for interop. Dispose forwards to an empty cleanup hook.
 */
using System;
using System.Runtime.InteropServices;

namespace PritaVel
{
	#region LayerHeader --- public

	public partial class LayerHeader : IDisposable
	{
		#region Constructor & Destructor

		public LayerHeader
		(
			int		nLayerNo,
			[MarshalAs(UnmanagedType.U1)]bool	bVisible,
			[MarshalAs(UnmanagedType.U1)]bool	bLocked,
			[MarshalAs(UnmanagedType.U1)]bool	bIsDirty,
			LayerType enLayerType,
			string	strLayerName
		)
		{
			// Values are stored as given with no range check, so a negative layer number or a null
			// name is kept.
			LayerNo		= nLayerNo;
			IsVisible	= bVisible;
			IsLocked	= bLocked;
			IsDirty		= bIsDirty;
			TypeOfLayer	= enLayerType;
			LayerName	= strLayerName;
		}

		/// <summary>
		/// LayerNo 0, all flags false and LayerName null.
		/// </summary>
		public LayerHeader() : this( 0 )
		{
		}

		private void DisposeSub()
		{
		}

		#endregion

		#region Variable

		/// <summary>
		/// There is one field per property, and the class keeps no other state.
		/// </summary>
		private int		m_LayerNo;
		private bool	m_bIsVisible;
		private bool	m_bIsLocked;
		private bool	m_bIsDirty;
		private LayerType	m_TypeOfLayer;
		private string	m_LayerName;

		#endregion

		#region Method


		#endregion

		#region Property

		public int LayerNo
		{
			get{ return m_LayerNo;     }
			set{ m_LayerNo = value;    }
		}
		public bool IsVisible
		{
			[return: MarshalAs(UnmanagedType.U1)]get{ return m_bIsVisible;  }
			[param: MarshalAs(UnmanagedType.U1)]set{ m_bIsVisible = value; }
		}
		public bool IsLocked
		{
			[return: MarshalAs(UnmanagedType.U1)]get{ return m_bIsLocked;  }
			[param: MarshalAs(UnmanagedType.U1)]set{ m_bIsLocked = value; }
		}
		public bool IsDirty
		{
			[return: MarshalAs(UnmanagedType.U1)]get{ return m_bIsDirty;  }
			[param: MarshalAs(UnmanagedType.U1)]set{ m_bIsDirty = value; }
		}
		public LayerType TypeOfLayer
		{
			get{ return m_TypeOfLayer;  }
			set{ m_TypeOfLayer = value; }
		}
		public string LayerName
		{
			get{ return m_LayerName;  }
			set{ m_LayerName = value; }
		}

		#endregion

		#region IDisposable members

		/// <summary>
		/// With disposing true this calls DisposeSub, which has an empty body, so nothing is
		/// released.
		/// </summary>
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
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}

	#endregion
}
