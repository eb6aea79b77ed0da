// Stand-in for the host framework's exceptions (Topos.ToposExceptions, Topos.TPDataTier): the errors a BSTier
// and its data tier raise to the host.
using System;

namespace Topos.ToposExceptions
{
	/// <summary>
	/// An error of a business services tier, shown to the user by the host
	/// </summary>
	public class BSTierException : Exception
	{
		public BSTierException(string message) : base(message)
		{
		}

		public BSTierException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

namespace Topos.TPDataTier
{
	/// <summary>
	/// An error of the data tier: the database could not be opened or read
	/// </summary>
	public class DataTierException : Exception
	{
		public DataTierException(string message) : base(message)
		{
		}

		public DataTierException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
