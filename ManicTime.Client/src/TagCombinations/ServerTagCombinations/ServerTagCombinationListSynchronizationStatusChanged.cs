/*
 * An immutable status event for tag combination list synchronization, pairing the stage with an
 * exception. Started, Completed and Canceled are shared instances with a null exception.
 * ErrorOccured builds a new event that carries the given exception.
 */
using System;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationStatusChanged
	{
		public ServerTagCombinationListSynchronizationStatusChanged(
			ServerTagCombinationListSynchronizationStatusChangeType changeType,
			Exception exception)
		{
			ChangeType = changeType;
			Exception = exception;
		}

		public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; }

		public Exception Exception { get; }

		/// <summary>
		/// Reused for every report, which is possible because these events carry no per-run data.
		/// </summary>
		public static readonly ServerTagCombinationListSynchronizationStatusChanged Started =
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.Started,
				null
			);

		public static readonly ServerTagCombinationListSynchronizationStatusChanged Completed =
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.Completed,
				null
			);

		public static readonly ServerTagCombinationListSynchronizationStatusChanged Canceled =
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.Canceled,
				null
			);

		/// <summary>
		/// A new instance on each call, because the exception differs from one failure to the next.
		/// </summary>
		public static ServerTagCombinationListSynchronizationStatusChanged ErrorOccured(Exception exception) =>
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.ErrorOccured,
				exception
			);
	}
}
