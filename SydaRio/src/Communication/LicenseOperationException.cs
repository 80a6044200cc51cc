/*
 * Message-only exception thrown when beginning or committing license operations fails.
 */
using System;

namespace SydaRio.Communication
{
	class LicenseOperationException : ApplicationException
	{
		public LicenseOperationException(string message) : base(message) { }
	}
}
