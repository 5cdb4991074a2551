/*
 * Watches an external process on a background thread and kills it once Utils.IsAbortRequested
 * reports an abort. The loop polls every 100 ms and ends when the process exits, RequestStop is
 * called, or an abort has been seen. Callers use ThrowIfAborted to turn that flag into an
 * OperationCanceledException. The static helpers throw the same exception when an abort is
 * requested or a given file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ActiveRoute {
	/** これをステートレスにできないか考えたが、スレッドのキャッチが例外を
	 * 返すとか面倒な問題があるので、今とりあえず動くスレッドベースの
	 * 中断処理を維持することにする。
	 */
	class AbortWorker {
		volatile bool isAborted;
		volatile bool requestStop;

		internal static AbortWorker Start(Process proc) {
			var aw = new AbortWorker();

			Thread thread = new Thread(aw.ProcessAbort);
			thread.Start(proc);
            return aw;
		}

		internal static void ThrowIfRequested() {
			if (Utils.IsAbortRequested()) {
				throw new OperationCanceledException();
			}
		}

		internal static void ThrowIfExternal(string filename) {
			if (!File.Exists(filename)) {
				throw new OperationCanceledException();
			}
		}

		internal void ThrowIfAborted() {
			if (isAborted) {
				throw new OperationCanceledException();
			}
		}

		internal void RequestStop() {
			requestStop = true;
		}

		private void ProcessAbort(object obj)
        {
			// The flags are reset on the new thread, so a RequestStop made before the thread first
			// runs is cleared and ignored.
			isAborted = false;
			requestStop = false;

			try {
				Process proc = obj as Process;
				if (proc == null) {
					return;
				}

				while (true) {
                    Thread.Sleep(100);
					if (isAborted || requestStop || proc.HasExited) {
						break;
					}
					isAborted = Utils.IsAbortRequested();
					if (isAborted) {
						proc.Kill();
					}
				}
			} catch (Exception) {
			}
		}
	}
}
