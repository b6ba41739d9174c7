namespace MailClient.Utils.Text
{
	public struct TextRange
	{
		/// <summary>
		/// Stored as given, without checks on sign or bounds.
		/// </summary>
		public TextRange(int start, int length)
		{
			Start = start;
			Length = length;
		}

		public int Start { get; }
		public int Length { get; }
	}
}
