/*
 * Holds an underscore separator constant and an enum that numbers name parts from ShowName (0) to
 * Second (7).
 */
namespace DCut.Api
{
	public sealed class FileNameUtilities
	{
		public enum FileNameValueIndexes
		{
			ShowName,
			Channel,
			Day,
			Month,
			Year,
			Hour,
			Minute,
			Second
		}

		public const char DvrmsStyleFileNameSeperator = '_';

		/// <summary>
		/// The private constructor leaves only the static members usable.
		/// </summary>
		private FileNameUtilities()
		{
		}		
	}
}
