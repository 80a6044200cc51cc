/*
 * Holds the error code, short and long description and LCID of one error in CWBCErrorInfo, and
 * provides CWBCErrors with a description lookup and the standard dispose pattern. Each property is
 * a pair of overloaded methods: the one with an argument sets the value and the one without
 * returns it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Oblerio.WBCCommNET;


namespace Oblerio.WBCErrors
{
	public class CWBCErrorInfo
	{
		
		// Fields
		protected uint m_dwErrorCode;
		protected string m_strShortDescription;
		protected string m_strLongDescription;
		protected uint m_nLCID;

		// Methods
		public CWBCErrorInfo()
		{

		}

		/// <summary>
		/// Setter overload; the parameterless ErrorCode() returns the stored value.
		/// </summary>
		public virtual void ErrorCode(uint val)
		{
			m_dwErrorCode = val;
		}

		public virtual uint ErrorCode()
		{
			return m_dwErrorCode;
		}

		public virtual void ShortDescription(string val)
		{
			m_strShortDescription = val;
		}

		public virtual string ShortDescription()
		{
			return m_strShortDescription;
		}

		public virtual void LongDescription(string val)
		{
			m_strLongDescription = val;
		}

		public virtual string LongDescription()
		{
			return m_strLongDescription;
		}

		public virtual void LCID(uint val)
		{
			m_nLCID = val;
		}

		public virtual uint LCID()
		{
			return m_nLCID;
		}
	}

	public partial class CWBCErrors : IDisposable
	{
		
		// Fields
		private OBLERIO.CWBCCommErrorsLookup m_pLookup;

		private void ReleaseManagedResources()
		{
			this.ReleaseUnmanagedResources();
		}

		private void ReleaseUnmanagedResources()
		{
		}

		// Methods
		public virtual void GetDescriptions(uint dwErrorCode, CWBCErrorInfo wbcError)
		{
			// Forwards to the three-argument overload with false as the last argument.
			this.GetDescriptions(dwErrorCode, wbcError, false);
		}

		private string GetInstallDirectory()
		{
			// CodeBase is a file URI, so it goes through Uri.LocalPath to get a file system path
			// before the directory is taken.
			return Path.GetDirectoryName(new Uri(base.GetType().Assembly.CodeBase).LocalPath);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Managed release also runs the unmanaged cleanup, so neither path runs it twice.
			if (disposing)
			{
				this.ReleaseManagedResources();
			}
			else
			{
				this.ReleaseUnmanagedResources();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
