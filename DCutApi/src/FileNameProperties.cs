/*
 * A small value type that groups a show name, a channel name and a recorded time. Being a struct,
 * it is copied on assignment.
 */
using System;

namespace DCut.Api
{
	public struct FileNameProperties
	{
		public string ShowName;
		public string ChannelName;
		public DateTime RecordedTime;
	}
}
