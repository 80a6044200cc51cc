using System;

namespace Oblerio.WBCErrors
{
	// Oblerio.WBCErrors.CWBCErrors: the members that reach the native half.
	public partial class CWBCErrors
	{
		/// <summary>
		/// Error texts in the language of the LCID, from the library's folder.
		/// </summary>
		public CWBCErrors(uint nLCID)
		{
			m_pLookup = new OBLERIO.CWBCCommErrorsLookup(nLCID, this.GetInstallDirectory());
		}

		/// <summary>
		/// With bFallbackToEnglish, a code the language lacks is described in English.
		/// </summary>
		public virtual void GetDescriptions(uint dwErrorCode, CWBCErrorInfo wbcError, bool bFallbackToEnglish)
		{
			string sShort;
			string sLong;
			uint nLCID = m_pLookup.Lookup(dwErrorCode, bFallbackToEnglish, out sShort, out sLong);
			wbcError.ErrorCode(dwErrorCode);
			wbcError.ShortDescription(sShort);
			wbcError.LongDescription(sLong);
			wbcError.LCID(nLCID);
		}
	}
}
