namespace SydaRio.Remoting.Interface
{
	/// <summary>
	/// The run state a remote client sees.
	/// </summary>
	public enum State
	{
		Idle,
		Preparing,
		Active,
		Cancelling,
		Succeeded,
		Failed,
		Cancelled
	}
}
