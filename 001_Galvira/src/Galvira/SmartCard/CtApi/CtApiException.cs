using System;


namespace Galvira.SmartCard.CtApi
{
	/// <summary>
	/// The exception thrown when a CT-API function fails.
	/// </summary>
	/// <remarks>
	/// <seealso cref="CtApiReturnCode" />
	/// </remarks>
    [Serializable]
	public sealed class CtApiException : ApplicationException
	{
		CtApiReturnCode mReturnCode;

		#pragma warning disable 1591
		/// <summary>
		/// The error.
		/// </summary>
		public CtApiReturnCode ReturnCode
		{
			get { return mReturnCode; }
		}


		/// <summary>
		/// The signed byte from CT-API is cast directly to the enum, so negative codes map to
		/// negative enum values.
		/// </summary>
		internal static void ThrowFromCode(sbyte returnCode)
		{
			throw new CtApiException((CtApiReturnCode)returnCode);
		}

		internal CtApiException(CtApiReturnCode returnCode)
		{
			mReturnCode = returnCode;
		}

		/// <summary>
		/// Returns a string representation of the CT-API error.
		/// </summary>
		public override string ToString()
		{
			// Formats the code by name and by its numeric value.
			return string.Format(ResourceStrings.zo(19345),
				this.mReturnCode, (int)this.mReturnCode);
		}
	}
}
