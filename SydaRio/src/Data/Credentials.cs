namespace SydaRio.Data
{
	/// <summary>
	/// A user name with its password.
	/// </summary>
	public class Credentials
	{
		public Credentials()
		{
		}

		public Credentials(string user, string password)
		{
			User = user;
			Password = password;
		}

		public string User { get; set; }

		public string Password { get; set; }
	}
}
