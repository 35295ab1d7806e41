/*
 * An immutable event describing a change in one timeline's sync status: the server, the server
 * timeline, the kind of change, and an exception when one is attached.
 */
using System;

namespace ManicTime.Client.Synchronization
{
	public class TimelineSynchronizationStatusChanged
	{
		public TimelineSynchronizationStatusChanged(SettingsServer server, SettingsServerTimeline serverTimeline, TimelineStatusChangeType changeType, Exception exception)
		{
			Server = server;
			ServerTimeline = serverTimeline;
			ChangeType = changeType;
			Exception = exception;
		}

		public SettingsServer Server { get; }

		public SettingsServerTimeline ServerTimeline { get; }

		public TimelineStatusChangeType ChangeType { get; }

		public Exception Exception { get; }
	}
}
