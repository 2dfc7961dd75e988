/*
 * Carries the settings of one drawn figure in a form the runtime can serialize: shape and brush
 * codes, end points, line width, colors, text and font, a vertex list and an optional bitmap with
 * its alpha flag. The constructor gives every field a starting value, and each property plainly
 * reads or writes its field without checks. Dispose runs an empty cleanup hook and leaves the
 * bitmap untouched.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PritaVel
{
	#region SerializeFigureObj --- public

	/// <summary>
	/// Serialize Figure Object.
	/// </summary>
	[Serializable]
	public unsafe class SerializeFigureObj : IDisposable
	{
		#region Constructor & Destructor

		public SerializeFigureObj()
		{
			IsEdit = false;
			// Shape and brush kinds are plain integers starting at 0, and this class gives the
			// numbers no meaning.
			DrawShapeType = 0;
			BrushType = 0;

			StartPoint = new Point( 0, 0 );
			EndPoint   = new Point( 0, 0 );

			LineWidth  = 0;

			DrawColor  = Color.Black;
			BrushColor = Color.Black;

			// Strings start empty rather than null, though the setters still accept null.
			Text = string.Empty;

			TextFontPoint = 0;
			TextFontName  = string.Empty;
			TextFontStyle = FontStyle.Regular;

			// The vertex list and bitmap start null, so readers must check them before use.
			VertexPoints = null;

			BitmapImage = null;
			IsAlphaDIB  = false;
		}

		private void DisposeSub()
		{
		}

		#endregion

		#region Variable

		private bool	m_bIsEdit;

		private int		m_DrawShapeType;
		private int		m_BrushType;

		/// <summary>
		/// Point is a struct, so StartPoint and EndPoint return copies; assign a whole new Point to
		/// change them.
		/// </summary>
		private Point	m_StartPoint;
		private Point	m_EndPoint;

		private int		m_LineWidth;

		private Color	m_DrawColor;
		private Color	m_BrushColor;

		private string	m_Text;

		private float	m_TextFontPoint;
		private string	m_TextFontName;
		private FontStyle m_TextFontStyle;

		/// <summary>
		/// The array is shared by reference, so editing an element through the getter changes this
		/// object.
		/// </summary>
		private Point[]	m_VertexPoints;

		/// <summary>
		/// Dispose does not dispose this bitmap, so its owner must.
		/// </summary>
		private Bitmap	m_BitmapImage;
		private bool	m_bIsAlphaDIB;

		#endregion

		#region Method


		#endregion

		#region Property

		public bool IsEdit
		{
			[return: MarshalAs(UnmanagedType.U1)]get{ return m_bIsEdit;            }
			[param: MarshalAs(UnmanagedType.U1)]set{ m_bIsEdit = value;           }
		}
		public int DrawShapeType
		{
			get{ return m_DrawShapeType;}
			set{ m_DrawShapeType = value;}
		}

		public int BrushType
		{
			get{ return m_BrushType;}
			set{ m_BrushType = value;}
		}

		public Point StartPoint
		{
			get{ return m_StartPoint;}
			set{ m_StartPoint = value;}
		}
		public Point EndPoint
		{
			get{ return m_EndPoint;	}
			set{ m_EndPoint = value;	}
		}
		public int LineWidth
		{
			get{ return m_LineWidth;	}
			set{ m_LineWidth = value;	}
		}
		public Color DrawColor
		{
			get{ return m_DrawColor;	}
			set{ m_DrawColor = value;	}
		}
		public Color BrushColor
		{
			get{ return m_BrushColor;	}
			set{ m_BrushColor = value;	}
		}
		public string Text
		{
			get{ return m_Text;	}
			set{ m_Text = value;	}
		}
		public float TextFontPoint
		{
			get{ return m_TextFontPoint;	}
			set{ m_TextFontPoint = value;	}
		}
		public string TextFontName
		{
			get{ return m_TextFontName;	}
			set{ m_TextFontName = value;	}
		}
		public FontStyle TextFontStyle
		{
			get{ return m_TextFontStyle;	}
			set{ m_TextFontStyle = value;	}
		}
		public Point[] VertexPoints
		{
			get{ return m_VertexPoints;	}
			set{ m_VertexPoints = value;	}
		}
		public Bitmap BitmapImage
		{
			get{ return m_BitmapImage;	}
			set{ m_BitmapImage = value;	}
		}
		public bool IsAlphaDIB
		{
			[return: MarshalAs(UnmanagedType.U1)]get{ return m_bIsAlphaDIB;	}
			[param: MarshalAs(UnmanagedType.U1)]set{ m_bIsAlphaDIB = value;	}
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
