using System;
using System.Collections.Specialized;

namespace DCut.Api
{
	/// <summary>
	/// Provides operations for editing, compressing and automating recorded files.
	/// </summary>
	public interface IDCut
	{
       /// <summary>
       /// Gets all configuration properties.
       /// </summary>
       Configuration GetConfiguration();

       /// <summary>
       /// Sets all configuration properties.
       /// </summary>
       void SetConfiguration(Configuration config);

	   /// <summary>
	   /// Adds a new cut and compress job to the service queue.
	   /// </summary>
	   /// <param name="sourceFilePath">The path of the file to be edited.</param>
	   /// <param name="destinationFilePath">The path of the file that is created.</param>
	   /// <param name="compressFile">If true the file will be compressed.</param>
	   /// <param name="cutFile">If true the file will be edited using provided segments.</param>
	   /// <param name="segments">An ordered list of segments to be edited in the file.</param>
	   /// <param name="profiles">Array of profiles to build the file with.</param>
	   /// <param name="deleteSourceFile">Whether to delete the source file after the job is done.</param>
	   /// <param name="linkSourceAndDestinationFiles">Whether to link the destination file with the source file.</param>
	   /// <returns>The guid of the job that was added</returns>
	   Guid AddJob(string sourceFilePath, string destinationFilePath, bool compressFile, bool cutFile, Segment[] segments, string[] profiles, bool deleteSourceFile, bool linkSourceAndDestinationFiles);

       /// <summary>
       /// Gets all available files.
       /// </summary>
       /// <param name="wmvFiles">Whether the files should be returned that are 
       /// wmv files or not.</param>
       /// <returns>A string array containing the file paths.</returns>
       string[] GetAvailableFiles(bool wmvFiles);

       /// <summary>
       /// Returns a collection of properties for a given file.
       /// </summary>
       NameValueCollection GetFileProperties(string filePath);

       /// <summary>
       /// Gets the array of all cutting and compressing rules available for automation.
       /// </summary>
       Rule[] GetRules();

       /// <summary>
       /// Adds a rule to the service for automated cutting and compressing.
       /// </summary>
       /// <param name="rule">Rule to add.</param>
       void AddRule(Rule rule);

       /// <summary>
       /// Removes an automation rule from the service.
       /// </summary>
       /// <param name="ruleID">The ID of the rule to remove</param>
       void RemoveRule(Guid ruleID);

       /// <summary>
       /// Links the files so that they can be considered sequential files.
       /// </summary>
       /// <param name="filesToLink">Files to link, in order.</param> 
       void LinkFiles(string[] filesToLink);
       
       /// <summary>
       /// Removes the link from the file.
       /// </summary>
       void UnlinkFile(string filename);

       /// <summary>
       /// Gets the files linked with the given file.
       /// </summary>
       string[] GetLinkedFiles(string filename);
	}
}
