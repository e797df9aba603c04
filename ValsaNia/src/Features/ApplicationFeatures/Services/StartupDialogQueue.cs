/*
 * Shows startup dialogs one at a time through the dispatcher. Requests that arrive before
 * StartAsync wait in the queue. StartAsync first shows the application update dialog and then
 * drains the queue. A later Enqueue starts a drain itself when none is running. The _processing
 * flag, changed only under the lock, keeps a single drain loop running. Stop clears the queue and
 * also stops dialogs that were already dispatched but not yet shown. A dialog that throws is
 * logged and the queue moves on.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace ValsaNia.Features.ApplicationFeatures.Services;

internal sealed class StartupDialogQueue : IStartupDialogQueue
{
	private readonly IDispatcherService _dispatcher;
	private readonly ILogger<StartupDialogQueue> _logger;
	private readonly object _sync;
	private readonly Queue<(string Id, Func<Task> ShowDialogAsync)> _pending;
	private readonly HashSet<string> _pendingIds;
	private bool _started;
	private bool _processing;
	private bool _stopped;

	public StartupDialogQueue(IDispatcherService dispatcher, ILogger<StartupDialogQueue> logger)
	{
		_dispatcher = dispatcher;
		_logger = logger;
		_sync = new object();
		_pending = new Queue<(string, Func<Task>)>();
		_pendingIds = new HashSet<string>(StringComparer.Ordinal);
	}

	public void Enqueue(string id, Func<Task> showDialogAsync)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		ArgumentNullException.ThrowIfNull(showDialogAsync);

		lock (_sync)
		{
			// An id stays in _pendingIds until its dialog has finished, so the same id cannot be
			// queued again while it waits or is on screen.
			if (_stopped || !_pendingIds.Add(id))
			{
				// queue stopped or duplicate request
				return;
			}

			_pending.Enqueue((id, showDialogAsync));

			// if startup sequence has not started, dialog queue processing is started by StartAsync
			if (!_started || _processing) return;
			_processing = true;
		}

		// The drain runs outside the lock and its task is discarded; dialog exceptions are caught
		// inside ExecuteAsync.
		_ = ProcessPendingAsync();
	}

	public async Task StartAsync(Func<Task> showApplicationUpdateAsync)
	{
		lock (_sync)
		{
			// dialogs has already started
			if (_started || _stopped) return;
			_started = true;
			_processing = true;
		}

		await ExecuteAsync("Application.Update", showApplicationUpdateAsync);
		await ProcessPendingAsync();
	}

	public void Stop()
	{
		lock (_sync)
		{
			_stopped = true;
			_pending.Clear();
			_pendingIds.Clear();
		}
	}

	private async Task ProcessPendingAsync()
	{
		while (true)
		{
			(string Id, Func<Task> ShowDialogAsync) next;
			lock (_sync)
			{
				// Clearing _processing in the same lock that finds the queue empty means an
				// Enqueue arriving just after sees no drain running and starts a new one.
				if (_stopped || _pending.Count == 0)
				{
					_processing = false;
					break;
				}

				next = _pending.Dequeue();
			}

			await ExecuteAsync(next.Id, next.ShowDialogAsync);

			lock (_sync)
			{
				_pendingIds.Remove(next.Id);
			}
		}
	}

	private async Task ExecuteAsync(string id, Func<Task> showAsync)
	{
		try
		{
			await _dispatcher.InvokeAsync(async () =>
			{
				lock (_sync)
				{
					// Checked again on the dispatcher, because Stop may run between dispatching
					// the call and its execution.
					if (_stopped) return;
				}
				await showAsync();
			});

		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Startup dialog {DialogId} failed", id);
		}
	}
}
