/*
 * Holds a single keyword string in a settable Text property.
 */
namespace CLEAR
{
	public class Keyword
	{
		public string Text { get; set; }

		public Keyword(string text)
		{
			Text = text;
		}
	}
}
