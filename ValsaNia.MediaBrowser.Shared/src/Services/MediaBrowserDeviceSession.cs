/*
 * Reserves audio components through a shared manager under one fixed owner name, and keeps their
 * ids so they can be released one at a time or all at once. A lock guards the id list and the
 * disposed flag, while manager calls run outside it.
 */
using System;
using System.Collections.Generic;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Owns the exclusive session a media browser holds over a networked audio component.
/// </summary>
/// <remarks>
/// Every component the browser acquires is released when the session is disposed, so closing
/// the dialog never leaves a component reserved against its owner.
/// </remarks>
internal sealed class MediaBrowserDeviceSession : IDisposable
{
    /// <summary>
    /// Every acquire and release passes this same owner, so the manager matches releases to this
    /// session's reservations.
    /// </summary>
    private const string Owner = "MediaBrowserWindowViewModel";

    private readonly IAudioComponentManager _manager;
    private readonly IAudioComponentConnectionVerifier? _verifier;
    private readonly object _sync = new object();
    private readonly List<string> _acquired = new List<string>();
    private bool _disposed;

    public MediaBrowserDeviceSession(IAudioComponentManager manager, IAudioComponentConnectionVerifier? verifier)
    {
        _manager = manager;
        _verifier = verifier;
    }

    public async System.Threading.Tasks.Task<IAudioComponent> AcquireAsync(AudioComponentRegistration registration, System.Threading.CancellationToken token)
    {
        lock (_sync)
        {
            System.ObjectDisposedException.ThrowIf(_disposed, this);
        }

        token.ThrowIfCancellationRequested();

        if (_verifier is not null)
        {
            await _verifier.VerifyAsync(registration, token).ConfigureAwait(false);
        }

        token.ThrowIfCancellationRequested();
        // Disposal may happen while verification is being awaited, so the flag is checked again
        // before reserving.
        lock (_sync)
        {
            System.ObjectDisposedException.ThrowIf(_disposed, this);
        }

        IAudioComponent component = await _manager.AcquireAsync(registration, Owner).ConfigureAwait(false);
        lock (_sync)
        {
            // If the session was disposed or the token cancelled during acquisition, the new
            // component is released again and OperationCanceledException is thrown, even when only
            // disposal occurred.
            if (!_disposed && !token.IsCancellationRequested)
            {
                _acquired.Add(component.Id);
                return component;
            }
        }

        _manager.Release(component.Id, Owner);
        throw new OperationCanceledException(token);
    }

    public bool Release(string id)
    {
        lock (_sync)
        {
            // Ids not held by this session return false without a manager call.
            if (!_acquired.Remove(id))
            {
                return false;
            }
        }

        _manager.Release(id, Owner);
        return true;
    }

    public void Dispose()
    {
        string[] identifiers;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The ids are copied and cleared under the lock, so releases run outside it and a
            // second Dispose returns early.
            identifiers = _acquired.ToArray();
            _acquired.Clear();
        }

        foreach (string identifier in identifiers)
        {
            try
            {
                // Failures are swallowed, so one failed release does not stop the remaining ids
                // from being released.
                _manager.Release(identifier, Owner);
            }
            catch (Exception)
            {
            }
        }
    }
}
