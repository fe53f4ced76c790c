/*
 * Describes a killable job whose output lines queue thread-safely, with exit status.
 */
using System.Collections.Concurrent;

namespace Inf2Setup {
	interface IJob {
		ConcurrentQueue<string> Lines { get; }
		bool Exited { get; }
		int ExitCode { get; }
		void Kill();
	}
}
