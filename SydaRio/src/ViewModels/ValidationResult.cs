namespace SydaRio.ViewModels
{
	/// <summary>
	/// Whether an input is valid, and the message shown when it isn't.
	/// </summary>
	public class ValidationResult
	{
		public ValidationResult(bool isValid, string message)
		{
			IsValid = isValid;
			Message = message;
		}

		public bool IsValid { get; private set; }

		public string Message { get; private set; }
	}
}
